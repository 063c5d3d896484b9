/*
 * Builds two dialogs entirely in code, each laying out its controls in its constructor at fixed
 * pixel positions. The admin form receives a LicenseInfo from its caller and reads everything else
 * itself: the Windows role of the current process, the folders under the server root and the
 * machine ID. Its buttons open folders in Explorer, copy the ID or start an external generator
 * executable. The about form calls LicenseManager.Validate itself and shows the result next to a
 * licence text read from the manager directory. Both compute their displayed values once, so
 * nothing refreshes while a dialog stays open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;


namespace ValbeBex
{
    /// <summary>
    /// Every value on this dashboard is read during construction. The licence object passed in must
    /// not be null, because its fields are concatenated straight into the status text.
    /// </summary>
    public class AdminAreaForm : Form
    {
        /// <summary>
        /// Accent colour shared by the highlighted navigation entry and all card titles.
        /// </summary>
        private readonly Color Cyan = Color.FromArgb(0,210,255);
        public AdminAreaForm(LicenseInfo license)
        {
            Text = "Admin-Bereich – VeldeTo-Server-Manager"; Width=940; Height=650; MinimumSize=new Size(780,560); StartPosition=FormStartPosition.CenterParent;
            BackColor=Color.FromArgb(22,22,22); ForeColor=Color.White; Font=new Font("Segoe UI",9.5f);
            // Uses the icon associated with the running executable. If extraction throws, the
            // empty catch leaves the form's default icon in place.
            try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
            var side=new Panel{Dock=DockStyle.Left,Width=220,BackColor=Color.FromArgb(47,47,47)}; Controls.Add(side);
            var logo=new Label{Text="●  admin\n\nADMINISTRATION",Location=new Point(18,22),Size=new Size(185,75),Font=new Font("Segoe UI",14),ForeColor=Color.White}; side.Controls.Add(logo);
            AddNav(side,"ÜBERSICHT",120); AddNav(side,"LIZENZ & SICHERHEIT",165); AddNav(side,"SERVER & BACKUPS",210); AddNav(side,"SYSTEMINFORMATION",255);
            var top=new Panel{Dock=DockStyle.Top,Height=78,BackColor=Color.FromArgb(41,41,41)}; Controls.Add(top);
            var title=new Label{Text="Admin Dashboard",Location=new Point(250,20),AutoSize=true,Font=new Font("Segoe UI",22,FontStyle.Regular)}; top.Controls.Add(title);
            // Positioned by hand beside the 220-pixel sidebar and below the 78-pixel header (245 =
            // 220 + 25, 95 = 78 + 17). It is anchored on all sides so it grows with the window,
            // and AutoScroll adds scroll bars when the window is shorter than the stacked cards.
            var view=new Panel{Location=new Point(245,95),Size=new Size(665,500),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,AutoScroll=true}; Controls.Add(view);
            // Stays false if the role check throws. IsInRole tests this process's token, so under
            // UAC an administrator account running without elevation shows NEIN.
            bool isAdmin=false; try{var p=new WindowsPrincipal(WindowsIdentity.GetCurrent()); isAdmin=p.IsInRole(WindowsBuiltInRole.Administrator);}catch{}
            // Counts only immediate subfolders and ignores files: three folders give 3, and a
            // missing root gives 0 instead of an exception.
            int serverCount=Directory.Exists(AppPaths.ServerRoot)?Directory.GetDirectories(AppPaths.ServerRoot).Length:0;
            // Cards stack down the view with 15-pixel gaps: the first spans 0–150, the second
            // 165–300 and the third starts at 315.
            var card1=Card(0,0,645,150); view.Controls.Add(card1); AddCardTitle(card1,"ADMIN- UND LIZENZSTATUS");
            card1.Controls.Add(new Label{Text="Benutzer: "+Environment.UserName+"\nWindows-Administrator: "+(isAdmin?"JA":"NEIN")+"\nLizenz: "+license.Edition+" · "+license.LicenseId+"\nKunde: "+license.Customer+" · Gültig bis: "+license.Expires,Location=new Point(22,48),Size=new Size(590,90),ForeColor=Color.FromArgb(205,220,235)});
            var card2=Card(0,165,645,135); view.Controls.Add(card2); AddCardTitle(card2,"SYSTEM");
            card2.Controls.Add(new Label{Text="PC-ID: "+LicenseManager.GetMachineId()+"\nBetriebssystem: "+Environment.OSVersion+"\nInstallierte/importierte Gameserver: "+serverCount+"\nManagerpfad: "+AppPaths.ManagerDirectory,Location=new Point(22,45),Size=new Size(600,78),ForeColor=Color.FromArgb(205,220,235)});
            var card3=Card(0,315,645,150); view.Controls.Add(card3); AddCardTitle(card3,"ADMIN-AKTIONEN");
            // CreateDirectory does nothing if the folder already exists, so Explorer is always
            // given a path that exists. The three buttons sit at x 20, 220 and 420; at 180 pixels
            // wide each, that leaves 20-pixel gaps.
            var open=Action("SERVERORDNER",20,48,delegate{Directory.CreateDirectory(AppPaths.ServerRoot);Process.Start("explorer.exe",AppPaths.ServerRoot);});
            var backups=Action("BACKUPS",220,48,delegate{string p=Path.Combine(AppPaths.ManagerDirectory,"Uninstall-Backups"); Directory.CreateDirectory(p); Process.Start("explorer.exe",p);});
            var copyPc=Action("PC-ID KOPIEREN",420,48,delegate{Clipboard.SetText(LicenseManager.GetMachineId());});
            card3.Controls.Add(open);card3.Controls.Add(backups);card3.Controls.Add(copyPc);
            // Looks for the generator in a sibling folder under the parent of the manager
            // directory, not inside the manager directory itself.
            string authority=Path.Combine(Directory.GetParent(AppPaths.ManagerDirectory).FullName,"VeldeTo-License-Authority","VeldeTo-License-Generator.exe");
            // Enabled only if the executable exists at construction and the edition equals OWNER
            // ignoring case, so "owner" also qualifies. The check is not repeated if the file
            // appears later. The button is widened to 300 pixels after creation, so it ends at x
            // 320.
            var generator=Action("LIZENZGENERATOR (OWNER)",20,98,delegate{Process.Start(authority);}); generator.Width=300; generator.Enabled=File.Exists(authority)&&string.Equals(license.Edition,"OWNER",StringComparison.OrdinalIgnoreCase); card3.Controls.Add(generator);
            // Chooses its text from the same Enabled result and starts at x 335, 15 pixels to the
            // right of the widened button.
            card3.Controls.Add(new Label{Text=generator.Enabled?"Privater Schlüssel bleibt ausschließlich in der Owner-Verwaltung.":"Lizenzgenerator nur auf dem Owner-System verfügbar.",Location=new Point(335,108),Size=new Size(285,35),ForeColor=Color.FromArgb(150,165,185)});
        }
        /// <summary>
        /// Only the entry whose text is exactly ÜBERSICHT gets the accent colour. Callers space the
        /// entries 45 pixels apart.
        /// </summary>
        private void AddNav(Control parent,string text,int top){var l=new Label{Text="▣  "+text,Location=new Point(18,top),Size=new Size(185,35),ForeColor=text=="ÜBERSICHT"?Cyan:Color.White}; parent.Controls.Add(l);}
        /// <summary>
        /// Returns an unattached panel; the caller adds it to the view, and its coordinates are
        /// relative to that view.
        /// </summary>
        private Panel Card(int x,int y,int width,int height){return new Panel{Location=new Point(x,y),Size=new Size(width,height),BackColor=Color.FromArgb(42,66,91)};}
        private void AddCardTitle(Control parent,string text){parent.Controls.Add(new Label{Text=text,Location=new Point(20,15),AutoSize=true,Font=new Font("Segoe UI",11,FontStyle.Bold),ForeColor=Cyan});}
        /// <summary>
        /// Attaches the handler to Click before returning. Every button starts at 180 × 38 pixels,
        /// and callers may resize it afterwards, as the generator button does.
        /// </summary>
        private Button Action(string text,int x,int y,EventHandler action){var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(180,38),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(35,125,180),ForeColor=Color.White}; b.Click+=action; return b;}
    }

    /// <summary>
    /// Validates the licence itself during construction and shows that one result for as long as it
    /// is open.
    /// </summary>
    public class AboutLicenseForm : Form
    {
        public AboutLicenseForm()
        {
            Text="Über / Lizenz – VeldeTo Server Manager"; Width=860; Height=650; MinimumSize=new Size(720,540);
            StartPosition=FormStartPosition.CenterParent;
            BackColor=Color.FromArgb(12,18,28); ForeColor=Color.White; Font=new Font("Segoe UI",9F);
            try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}

            var header=new Panel{Dock=DockStyle.Top,Height=130,BackColor=Color.FromArgb(9,14,22)};
            Controls.Add(header);
            var h=new Label{Text="VELDETO SERVER MANAGER",Font=new Font("Segoe UI",21,FontStyle.Bold),ForeColor=Color.FromArgb(0,210,255),Location=new Point(28,20),AutoSize=true};
            header.Controls.Add(h);
            var ver=new Label{Text="Version 3.0.0\nCopyright © 2026 VeldeTo. Alle Rechte vorbehalten.",ForeColor=Color.FromArgb(150,165,185),Location=new Point(31,64),Size=new Size(700,46)};
            header.Controls.Add(ver);

            var tabs=new TabControl{Location=new Point(24,150),Size=new Size(795,410),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
            Controls.Add(tabs);

            var about=new TabPage("Über das Programm");
            about.BackColor=Color.FromArgb(20,29,43); about.ForeColor=Color.White;
            tabs.TabPages.Add(about);
            var aboutText=new Label
            {
                Text="VeldeTo Server Manager verwaltet Minecraft- und SteamCMD-Gameserver unter Windows.\n\nEnthalten sind Serversteuerung, Live-Konsole, Backups, Minecraft-Installation, SteamCMD-Katalog, passende Spielcover sowie Import und Export.",
                Font=new Font("Segoe UI",11F),Location=new Point(25,25),Size=new Size(720,250)
            };
            about.Controls.Add(aboutText);

            var license=new TabPage("Lizenz");
            license.BackColor=Color.FromArgb(20,29,43); license.ForeColor=Color.White;
            tabs.TabPages.Add(license);
            // Validated only here. Both the label colour and its text depend on IsValid, and the
            // invalid branch shows the Error message together with the PC-ID.
            LicenseInfo current=LicenseManager.Validate();
            var status=new Label
            {
                Location=new Point(20,18),Size=new Size(735,145),Font=new Font("Segoe UI",10F),
                ForeColor=current.IsValid?Color.FromArgb(42,219,126):Color.FromArgb(255,100,115),
                Text=current.IsValid
                  ?"Lizenz aktiv\nEdition: "+current.Edition+"\nKunde: "+current.Customer+"\nLizenz-ID: "+current.LicenseId+"\nGültig bis: "+current.Expires+" · Updates: "+(current.Updates?"Ja":"Nein")
                  :"Keine gültige Lizenz\n"+current.Error+"\nPC-ID: "+LicenseManager.GetMachineId()
            };
            license.Controls.Add(status);
            var import=new Button{Text="LIZENZ IMPORTIEREN",Location=new Point(20,168),Size=new Size(210,36),FlatStyle=FlatStyle.Flat,ForeColor=Color.FromArgb(0,210,255)};
            import.Click+=delegate
            {
                // The status label is fixed at construction, so an OK result from the activation
                // dialog closes this form instead of leaving a status that may no longer match.
                // Any other result leaves the form open.
                using(LicenseActivationForm form=new LicenseActivationForm())
                    if(form.ShowDialog(this)==DialogResult.OK) Close();
            };
            license.Controls.Add(import);
            var copy=new Button{Text="PC-ID KOPIEREN",Location=new Point(245,168),Size=new Size(180,36)};
            copy.Click+=delegate{Clipboard.SetText(LicenseManager.GetMachineId());};
            license.Controls.Add(copy);
            // Read-only and anchored on all sides, so the licence text area grows with the tab.
            // Its content is loaded once from LoadLicense.
            var text=new RichTextBox
            {
                Location=new Point(20,220),Size=new Size(735,145),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,
                ReadOnly=true,BackColor=Color.FromArgb(8,13,21),ForeColor=Color.FromArgb(220,230,242),BorderStyle=BorderStyle.None,
                Font=new Font("Segoe UI",10F),Text=LoadLicense()
            };
            license.Controls.Add(text);

            // Anchored bottom-right, so it keeps its corner while the tab control above stretches
            // with the window.
            var close=new Button{Text="SCHLIESSEN",Location=new Point(665,575),Size=new Size(155,36),Anchor=AnchorStyles.Bottom|AnchorStyles.Right,FlatStyle=FlatStyle.Flat,FlatAppearance={BorderColor=Color.FromArgb(0,210,255)},ForeColor=Color.FromArgb(0,210,255)};
            close.Click+=delegate{Close();};
            Controls.Add(close);
        }
        /// <summary>
        /// Returns LIZENZ.txt from the manager directory, decoded as UTF-8. A missing file or any
        /// read error falls back to the built-in text, so the tab always gets a string instead of
        /// an exception.
        /// </summary>
        private static string LoadLicense()
        {
            string p=Path.Combine(AppPaths.ManagerDirectory,"LIZENZ.txt");
            try{if(File.Exists(p))return File.ReadAllText(p,Encoding.UTF8);}catch{}
            return "PROPRIETÄRE SOFTWARELIZENZ\n\nCopyright © 2026 VeldeTo. Alle Rechte vorbehalten.\n\nOhne vorherige schriftliche Erlaubnis darf diese Software nicht kopiert, verändert, veröffentlicht oder weiterverkauft werden.";
        }
    }
}
