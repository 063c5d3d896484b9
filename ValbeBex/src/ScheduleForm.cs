/*
 * Lets the user pick a server folder under the server root and register or remove two daily
 * scheduled tasks for it through schtasks.exe: a restart task and a backup task. Each task runs
 * this same executable with --scheduled-restart or --scheduled-backup and the server's full folder
 * path. Task names are a fixed prefix plus the filtered folder name, so enabling, disabling and
 * status lookup for one server all reach the same task. Only the restart task also leaves a text
 * marker in the schedule folder. ShowSavedSchedule reads that marker back to show the status and
 * preselect the saved time whenever the selected server changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValbeBex
{
    public class ScheduleForm : Form
    {
        /// <summary>
        /// The prefixes keep this tool's restart and backup tasks apart from each other and from
        /// other scheduled tasks.
        /// </summary>
        private const String RestartTaskPrefix = "VeldeTo-Restart-";
        private const String BackupTaskPrefix = "VeldeTo-Backup-";
        private ComboBox serverBox, timeBox, backupTimeBox;
        private Label status;

        public ScheduleForm()
        {
            Text = "VeldeTo – Automatischer Gameserver-Neustart";
            Width = 680; Height = 520;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(10,17,27);
            ForeColor = Color.White;
            Font = new Font("Segoe UI",10);

            Controls.Add(new Label{
                Text="AUTOMATISCHER GAMESERVER-NEUSTART",
                Location=new Point(28,24),
                AutoSize=true,
                Font=new Font("Segoe UI",17,FontStyle.Bold),
                ForeColor=Color.FromArgb(0,210,255)
            });

            Controls.Add(new Label{
                Text="Gameserver",
                Location=new Point(30,88),
                AutoSize=true
            });

            serverBox=new ComboBox{
                Location=new Point(30,113),
                Width=600,
                DropDownStyle=ComboBoxStyle.DropDownList
            };

            // The server root is created first, so listing its subfolders cannot fail on a first
            // run.
            Directory.CreateDirectory(AppPaths.ServerRoot);

            // Entries are folder names only, sorted by name. The handlers join each one back onto
            // the server root.
            foreach(String serverFolder in Directory
                .GetDirectories(AppPaths.ServerRoot)
                .OrderBy(path=>Path.GetFileName(path)))
            {
                serverBox.Items.Add(Path.GetFileName(serverFolder));
            }

            if(serverBox.Items.Count>0)
                serverBox.SelectedIndex=0;

            // The handler is attached after the first item is selected, so that selection does not
            // fire it. The call at the end of the constructor covers it instead.
            serverBox.SelectedIndexChanged+=(sender,e)=>ShowSavedSchedule();
            Controls.Add(serverBox);

            Controls.Add(new Label{
                Text="Tägliche Neustartzeit (Uhrzeit)",
                Location=new Point(30,162),
                AutoSize=true
            });

            timeBox=new ComboBox{
                Location=new Point(30,187),
                Width=180,
                DropDownStyle=ComboBoxStyle.DropDownList
            };

            // 48 entries in half-hour steps, from "00:00 Uhr" to "23:30 Uhr". CreateTimeBox builds
            // the same list for the backup box.
            for(int hour=0;hour<24;hour++)
            for(int minute=0;minute<60;minute+=30)
                timeBox.Items.Add(hour.ToString("00")+":"+minute.ToString("00")+" Uhr");

            // The entry is selected by string equality, so this text has to match the item format
            // exactly.
            timeBox.SelectedItem="04:00 Uhr";
            Controls.Add(timeBox);

            Button enable=MakeButton("AKTIVIEREN / SPEICHERN",30,238,260,Color.FromArgb(42,219,126));
            enable.Click+=EnableSchedule;
            Controls.Add(enable);

            Button disable=MakeButton("DEAKTIVIEREN",305,238,180,Color.FromArgb(255,76,96));
            disable.Click+=DisableSchedule;
            Controls.Add(disable);

            Button folder=MakeButton("ZEITPLAN-ORDNER",500,238,130,Color.FromArgb(0,210,255));
            folder.Click+=(sender,e)=>{
                Directory.CreateDirectory(AppPaths.ScheduleRoot);
                Process.Start("explorer.exe",AppPaths.ScheduleRoot);
            };
            Controls.Add(folder);

            status=new Label{
                Location=new Point(30,298),
                Size=new Size(600,55),
                ForeColor=Color.FromArgb(175,190,210),
                Text="Status: deaktiviert\nNeustartzeit: noch nicht festgelegt"
            };
            Controls.Add(status);

            Controls.Add(new Label{
                Text="Automatische Backup-Zeit (Uhrzeit)",
                Location=new Point(30,360),
                AutoSize=true
            });

            backupTimeBox=CreateTimeBox(30,385);
            backupTimeBox.SelectedItem="03:00 Uhr";
            Controls.Add(backupTimeBox);

            Button enableBackup=MakeButton("BACKUP AKTIVIEREN",225,383,195,Color.FromArgb(42,219,126));
            enableBackup.Click+=EnableBackupSchedule;
            Controls.Add(enableBackup);

            Button disableBackup=MakeButton("BACKUP DEAKTIVIEREN",435,383,195,Color.FromArgb(255,76,96));
            disableBackup.Click+=DisableBackupSchedule;
            Controls.Add(disableBackup);

            // Shows the marker state for the server that starts out selected.
            ShowSavedSchedule();
        }

        private static Button MakeButton(String text,int x,int y,int width,Color color)
        {
            return new Button{
                Text=text,
                Location=new Point(x,y),
                Size=new Size(width,40),
                FlatStyle=FlatStyle.Flat,
                ForeColor=color,
                BackColor=Color.FromArgb(27,39,57)
            };
        }

        private static ComboBox CreateTimeBox(int x,int y)
        {
            ComboBox box=new ComboBox{Location=new Point(x,y),Width=180,DropDownStyle=ComboBoxStyle.DropDownList};
            for(int hour=0;hour<24;hour++)
            for(int minute=0;minute<60;minute+=30)
                box.Items.Add(hour.ToString("00")+":"+minute.ToString("00")+" Uhr");
            return box;
        }

        private String SelectedName()
        {
            return serverBox.SelectedItem==null?null:serverBox.SelectedItem.ToString();
        }

        private String RestartTaskName(String name)
        {
            // Keeps only letters, digits, '-' and '_'. Example: "My Server (1)" becomes
            // "VeldeTo-Restart-MyServer1". The same name is used for the task and for the marker
            // file.
            return RestartTaskPrefix+new String(name.Where(c=>Char.IsLetterOrDigit(c)||c=='-'||c=='_').ToArray());
        }

        private String BackupTaskName(String name)
        {
            return BackupTaskPrefix+new String(name.Where(c=>Char.IsLetterOrDigit(c)||c=='-'||c=='_').ToArray());
        }

        private void EnableBackupSchedule(object sender,EventArgs e)
        {
            String name=SelectedName();
            if(String.IsNullOrWhiteSpace(name))return;
            // Strips the " Uhr" suffix to leave the HH:mm form that /ST expects.
            String time=Convert.ToString(backupTimeBox.SelectedItem).Replace(" Uhr","");
            String folder=Path.Combine(AppPaths.ServerRoot,name), manager=System.Reflection.Assembly.GetExecutingAssembly().Location;
            String command="\""+manager+"\" --scheduled-backup \""+folder+"\"";
            // /F replaces an existing task with the same name. Inner quotes are escaped as \"
            // because the whole /TR value is itself in quotes.
            ProcessStartInfo info=new ProcessStartInfo("schtasks.exe","/Create /F /SC DAILY /TN \""+BackupTaskName(name)+"\" /TR \""+command.Replace("\"","\\\"")+"\" /ST "+time);
            info.UseShellExecute=false;info.CreateNoWindow=true;
            // The outcome is judged only by schtasks' exit code. The backup task writes no marker
            // file, so its state is not shown after the form is reopened.
            using(Process process=Process.Start(info)){process.WaitForExit();
                MessageBox.Show(process.ExitCode==0?
                    "Automatisches Backup aktiviert:\n"+name+"\nTäglich um "+time+" Uhr\n\nZiel: "+Path.Combine(folder,"Backups")
                    :"Der automatische Backup-Zeitplan konnte nicht erstellt werden.",
                    "Automatische Backups",MessageBoxButtons.OK,process.ExitCode==0?MessageBoxIcon.Information:MessageBoxIcon.Error);
            }
        }

        private void DisableBackupSchedule(object sender,EventArgs e)
        {
            String name=SelectedName();if(String.IsNullOrWhiteSpace(name))return;
            ProcessStartInfo info=new ProcessStartInfo("schtasks.exe","/Delete /F /TN \""+BackupTaskName(name)+"\"");
            info.UseShellExecute=false;info.CreateNoWindow=true;
            using(Process process=Process.Start(info))process.WaitForExit();
            MessageBox.Show("Automatisches Backup für "+name+" wurde deaktiviert.");
        }

        private void ShowSavedSchedule()
        {
            // Selection changes can arrive before the status label exists, and the guard skips
            // them.
            if(status==null)return;

            String name=SelectedName();

            if(String.IsNullOrWhiteSpace(name))
                return;

            // The marker file written by EnableSchedule. Without it, the server is shown as having
            // no restart time.
            String file=Path.Combine(AppPaths.ScheduleRoot,RestartTaskName(name)+".txt");

            if(!File.Exists(file))
            {
                status.Text="Status: deaktiviert · Gameserver: "+name+"\nEs ist keine tägliche Neustartzeit aktiv.";
                return;
            }

            // Only the first two lines are status text. The third line, the task command, is never
            // shown.
            String[] lines=File.ReadLines(file).Take(2).ToArray();
            status.Text=lines.Length>0?String.Join(Environment.NewLine,lines):
                "Status: aktiviert · Gameserver: "+name;

            // The prefix has to match the second status line that EnableSchedule writes. The time
            // kept there includes " Uhr", so it matches a list entry directly.
            if(lines.Length>1 && lines[1].StartsWith("Täglicher Neustart: "))
            {
                String time=lines[1].Substring("Täglicher Neustart: ".Length);
                if(timeBox.Items.Contains(time))
                    timeBox.SelectedItem=time;
            }
        }

        private void EnableSchedule(object sender,EventArgs e)
        {
            String name=SelectedName();
            if(String.IsNullOrWhiteSpace(name)){MessageBox.Show("Es wurde noch kein Gameserver gefunden.");return;}
            Directory.CreateDirectory(AppPaths.ScheduleRoot);
            String folder=Path.Combine(AppPaths.ServerRoot,name);
            String manager=System.Reflection.Assembly.GetExecutingAssembly().Location;
            String time=Convert.ToString(timeBox.SelectedItem).Replace(" Uhr","");
            String command="\""+manager+"\" --scheduled-restart \""+folder+"\"";
            ProcessStartInfo info=new ProcessStartInfo("schtasks.exe",
                "/Create /F /SC DAILY /TN \""+RestartTaskName(name)+"\" /TR \""+
                command.Replace("\"","\\\"")+"\" /ST "+time);
            info.UseShellExecute=false;info.CreateNoWindow=true;info.RedirectStandardOutput=true;info.RedirectStandardError=true;
            using(Process process=Process.Start(info))
            {
                // Both pipes are read to the end before waiting. Waiting first could block if
                // schtasks fills a redirected pipe.
                String result=process.StandardOutput.ReadToEnd()+process.StandardError.ReadToEnd();
                process.WaitForExit();
                status.ForeColor=process.ExitCode==0?Color.FromArgb(42,219,126):Color.FromArgb(255,76,96);
                status.Text=process.ExitCode==0?
                    "Status: aktiviert · Gameserver: "+name+"\nTäglicher Neustart: "+time+" Uhr"
                    :"Zeitplan konnte nicht erstellt werden: "+result.Trim();
                // The marker is written even when creation fails. In that case it holds the error
                // text, and ShowSavedSchedule shows that text later.
                File.WriteAllText(Path.Combine(AppPaths.ScheduleRoot,RestartTaskName(name)+".txt"),status.Text+Environment.NewLine+command,System.Text.Encoding.UTF8);
            }
        }

        private void DisableSchedule(object sender,EventArgs e)
        {
            String name=SelectedName();
            if(String.IsNullOrWhiteSpace(name))return;
            ProcessStartInfo info=new ProcessStartInfo("schtasks.exe","/Delete /F /TN \""+RestartTaskName(name)+"\"");
            info.UseShellExecute=false;info.CreateNoWindow=true;
            // The task is deleted without checking the exit code. The marker file is then removed,
            // and a failure there is ignored, so the form always goes back to the disabled state.
            using(Process process=Process.Start(info))process.WaitForExit();
            try{File.Delete(Path.Combine(AppPaths.ScheduleRoot,RestartTaskName(name)+".txt"));}catch{}
            status.ForeColor=Color.FromArgb(255,178,45);
            status.Text="Status: deaktiviert · Gameserver: "+name+"\nEs ist keine tägliche Neustartzeit aktiv.";
        }
    }
}
