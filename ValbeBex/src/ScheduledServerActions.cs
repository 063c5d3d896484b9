/*
 * Does the unattended work for one server folder: a zip backup and a stop-then-start restart. The
 * folder argument is the same path that ScheduleForm puts on its --scheduled-backup and
 * --scheduled-restart command lines. Both methods turn the path into an absolute one and refuse
 * folders outside the server root. They report success as a bool and catch every exception, so a
 * scheduled run never ends with an unhandled error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace ValbeBex
{
    public static class ScheduledServerActions
    {
        public static bool Backup(String folder)
        {
            try
            {
                folder=Path.GetFullPath(folder);
                String root=Path.GetFullPath(AppPaths.ServerRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                // The folder must lie under the server root and exist, or nothing is written.
                if(!folder.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!Directory.Exists(folder))return false;
                String backupFolder=Path.Combine(folder,"Backups");Directory.CreateDirectory(backupFolder);
                String backup=Path.Combine(backupFolder,Path.GetFileName(folder)+"-"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+".zip");
                // CreateNew fails if a zip with the same second-based name already exists. The
                // outer catch then returns false.
                bool complete=true;
                using(FileStream output=new FileStream(backup,FileMode.CreateNew))
                using(ZipArchive archive=new ZipArchive(output,ZipArchiveMode.Create))
                {
                    foreach(String file in Directory.GetFiles(folder,"*",SearchOption.AllDirectories))
                    {
                        // The marker has its separators written as backslashes, and the leading
                        // backslash lets top-level folders match too. Example: the
                        // entry "logs\latest.log" becomes "\logs\latest.log", which contains
                        // "\logs\" and is skipped. Skipping "\backups\" keeps older zips, and the
                        // one being written, out of the archive.
                        String entry=file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar),marker=("\\"+entry.Replace(Path.DirectorySeparatorChar,'\\')).ToLowerInvariant();
                        if(marker.Contains("\\logs\\")||marker.Contains("\\cache\\")||marker.Contains("\\runtime\\")||marker.Contains("\\backups\\")||Path.GetFileName(file).Equals("session.lock",StringComparison.OrdinalIgnoreCase))continue;
                        try
                        {
                            // The share flags let the backup read files that a running server
                            // still holds open for writing. The entry is created only once its
                            // file is open, so a file that can't be read leaves no empty entry;
                            // the others are still saved, but the backup reports failure.
                            using(FileStream source=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))
                            using(Stream target=archive.CreateEntry(entry,CompressionLevel.Optimal).Open())source.CopyTo(target);
                        }catch(IOException){complete=false;}
                    }
                }
                return complete&&File.Exists(backup);
            }catch{return false;}
        }

        public static bool Restart(String folder)
        {
            try
            {
                folder=Path.GetFullPath(folder);
                String root=Path.GetFullPath(AppPaths.ServerRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                if(!folder.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!Directory.Exists(folder))return false;
                int oldPid=GameServerDashboardForm.ReadPid(folder);
                if(GameServerDashboardForm.IsPidRunning(oldPid))
                {
                    // The whole process tree is killed by force, with a wait of at most 30
                    // seconds.
                    using(Process stop=Process.Start(new ProcessStartInfo("taskkill.exe","/PID "+oldPid+" /T /F"){UseShellExecute=false,CreateNoWindow=true}))stop.WaitForExit(30000);
                }
                // The old PID file is removed first, so a start that fails leaves no stale PID
                // behind. A new one is written only after a successful start.
                try{File.Delete(Path.Combine(folder,".manager.pid"));}catch{}
                GameLaunchConfig config=GameServerDashboardForm.LoadLaunchConfig(folder);
                if(String.IsNullOrWhiteSpace(config.Executable))return false;
                String executable=Path.GetFullPath(Path.Combine(folder,config.Executable));
                if(!File.Exists(executable))return false;
                // {PORT} is replaced only when a port is set. Example: "-port {PORT}" with port
                // 25565 becomes "-port 25565". With port 0 the arguments pass through unchanged.
                String arguments=config.Port>0?(config.Arguments??"").Replace("{PORT}",config.Port.ToString()):config.Arguments;
                Process process=Process.Start(GameServerDashboardForm.BuildStartInfo(executable,arguments,folder));
                // Records the new process ID in the folder, as ASCII digits.
                File.WriteAllText(Path.Combine(folder,".manager.pid"),process.Id.ToString(),System.Text.Encoding.ASCII);
                return true;
            }catch{return false;}
        }
    }
}
