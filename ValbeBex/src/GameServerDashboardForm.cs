/*
 * Lists every subfolder of AppPaths.ServerRoot as a grid row, tracking each server's process
 * through a ".manager.pid" file in its folder and its launch settings in ".manager-launch.xml"
 * beside it. Every row action reads the selected row's folder path from the row Tag, so the bulk
 * start and stop loops move the current cell to each row in turn and reuse the single-server
 * methods. Starting builds a ProcessStartInfo chosen by file extension, pipes redirected output
 * into the console box through Append and writes the pid file, which the Exited handler deletes
 * again. A two-second timer rewrites only the status and PID cells, while RefreshServers rebuilds
 * all rows and restores the selection by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValbeBex {
public class GameServerDashboardForm:Form
{
private DataGridView grid;private RichTextBox console;private readonly Color Cyan=Color.FromArgb(0,210,255);
/// <summary>
/// Keyed case-insensitively by full server folder path; starting the same folder again overwrites
/// its entry with the new Process.
/// </summary>
private Label selectionLabel;private Timer timer;private readonly Dictionary<string,Process> managed=new Dictionary<string,Process>(StringComparer.OrdinalIgnoreCase);

public GameServerDashboardForm()
{
 Text="Gameserver Dashboard – VeldeTo Server Manager";Width=1180;Height=760;MinimumSize=new Size(950,620);
 StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(12,18,28);ForeColor=Color.White;Font=new Font("Segoe UI",9F);
 try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
 // BuildInterface has to run first because RefreshServers fills and selects rows in the grid it
 // creates.
 BuildInterface();RefreshServers();
 // A Windows Forms Timer raises Tick on the UI thread, so RefreshStatusOnly can touch grid cells
 // directly every 2000 ms.
 timer=new Timer();timer.Interval=2000;timer.Tick+=delegate{RefreshStatusOnly();};timer.Start();
 FormClosed+=delegate{timer.Dispose();};
}

private void BuildInterface()
{
Label title=new Label();title.Text="GAMESERVER";title.Font=new Font("Segoe UI",20F,FontStyle.Bold);title.ForeColor=Cyan;title.Location=new Point(22,17);title.AutoSize=true;Controls.Add(title);
Panel toolbar=new Panel();toolbar.Location=new Point(24,65);toolbar.Size=new Size(1110,105);toolbar.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;toolbar.BackColor=Color.FromArgb(53,135,187);Controls.Add(toolbar);
Label tool=new Label();tool.Text="Local Instances";tool.Font=new Font("Segoe UI",12F,FontStyle.Bold);tool.Location=new Point(14,10);tool.AutoSize=true;toolbar.Controls.Add(tool);
// The summary text is read once while the form is built and is not refreshed afterwards.
Label sysInfo=new Label();sysInfo.Text=HostSystemInfo.Summary();sysInfo.Location=new Point(735,8);sysInfo.Size=new Size(355,58);sysInfo.TextAlign=ContentAlignment.TopRight;sysInfo.Anchor=AnchorStyles.Top|AnchorStyles.Right;
sysInfo.ForeColor=Color.FromArgb(220,235,245);sysInfo.Font=new Font("Segoe UI",8.5F);toolbar.Controls.Add(sysInfo);

Button refresh=MakeButton("⟳  Refresh",14,48,120);refresh.Click+=delegate{RefreshServers();};toolbar.Controls.Add(refresh);
Button startAll=MakeButton("▶  Start All",144,48,120);startAll.ForeColor=Color.FromArgb(42,219,126);startAll.Click+=async delegate{await StartAllServers();};toolbar.Controls.Add(startAll);
Button stopAll=MakeButton("■  Stop All",274,48,120);stopAll.ForeColor=Color.FromArgb(255,76,96);stopAll.Click+=async delegate{await StopAllServers();};toolbar.Controls.Add(stopAll);
// The grid is rebuilt after the dialog closes, so server folders added while it was open show up
// as rows.
Button update=MakeButton("⬇  Update All",404,48,130);update.Click+=delegate{using(SteamCatalogForm catalog=new SteamCatalogForm(null))catalog.ShowDialog(this);RefreshServers();};toolbar.Controls.Add(update);
Button create=MakeButton("⊕  Create Instance",544,48,165);create.ForeColor=Color.White;create.Click+=delegate{OpenCreateInstance();};toolbar.Controls.Add(create);

Panel createPanel=new Panel();createPanel.Location=new Point(24,185);createPanel.Size=new Size(300,250);createPanel.BackColor=Color.FromArgb(48,99,139);Controls.Add(createPanel);
Button createCard=new Button();createCard.Text="Create Instance\n\n＋";createCard.Dock=DockStyle.Fill;createCard.FlatStyle=FlatStyle.Flat;createCard.FlatAppearance.BorderSize=0;createCard.BackColor=Color.FromArgb(48,99,139);createCard.ForeColor=Color.White;createCard.Font=new Font("Segoe UI",15F);createCard.Cursor=Cursors.Hand;createCard.Click+=delegate{OpenCreateInstance();};createPanel.Controls.Add(createCard);

grid=new DataGridView();grid.Location=new Point(340,185);grid.Size=new Size(794,250);grid.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
grid.BackgroundColor=Color.FromArgb(8,13,21);grid.ForeColor=Color.White;grid.GridColor=Color.FromArgb(40,55,75);grid.BorderStyle=BorderStyle.FixedSingle;
grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AllowUserToResizeRows=false;grid.ReadOnly=true;grid.MultiSelect=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
grid.DefaultCellStyle.BackColor=Color.FromArgb(20,29,43);grid.DefaultCellStyle.ForeColor=Color.White;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(0,90,120);
grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(27,39,57);grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.EnableHeadersVisualStyles=false;
// Column order is relied on elsewhere: index 0 holds the folder name used to restore selection,
// and indexes 1 and 2 are overwritten by RefreshStatusOnly.
grid.Columns.Add("Name","Gameserver");grid.Columns.Add("Status","Status");grid.Columns.Add("Pid","PID");grid.Columns.Add("Port","Port");grid.Columns.Add("Start","Startdatei");
// Fill weights are relative shares and add up to 100, so each is a percentage of the grid width.
grid.Columns[0].FillWeight=31;grid.Columns[1].FillWeight=15;grid.Columns[2].FillWeight=10;grid.Columns[3].FillWeight=12;grid.Columns[4].FillWeight=32;
grid.SelectionChanged+=delegate{UpdateSelection();};Controls.Add(grid);
selectionLabel=new Label();selectionLabel.Text="Kein Gameserver ausgewählt";selectionLabel.Location=new Point(26,449);selectionLabel.Size=new Size(1080,23);selectionLabel.ForeColor=Color.FromArgb(150,165,185);Controls.Add(selectionLabel);
Button start=MakeButton("START",24,478,155);start.ForeColor=Color.FromArgb(42,219,126);start.Click+=async delegate{await StartSelected();};Controls.Add(start);
Button stop=MakeButton("STOPP",190,478,155);stop.ForeColor=Color.FromArgb(255,76,96);stop.Click+=async delegate{await StopSelected();};Controls.Add(stop);
// StopSelected returns true both after a stop and when the server was already off, so the start
// runs in both cases but not after a cancel or failure.
Button restart=MakeButton("NEUSTART",356,478,155);restart.ForeColor=Color.FromArgb(255,178,45);restart.Click+=async delegate{if(await StopSelected())await StartSelected();};Controls.Add(restart);
Button configure=MakeButton("START KONFIGURIEREN",522,478,195);configure.Click+=delegate{ConfigureSelected();};Controls.Add(configure);
Button settings=MakeButton("SETTINGS",728,478,155);settings.Click+=delegate{using(GameSettingsForm form=new GameSettingsForm(GetSelectedName()))form.ShowDialog(this);};Controls.Add(settings);
Button folder=MakeButton("ORDNER / DEINSTALLIEREN",894,478,240);folder.Click+=async delegate{
 string folderPath=GetSelectedPath();
 if(folderPath==null)return;
 // Yes opens the folder in Explorer, No goes to uninstall, and Cancel or closing the box does
 // nothing.
 DialogResult choice=MessageBox.Show("Ja = Ordner öffnen\nNein = Gameserver deinstallieren","Gameserver",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
 if(choice==DialogResult.Yes){Process.Start("explorer.exe",folderPath);}
 else if(choice==DialogResult.No) await UninstallSelected();
};Controls.Add(folder);

console=new RichTextBox();console.Location=new Point(24,530);console.Size=new Size(1110,160);console.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;console.ReadOnly=true;console.BackColor=Color.FromArgb(6,10,16);console.ForeColor=Color.FromArgb(210,225,240);console.Font=new Font("Consolas",9F);console.WordWrap=false;Controls.Add(console);
}

private void OpenCreateInstance() { using(CreateInstanceForm form=new CreateInstanceForm()) form.ShowDialog(this); RefreshServers(); }

private async Task StartAllServers()
{
 // With full-row selection, setting CurrentCell selects that row, which is how StartSelected finds
 // its folder; each start is awaited before the next row is chosen.
 for(int i=0;i<grid.Rows.Count;i++)
 {
  grid.CurrentCell=grid.Rows[i].Cells[0];
  await StartSelected();
 }
 RefreshServers();
}

private async Task StopAllServers()
{
 if(MessageBox.Show("Alle laufenden Gameserver stoppen?","Stop All",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
 for(int i=0;i<grid.Rows.Count;i++)
 {
  grid.CurrentCell=grid.Rows[i].Cells[0];
  // Passing false skips the per-server question because one confirmation was already given; the
  // force-kill prompt can still appear for each server.
  await StopSelected(false);
 }
 RefreshServers();
}

private Button MakeButton(string text,int x,int y,int width)
{ return new Button{Text=text,Location=new Point(x,y),Size=new Size(width,38),FlatStyle=FlatStyle.Flat,FlatAppearance={BorderColor=Cyan},ForeColor=Cyan,BackColor=Color.FromArgb(27,39,57)}; }
private void RefreshServers()
{
 // The selected name is captured before Rows.Clear drops the selection, and CreateDirectory makes
 // sure the root exists so GetDirectories does not throw on first use.
 string selected=GetSelectedName();Directory.CreateDirectory(AppPaths.ServerRoot);grid.Rows.Clear();
 foreach(string dir in Directory.GetDirectories(AppPaths.ServerRoot).OrderBy(x=>Path.GetFileName(x)))
 {
  GameLaunchConfig cfg=LoadLaunchConfig(dir);int pid=ReadPid(dir);bool running=IsPidRunning(pid);
  // Port cell example: Port 27015, Protocol "UDP" and AdditionalPorts "27016" give "27015 UDP ·
  // 27016"; a Port of 0 or less shows "-".
  int idx=grid.Rows.Add(Path.GetFileName(dir),running?"ONLINE":"OFFLINE",running?pid.ToString():"-",cfg.Port>0?cfg.Port+" "+cfg.Protocol+(string.IsNullOrWhiteSpace(cfg.AdditionalPorts)?"":" · "+cfg.AdditionalPorts):"-",string.IsNullOrWhiteSpace(cfg.Executable)?"nicht konfiguriert":cfg.Executable);
  // The Tag keeps the full folder path; every action reads it instead of rebuilding the path from
  // the displayed name.
  grid.Rows[idx].Tag=dir;grid.Rows[idx].Cells[1].Style.ForeColor=running?Color.FromArgb(42,219,126):Color.FromArgb(255,76,96);
 }
 // The previous selection is matched by folder name ignoring case; if nothing matches, the next
 // line falls back to the first row.
 if(selected!=null){foreach(DataGridViewRow row in grid.Rows){if(string.Equals(Convert.ToString(row.Cells[0].Value),selected,StringComparison.OrdinalIgnoreCase)){row.Selected=true;grid.CurrentCell=row.Cells[0];break;}}}
 if(grid.Rows.Count>0 && grid.SelectedRows.Count==0){grid.Rows[0].Selected=true;grid.CurrentCell=grid.Rows[0].Cells[0];}
}
/// <summary>
/// Only the status and PID cells change here, so port or launch file edits appear only after a full
/// RefreshServers.
/// </summary>
private void RefreshStatusOnly(){foreach(DataGridViewRow row in grid.Rows){string path=Convert.ToString(row.Tag);int pid=ReadPid(path);bool running=IsPidRunning(pid);row.Cells[1].Value=running?"ONLINE":"OFFLINE";row.Cells[2].Value=running?pid.ToString():"-";row.Cells[1].Style.ForeColor=running?Color.FromArgb(42,219,126):Color.FromArgb(255,76,96);}}
private void UpdateSelection(){string path=GetSelectedPath();selectionLabel.Text=path==null?"Kein Gameserver ausgewählt":path;}
/// <summary>
/// Returns null before the grid exists or when no row is selected; callers treat null as "nothing
/// to do".
/// </summary>
private string GetSelectedName(){return grid==null||grid.SelectedRows.Count==0?null:Convert.ToString(grid.SelectedRows[0].Cells[0].Value);}
private string GetSelectedPath(){return grid==null||grid.SelectedRows.Count==0?null:Convert.ToString(grid.SelectedRows[0].Tag);}

private async Task StartSelected()
{
 string folder=GetSelectedPath();if(folder==null)return;
 // The running check comes from the pid file on disk, so a server started in an earlier dashboard
 // session is still recognised.
 int pid=ReadPid(folder);if(IsPidRunning(pid)){MessageBox.Show("Dieser Gameserver läuft bereits.");return;}
 GameLaunchConfig cfg=LoadLaunchConfig(folder);
 // If no launch file is set or it no longer exists, the config dialog opens; the start stops on
 // cancel, and otherwise the saved config is read back.
 if(string.IsNullOrWhiteSpace(cfg.Executable) || !File.Exists(Path.Combine(folder,cfg.Executable)))
 {if(!ConfigureSelected())return;cfg=LoadLaunchConfig(folder);}
 string launch=Path.GetFullPath(Path.Combine(folder,cfg.Executable));
 // The {PORT} placeholder is filled only when a port is set; for example "-port {PORT}" with Port
 // 27015 becomes "-port 27015".
 string rendered=cfg.Port>0 ? (cfg.Arguments ?? "").Replace("{PORT}",cfg.Port.ToString()) : cfg.Arguments;
 ProcessStartInfo psi=BuildStartInfo(launch,rendered,folder);
 try
 {
  // EnableRaisingEvents must be true or the Exited handler below never fires.
  Process p=new Process();p.StartInfo=psi;p.EnableRaisingEvents=true;
  // Output and error callbacks run on worker threads, which is why Append marshals back to the UI
  // thread.
  p.OutputDataReceived+=(s,e)=>Append("["+Path.GetFileName(folder)+"] "+e.Data);
  p.ErrorDataReceived+=(s,e)=>Append("["+Path.GetFileName(folder)+"] "+e.Data);
  // Removing the pid file on exit lets the next timer tick show the server as OFFLINE; a file
  // that a restart has meanwhile written for the next process is left alone.
  p.Exited+=delegate{try{if(ReadPid(folder)==p.Id)File.Delete(Path.Combine(folder,".manager.pid"));}catch{}Append("["+Path.GetFileName(folder)+"] Prozess beendet.");};
  // BeginOutputReadLine and BeginErrorReadLine are only valid after Start and depend on the
  // redirection flags set in BuildStartInfo.
  p.Start();p.BeginOutputReadLine();p.BeginErrorReadLine();
  // The pid is written as plain ASCII digits so ReadPid can parse it with int.TryParse.
  File.WriteAllText(Path.Combine(folder,".manager.pid"),p.Id.ToString(),System.Text.Encoding.ASCII);managed[folder]=p;
  // After half a second the status cells are refreshed so the new PID shows up without waiting for
  // the timer.
  Append("["+Path.GetFileName(folder)+"] gestartet, PID "+p.Id);await Task.Delay(500);RefreshStatusOnly();
 }
 catch(Exception ex){MessageBox.Show(ex.Message,"Serverstart fehlgeschlagen",MessageBoxButtons.OK,MessageBoxIcon.Error);}
}

private async Task<bool> StopSelected(bool confirm=true)
{
 string folder=GetSelectedPath();if(folder==null)return false;int pid=ReadPid(folder);
 // Reporting true when the server is already off lets restart and uninstall carry on; Stop All
 // (confirm false) passes over it without a message.
 if(!IsPidRunning(pid)){if(confirm)MessageBox.Show("Dieser Gameserver ist bereits aus.");return true;}
 if(confirm && MessageBox.Show("Gameserver stoppen?\n\n"+Path.GetFileName(folder)+"\nPID: "+pid,"Stopp bestätigen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return false;
 try
 {
  Process p=Process.GetProcessById(pid);Append("["+Path.GetFileName(folder)+"] Stoppsignal wird gesendet …");
  // CloseMainWindow returns false for a process with no main window, as with CreateNoWindow
  // launches, and then the up-to-8-second wait is skipped; the wait runs on a worker thread so the
  // form stays responsive.
  bool closed=p.CloseMainWindow();if(closed)await Task.Run(()=>p.WaitForExit(8000));
  if(!p.HasExited)
  {
   // Declining the forced stop leaves the process running and returns false, so restart and
   // uninstall do not proceed.
   if(MessageBox.Show("Der Server reagiert nicht auf das normale Stoppsignal.\nProzessbaum jetzt beenden?","Stopp erzwingen",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return false;
   // taskkill /T also ends child processes, which matters when the stored pid belongs to cmd.exe
   // or powershell.exe running a script; /F forces termination.
   using(Process kill=Process.Start(new ProcessStartInfo("taskkill.exe","/PID "+pid+" /T /F"){UseShellExecute=false,CreateNoWindow=true}))kill.WaitForExit();
  }
  File.Delete(Path.Combine(folder,".manager.pid"));Append("["+Path.GetFileName(folder)+"] gestoppt.");RefreshStatusOnly();return true;
 }
 catch(Exception ex){MessageBox.Show(ex.Message,"Stoppfehler",MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}
}

private async Task UninstallSelected()
{
 string folder=GetSelectedPath();if(folder==null)return;
 // The folder check runs before any stop or delete, so nothing changes for a folder that fails it.
 if(!GameServerRemoval.IsSafeServerFolder(folder)){MessageBox.Show("Der ausgewählte Ordner liegt nicht sicher im Gameserver-Bereich.","Deinstallation abgebrochen",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
 int pid=ReadPid(folder);
 if(IsPidRunning(pid))
 {
  // Stopping asks for confirmation; if the server is not stopped, the uninstall is abandoned.
  if(!await StopSelected())return;
 }
 DialogResult choice=MessageBox.Show("Gameserver deinstallieren?\n\n"+Path.GetFileName(folder)+"\n"+folder+"\n\nJA: ZIP-Backup erstellen und deinstallieren\nNEIN: ohne Backup deinstallieren\nABBRECHEN: nichts verändern","Gameserver deinstallieren",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning);
 if(choice==DialogResult.Cancel)return;
 try
 {
  // Yes means with backup and No means without; the work runs on a worker thread, and an empty
  // returned string is treated as no backup made.
  string backup=await Task.Run(()=>GameServerRemoval.BackupAndDelete(folder,choice==DialogResult.Yes));
  Append("["+Path.GetFileName(folder)+"] deinstalliert."+(backup.Length>0?" Backup: "+backup:""));RefreshServers();
  MessageBox.Show("Gameserver wurde deinstalliert."+(backup.Length>0?"\n\nBackup:\n"+backup:"\n\nEs wurde kein Backup erstellt."),"Deinstallation abgeschlossen",MessageBoxButtons.OK,MessageBoxIcon.Information);
 }
 catch(Exception ex){MessageBox.Show("Deinstallation fehlgeschlagen:\n"+ex.Message,"Fehler",MessageBoxButtons.OK,MessageBoxIcon.Error);}
}

/// <summary>
/// Returns true only when the dialog ends with OK and the config has been saved; StartSelected uses
/// this to decide whether to continue.
/// </summary>
private bool ConfigureSelected()
{
 string folder=GetSelectedPath();if(folder==null)return false;
 GameLaunchConfig cfg=LoadLaunchConfig(folder);
 using(GameLaunchConfigForm form=new GameLaunchConfigForm(folder,cfg)){
  if(form.ShowDialog(this)!=DialogResult.OK)return false;
  SaveLaunchConfig(folder,form.Result);RefreshServers();return true;
 }
}

/// <summary>
/// Example for a script: launch C:\srv\start.bat with "-x" becomes cmd /c ""C:\srv\start.bat" -x";
/// the outer quote pair survives cmd's quote stripping so paths with spaces still work. For .jar
/// files the configured arguments come before -jar, so they act as JVM options.
/// </summary>
public static ProcessStartInfo BuildStartInfo(string launch,string arguments,string folder)
{
 string ext=Path.GetExtension(launch).ToLowerInvariant();
 ProcessStartInfo psi=new ProcessStartInfo();
 if(ext==".bat" || ext==".cmd"){psi.FileName=Environment.GetEnvironmentVariable("COMSPEC")??"cmd.exe";psi.Arguments="/c \"\""+launch+"\""+" "+arguments+"\"";}
 else if(ext==".ps1"){psi.FileName="powershell.exe";psi.Arguments="-NoProfile -ExecutionPolicy Bypass -File \""+launch+"\"" +" "+arguments;}
 else if(ext==".jar"){psi.FileName="java.exe";psi.Arguments=arguments+" -jar \""+launch+"\""+" --nogui";}
 else{psi.FileName=launch;psi.Arguments=arguments;}
 // UseShellExecute must be false for stdout and stderr redirection to be allowed.
 psi.WorkingDirectory=folder;psi.UseShellExecute=false;psi.RedirectStandardOutput=true;psi.RedirectStandardError=true;psi.CreateNoWindow=true;return psi;
}
private static string ConfigFile(string folder){return Path.Combine(folder,".manager-launch.xml");}
public static GameLaunchConfig LoadLaunchConfig(string folder)
{
 // Both the saved-file and the detected path run GamePortDefaults.Apply; any exception yields an
 // empty config, so a damaged file looks like an unconfigured server.
 try{string file=ConfigFile(folder);if(File.Exists(file)){using(FileStream s=File.OpenRead(file)){GameLaunchConfig cfg=(GameLaunchConfig)new XmlSerializer(typeof(GameLaunchConfig)).Deserialize(s);GamePortDefaults.Apply(folder,cfg);return cfg;}}
  // The detected absolute path is made relative to the folder, e.g. C:\srv\a\bin\Server.exe in
  // folder C:\srv\a becomes "bin\Server.exe".
  string detected=DetectLaunchFile(folder);GameLaunchConfig result=new GameLaunchConfig{Executable=detected==null?"":detected.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar)};GamePortDefaults.Apply(folder,result);return result;
 }catch{return new GameLaunchConfig();}
}
public static void SaveLaunchConfig(string folder,GameLaunchConfig config)
{using(FileStream s=File.Create(ConfigFile(folder)))new XmlSerializer(typeof(GameLaunchConfig)).Serialize(s,config);}
private static string DetectLaunchFile(string folder)
{
 // The fixed script names are checked in this order in the top folder only; after that, the first
 // .exe anywhere below whose name contains "server" or "dedicated" is returned.
 string[] preferred=new string[]{"start.bat","start.cmd","run.bat","start.ps1"};
 foreach(string p in preferred) {string c=Path.Combine(folder,p);if(File.Exists(c))return c;}
 try{return Directory.GetFiles(folder,"*.exe",SearchOption.AllDirectories).Where(x=>{string n=Path.GetFileNameWithoutExtension(x);return n.IndexOf("server",StringComparison.OrdinalIgnoreCase)>=0 || n.IndexOf("dedicated",StringComparison.OrdinalIgnoreCase)>=0;}).FirstOrDefault();}catch{return null;}
}
/// <summary>
/// Returns 0 when the file is missing, unreadable or not a number, or when a process with that
/// number started after the file was written and so only reuses the number of an ended server;
/// IsPidRunning treats 0 as not running. Two seconds of leeway allow for file and process times
/// that are kept less exactly than the few milliseconds between a start and its file.
/// </summary>
public static int ReadPid(string folder){try{string f=Path.Combine(folder,".manager.pid");int pid;if(!File.Exists(f)||!int.TryParse(File.ReadAllText(f),out pid))return 0;try{if(Process.GetProcessById(pid).StartTime>File.GetLastWriteTime(f).AddSeconds(2))return 0;}catch{}return pid;}catch{return 0;}}
/// <summary>
/// GetProcessById throws when no process has that id, and the catch turns this into false.
/// </summary>
public static bool IsPidRunning(int pid){if(pid<=0)return false;try{return !Process.GetProcessById(pid).HasExited;}catch{return false;}}
/// <summary>
/// Calls from worker threads re-post themselves with BeginInvoke; each line gets an HH:mm:ss
/// prefix, and the caret is moved to the end so the box scrolls to the newest output. Once the
/// dashboard is closed, the output of servers that go on running is dropped.
/// </summary>
private void Append(string text){if(string.IsNullOrEmpty(text)||console.IsDisposed)return;if(console.InvokeRequired){try{console.BeginInvoke((MethodInvoker)delegate{Append(text);});}catch(InvalidOperationException){}return;}console.AppendText("["+DateTime.Now.ToString("HH:mm:ss")+"] "+text+Environment.NewLine);console.SelectionStart=console.TextLength;console.ScrollToCaret();}
}
}
