/*
 * Two dialogs and a helper manage game servers kept as subfolders of AppPaths.ServerRoot.
 * GameLaunchConfigForm edits a GameLaunchConfig for one server folder, checks that the start file
 * lies inside that folder, and builds Result. If the user agrees, it then calls
 * FirewallManager.UpdateRule, which removes and re-adds inbound netsh rules through one elevated
 * cmd.exe. GameSettingsForm lists the servers and each server's editable text files, loads one
 * file into the editor and saves it with a timestamped backup. Its state moves in order: LoadFiles
 * sets selectedServer, OpenSelectedFile then sets selectedFile, and SaveSelectedFile relies on
 * both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValbeBex
{
    public class GameLaunchConfigForm : Form
    {
        /// <summary>
        /// Stays null until Save passes validation; a caller should read it only after the dialog
        /// returns OK.
        /// </summary>
        public GameLaunchConfig Result { get; private set; }
        private readonly string folder;
        private TextBox executableBox;
        private TextBox argumentsBox;
        private NumericUpDown portBox;
        private ComboBox protocolBox;
        private CheckBox firewallBox;
        /// <summary>
        /// originalPort and originalAdditionalPorts let Save keep the extra ports only while the
        /// main port is unchanged: original 27015 with extras "27016" keeps "27016" if 27015 is
        /// saved again, and saving 27020 clears the extras.
        /// </summary>
        private int originalPort;
        private string originalAdditionalPorts;

        public GameLaunchConfigForm(string serverFolder, GameLaunchConfig current)
        {
            folder = serverFolder;
            originalPort = current.Port;
            originalAdditionalPorts = current.AdditionalPorts ?? "";
            Text = "Serverstart konfigurieren – " + Path.GetFileName(folder); Width = 760; Height = 430;
            StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(12,18,28); ForeColor = Color.White; Font = new Font("Segoe UI", 9F);
            Label l1 = new Label(); l1.Text = "Startdatei"; l1.Location = new Point(25,30); l1.Size = new Size(130,24); Controls.Add(l1);
            executableBox = AddBox(current.Executable, 155, 27, 480);
            Button b = new Button(); b.Text = "…"; b.Location = new Point(645,26); b.Size = new Size(55,29); b.Click += delegate { Browse(); }; Controls.Add(b);
            Label l2 = new Label(); l2.Text = "Argumente"; l2.Location = new Point(25,88); l2.Size = new Size(130,24); Controls.Add(l2);
            argumentsBox = AddBox(current.Arguments, 155, 85, 545);
            Label l3 = new Label(); l3.Text = "Serverport"; l3.Location = new Point(25,140); l3.Size = new Size(130,24); Controls.Add(l3);
            // A stored port outside 0–65535 (say 70000 or -1) is shown as 0, because assigning a
            // Value outside Minimum/Maximum would throw.
            portBox = new NumericUpDown(); portBox.Location = new Point(155,137); portBox.Size = new Size(150,28); portBox.Minimum = 0; portBox.Maximum = 65535; portBox.Value = current.Port >= 0 && current.Port <= 65535 ? current.Port : 0; portBox.BackColor = Color.FromArgb(20,29,43); portBox.ForeColor = Color.White; Controls.Add(portBox);
            // An unknown stored protocol falls back to "TCP/UDP". DropDownList allows only these
            // three strings, which are exactly the ones FirewallManager accepts.
            protocolBox = new ComboBox(); protocolBox.DropDownStyle = ComboBoxStyle.DropDownList; protocolBox.Items.AddRange(new object[] {"TCP/UDP","TCP","UDP"}); protocolBox.Location = new Point(320,137); protocolBox.Size = new Size(150,28); protocolBox.SelectedItem = protocolBox.Items.Contains(current.Protocol) ? current.Protocol : "TCP/UDP"; Controls.Add(protocolBox);
            // Ticked by default only when a port is already configured; port 0 means no port.
            firewallBox = new CheckBox(); firewallBox.Text = "Windows-Firewallregel automatisch erstellen/aktualisieren"; firewallBox.Location = new Point(155,177); firewallBox.Size = new Size(520,28); firewallBox.Checked = current.Port > 0; firewallBox.ForeColor = Color.White; Controls.Add(firewallBox);
            Label extra = new Label(); extra.Text = string.IsNullOrWhiteSpace(current.AdditionalPorts) ? "Keine weiteren Standardports hinterlegt." : "Weitere Ports: " + current.AdditionalPorts; extra.ForeColor = Color.FromArgb(255,178,45); extra.Location = new Point(155,207); extra.Size = new Size(520,22); Controls.Add(extra);
            Label note = new Label(); note.Text = "Unterstützt werden EXE, BAT, CMD, PS1 und JAR. Mit {PORT} wird der gewählte Port in den Startargumenten eingesetzt. Die Routerweiterleitung ist nicht Bestandteil der Windows-Firewallregel."; note.ForeColor = Color.FromArgb(150,165,185); note.Location = new Point(25,225); note.Size = new Size(675,62); Controls.Add(note);
            Button save = new Button(); save.Text = "SPEICHERN"; save.Location = new Point(545,325); save.Size = new Size(155,36); save.FlatStyle = FlatStyle.Flat; save.ForeColor = Color.FromArgb(0,210,255); save.Click += delegate { Save(); }; Controls.Add(save);
        }
        private TextBox AddBox(string value, int x, int y, int width) { TextBox b = new TextBox(); b.Text = value ?? ""; b.Location = new Point(x,y); b.Size = new Size(width,28); b.BackColor = Color.FromArgb(20,29,43); b.ForeColor = Color.White; b.BorderStyle = BorderStyle.FixedSingle; Controls.Add(b); return b; }
        private void Browse()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.InitialDirectory = folder; d.Filter = "Startdateien|*.exe;*.bat;*.cmd;*.ps1;*.jar|Alle Dateien|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The trailing separator stops a sibling folder from passing the prefix test: for
                // folder C:\S\Game, the file C:\S\Game2\a.exe does not start with "C:\S\Game\".
                string full = Path.GetFullPath(d.FileName), root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("Die Startdatei muss im Gameserverordner liegen."); return; }
                // Stores the path relative to the server folder: folder "C:\S\Game" with file
                // "C:\S\Game\bin\srv.exe" gives "bin\srv.exe".
                executableBox.Text = full.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar);
            }
        }
        /// <summary>
        /// The text box can be typed into freely, so the path is checked again here. GetFullPath
        /// resolves "..\" segments before the prefix test, and Path.Combine returns a rooted entry
        /// unchanged, so it is rejected if it lies outside the folder.
        /// </summary>
        private void Save()
        {
            string exe = executableBox.Text.Trim(), full = Path.GetFullPath(Path.Combine(folder, exe)), root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) { MessageBox.Show("Bitte eine gültige Startdatei im Gameserverordner auswählen."); return; }
            Result = new GameLaunchConfig { Executable = full.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar), Arguments = argumentsBox.Text.Trim(), Port = (int)portBox.Value, Protocol = Convert.ToString(protocolBox.SelectedItem), AdditionalPorts = (int)portBox.Value == originalPort ? originalAdditionalPorts : "" };
            // The firewall step runs only when the box is ticked and a real port (above 0) is set,
            // and even then only after the user confirms.
            if (firewallBox.Checked && Result.Port > 0)
            {
                DialogResult ask = MessageBox.Show("Windows-Firewallregel für Port " + Result.Port + " (" + Result.Protocol + ") erstellen oder aktualisieren?\n\nWindows zeigt dafür eine Administratorabfrage.", "Portfreigabe", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ask == DialogResult.Yes)
                {
                    // A firewall failure, including a declined administrator prompt, is only
                    // reported. Execution then continues, so the configuration is still returned.
                    try { FirewallManager.UpdateRule(Path.GetFileName(folder), Result); }
                    catch (Exception ex) { MessageBox.Show("Die Startkonfiguration wird gespeichert, aber die Firewallregel konnte nicht erstellt werden:\n\n" + ex.Message, "Firewall", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            }
            // Setting DialogResult closes the modal form. Validation failures return before this
            // point, so the form stays open for correction.
            DialogResult = DialogResult.OK;
        }
    }
    /// <summary>
    /// Turns a launch configuration into Windows inbound firewall rules, one per protocol, named
    /// after the server.
    /// </summary>
    public static class FirewallManager
    {
        public static void UpdateRule(string serverName, GameLaunchConfig config)
        {
            // Port 0 is valid in the dialog but not for a rule, so only 1–65535 get past this
            // check.
            if (config.Port < 1 || config.Port > 65535) throw new ArgumentOutOfRangeException("Port");
            // Keeps only letters, digits, spaces, hyphens and underscores, so quotes, ampersands
            // and similar characters never reach the cmd command line. For example, "My Server!&x"
            // becomes "My Serverx". A null name, or one left empty after filtering, becomes
            // "Gameserver".
            string safe = new string((serverName ?? "Gameserver").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray()).Trim();
            if (safe.Length == 0) safe = "Gameserver";
            List<string> protocols = new List<string>();
            // "TCP/UDP" expands to two separate rules, because each netsh rule takes a single
            // protocol.
            if (config.Protocol == "TCP/UDP") { protocols.Add("TCP"); protocols.Add("UDP"); }
            else if (config.Protocol == "TCP" || config.Protocol == "UDP") protocols.Add(config.Protocol);
            else throw new InvalidOperationException("Ungültiges Netzwerkprotokoll.");
            List<string> commands = new List<string>();
            foreach (string protocol in protocols)
            {
                // The rule name is fixed per server and protocol, for example "VeldeTo Valheim
                // UDP". Deleting it first means a repeat run replaces the rule instead of adding a
                // duplicate. The delete's output is discarded, and it may fail harmlessly when no
                // such rule exists yet. The name is in plain quotes, which cmd hands on to netsh as
                // they are, so its spaces stay inside the one value.
                string rule = "VeldeTo " + safe + " " + protocol;
                commands.Add("netsh advfirewall firewall delete rule name=\"" + rule + "\" >nul 2>&1");
                commands.Add("netsh advfirewall firewall add rule name=\"" + rule + "\" dir=in action=allow protocol=" + protocol + " localport=" + config.Port + " profile=any");
            }
            // The commands are joined with " & ", so each one runs whatever the previous one
            // returned. Verb "runas" needs UseShellExecute and raises the UAC prompt once for the
            // whole chain. The exit code therefore comes from the last command, the final add.
            ProcessStartInfo p = new ProcessStartInfo("cmd.exe", "/c \"" + string.Join(" & ", commands.ToArray()) + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            // Blocks the calling UI thread until cmd finishes. A nonzero exit code becomes an
            // exception, which the dialog's Save catches and reports.
            using (Process proc = Process.Start(p)) { proc.WaitForExit(); if (proc.ExitCode != 0) throw new InvalidOperationException("Windows meldet Fehlercode " + proc.ExitCode + "."); }
        }
    }
    /// <summary>
    /// Text editor for a server's configuration files. Saving goes through a backup copy and a
    /// temporary file, never writing straight over the original.
    /// </summary>
    public class GameSettingsForm : Form
    {
        private ComboBox serverBox;
        private ListBox fileList;
        private RichTextBox editor;
        private Label pathLabel;
        private Label status;
        private string selectedServer;
        /// <summary>
        /// The full path of the file currently in the editor. It is null whenever nothing is
        /// loaded, which makes SaveSelectedFile do nothing.
        /// </summary>
        private string selectedFile;
        private static readonly Color Cyan = Color.FromArgb(0, 210, 255);
        /// <summary>
        /// Compared against the lower-cased extension, so ".INI" matches ".ini".
        /// </summary>
        private readonly string[] AllowedExtensions = new string[] { ".cfg", ".conf", ".config", ".ini", ".json", ".xml", ".yaml", ".yml", ".properties", ".txt", ".toml", ".lua", ".bat", ".cmd", ".ps1", ".sh" };

        public GameSettingsForm(string preferredServer = null)
        {
            Text = "Gameserver-Einstellungen – VeldeTo Server Manager";
            Width = 1120; Height = 750; MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(12, 18, 28); ForeColor = Color.White; Font = new Font("Segoe UI", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildInterface();
            // The servers must be loaded before preferredServer can be matched. Selecting it
            // raises SelectedIndexChanged, which loads that server's files.
            LoadServers();
            if (!string.IsNullOrEmpty(preferredServer) && serverBox.Items.Contains(preferredServer)) serverBox.SelectedItem = preferredServer;
        }

        private void BuildInterface()
        {
            Label title = new Label(); title.Text = "GAMESERVER-EINSTELLUNGEN"; title.Font = new Font("Segoe UI", 20, FontStyle.Bold); title.ForeColor = Cyan; title.Location = new Point(22, 18); title.AutoSize = true; Controls.Add(title);
            Label serverLabel = new Label(); serverLabel.Text = "Gameserver:"; serverLabel.Location = new Point(25, 72); serverLabel.AutoSize = true; Controls.Add(serverLabel);
            serverBox = new ComboBox(); serverBox.DropDownStyle = ComboBoxStyle.DropDownList; serverBox.Location = new Point(115, 68); serverBox.Size = new Size(380, 28); serverBox.BackColor = Color.FromArgb(20, 29, 43); serverBox.ForeColor = Color.White;
            serverBox.SelectedIndexChanged += delegate(object s, EventArgs e) { LoadFiles(); };
            Controls.Add(serverBox);
            Button refresh = MakeButton("AKTUALISIEREN", 510, 66, 150); refresh.Click += delegate(object s, EventArgs e) { LoadServers(); }; Controls.Add(refresh);

            fileList = new ListBox(); fileList.Location = new Point(25, 115); fileList.Size = new Size(330, 550); fileList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left; fileList.BackColor = Color.FromArgb(8, 13, 21); fileList.ForeColor = Color.White; fileList.BorderStyle = BorderStyle.FixedSingle;
            // Picking a file loads it at once, replacing any unsaved text in the editor.
            fileList.SelectedIndexChanged += delegate(object s, EventArgs e) { OpenSelectedFile(); };
            Controls.Add(fileList);
            pathLabel = new Label(); pathLabel.Text = "Keine Datei ausgewählt"; pathLabel.Location = new Point(375, 115); pathLabel.Size = new Size(700, 24); pathLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; pathLabel.ForeColor = Color.FromArgb(150, 165, 185); Controls.Add(pathLabel);
            editor = new RichTextBox(); editor.Location = new Point(375, 145); editor.Size = new Size(700, 470); editor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; editor.BackColor = Color.FromArgb(7, 11, 17); editor.ForeColor = Color.FromArgb(220, 232, 244); editor.Font = new Font("Consolas", 10F); editor.BorderStyle = BorderStyle.FixedSingle; editor.AcceptsTab = true; editor.WordWrap = false; editor.Enabled = false; Controls.Add(editor);
            Button save = MakeButton("SPEICHERN", 875, 630, 200); save.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; save.Click += delegate(object s, EventArgs e) { SaveSelectedFile(); }; Controls.Add(save);
            // Rereads the current file from disk, discarding edits made in the editor.
            Button reload = MakeButton("NEU LADEN", 660, 630, 200); reload.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; reload.Click += delegate(object s, EventArgs e) { OpenSelectedFile(); }; Controls.Add(reload);
            status = new Label(); status.Text = "Es werden nur unterstützte Text-Konfigurationen angezeigt."; status.Location = new Point(375, 640); status.Size = new Size(270, 45); status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; status.ForeColor = Color.FromArgb(150, 165, 185); Controls.Add(status);
        }

        private Button MakeButton(string text, int x, int y, int width)
        {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(width, 36); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Cyan; b.ForeColor = Cyan; b.BackColor = Color.FromArgb(27, 39, 57);
            return b;
        }
        private void LoadServers()
        {
            // The selection is remembered by folder name, so a refresh keeps the same server
            // selected if it still exists.
            string previous = serverBox.SelectedItem == null ? null : serverBox.SelectedItem.ToString();
            // Creating the root first means GetDirectories does not throw on a fresh installation.
            Directory.CreateDirectory(AppPaths.ServerRoot);
            serverBox.Items.Clear();
            foreach (string dir in Directory.GetDirectories(AppPaths.ServerRoot).OrderBy(x => Path.GetFileName(x)))
                serverBox.Items.Add(Path.GetFileName(dir));
            if (previous != null && serverBox.Items.Contains(previous)) serverBox.SelectedItem = previous;
            else if (serverBox.Items.Count > 0) serverBox.SelectedIndex = 0;
            else { fileList.Items.Clear(); editor.Clear(); editor.Enabled = false; status.Text = "Noch kein Gameserver im Ordner „Server“ vorhanden."; }
        }
        private void LoadFiles()
        {
            // The editor and selectedFile are reset before the new list is built, so Save cannot
            // write the previous server's file.
            fileList.Items.Clear(); editor.Clear(); editor.Enabled = false; selectedFile = null;
            if (serverBox.SelectedItem == null) return;
            selectedServer = Path.Combine(AppPaths.ServerRoot, serverBox.SelectedItem.ToString());
            // Searches every readable subfolder, keeps only files accepted by IsEditableFile and
            // sorts them by full path.
            foreach (string file in ReadableFiles(selectedServer).Where(IsEditableFile).OrderBy(x => x))
            {
                // The list shows paths relative to the server folder; OpenSelectedFile rebuilds
                // the full path from them.
                fileList.Items.Add(file.Substring(selectedServer.Length).TrimStart(Path.DirectorySeparatorChar));
            }
            status.Text = fileList.Items.Count + " bearbeitbare Konfigurationsdateien gefunden.";
        }
        /// <summary>
        /// All files below the folder; a subfolder that can't be read, or that disappears meanwhile,
        /// is left out with everything under it.
        /// </summary>
        private static IEnumerable<string> ReadableFiles(string folder)
        {
            string[] files, folders;
            try { files = Directory.GetFiles(folder); folders = Directory.GetDirectories(folder); } catch (Exception) { return new string[0]; }
            return files.Concat(folders.SelectMany(ReadableFiles));
        }
        private bool IsEditableFile(string file)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                // Files over 2 MiB (2,097,152 bytes) are hidden to keep the RichTextBox
                // responsive.
                if (info.Length > 2 * 1024 * 1024) return false;
                // Hides this tool's own backups, so older copies never show up as files to edit.
                if (file.Replace(Path.DirectorySeparatorChar, '\\').IndexOf("\\.manager-backups\\", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                return AllowedExtensions.Contains(info.Extension.ToLowerInvariant());
            }
            catch { return false; }
        }
        private void OpenSelectedFile()
        {
            if (fileList.SelectedItem == null || string.IsNullOrEmpty(selectedServer)) return;
            // The list entry is combined with the server folder and checked against it again, and
            // the method returns silently if the file has since vanished.
            string file = Path.GetFullPath(Path.Combine(selectedServer, fileList.SelectedItem.ToString()));
            string root = Path.GetFullPath(selectedServer).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) return;
            try
            {
                // Read as UTF-8; a byte-order mark, if present, is honoured and does not appear in
                // the text.
                editor.Text = File.ReadAllText(file, Encoding.UTF8);
                selectedFile = file; editor.Enabled = true; pathLabel.Text = file; status.Text = "Datei geladen.";
            }
            catch (Exception ex) { editor.Enabled = false; status.Text = "Lesefehler: " + ex.Message; }
        }
        /// <summary>
        /// Steps run in a fixed order: confirm, copy the current file into the backup, write the
        /// new text to a temporary file, then swap it in. If any step fails, the original file
        /// stays as it was.
        /// </summary>
        private void SaveSelectedFile()
        {
            if (string.IsNullOrEmpty(selectedFile) || !File.Exists(selectedFile)) return;
            if (MessageBox.Show("Änderungen speichern?\n\n" + selectedFile + "\n\nDie bisherige Datei wird vorher gesichert.", "Gameserver-Konfiguration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                string backupRoot = Path.Combine(selectedServer, ".manager-backups");
                string relative = selectedFile.Substring(selectedServer.Length).TrimStart(Path.DirectorySeparatorChar);
                // The backup mirrors the file's relative path under a per-save timestamp folder;
                // for example, cfg\server.ini goes to
                // .manager-backups\<yyyy-MM-dd_HH-mm-ss>\cfg\server.ini.
                string backup = Path.Combine(backupRoot, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), relative);
                // Overwrite is false, so a second save of the same file within the same second
                // raises an error rather than replacing the earlier backup.
                Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(selectedFile, backup, false);
                string temp = selectedFile + ".manager.tmp";
                // Written as UTF-8 without a byte-order mark. The temporary file sits next to the
                // target, so File.Replace works within one volume.
                File.WriteAllText(temp, editor.Text, new UTF8Encoding(false));
                // File.Replace moves the temporary file over the original and consumes it. Its
                // backup argument is null because a backup has already been made above.
                File.Replace(temp, selectedFile, null);
                status.Text = "Gespeichert. Sicherung: " + backup;
                MessageBox.Show("Konfiguration gespeichert.\n\nSicherung:\n" + backup, "Gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { status.Text = "Speicherfehler: " + ex.Message; MessageBox.Show(ex.Message, "Speicherfehler", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
