/*
 * Stand-in for Valve's steamcmd.exe (VeldeTo's stubs/), run as SteamProgressForm calls it:
 *   +force_install_dir "DIR" +login anonymous +app_update ID [validate] +quit
 * It copies the local depot of that app ID (STEAMCMD_DEPOTS/ID, set by stubs/run.sh) into DIR,
 * keeping the files' run bits and printing progress lines as it goes, and ends with exit code 0.
 * An app ID without a depot ends with an error line and exit code 8.
 */
using System;
using System.IO;
using Mono.Unix;

static class SteamCmd
{
    static int Main(string[] args)
    {
        string target = null, app = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "+force_install_dir" && i + 1 < args.Length) target = args[++i];
            else if (args[i] == "+app_update" && i + 1 < args.Length) app = args[++i];
        }
        Console.WriteLine("Redirecting stderr to 'logs/stderr.txt' (stand-in)");
        Console.WriteLine("Connecting anonymously to Steam Public...OK");
        string depot = Path.Combine(Environment.GetEnvironmentVariable("STEAMCMD_DEPOTS") ?? "", app ?? "");
        if (target == null || app == null || !Directory.Exists(depot))
        {
            Console.WriteLine("ERROR! Failed to install app '" + app + "' (No subscription)");
            return 8;
        }
        string[] files = Directory.GetFiles(depot, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            string destination = Path.Combine(target, files[i].Substring(depot.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(files[i], destination, true);
            new UnixFileInfo(destination).FileAccessPermissions = new UnixFileInfo(files[i]).FileAccessPermissions;
            Console.WriteLine(" Update state (0x61) downloading, progress: " + ((i + 1) * 100.0 / files.Length).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " (" + (i + 1) + " / " + files.Length + ")");
        }
        Console.WriteLine("Success! App '" + app + "' fully installed.");
        return 0;
    }
}
