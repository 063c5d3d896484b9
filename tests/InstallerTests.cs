/*
 * Takes the installers through whole user flows on the UI thread: filtering and choosing games in
 * SteamCatalogForm, installing through a SteamCMD that the manager fetches itself, cancelling a
 * running SteamCMD, refreshing catalog data online, uninstalling, and installing through
 * MinecraftInstallerForm. After a successful install, the files the form wrote are checked and the
 * server is started from its card in the main window, which proves the written start file works.
 * Message boxes take the answers queued by Ui.Answer, and Ui.Messages records their texts, so the
 * tests check both the dialogs and the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    /// <summary>
    /// The Steam catalog and the Minecraft installer, against the stand-ins of stubs/run.sh.
    /// </summary>
    public class InstallerTests : ManagerTest
    {
        /// <summary>
        /// Folders under the manager directory: where the install puts steamcmd.exe and where cover
        /// images are stored.
        /// </summary>
        static readonly string SteamCmdFolder = Path.Combine(AppPaths.ManagerDirectory, "SteamCMD");
        static readonly string Covers = Path.Combine(AppPaths.ManagerDirectory, "steam-covers");

        /// <summary>
        /// Creates and shows the catalog inside one UI run and returns it, so later UI runs can
        /// work with the same window; search is the initial filter text, and null means none.
        /// </summary>
        static SteamCatalogForm OpenCatalog(string search)
        {
            SteamCatalogForm catalog = null;
            Ui.Run(() => { catalog = new SteamCatalogForm(search); catalog.Show(); });
            return catalog;
        }

        static void Select(SteamCatalogForm catalog, string name)
        {
            // Single throws unless exactly one item has this text; selecting it fills the app ID
            // and install boxes.
            Ui.Field<ListView>(catalog, "list").Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
        }

        [Fact]
        public void CatalogSearchesByNameAndAppIdAndSelectsAGame()
        {
            var catalog = OpenCatalog(null);
            Ui.Run(() =>
            {
                var list = Ui.Field<ListView>(catalog, "list");
                Func<string[]> names = () => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                // Without a filter, the list shows all 25 entries.
                Assert.Equal(25, list.Items.Count);
                var search = Ui.Field<TextBox>(catalog, "searchBox");
                search.Text = "VAL";
                // The filter matches inside words and ignores case: "VAL" also finds the first
                // name through "Survival".
                Assert.Equal(new[] { "ARK: Survival Evolved Dedicated Server", "Valheim Dedicated Server" }, names());
                search.Text = "8966";
                // Digits are matched against app IDs, so "8966" finds one server and "2582" finds
                // none.
                Assert.Equal(new[] { "Valheim Dedicated Server" }, names());
                search.Text = "2582";
                Assert.Empty(names());
                search.Text = "";
                Select(catalog, "Rust Dedicated Server");
                Assert.Equal("258550", Ui.Field<TextBox>(catalog, "appIdBox").Text);
                // Selecting a game derives its install folder from ServerRoot and the lowercase
                // folder name.
                Assert.Equal(Path.Combine(AppPaths.ServerRoot, "rust"), Ui.Field<TextBox>(catalog, "installBox").Text);
                Assert.True(Ui.Field<Button>(catalog, "installButton").Enabled);
            });
        }

        [Fact]
        public void SteamInstallDownloadsSteamCmdRunsItAndWritesAWorkingStartFile()
        {
            var catalog = OpenCatalog("Rust");
            string target = Path.Combine(AppPaths.ServerRoot, "rust");
            Ui.Run(async () =>
            {
                Select(catalog, "Rust Dedicated Server");
                // Both confirmations before the install are answered Yes; they are the two
                // messages counted below.
                Ui.Answer(DialogResult.Yes, DialogResult.Yes);
                Ui.Click(Ui.Field<Button>(catalog, "installButton"));
                // The larger wait allows for SteamCMD being fetched before the progress window
                // opens.
                var progress = await Ui.Opened<SteamProgressForm>(60);
                var output = Ui.Field<RichTextBox>(progress, "output");
                await Ui.Until(() => output.Text.Contains("SteamCMD beendet. Exit-Code: 0"));
                Assert.Contains("Success! App '258550' fully installed.", output.Text);
                Assert.Equal(2, Ui.Messages.Count);
                progress.Close();
                await Ui.Until(() => Ui.Messages.Count == 3);
                // Closing the progress window produces a third message naming the generated
                // start-manager.bat.
                Assert.StartsWith("SteamCMD-Vorgang abgeschlossen.\n\nAutomatische Startdatei:\n" + Path.Combine(target, "start-manager.bat"), Ui.Messages[2]);
            });
            Assert.True(File.Exists(Path.Combine(SteamCmdFolder, "steamcmd.exe")));
            // The generated start file runs the game executable quoted, with its arguments and
            // Windows line endings.
            Assert.Contains("\"RustDedicated.exe\" -batchmode +server.port 28015\r\n", File.ReadAllText(Path.Combine(target, "start-manager.bat")));
            var config = GameServerDashboardForm.LoadLaunchConfig(target);
            // The folder's launch config points at the generated file with no extra arguments,
            // port 28015 over UDP.
            Assert.Equal(("start-manager.bat", "", 28015, "UDP"), (config.Executable, config.Arguments, config.Port, config.Protocol));

            var form = OpenMain();
            var console = Ui.Field<RichTextBox>(form, "console");
            Ui.Run(async () =>
            {
                // The card button is looked up when the click happens, since it is passed as a
                // function.
                Ui.Click(() => CardButton(form, "rust", "START"));
                await Ui.Until(() => console.Text.Contains("[rust] Rust Dedicated Server (Stand-in) gestartet: -batchmode +server.port 28015"));
                // The second console line announces the start together with the app ID of the
                // catalog entry.
                Assert.Equal("[rust] Starte Gameserver (Steam App-ID 258550)...", console.Lines[1]);
            });
            Kill(GameServerDashboardForm.ReadPid(target));
        }

        [Fact]
        public void SteamInstallOfAnAppWithoutDepotReportsTheExitCode()
        {
            var catalog = OpenCatalog(null);
            Ui.Run(async () =>
            {
                // App ID 123 has no depot, so SteamCMD ends with exit code 8 and the folder stays
                // without a server executable.
                Ui.Field<TextBox>(catalog, "appIdBox").Text = "123";
                Ui.Field<TextBox>(catalog, "installBox").Text = Path.Combine(AppPaths.ServerRoot, "unbekannt");
                Ui.Answer(DialogResult.Yes, DialogResult.Yes);
                Ui.Click(Ui.Field<Button>(catalog, "installButton"));
                var progress = await Ui.Opened<SteamProgressForm>(60);
                var output = Ui.Field<RichTextBox>(progress, "output");
                await Ui.Until(() => output.Text.Contains("SteamCMD beendet. Exit-Code: 8"));
                Assert.Contains("ERROR! Failed to install app '123'", output.Text);
                progress.Close();
                await Ui.Until(() => Ui.Messages.Count == 3);
                Assert.StartsWith("SteamCMD-Vorgang abgeschlossen, aber es wurde noch keine ausführbare Serverdatei gefunden.", Ui.Messages[2]);
            });

            // Closing the window while SteamCMD still runs ends it, once the user confirms.
            string slow = Executable(Path.Combine(Temp("slow-steamcmd"), "steamcmd.exe"), "#!/bin/sh\necho $$ > pid\necho Lade\nexec sleep 600\n");
            Ui.Run(async () =>
            {
                var open = new Button();
                // The dialog is opened modally from a button's Click, so ShowDialog runs inside
                // the UI loop while the test keeps awaiting.
                open.Click += delegate { using (var dialog = new SteamProgressForm(slow, Temp("slow-target"), 123, false)) dialog.ShowDialog(); };
                Ui.Click(open);
                var progress = await Ui.Opened<SteamProgressForm>();
                await Ui.Until(() => Ui.Field<RichTextBox>(progress, "output").Text.Contains("Lade"));
                // Yes confirms the close question; the process must be gone within 5, and that
                // question is the only message.
                Ui.Answer(DialogResult.Yes);
                progress.Close();
                int pid = int.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(slow), "pid")));
                await Ui.Until(() => !GameServerDashboardForm.IsPidRunning(pid), 5);
                Assert.Equal("SteamCMD läuft noch. Fenster wirklich schließen?", Ui.Messages.Single());
            });
        }

        [Fact]
        public void OnlineRefreshChecksTheStoreWritesTheCacheAndFetchesCovers()
        {
            var catalog = OpenCatalog(null);
            Ui.Run(async () =>
            {
                // OK dismisses the summary that the online check shows when it finishes.
                Ui.Answer(DialogResult.OK);
                Ui.Click(Ui.Find<Button>(catalog, "ONLINE-DATEN AKTUALISIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 1, 60);
                Assert.StartsWith("25 Steam-Spiele online geprüft; 25 Dedicated-Server-Einträge sind verfügbar.", Ui.Messages[0]);
                var covers = Ui.Field<ImageList>(catalog, "covers");
                await Ui.Until(() => covers.Images.ContainsKey("252490") && covers.Images.ContainsKey("892970"));
                // Covers are keyed by a store number of their own; the matching item uses
                // "252490", not the install app ID 258550.
                Assert.Equal("252490", Ui.Field<ListView>(catalog, "list").Items.Cast<ListViewItem>().Single(i => i.Text.StartsWith("Rust")).ImageKey);
            });
            var cache = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SteamGame[]>(File.ReadAllText(Path.Combine(AppPaths.ManagerDirectory, "steam-catalog-cache.json")));
            Assert.Equal(25, cache.Length);
            Assert.True(File.Exists(Path.Combine(Covers, "892970.jpg")));
            // A cover is saved for 892970 but not for 440.
            Assert.False(File.Exists(Path.Combine(Covers, "440.jpg")));
        }

        [Fact]
        public void CatalogUninstallRefusesARunningServerAndDeletesAStoppedOne()
        {
            // A fresh pid file naming a running process marks this instance as running, unlike the
            // backdated file in the dashboard test.
            string folder = Instance("valheim", "valheim_server.exe");
            var running = System.Diagnostics.Process.Start("sleep", "600");
            File.WriteAllText(Path.Combine(folder, ".manager.pid"), running.Id.ToString());
            var catalog = OpenCatalog("Valheim");
            Ui.Run(async () =>
            {
                Select(catalog, "Valheim Dedicated Server");
                Ui.Answer(DialogResult.OK);
                Ui.Click(Ui.Find<Button>(catalog, "GAMESERVER DEINSTALLIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                // While the process runs, the uninstall stops at one message that only needs OK.
                Assert.StartsWith("Der Gameserver läuft noch.", Ui.Messages[0]);
                // Waiting for the exit makes sure the second attempt sees the server stopped.
                running.Kill(); running.WaitForExit();

                // No answers the question before deleting, and OK dismisses the report at index 1.
                Ui.Answer(DialogResult.No, DialogResult.OK);
                Ui.Click(Ui.Find<Button>(catalog, "GAMESERVER DEINSTALLIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 2);
                Assert.Equal("Gameserver wurde deinstalliert.", Ui.Messages[1]);
            });
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void MinecraftInstallerInstallsPaperThatStartsOnItsCard()
        {
            string folder = Path.Combine(AppPaths.ServerRoot, "minecraft-paper");
            MinecraftInstallerForm installer = null;
            Ui.Run(async () =>
            {
                installer = new MinecraftInstallerForm();
                installer.Show();
                Assert.Equal(folder, Ui.Field<TextBox>(installer, "folderBox").Text);
                // The install button stays disabled until the EULA box is checked.
                Assert.False(Ui.Field<Button>(installer, "installButton").Enabled);
                Ui.Field<CheckBox>(installer, "eulaBox").Checked = true;
                Ui.Answer(DialogResult.Yes, DialogResult.OK);
                Ui.Click(Ui.Field<Button>(installer, "installButton"));
                await Ui.Until(() => Ui.Messages.Count == 2);
                // With no version chosen the form installs 1.21.4 into the default folder and
                // writes start.bat.
                Assert.Equal("Minecraft 1.21.4 wurde installiert.\n\nServerordner: " + folder + "\nStartdatei: start.bat", Ui.Messages[1]);

                Ui.Field<ComboBox>(installer, "versionBox").SelectedItem = "1.26";
                Ui.Answer(DialogResult.Yes, DialogResult.OK);
                Ui.Click(Ui.Field<Button>(installer, "installButton"));
                await Ui.Until(() => Ui.Messages.Count == 2);
                // Version "1.26" fails with a 404 in the message and the status label; the files
                // checked below are still those of the first install.
                Assert.Contains("404", Ui.Messages[1]);
                Assert.Equal("Installation fehlgeschlagen.", Ui.Field<Label>(installer, "status").Text);
                installer.Close();
            });
            Assert.True(new FileInfo(Path.Combine(folder, "paper.jar")).Length > 0);
            Assert.EndsWith("eula=true" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "eula.txt")));
            // The start file changes into its own folder and runs paper.jar with a 2G to 6G heap
            // and without the GUI.
            Assert.Equal("@echo off\r\ncd /d \"%~dp0\"\r\njava -Xms2G -Xmx6G -XX:+UseG1GC -jar paper.jar --nogui\r\npause\r\n", File.ReadAllText(Path.Combine(folder, "start.bat")));

            var form = OpenMain();
            var console = Ui.Field<RichTextBox>(form, "console");
            Ui.Run(async () =>
            {
                Ui.Click(() => CardButton(form, "minecraft-paper", "START"));
                // Start counts as successful once the console shows "Done" and a card's text
                // begins with "● ONLINE".
                await Ui.Until(() => console.Text.Contains("Done") && Ui.All(Ui.Field<FlowLayoutPanel>(form, "instanceCards")).Any(c => c.Text.StartsWith("● ONLINE")));
            });
            Kill(GameServerDashboardForm.ReadPid(folder));
        }
    }
}
