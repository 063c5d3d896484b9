/*
 * Starts the manager executable in a separate Mono process, one switch per run, and checks the
 * returned exit code and printed text together with the files the run leaves behind. The tests
 * write the state a run depends on beforehand (pid file, launch file, saved config) and compare
 * results with calls made in this process, such as ReadPid, IsPidRunning, Backup and GetMachineId.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    public class CommandLineTests : ManagerTest
    {
        const string Manager = "VeldeTo-Server-Manager.exe";

        [Fact]
        public void ScheduledRestartEndsTheOldProcessAndStartsTheLaunchConfig()
        {
            string folder = Instance("restart-me");
            // The launch file quotes server.exe and passes "-port 27015"; the restart must start
            // it with exactly these arguments.
            File.WriteAllText(Path.Combine(folder, "start.bat"), "@echo off\r\n\"server.exe\" -port 27015\r\n");
            // The script records its arguments and then turns into sleep through exec, so the pid
            // it started with stays alive.
            Executable(Path.Combine(folder, "server.exe"), "#!/bin/sh\necho \"$@\" > started.txt\nexec sleep 600\n");
            var old = Process.Start("sleep", "600");
            // The pid file points at a live process that the restart has to end.
            File.WriteAllText(Path.Combine(folder, ".manager.pid"), old.Id.ToString());

            var (code, output) = Mono(Manager, "--scheduled-restart", folder);
            int pid = GameServerDashboardForm.ReadPid(folder);
            try
            {
                Assert.Equal(0, code);
                Assert.EndsWith("SCHEDULED_RESTART_OK", output);
                Assert.True(old.WaitForExit(5000));
                Assert.True(GameServerDashboardForm.IsPidRunning(pid));
                // The new server writes started.txt on its own schedule, so this polls up to 50
                // times at 100 ms, about five seconds.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(folder, "started.txt")); i++) System.Threading.Thread.Sleep(100);
                Assert.Equal("-port 27015", File.ReadAllText(Path.Combine(folder, "started.txt")).Trim());
            }
            finally { Kill(pid); }
            // A folder made by Temp instead of Instance makes the run fail with exit code 1 and
            // only the failure marker.
            Assert.Equal((1, "SCHEDULED_RESTART_FAILED"), Mono(Manager, "--scheduled-restart", Temp("outside")));
        }

        [Fact]
        public void ScheduledBackupZipsTheInstanceWithoutLogsAndBackups()
        {
            // Of these five files, only server.properties and world/level.dat belong in the
            // archive; logs, Backups and world/session.lock are left out.
            string folder = Instance("backup-me", "server.properties", "world/level.dat", "logs/latest.log", "Backups/old.zip", "world/session.lock");

            Assert.Equal((0, "SCHEDULED_BACKUP_OK"), Mono(Manager, "--scheduled-backup", folder));
            // Single also requires exactly one match, and old.zip doesn't fit the name pattern.
            string zip = Directory.GetFiles(Path.Combine(folder, "Backups"), "backup-me-*.zip").Single();
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "server.properties", "world/level.dat" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));

            // A file that can't be read makes the backup fail and leaves no empty entry.
            File.Delete(zip);
            // FileShare.None keeps Backup, called here in this process, from reading the file
            // while this stream is open.
            using (new FileStream(Path.Combine(folder, "server.properties"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(ScheduledServerActions.Backup(folder));
            using (var archive = ZipFile.OpenRead(Directory.GetFiles(Path.Combine(folder, "Backups"), "backup-me-*.zip").Single()))
                Assert.Equal(new[] { "world/level.dat" }, archive.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void SelfTestsPass()
        {
            Assert.Equal((0, "LOCALIZATION_TEST_OK"), Mono(Manager, "--localization-self-test"));
            Assert.Equal((0, "STEAM_TEST_OK"), Mono(Manager, "--steam-self-test"));
            Assert.Equal((0, "DASHBOARD_TEST_OK"), Mono(Manager, "--dashboard-self-test"));
            Assert.Equal((0, "SCHEDULE_TEST_OK"), Mono(Manager, "--schedule-self-test"));
        }

        [Fact]
        public void MachineIdIsTwentyFourHexCharactersAndStable()
        {
            var (code, id) = Mono(Manager, "--machine-id");
            Assert.Equal(0, code);
            Assert.Matches(new Regex("^[0-9A-F]{24}$"), id);
            // The id printed by the separate process equals the one computed here, which is how
            // stability is shown.
            Assert.Equal(LicenseManager.GetMachineId(), id);
        }

        [Fact]
        public void LicenseSelfTestFailsWithoutLicence()
        {
            Assert.Equal((1, "LICENSE_TEST_FAILED Keine Lizenzdatei installiert."), Mono(Manager, "--license-self-test"));
        }

        [Fact]
        public void SelfTestChecksTheConfiguredJavaServer()
        {
            string server = Temp("java-server");
            File.WriteAllText(Path.Combine(server, "paper.jar"), "jar");
            ConfigStore.Save(new ManagerConfig { ServerPath = server, JavaPath = "/bin/sh" });
            Assert.Equal((0, "SELF_TEST_OK"), Mono(Manager, "--self-test"));
            File.Delete(Path.Combine(server, "paper.jar"));
            // Removing paper.jar alone turns the result into failure with exit code 1.
            Assert.Equal((1, "SELF_TEST_FAILED"), Mono(Manager, "--self-test"));
        }
    }
}
