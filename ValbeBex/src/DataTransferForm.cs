/*
 * Builds a dialog whose two buttons start async actions that do their file work on a thread-pool
 * task, so the form stays responsive. Export writes the config file, the catalog cache, the app-id
 * list and the covers folder into one new ZIP, plus the whole server root when the checkbox is
 * set, and ends with a small info entry. Folder import copies one chosen folder into the server
 * root under its own sanitized name, zipping any existing target into Import-Backups first.
 * PerformImport handles a whole archive: it extracts into a temp staging folder, backs up the
 * current data, then copies over. All these paths share AddFile, AddDirectory and MergeDirectory,
 * which silently skip missing sources.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

#pragma warning disable 0168, 0219

namespace ValbeBex
{
    public class DataTransferForm : Form
    {
        /// <summary>
        /// Accent colour shared by the title, the button borders and the button text.
        /// </summary>
        private readonly Color Cyan = Color.FromArgb(0, 210, 255);
        /// <summary>
        /// Read on the UI thread before the background task starts, never inside it.
        /// </summary>
        private CheckBox includeServers;
        private Label status;

        public DataTransferForm()
        {
            Text = "Managerdaten importieren und exportieren";
            Width = 700; Height = 430;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(12,18,28); ForeColor = Color.White;
            Font = new Font("Segoe UI",9);
            // Extracting the executable's icon can throw; the form then keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            var title = new Label { Text="IMPORT / EXPORT", Font=new Font("Segoe UI",20,FontStyle.Bold), ForeColor=Cyan, Location=new Point(25,22), AutoSize=true };
            Controls.Add(title);
            var text = new Label {
                Text="Exportiert Einstellungen, Katalog, Cover und optional Gameserver als ZIP.\nZum Importieren einfach den Ordner mit den Serverdaten auswählen.",
                ForeColor=Color.FromArgb(150,165,185), Location=new Point(28,70), Size=new Size(625,48)
            };
            Controls.Add(text);
            includeServers = new CheckBox { Text="Komplette Gameserver aus dem Ordner „Server“ mit exportieren", Location=new Point(30,135), Size=new Size(610,28), ForeColor=Color.White };
            Controls.Add(includeServers);
            var exp = MakeButton("DATEN EXPORTIEREN", 30, 190);
            // ExportData catches failures of the archive work itself and reports them in the
            // status label and a message box.
            exp.Click += async delegate { await ExportData(); };
            Controls.Add(exp);
            var imp = MakeButton("DATEN IMPORTIEREN", 350, 190);
            imp.Click += async delegate { await ImportServerFolder(); };
            Controls.Add(imp);
            status = new Label { Location=new Point(30,255), Size=new Size(610,80), ForeColor=Color.FromArgb(150,165,185), Text="Bereit." };
            Controls.Add(status);
        }

        /// <summary>
        /// Both buttons are 280 wide and placed at x 30 and 350, so they sit side by side.
        /// </summary>
        private Button MakeButton(string text,int x,int y){return new Button{Text=text,Location=new Point(x,y),Size=new Size(280,42),FlatStyle=FlatStyle.Flat,
            FlatAppearance={BorderColor=Cyan},ForeColor=Cyan,BackColor=Color.FromArgb(27,39,57)};}

        private async Task ExportData()
        {
            using(var dialog=new SaveFileDialog())
            {
                dialog.Title="Managerdaten exportieren";
                dialog.Filter="ZIP-Archiv (*.zip)|*.zip";
                // The timestamp uses dashes and an underscore because colons are not allowed in
                // Windows file names.
                dialog.FileName="VeldeTo-Server-Manager-Export-"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+".zip";
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                status.Text="Export wird erstellt …";
                // Copied into a local so the background delegate never reads the checkbox control.
                bool servers=includeServers.Checked;
                try
                {
                    await Task.Run(delegate{
                        // FileMode.Create replaces any existing file at the chosen path.
                        using(var stream=new FileStream(dialog.FileName,FileMode.Create))
                        using(var archive=new ZipArchive(stream,ZipArchiveMode.Create))
                        {
                            // Entry names sit flat at the archive root and are the same names
                            // PerformImport looks for; AddFile skips sources that do not exist, so
                            // the archive holds only what is present.
                            AddFile(archive,ConfigStore.ConfigFile,"manager-config.xml");
                            AddFile(archive,Path.Combine(AppPaths.ManagerDirectory,"steam-catalog-cache.json"),"steam-catalog-cache.json");
                            AddFile(archive,Path.Combine(AppPaths.ManagerDirectory,"STEAMCMD-APP-IDS.txt"),"STEAMCMD-APP-IDS.txt");
                            AddDirectory(archive,Path.Combine(AppPaths.ManagerDirectory,"steam-covers"),"steam-covers");
                            // Server files go under the "Server/" prefix, which PerformImport
                            // checks to decide whether to back up and merge the server root.
                            if(servers)AddDirectory(archive,AppPaths.ServerRoot,"Server");
                            // Written last; disposing the writer closes the entry stream before
                            // the archive itself is disposed and finished.
                            var meta=archive.CreateEntry("EXPORT-INFO.txt");
                            using(var writer=new StreamWriter(meta.Open(),Encoding.UTF8))
                            {
                                writer.WriteLine("VeldeTo Server Manager Datenexport");
                                writer.WriteLine("Version: 1.4.1");
                                writer.WriteLine("Erstellt: "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                writer.WriteLine("Gameserver enthalten: "+(servers?"Ja":"Nein"));
                            }
                        }
                    });
                    // Runs on the UI thread again because await resumes on the captured Windows
                    // Forms context.
                    status.Text="Export erfolgreich: "+dialog.FileName;
                    MessageBox.Show("Datenexport erfolgreich erstellt:\n"+dialog.FileName,"Export",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex)
                {
                    status.Text="Export fehlgeschlagen.";
                    MessageBox.Show(ex.Message,"Exportfehler",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        private async Task ImportServerFolder()
        {
            using(var folder=new FolderBrowserDialog())
            {
                folder.Description="Ordner auswählen, der die Gameserver-Daten enthält";
                folder.ShowNewFolderButton=false;
                if(folder.ShowDialog(this)!=DialogResult.OK)return;
                // Trailing separators are trimmed so GetFileName returns the last folder name,
                // e.g. "D:\Games\MyServer\" gives "MyServer". A drive root such as "D:\" trims to
                // "D:", whose file name is empty, so the check below rejects it.
                string source=Path.GetFullPath(folder.SelectedPath).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
                string name=Path.GetFileName(source);
                if(string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Der gewählte Ordner besitzt keinen gültigen Namen.");
                    return;
                }
                // Every invalid file-name character becomes '-', so the target is one folder
                // directly under the server root.
                foreach(char invalid in Path.GetInvalidFileNameChars())name=name.Replace(invalid,'-');
                string target=Path.Combine(AppPaths.ServerRoot,name);
                // Stops a folder from being imported onto itself or into a folder inside it, such as
                // the server root itself; the comparison ignores case, as Windows paths do.
                if(string.Equals(source,Path.GetFullPath(target).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)||Path.GetFullPath(target).StartsWith(source+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Dieser Serverordner befindet sich bereits im Manager.");
                    return;
                }
                // Counts files in all subfolders; the number is shown in the confirmation, and an
                // empty tree aborts.
                int count;
                try{count=Directory.GetFiles(source,"*",SearchOption.AllDirectories).Length;}
                catch(Exception ex){MessageBox.Show(ex.Message,"Ordnerimport fehlgeschlagen",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
                if(count==0)
                {
                    MessageBox.Show("Der ausgewählte Ordner enthält keine Serverdateien.");
                    return;
                }
                // Only drives the dialog text; the background task checks Directory.Exists again
                // before backing up.
                bool exists=Directory.Exists(target);
                var confirm=MessageBox.Show("Serverordner importieren?\n\nQuelle: "+source+"\nZiel: "+target+"\nDateien: "+count+
                    (exists?"\n\nDer Zielordner existiert bereits und wird vorher gesichert.":"")+"\n\nFortfahren?",
                    "Import bestätigen",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
                if(confirm!=DialogResult.Yes)return;
                status.Text="Serverordner wird importiert …";
                try
                {
                    // The task returns the backup path, or null when there was no existing target
                    // to back up.
                    var backup=await Task.Run(delegate{
                        string backupFile=null;
                        if(Directory.Exists(target))
                        {
                            string backupDir=Path.Combine(AppPaths.ManagerDirectory,"Import-Backups");
                            Directory.CreateDirectory(backupDir);
                            // CreateNew throws rather than overwrite an existing file of that
                            // name, and since the backup runs before the merge, nothing has been
                            // copied at that point.
                            backupFile=Path.Combine(backupDir,name+"-vor-import-"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+".zip");
                            using(var stream=new FileStream(backupFile,FileMode.CreateNew))
                            using(var zip=new ZipArchive(stream,ZipArchiveMode.Create))
                            {
                                // Entries are rooted at the sanitized name, so the backup holds
                                // "name/relative/path" entries.
                                AddDirectory(zip,target,name);
                            }
                        }
                        // Merges rather than replaces: target files the source lacks stay, and
                        // files with the same name are overwritten.
                        MergeDirectory(source,target);
                        return backupFile;
                    });
                    status.Text="Import erfolgreich: "+target;
                    MessageBox.Show("Serverdaten wurden importiert.\n\nZielordner:\n"+target+
                        (backup==null?"":"\n\nSicherung:\n"+backup),"Import",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex)
                {
                    status.Text="Import abgebrochen.";
                    MessageBox.Show(ex.Message,"Ordnerimport fehlgeschlagen",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Returns the path of the backup taken before anything is overwritten; the GUID in the
        /// staging name keeps concurrent runs apart.
        /// </summary>
        private static string PerformImport(string archiveFile)
        {
            string staging=Path.Combine(Path.GetTempPath(),"MetroManagerImport-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // Datei zunächst komplett öffnen. Vorhandene Manager-/Server-Dateien
                // werden erst geändert, wenn das Archiv wirklich lesbar ist.
                using(var archive=ZipFile.OpenRead(archiveFile))
                {
                    foreach(ZipArchiveEntry entry in archive.Entries)
                    {
                        // Entry names use '/', turned into the local separator; GetFullPath
                        // resolves ".." segments, so the prefix test below sees the real
                        // destination.
                        string destination=Path.GetFullPath(Path.Combine(staging,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
                        // The trailing separator keeps a sibling such as the staging path followed
                        // by "x" from passing the prefix test.
                        string root=Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                        if(!destination.StartsWith(root,StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Unsicherer ZIP-Pfad erkannt: "+entry.FullName);
                        // Names ending in a slash are directory entries, which are created but
                        // have nothing to extract.
                        if(entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))Directory.CreateDirectory(destination);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            entry.ExtractToFile(destination,true);
                        }
                    }
                }
                string backupDir=Path.Combine(AppPaths.ManagerDirectory,"Import-Backups");
                Directory.CreateDirectory(backupDir);
                string backup=Path.Combine(backupDir,"vor-import-"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+".zip");
                // The server root is backed up only when the archive brings a Server folder,
                // because only then is it touched.
                CreateCurrentDataBackup(backup,Directory.Exists(Path.Combine(staging,"Server")));
                // A file missing from the archive leaves the current one unchanged.
                CopyImportedFile(staging,"manager-config.xml",ConfigStore.ConfigFile);
                CopyImportedFile(staging,"steam-catalog-cache.json",Path.Combine(AppPaths.ManagerDirectory,"steam-catalog-cache.json"));
                CopyImportedFile(staging,"STEAMCMD-APP-IDS.txt",Path.Combine(AppPaths.ManagerDirectory,"STEAMCMD-APP-IDS.txt"));
                MergeDirectory(Path.Combine(staging,"steam-covers"),Path.Combine(AppPaths.ManagerDirectory,"steam-covers"));
                MergeDirectory(Path.Combine(staging,"Server"),AppPaths.ServerRoot);
                return backup;
            }
            finally
            {
                // Cleanup errors are swallowed so they do not replace the return value or the
                // exception already in flight.
                try{Directory.Delete(staging,true);}catch{ }
            }
        }

        /// <summary>
        /// Uses the same entry layout as the export, so the backup is itself in the format
        /// PerformImport reads.
        /// </summary>
        private static void CreateCurrentDataBackup(string target,bool includeServers)
        {
            using(var stream=new FileStream(target,FileMode.CreateNew))
            using(var zip=new ZipArchive(stream,ZipArchiveMode.Create))
            {
                AddFile(zip,ConfigStore.ConfigFile,"manager-config.xml");
                AddFile(zip,Path.Combine(AppPaths.ManagerDirectory,"steam-catalog-cache.json"),"steam-catalog-cache.json");
                AddFile(zip,Path.Combine(AppPaths.ManagerDirectory,"STEAMCMD-APP-IDS.txt"),"STEAMCMD-APP-IDS.txt");
                AddDirectory(zip,Path.Combine(AppPaths.ManagerDirectory,"steam-covers"),"steam-covers");
                if(includeServers)AddDirectory(zip,AppPaths.ServerRoot,"Server");
            }
        }

        /// <summary>
        /// Does nothing when the staging folder lacks the file; otherwise it creates the
        /// destination folder and overwrites the file.
        /// </summary>
        private static void CopyImportedFile(string staging,string relative,string destination)
        {
            string source=Path.Combine(staging,relative);
            if(!File.Exists(source))return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source,destination,true);
        }

        /// <summary>
        /// Relative paths come from cutting off the source prefix: with source "C:\A", the file
        /// "C:\A\sub\f.txt" gives "\sub\f.txt", then "sub\f.txt" after trimming, so it lands at
        /// destination\sub\f.txt. Folders are created first, so empty folders are copied too.
        /// </summary>
        private static void MergeDirectory(string source,string destination)
        {
            if(!Directory.Exists(source))return;
            Directory.CreateDirectory(destination);
            foreach(string folder in Directory.GetDirectories(source,"*",SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(destination,folder.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));
            foreach(string file in Directory.GetFiles(source,"*",SearchOption.AllDirectories))
            {
                string target=Path.Combine(destination,file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file,target,true);
            }
        }

        /// <summary>
        /// A missing source file adds no entry and raises no error.
        /// </summary>
        private static void AddFile(ZipArchive archive,string source,string entry){if(File.Exists(source))archive.CreateEntryFromFile(source,entry,CompressionLevel.Optimal);}
        private static void AddDirectory(ZipArchive archive,string source,string root)
        {
            if(!Directory.Exists(source))return;
            foreach(string file in Directory.GetFiles(source,"*",SearchOption.AllDirectories))
            {
                // Uses the same prefix cut as MergeDirectory; backslashes become '/' because ZIP
                // entry names use forward slashes. Empty folders produce no entries.
                string relative=file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
                archive.CreateEntryFromFile(file,root+"/"+relative.Replace('\\','/'),CompressionLevel.Optimal);
            }
        }
    }
}
