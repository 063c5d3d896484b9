/*
 * Uninstalls a game server by deleting its folder under the manager's server root, and can first
 * save the folder as a timestamped zip. IsSafeServerFolder holds the path rule, and
 * BackupAndDelete checks that rule before it touches the disk.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ValbeBex
{
    public static class GameServerRemoval
    {
        public static bool IsSafeServerFolder(String folder)
        {
            if(String.IsNullOrWhiteSpace(folder))return false;
            // Both paths are made absolute and end in exactly one separator, so the prefix test
            // compares whole folder names. Example: with root "C:\M\Server\", the folder
            // "C:\M\ServerX\a" fails, "C:\M\Server\rust" passes, and the root itself fails the
            // equality test.
            String rootFull=Path.GetFullPath(AppPaths.ServerRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            String folderFull=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            return folderFull.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase)
                && !String.Equals(folderFull,rootFull,StringComparison.OrdinalIgnoreCase);
        }

        public static String BackupAndDelete(String folder,Boolean createBackup)
        {
            if(!IsSafeServerFolder(folder))throw new InvalidOperationException("Aus Sicherheitsgründen können nur Gameserver direkt unterhalb des Manager-Ordners „Server“ deinstalliert werden.");
            if(!Directory.Exists(folder))throw new DirectoryNotFoundException("Der Gameserver-Ordner wurde nicht gefunden.");
            String backup="";
            if(createBackup)
            {
                String backupFolder=Path.Combine(AppPaths.ManagerDirectory,"Uninstall-Backups");
                Directory.CreateDirectory(backupFolder);
                backup=Path.Combine(backupFolder,Path.GetFileName(folder)+"-"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+".zip");
                // The zip is written before the delete and holds paths relative to the folder. If
                // zipping throws, the folder is still there.
                ZipFile.CreateFromDirectory(folder,backup,CompressionLevel.Optimal,false);
            }
            Directory.Delete(folder,true);
            // Returns the zip path, or an empty string when no backup was asked for.
            return backup;
        }
    }
}
