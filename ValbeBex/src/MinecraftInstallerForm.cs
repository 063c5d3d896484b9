/*
 * Collects a server folder, version and heap sizes, then, once confirmed, asks the Paper API for a
 * stable server jar, downloads it into the folder and writes an accepted eula.txt and a start.bat.
 * The constructor builds the controls and keeps the ones InstallPaper reads in fields. The install
 * button stays disabled until the EULA box is ticked. InstallPaper runs the network and file work
 * on a pool thread and gets back the version it actually used for the status text and message.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace ValbeBex
{
    public class MinecraftInstallerForm : Form
    {
        TextBox folderBox, minRamBox, maxRamBox;
        ComboBox versionBox;
        CheckBox eulaBox;
        Button installButton;
        Label status;
        readonly Color Cyan = Color.FromArgb(0,210,255);

        public MinecraftInstallerForm()
        {
            Text="Minecraft-Server installieren"; Width=720; Height=520; StartPosition=FormStartPosition.CenterParent;
            BackColor=Color.FromArgb(12,18,28); ForeColor=Color.White; Font=new Font("Segoe UI",9.0F);
            try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
            Label title=new Label(); title.Text="MINECRAFT-SERVER"; title.Font=new Font("Segoe UI",20,FontStyle.Bold); title.ForeColor=Cyan; title.Location=new Point(24,20); title.AutoSize=true; Controls.Add(title);
            Label info=new Label(); info.Text="Minecraft-Version 1.21 bis 1.26 auswählen oder automatisch ermitteln."; info.ForeColor=Color.FromArgb(150,165,185); info.Location=new Point(27,61); info.AutoSize=true; Controls.Add(info);
            folderBox=AddField("Serverordner",Path.Combine(AppPaths.ServerRoot,"minecraft-paper"),100);
            versionBox=AddVersionField("Minecraft-Version",160);
            minRamBox=AddField("Minimaler RAM","2G",220);
            maxRamBox=AddField("Maximaler RAM","6G",280);
            // The checkbox handler is the only place that enables the install button, so an
            // install cannot start without the EULA accepted; installButton exists before the user
            // can toggle the box.
            eulaBox=new CheckBox(); eulaBox.Text="Ich akzeptiere die Minecraft-EULA (https://aka.ms/MinecraftEULA)"; eulaBox.Location=new Point(27,342); eulaBox.Size=new Size(620,28); eulaBox.ForeColor=Color.White; eulaBox.CheckedChanged+=delegate{installButton.Enabled=eulaBox.Checked;}; Controls.Add(eulaBox);
            installButton=new Button(); installButton.Text="MINECRAFT-SERVER INSTALLIEREN"; installButton.Location=new Point(430,392); installButton.Size=new Size(240,40); installButton.Enabled=false; installButton.FlatStyle=FlatStyle.Flat; installButton.FlatAppearance.BorderColor=Cyan; installButton.ForeColor=Cyan; installButton.Click+=async delegate{await InstallPaper();}; Controls.Add(installButton);
            status=new Label(); status.Location=new Point(27,397); status.Size=new Size(385,55); status.ForeColor=Color.FromArgb(150,165,185); Controls.Add(status);
        }

        /// <summary>
        /// Puts a label at x 27 and a text box at x 210 on the same row, and returns the box for
        /// later reading; callers space rows 60 pixels apart (100, 220, 280).
        /// </summary>
        TextBox AddField(string labelText,string value,int top)
        {
            Label l=new Label(); l.Text=labelText; l.Location=new Point(27,top); l.Size=new Size(180,25); Controls.Add(l);
            TextBox b=new TextBox(); b.Text=value; b.Location=new Point(210,top); b.Size=new Size(460,28); b.BackColor=Color.FromArgb(20,29,43); b.ForeColor=Color.White; b.BorderStyle=BorderStyle.FixedSingle; Controls.Add(b); return b;
        }

        ComboBox AddVersionField(string labelText,int top)
        {
            Label l=new Label(); l.Text=labelText; l.Location=new Point(27,top); l.Size=new Size(180,25); Controls.Add(l);
            ComboBox box=new ComboBox(); box.DropDownStyle=ComboBoxStyle.DropDownList; box.Location=new Point(210,top); box.Size=new Size(460,28); box.BackColor=Color.FromArgb(20,29,43); box.ForeColor=Color.White;
            // Index 0 is the automatic entry; InstallPaper treats an empty text or a text starting
            // with automatisch as a request to look the version up.
            box.Items.AddRange(new object[]{"automatisch (neueste stabile)","1.21","1.22","1.23","1.24","1.25","1.26"}); box.SelectedIndex=0; Controls.Add(box); return box;
        }

        async Task InstallPaper()
        {
            string folder=folderBox.Text.Trim();
            // Only a rooted path passes, so D:\Server is accepted while minecraft-paper alone is
            // rejected; all later file paths are combined from this folder.
            if(folder.Length==0 || !Path.IsPathRooted(folder)) {MessageBox.Show("Bitte einen vollständigen Serverpfad angeben."); return;}
            // Returns silently when the EULA box is unticked, so nothing is written without it.
            if(!eulaBox.Checked) return;
            if(MessageBox.Show("Minecraft-Server installieren?\n\nOrdner: "+folder+"\nRAM: "+minRamBox.Text+" bis "+maxRamBox.Text+"\n\nMit Fortfahren bestätigst du die Minecraft-EULA.","Installation bestätigen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            // Stays disabled for the whole run so a second click cannot start another install into
            // the same folder; the finally block restores it.
            installButton.Enabled=false; status.Text="PaperMC-Daten werden geladen …";
            // The boxes are read here on the UI thread; the worker below uses only these copies.
            string version=versionBox.Text.Trim(), minRam=minRamBox.Text.Trim(), maxRam=maxRamBox.Text.Trim();
            try
            {
                string finalVersion=await Task.Run(()=>{
                    Directory.CreateDirectory(folder);
                    JavaScriptSerializer json=new JavaScriptSerializer();
                    using(WebClient client=PaperClient())
                    {
                        if(version.Length==0 || version.StartsWith("automatisch",StringComparison.OrdinalIgnoreCase))
                        {
                            // Auto mode reads the project document and takes the first version of
                            // the first group in its versions map; a missing key or empty group
                            // throws and lands in the catch below.
                            var projects=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(client.DownloadString(Environment.GetEnvironmentVariable("VELDETO_PAPER_API")??"https://fill.papermc.io/v3/projects/paper"));
                            var versions=(System.Collections.Generic.Dictionary<string,object>)projects["versions"];
                            var firstGroup=System.Linq.Enumerable.First(versions);
                            var firstGroupVersions=(System.Collections.ArrayList)firstGroup.Value;
                            version=Convert.ToString(firstGroupVersions[0]);
                        }
                        string buildsText=client.DownloadString((Environment.GetEnvironmentVariable("VELDETO_PAPER_API")??"https://fill.papermc.io/v3/projects/paper")+"/versions/"+Uri.EscapeDataString(version)+"/builds");
                        System.Collections.IEnumerable builds=(System.Collections.IEnumerable)json.DeserializeObject(buildsText);
                        string downloadUrl=null;
                        // Walks the builds in the order the API returns them and stops at the
                        // first whose channel is STABLE, ignoring case, taking the URL of its
                        // server:default download.
                        foreach(object entry in builds)
                        {
                            var build=(System.Collections.Generic.Dictionary<string,object>)entry;
                            string channel=Convert.ToString(build["channel"]);
                            if(!string.Equals(channel,"STABLE",StringComparison.OrdinalIgnoreCase)) continue;
                            var downloads=(System.Collections.Generic.Dictionary<string,object>)build["downloads"];
                            var server=(System.Collections.Generic.Dictionary<string,object>)downloads["server:default"];
                            downloadUrl=Convert.ToString(server["url"]);
                            break;
                        }
                        // Without a stable build, nothing is downloaded and no eula.txt or
                        // start.bat is written, though the folder already exists.
                        if(downloadUrl==null) throw new InvalidOperationException("Keine stabile Paper-Version für "+version+" gefunden.");
                        client.DownloadFile(downloadUrl,Path.Combine(folder,"paper.jar"));
                    }
                    string eulaPath=Path.Combine(folder,"eula.txt");
                    // Written only after the jar download succeeded: a comment line with the local
                    // timestamp, then eula=true.
                    File.WriteAllText(eulaPath,"# Akzeptiert im VeldeTo Server Manager am "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+Environment.NewLine+"eula=true"+Environment.NewLine,Encoding.UTF8);
                    // The RAM texts are inserted unchanged, so the defaults give java -Xms2G
                    // -Xmx6G; cd /d %~dp0 makes the script run from its own folder wherever it is
                    // launched.
                    string start="@echo off\r\ncd /d \"%~dp0\"\r\njava -Xms"+minRam+" -Xmx"+maxRam+" -XX:+UseG1GC -jar paper.jar --nogui\r\npause\r\n";
                    File.WriteAllText(Path.Combine(folder,"start.bat"),start,Encoding.ASCII);
                    return version;
                });
                versionBox.Text=finalVersion;
                status.Text="Installation abgeschlossen: Minecraft "+finalVersion;
                MessageBox.Show("Minecraft "+finalVersion+" wurde installiert.\n\nServerordner: "+folder+"\nStartdatei: start.bat","Minecraft installiert",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex)
            {
                // Any failure from the lookup, the download or the file writes arrives here
                // through the await and is shown with its message.
                status.Text="Installation fehlgeschlagen.";
                MessageBox.Show(ex.Message,"Minecraft-Installation",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enables the button only if the EULA box is still ticked, in line with the
                // checkbox handler.
                installButton.Enabled=eulaBox.Checked;
            }
        }

        static WebClient PaperClient()
        {
            WebClient client = new WebClient();
            client.Encoding=Encoding.UTF8;
            // Every API request and the jar download made through this client send this fixed user
            // agent.
            client.Headers[HttpRequestHeader.UserAgent]="VeldeTo-ServerManager/1.2 (local Windows desktop application)";
            return client;
        }
    }
}
