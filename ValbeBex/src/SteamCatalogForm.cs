/*
 * Shows a searchable tile list of dedicated game servers built from a fixed list, using cover
 * images loaded from a disk cache at startup and then fetched again in the background. Selecting a
 * tile fills the app ID and install-folder boxes in the side panel. The install, update,
 * open-folder and uninstall buttons read only those boxes, so a typed ID or path works the same as
 * a selected one. Installing first makes sure the downloader exists, runs it in a modal progress
 * dialog, then looks for the server executable and writes a start batch file and launch config.
 * The online refresh checks each store ID, writes the list to a JSON cache and redraws the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValbeBex
{
    public class SteamCatalogForm : Form
    {
        /// <summary>
        /// Read by ApplyFilter on the UI thread and by GenerateCovers and FetchAndMergeGames on
        /// worker threads; the shown code assigns it only once, in the constructor.
        /// </summary>
        private List<SteamGame> games;
        private ListView list;
        /// <summary>
        /// Keys are store app IDs as strings, plus "default"; ApplyFilter picks a tile's key from
        /// this list, so a cover shows up only after an entry with that key is added.
        /// </summary>
        private ImageList covers;
        private TextBox searchBox;
        private TextBox appIdBox;
        private TextBox installBox;
        private Label detail;
        private Button installButton;
        private Button updateButton;

        private readonly Color Background = Color.FromArgb(12,18,28);
        private readonly Color PanelColor = Color.FromArgb(20,29,43);
        private readonly Color Cyan = Color.FromArgb(0,210,255);
        private readonly Color Muted = Color.FromArgb(150,165,185);
        private readonly string SteamRoot = AppPaths.ServerRoot;
        /// <summary>
        /// The executable lives in a fixed subfolder of the manager directory; EnsureSteamCmd
        /// downloads and unpacks it there when the file is missing.
        /// </summary>
        private readonly string SteamCmd = Path.Combine(AppPaths.ManagerDirectory,"SteamCMD","steamcmd.exe");
        private readonly string CacheFile = Path.Combine(AppPaths.ManagerDirectory,"steam-catalog-cache.json");
        /// <summary>
        /// Holds one JPEG per store app ID, named "&lt;id&gt;.jpg"; LoadCachedCovers relies on that
        /// name to rebuild the image keys.
        /// </summary>
        private readonly string CoverFolder = Path.Combine(AppPaths.ManagerDirectory,"steam-covers");

        /// <summary>
        /// The order matters: games must be filled before BuildInterface, because setting
        /// searchBox.Text raises TextChanged, which runs ApplyFilter over games. The explicit
        /// ApplyFilter afterwards is still needed, because with no initial search the text never
        /// changes and the list would stay empty.
        /// </summary>
        public SteamCatalogForm(string initialSearch = null)
        {
            Text = "SteamCMD Gameserver-Katalog – VeldeTo";
            Width = 1120;
            Height = 760;
            MinimumSize = new Size(900,620);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Background;
            ForeColor = Color.White;
            Font = new Font("Segoe UI",9);
            try{Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}

            games = BuiltInGames();
            // Created up front so the default path placed in the install box already exists.
            Directory.CreateDirectory(SteamRoot);
            BuildInterface();
            if(!string.IsNullOrWhiteSpace(initialSearch))searchBox.Text=initialSearch;
            ApplyFilter();
            BeginLoadCovers();
        }

        private void BuildInterface()
        {
            Label title=new Label();title.Text="STEAMCMD GAMESERVER-KATALOG";title.Font=new Font("Segoe UI",20,FontStyle.Bold);title.ForeColor=Cyan;title.Location=new Point(22,18);title.AutoSize=true;Controls.Add(title);
            Label hint=new Label();hint.Text="Installierbare Dedicated Server – Spiele werden erst nach Bestätigung heruntergeladen.";hint.ForeColor=Muted;hint.Location=new Point(25,58);hint.AutoSize=true;Controls.Add(hint);

            // Every keystroke clears and rebuilds the whole list through ApplyFilter.
            searchBox=new TextBox();searchBox.Location=new Point(25,88);searchBox.Size=new Size(440,28);searchBox.BackColor=PanelColor;searchBox.ForeColor=Color.White;searchBox.BorderStyle=BorderStyle.FixedSingle;searchBox.TextChanged+=delegate{ApplyFilter();};Controls.Add(searchBox);
            Label searchHint=new Label();searchHint.Text="Suche nach Spiel oder App-ID";searchHint.ForeColor=Muted;searchHint.Location=new Point(475,91);searchHint.AutoSize=true;Controls.Add(searchHint);

            Button refresh=MakeButton("ONLINE-DATEN AKTUALISIEREN",805,82,270);
            // RefreshOnline catches its own exceptions and restores the button in its finally
            // block, so this async handler does not let errors escape to the message loop.
            refresh.Click+=async delegate{await RefreshOnline(refresh);};Controls.Add(refresh);

            // Cached covers are added before the list is bound, so the first ApplyFilter can
            // already show disk images instead of the default tile.
            covers=new ImageList();covers.ImageSize=new Size(184,69);covers.ColorDepth=ColorDepth.Depth32Bit;covers.Images.Add("default",MakeDefaultCover());LoadCachedCovers();

            // Each item's Tag holds its SteamGame, which SelectGame reads back; MultiSelect is
            // off, so SelectedItems has at most one entry.
            list=new ListView();list.Location=new Point(25,130);list.Size=new Size(700,545);list.Anchor=(AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left);list.BackColor=Color.FromArgb(8,13,21);list.ForeColor=Color.White;list.BorderStyle=BorderStyle.FixedSingle;list.View=View.Tile;list.TileSize=new Size(325,88);list.LargeImageList=covers;list.HideSelection=false;list.MultiSelect=false;list.SelectedIndexChanged+=delegate{SelectGame();};Controls.Add(list);

            Panel panel=new Panel();panel.Location=new Point(745,130);panel.Size=new Size(330,545);panel.Anchor=(AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right);panel.BackColor=PanelColor;Controls.Add(panel);
            detail=new Label();detail.Text="Ein Spiel auswählen";detail.Font=new Font("Segoe UI",12,FontStyle.Bold);detail.Location=new Point(20,20);detail.Size=new Size(290,100);panel.Controls.Add(detail);

            AddLabel(panel,"SteamCMD App-ID",20,130);appIdBox=AddBox(panel,"",20,152,290);
            AddLabel(panel,"Installationsordner",20,195);installBox=AddBox(panel,SteamRoot,20,217,290);
            // Both action buttons stay disabled until a tile is selected; InstallOrUpdate
            // re-enables them in its finally block whatever the outcome.
            installButton=MakeButton("INSTALLIEREN / VALIDIEREN",20,275,290);installButton.Enabled=false;
            installButton.Click+=async delegate{await InstallOrUpdate(true);};panel.Controls.Add(installButton);
            updateButton=MakeButton("UPDATE",20,323,290);updateButton.Enabled=false;
            updateButton.Click+=async delegate{await InstallOrUpdate(false);};panel.Controls.Add(updateButton);
            // Explorer opens only when the folder in the box exists; otherwise the click does
            // nothing.
            Button folder=MakeButton("ORDNER ÖFFNEN",20,371,290);folder.Click+=delegate{if(Directory.Exists(installBox.Text))System.Diagnostics.Process.Start("explorer.exe",installBox.Text);};panel.Controls.Add(folder);
            Button uninstall=MakeButton("GAMESERVER DEINSTALLIEREN",20,419,290);uninstall.ForeColor=Color.FromArgb(255,76,96);uninstall.Click+=async delegate{await UninstallCatalogServer();};panel.Controls.Add(uninstall);
            Label warning=new Label();warning.Text="Hinweis:\nEinige Server verlangen einen Steam-Login oder eine gültige Spielelizenz. Der Manager speichert keine Zugangsdaten.";warning.ForeColor=Muted;warning.Location=new Point(20,470);warning.Size=new Size(290,65);panel.Controls.Add(warning);
        }

        private static void AddLabel(Control parent,string text,int x,int y){Label l=new Label();l.Text=text;l.ForeColor=Color.FromArgb(150,165,185);l.Location=new Point(x,y);l.AutoSize=true;parent.Controls.Add(l);}
        private TextBox AddBox(Control parent,string text,int x,int y,int width){TextBox t=new TextBox();t.Text=text;t.Location=new Point(x,y);t.Size=new Size(width,28);t.BackColor=Background;t.ForeColor=Color.White;t.BorderStyle=BorderStyle.FixedSingle;parent.Controls.Add(t);return t;}
        private Button MakeButton(string text,int x,int y,int width){return new Button{Text=text,Location=new Point(x,y),Size=new Size(width,36),FlatStyle=FlatStyle.Flat,FlatAppearance={BorderColor=Cyan},ForeColor=Cyan,BackColor=Color.FromArgb(27,39,57)};}
        /// <summary>
        /// Drawn at the same 184x69 size as covers.ImageSize, so the list never has to scale the
        /// fallback image.
        /// </summary>
        private Bitmap MakeDefaultCover(){Bitmap bmp=new Bitmap(184,69);using(Graphics g=Graphics.FromImage(bmp)){g.Clear(Color.FromArgb(15,25,40));using(Brush brush=new SolidBrush(Cyan))g.DrawString("STEAM\nSERVER",new Font("Segoe UI",12,FontStyle.Bold),brush,43,13);}return bmp;}

        private void ApplyFilter()
        {
            // Guards calls made before BuildInterface has assigned the list.
            if(list==null)return;
            string query=searchBox.Text.Trim();
            list.BeginUpdate();list.Items.Clear();
            // An empty query keeps every game. Otherwise a game matches if its name contains the
            // query, ignoring case, or if its app ID's digits contain it. For example, "val"
            // matches by name, and "8966" matches the ID 896660 as a substring.
            IEnumerable<SteamGame> filtered=games.Where(delegate(SteamGame value){return query.Length==0||value.Name.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0||value.AppId.ToString().Contains(query);});
            foreach(SteamGame game in filtered.OrderBy(x=>x.Name))
            {
                ListViewItem item=new ListViewItem(game.Name);item.SubItems.Add("App-ID "+game.AppId+" · "+game.Platforms);item.Tag=game;
                // A game whose cover has not been cached or downloaded yet falls back to the
                // "default" image.
                item.ImageKey=covers.Images.ContainsKey(game.StoreAppId.ToString())?game.StoreAppId.ToString():"default";
                list.Items.Add(item);
            }
            // BeginUpdate/EndUpdate batch the clear and refill into one redraw instead of one per
            // item.
            list.EndUpdate();
        }

        private void SelectGame()
        {
            if(list.SelectedItems.Count==0)return;
            SteamGame game=(SteamGame)list.SelectedItems[0].Tag;
            appIdBox.Text=game.AppId.ToString();
            // Builds the folder from the game's Slug under the server root, replacing any path
            // typed earlier.
            installBox.Text=Path.Combine(SteamRoot,game.Slug);
            detail.Text=game.Name+"\n\nApp-ID: "+game.AppId+"\nSysteme: "+game.Platforms+"\nLogin: "+(game.Anonymous?"anonym möglich":"Steam-Konto erforderlich");
            installButton.Enabled=true;updateButton.Enabled=true;
        }

        /// <summary>
        /// Fire-and-forget: callers do not wait for it. GenerateCovers swallows errors per game, so
        /// a failed download leaves that tile on the default image.
        /// </summary>
        private async void BeginLoadCovers()
        {
            Directory.CreateDirectory(CoverFolder);
            await System.Threading.Tasks.Task.Run(new Action(GenerateCovers));
        }

        private void LoadCachedCovers()
        {
            if(!Directory.Exists(CoverFolder))return;
            // Only .jpg files are read. Image.FromFile keeps the file locked until it is disposed,
            // so each image is copied into a resized Bitmap and the source is disposed at once. An
            // unreadable file is skipped.
            foreach(string file in Directory.GetFiles(CoverFolder,"*.jpg"))
            {
                try
                {
                    string key=Path.GetFileNameWithoutExtension(file);
                    using(Image source=Image.FromFile(file))
                    covers.Images.Add(key,new Bitmap(source,covers.ImageSize));
                }
                catch{}
            }
        }

        private async System.Threading.Tasks.Task RefreshOnline(Button button)
        {
            button.Enabled=false;button.Text="WIRD GELADEN …";
            try
            {
                // The store checks run on a worker thread. The await resumes on the UI thread,
                // which is what lets the following lines touch the file, the list and the message
                // box.
                int count=await System.Threading.Tasks.Task.Run(new Func<int>(FetchAndMergeGames));
                System.Web.Script.Serialization.JavaScriptSerializer serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
                // The full list, built-in entries included, is written as UTF-8 JSON, overwriting
                // the previous cache.
                File.WriteAllText(CacheFile,serializer.Serialize(games),System.Text.Encoding.UTF8);
                // Starts another background pass that downloads every cover again, including ones
                // already present.
                ApplyFilter();BeginLoadCovers();
                // count is how many store responses contained their own ID; games.Count is the
                // total number of catalog entries. The two can differ.
                MessageBox.Show(count+" Steam-Spiele online geprüft; "+games.Count+" Dedicated-Server-Einträge sind verfügbar.\n\nWeitere SteamCMD-App-IDs können rechts direkt eingegeben werden.","Online-Daten",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex){MessageBox.Show("Online-Katalog konnte nicht geladen werden:\n"+ex.Message,"Steam-Katalog",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{button.Enabled=true;button.Text="ONLINE-DATEN AKTUALISIEREN";}
        }

        private async System.Threading.Tasks.Task InstallOrUpdate(bool validate)
        {
            int appId;
            // Text that is not numeric, and zero or negative IDs, stop here before anything is
            // confirmed or downloaded.
            if(!int.TryParse(appIdBox.Text.Trim(),out appId)||appId<=0){MessageBox.Show("Bitte eine gültige SteamCMD App-ID eingeben.");return;}
            string target=installBox.Text.Trim();
            // An empty folder box ends the method without a message.
            if(target.Length==0)return;
            if(MessageBox.Show((validate?"Installieren/validieren":"Aktualisieren")+"?\n\nApp-ID: "+appId+"\nOrdner: "+target,"SteamCMD bestätigen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;

            installButton.Enabled=false;updateButton.Enabled=false;
            try
            {
                // Throws when the user declines the download or extraction fails; the catch below
                // turns that into an error box, so nothing is installed.
                await EnsureSteamCmd();
                Directory.CreateDirectory(target);
                // ShowDialog blocks until the progress window closes. The start file is only
                // looked for after that.
                using(SteamProgressForm progress=new SteamProgressForm(SteamCmd,target,appId,validate)) progress.ShowDialog(this);
                // An empty result means no server executable was found, which selects the warning
                // branch below.
                string startFile=CreateAutomaticStartFile(target,appId);
                if(startFile.Length>0)MessageBox.Show("SteamCMD-Vorgang abgeschlossen.\n\nAutomatische Startdatei:\n"+startFile+"\n\nDas Dashboard-Startprofil wurde eingerichtet.","Startdatei erstellt",MessageBoxButtons.OK,MessageBoxIcon.Information);
                else MessageBox.Show("SteamCMD-Vorgang abgeschlossen, aber es wurde noch keine ausführbare Serverdatei gefunden. Bitte die Installation prüfen oder den Start im Dashboard konfigurieren.","Startdatei nicht erstellt",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            catch(Exception ex){MessageBox.Show(ex.Message,"SteamCMD-Fehler",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{installButton.Enabled=true;updateButton.Enabled=true;}
        }

        /// <summary>
        /// Finds the server executable, writes start-manager.bat next to it if none exists yet, and
        /// points the folder's launch config at that batch file. It returns the batch path, or ""
        /// when the folder or executable is missing.
        /// </summary>
        private static string CreateAutomaticStartFile(string target,int appId)
        {
            if(!Directory.Exists(target))return "";
            string starter=Path.Combine(target,"start-manager.bat");
            string executable=FindServerExecutable(target,appId);
            if(executable.Length==0)return "";
            // FindServerExecutable only returns paths under target, so cutting the prefix gives a
            // relative path. For example, target "D:\Server\rust" and
            // "D:\Server\rust\RustDedicated.exe" give "\RustDedicated.exe", trimmed to
            // "RustDedicated.exe".
            string relative=executable.Substring(target.Length).TrimStart(Path.DirectorySeparatorChar);
            GameLaunchConfig config=GameServerDashboardForm.LoadLaunchConfig(target);
            // Port defaults are applied first so config.Port is known before the {PORT}
            // placeholder is replaced. If the port stays 0, the placeholder remains in the
            // arguments as literal text.
            GamePortDefaults.Apply(target,config);
            string launchArguments=DefaultStartArguments(appId);
            if(config.Port>0)launchArguments=launchArguments.Replace("{PORT}",config.Port.ToString());
            // An existing batch file is never overwritten, so hand edits survive reinstalls; the
            // config below is still pointed at it.
            if(!File.Exists(starter))
            {
                // "cd /d %~dp0" switches to the batch file's own folder so the relative executable
                // path resolves. The server's exit code is passed back through exit /b.
                string batch="@echo off\r\ntitle VeldeTo Gameserver - "+appId+"\r\ncd /d \"%~dp0\"\r\necho Starte Gameserver (Steam App-ID "+appId+")...\r\n\""+relative+"\" "+launchArguments+"\r\nset EXITCODE=%ERRORLEVEL%\r\necho Gameserver beendet. Exitcode: %EXITCODE%\r\nexit /b %EXITCODE%\r\n";
                // Encoding.Default is the system ANSI code page, which cmd.exe expects for batch
                // files.
                File.WriteAllText(starter,batch,System.Text.Encoding.Default);
            }
            // The arguments are now built into the batch file, so the config runs the batch with
            // none; defaults are applied again after this change.
            config.Executable="start-manager.bat";
            config.Arguments="";
            GamePortDefaults.Apply(target,config);
            GameServerDashboardForm.SaveLaunchConfig(target,config);
            return starter;
        }

        /// <summary>
        /// Tries a per-app list of known file names. Each candidate is checked first as a direct
        /// path, then by file name anywhere below target. If none matches, the fallback takes any
        /// .exe whose name contains "server" or "dedicated" and picks the shortest full path, so a
        /// top-level "XServer.exe" beats "bin\x64\XServer.exe". Returns "" when nothing fits.
        /// </summary>
        private static string FindServerExecutable(string target,int appId)
        {
            string[] candidates;
            switch(appId)
            {
                case 739590:candidates=new[]{"EcoServer.exe"};break;
                case 1948160:candidates=new[]{"bin\\win_x64\\eurotrucks2_server.exe","eurotrucks2_server.exe"};break;
                case 258550:candidates=new[]{"RustDedicated.exe"};break;
                case 896660:candidates=new[]{"valheim_server.exe"};break;
                case 1690800:candidates=new[]{"FactoryServer.exe"};break;
                case 2394010:candidates=new[]{"PalServer.exe"};break;
                case 376030:candidates=new[]{"ShooterGame\\Binaries\\Win64\\ShooterGameServer.exe"};break;
                case 2278520:candidates=new[]{"enshrouded_server.exe"};break;
                case 1829350:candidates=new[]{"VRisingServer.exe"};break;
                case 380870:candidates=new[]{"StartServer64.bat","ProjectZomboid64.exe"};break;
                case 443030:candidates=new[]{"ConanSandboxServer.exe"};break;
                case 298740:candidates=new[]{"DedicatedServer64\\SpaceEngineersDedicated.exe","SpaceEngineersDedicated.exe"};break;
                case 302550:candidates=new[]{"acServer.exe"};break;
                case 556450:candidates=new[]{"TheForestDedicatedServer.exe"};break;
                case 1110390:candidates=new[]{"Unturned.exe"};break;
                // IDs not listed here get generic names, which the recursive search can find in
                // any subfolder.
                default:candidates=new[]{"srcds.exe","server.exe","dedicated.exe"};break;
            }
            foreach(string relative in candidates)
            {
                string direct=Path.Combine(target,relative);
                if(File.Exists(direct))return direct;
                try
                {
                    // The recursive search matches on the file name alone, dropping the
                    // candidate's subfolders. A folder that cannot be read makes GetFiles throw,
                    // and the catch moves on to the next candidate.
                    string nested=Directory.GetFiles(target,Path.GetFileName(relative),SearchOption.AllDirectories).FirstOrDefault();
                    if(nested!=null)return nested;
                }
                catch{}
            }
            try
            {
                return Directory.GetFiles(target,"*.exe",SearchOption.AllDirectories)
                    .Where(delegate(string x){string name=Path.GetFileNameWithoutExtension(x).ToLowerInvariant();return name.Contains("server")||name.Contains("dedicated");})
                    .OrderBy(delegate(string x){return x.Length;}).FirstOrDefault() ?? "";
            }
            catch{return "";}
        }

        /// <summary>
        /// Returns the command-line arguments for the server start line. {PORT} is a placeholder
        /// that CreateAutomaticStartFile replaces with the configured port; IDs not listed get no
        /// arguments.
        /// </summary>
        private static string DefaultStartArguments(int appId)
        {
            switch(appId)
            {
                case 740:return "-dedicated -usercon +map de_dust2";
                case 232250:return "-console -game tf +map ctf_2fort";
                case 4020:return "-console -game garrysmod +map gm_construct";
                case 222860:return "-console -game left4dead2 +map c1m1_hotel";
                case 258550:return "-batchmode +server.port {PORT}";
                case 896660:return "-nographics -batchmode -port {PORT} -name \"VeldeTo Valheim\" -world \"Dedicated\"";
                case 2394010:return "-useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS";
                case 1690800:return "-log -unattended";
                case 376030:return "TheIsland?listen?SessionName=VeldeTo -server -log";
                case 233780:return "-port={PORT} -config=server.cfg";
                case 380870:return "-nosteam";
                default:return "";
            }
        }

        /// <summary>
        /// The checks run in order: the folder must exist, GameServerRemoval.IsSafeServerFolder
        /// must accept it, and the PID recorded for it must not belong to a running process. Only
        /// then is the user asked.
        /// </summary>
        private async System.Threading.Tasks.Task UninstallCatalogServer()
        {
            string target=installBox.Text.Trim();
            if(!Directory.Exists(target)){MessageBox.Show("Dieser Gameserver ist nicht installiert.");return;}
            if(!GameServerRemoval.IsSafeServerFolder(target))
            {
                MessageBox.Show("Aus Sicherheitsgründen kann hier nur ein Serverordner innerhalb von „Server“ deinstalliert werden.","Deinstallation abgebrochen",MessageBoxButtons.OK,MessageBoxIcon.Error);
                return;
            }
            int pid=GameServerDashboardForm.ReadPid(target);
            if(GameServerDashboardForm.IsPidRunning(pid))
            {
                MessageBox.Show("Der Gameserver läuft noch. Bitte zuerst im Dashboard stoppen und dort deinstallieren.","Server läuft",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            // Yes means back up and then delete, No means delete without a backup, and Cancel
            // leaves everything as it is.
            DialogResult choice=MessageBox.Show("Gameserver deinstallieren?\n\n"+target+
                "\n\nJA: ZIP-Backup erstellen und deinstallieren\nNEIN: ohne Backup deinstallieren\nABBRECHEN: nichts verändern",
                "Gameserver deinstallieren",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning);
            if(choice==DialogResult.Cancel)return;
            try
            {
                // The backup and delete run on a worker thread, so the form stays responsive while
                // large folders are zipped. An empty return string means no backup file was
                // created.
                string backup=await System.Threading.Tasks.Task.Run(new Func<string>(delegate{return GameServerRemoval.BackupAndDelete(target,choice==DialogResult.Yes);}));
                MessageBox.Show("Gameserver wurde deinstalliert."+(backup.Length>0?"\n\nBackup:\n"+backup:""),"Fertig",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"Deinstallation fehlgeschlagen",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns at once when the executable exists. Otherwise it asks the user, downloads the
        /// archive, extracts it and deletes it on a worker thread. A refusal, a download or
        /// extraction error, or a missing executable afterwards all end in an exception.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureSteamCmd()
        {
            if(File.Exists(SteamCmd))return;
            if(MessageBox.Show("SteamCMD ist noch nicht installiert. Jetzt von Valve herunterladen?","SteamCMD",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)
                throw new InvalidOperationException("SteamCMD wurde nicht installiert.");
            string folder=Path.GetDirectoryName(SteamCmd);
            string zip=Path.Combine(folder,"steamcmd.zip");
            Directory.CreateDirectory(folder);
            await System.Threading.Tasks.Task.Run(new Action(delegate
            {
                // The archive is saved into the target folder and deleted after extraction.
                using(System.Net.WebClient client=new System.Net.WebClient())client.DownloadFile(Environment.GetEnvironmentVariable("VELDETO_STEAMCMD_ZIP")??"https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip",zip);
                System.IO.Compression.ZipFile.ExtractToDirectory(zip,folder);File.Delete(zip);
            }));
            // Confirms that the archive really contained the executable at the expected path
            // before any caller tries to run it.
            if(!File.Exists(SteamCmd))throw new FileNotFoundException("steamcmd.exe wurde nicht gefunden.");
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_'. For example, "Eco Server!" becomes "EcoServer".
        /// A value with none of these becomes "steam-server".
        /// </summary>
        private static string SafeSlug(string value)
        {
            string slug=new string(value.Where(delegate(char c){return char.IsLetterOrDigit(c)||c=='-'||c=='_';}).ToArray());
            return slug.Length==0?"steam-server":slug;
        }

        /// <summary>
        /// Returns a new list on every call, so callers can change it freely. Every entry here
        /// passes true as its last argument, which SelectGame shows as anonymous login being
        /// possible.
        /// </summary>
        public static List<SteamGame> BuiltInGames()
        {
            return new List<SteamGame>
            {
                new SteamGame(740,730,"Counter-Strike 2 Dedicated Server","counter-strike-2","Windows/Linux",true),
                new SteamGame(232250,440,"Team Fortress 2 Dedicated Server","team-fortress-2","Windows/Linux",true),
                new SteamGame(4020,4000,"Garry's Mod Dedicated Server","garrys-mod","Windows/Linux",true),
                new SteamGame(222860,550,"Left 4 Dead 2 Dedicated Server","left-4-dead-2","Windows/Linux",true),
                new SteamGame(258550,252490,"Rust Dedicated Server","rust","Windows/Linux",true),
                new SteamGame(294420,251570,"7 Days to Die Dedicated Server","7-days-to-die","Windows/Linux",true),
                new SteamGame(233780,107410,"Arma 3 Dedicated Server","arma-3","Windows/Linux",true),
                new SteamGame(376030,346110,"ARK: Survival Evolved Dedicated Server","ark-survival-evolved","Windows/Linux",true),
                new SteamGame(896660,892970,"Valheim Dedicated Server","valheim","Windows/Linux",true),
                new SteamGame(1690800,526870,"Satisfactory Dedicated Server","satisfactory","Windows/Linux",true),
                new SteamGame(380870,108600,"Project Zomboid Dedicated Server","project-zomboid","Windows/Linux",true),
                new SteamGame(343050,322330,"Don't Starve Together Dedicated Server","dont-starve-together","Windows/Linux",true),
                new SteamGame(443030,440900,"Conan Exiles Dedicated Server","conan-exiles","Windows/Linux",true),
                new SteamGame(1829350,1604030,"V Rising Dedicated Server","v-rising","Windows/Linux",true),
                new SteamGame(2394010,1623730,"Palworld Dedicated Server","palworld","Windows/Linux",true),
                new SteamGame(403240,393380,"Squad Dedicated Server","squad","Windows/Linux",true),
                new SteamGame(232130,232090,"Killing Floor 2 Dedicated Server","killing-floor-2","Windows/Linux",true),
                new SteamGame(1110390,304930,"Unturned Dedicated Server","unturned","Windows/Linux",true),
                new SteamGame(556450,242760,"The Forest Dedicated Server","the-forest","Windows",true),
                new SteamGame(298740,244850,"Space Engineers Dedicated Server","space-engineers","Windows",true),
                new SteamGame(302550,244210,"Assetto Corsa Dedicated Server","assetto-corsa","Windows",true),
                new SteamGame(223350,221100,"DayZ Dedicated Server","dayz","Windows",true),
                new SteamGame(2278520,1203620,"Enshrouded Dedicated Server","enshrouded","Windows/Linux",true),
                new SteamGame(1948160,227300,"Euro Truck Simulator 2 Dedicated Server","euro-truck-simulator-2","Windows/Linux",true),
                new SteamGame(739590,382310,"Eco Dedicated Server","eco","Windows/Linux",true)
            };
        }

        /// <summary>
        /// Runs on a worker thread. It takes one game per positive StoreAppId, downloads its header
        /// image, scales it to the list size and saves it as "&lt;id&gt;.jpg" for the next start.
        /// It then hands the bitmap to the UI thread through BeginInvoke, because ImageList and
        /// ListView must only be changed there. Any failure skips that game.
        /// </summary>
        private void GenerateCovers()
        {
            foreach(SteamGame game in games.Where(delegate(SteamGame x){return x.StoreAppId>0;}).GroupBy(delegate(SteamGame x){return x.StoreAppId;}).Select(delegate(IGrouping<int,SteamGame> x){return x.First();}))
            {
                try{
                string url=(Environment.GetEnvironmentVariable("VELDETO_STEAM_COVERS")??"https://cdn.cloudflare.steamstatic.com/steam/apps/")+game.StoreAppId+"/header.jpg";
                byte[] data;using(System.Net.WebClient client=new System.Net.WebClient())data=client.DownloadData(url);
                using(MemoryStream stream=new MemoryStream(data))using(Image source=Image.FromStream(stream))
                {
                    Bitmap cover=new Bitmap(source,covers.ImageSize);
                    try{cover.Save(Path.Combine(CoverFolder,game.StoreAppId+".jpg"),System.Drawing.Imaging.ImageFormat.Jpeg);}catch{}
                    this.BeginInvoke((MethodInvoker)delegate{
                        string key=game.StoreAppId.ToString();
                        // Skips IDs already loaded from the disk cache or an earlier pass, then
                        // redraws the list so tiles pick up the new key. That means one full
                        // redraw per downloaded cover. A cover that is not added is released.
                        if(!covers.Images.ContainsKey(key))covers.Images.Add(key,cover);else cover.Dispose();
                        ApplyFilter();
                    });
                }
                }catch{}
            }
        }

        /// <summary>
        /// Runs on a worker thread and sends one store request per distinct positive StoreAppId. It
        /// counts the responses whose top-level JSON object has a key equal to that ID. Network or
        /// parse errors skip the game. The games list itself is left unchanged.
        /// </summary>
        private int FetchAndMergeGames()
        {
            int matched=0;
            System.Web.Script.Serialization.JavaScriptSerializer serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
            foreach(SteamGame game in games.Where(delegate(SteamGame x){return x.StoreAppId>0;}).GroupBy(delegate(SteamGame x){return x.StoreAppId;}).Select(delegate(IGrouping<int,SteamGame> x){return x.First();}))
            {
                try
                {
                    using(System.Net.WebClient client=new System.Net.WebClient())
                    {
                        client.Encoding=System.Text.Encoding.UTF8;
                        string json=client.DownloadString((Environment.GetEnvironmentVariable("VELDETO_STEAM_STORE_API")??"https://store.steampowered.com/api/appdetails?appids=")+game.StoreAppId);
                        Dictionary<string,object> data=serializer.Deserialize<Dictionary<string,object>>(json);
                        if(data.ContainsKey(game.StoreAppId.ToString()))matched++;
                    }
                }
                catch{}
            }
            return matched;
        }
    }
}
