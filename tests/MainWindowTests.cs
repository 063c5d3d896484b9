/*
 * Drives the main window and the dialogs it opens through their controls, one scenario per test.
 * It checks the effects on disk, in ConfigStore, in running processes and in the console. Each
 * test first prepares server folders or a config, opens the window with OpenMain, and then clicks
 * through Ui.Run. Files and ConfigStore are asserted afterwards. Where the window would start
 * external programs, write firewall rules or schedule tasks, the tests read the results from logs,
 * a redirected HOME folder or crontab. Texts are compared in German, except while the language
 * test switches languages.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    /// <summary>
    /// The main window's jobs, through its sidebar, cards and the dialogs they open.
    /// </summary>
    public class MainWindowTests : ManagerTest
    {
        /// <summary>
        /// Joins the text of every control under root with a bar, so that one string can be
        /// searched for text spread over many labels. The separator keeps the texts of neighbouring
        /// controls from running together.
        /// </summary>
        static string Text(Control root) => string.Join("|", Ui.All(root).Select(c => c.Text));

        [Fact]
        public void CardsFilterHostStripAndSections()
        {
            // Two folders with different start files give two cards, whose port lines depend on
            // the game: Paper on 25565 TCP, and Rust on 28015 UDP with query and RCON on 28016.
            Instance("minecraft-paper", "start.bat");
            Instance("rust", "RustDedicated.exe");
            var form = OpenMain();
            Ui.Run(async () =>
            {
                var cards = Ui.Field<FlowLayoutPanel>(form, "instanceCards");
                Assert.Equal(2, cards.Controls.Count);
                string text = Text(cards);
                Assert.Contains("● OFFLINE   PID: -", text);
                Assert.Contains("Port: 25565 TCP · Query optional: 25565 UDP   Start: start.bat", text);
                Assert.Contains("Port: 28015 UDP · Query: 28016 UDP; RCON: 28016 TCP   Start: RustDedicated.exe", text);
                Assert.Equal("● ALLE OFFLINE", Ui.Field<Label>(form, "statusLabel").Text);
                // The host values fill in later, so the test waits for the CPU label before it
                // checks that the RAM label shows a percent followed by used and total.
                await Ui.Until(() => Ui.Field<Label>(form, "hostCpuValue").Text.Contains("% · "));
                Assert.Matches(@"^\d+% · .+ / .+$", Ui.Field<Label>(form, "hostRamValue").Text);

                // The filter rebuilds the cards, so the old card controls must be disposed, not
                // merely hidden. RUS finds rust, so matching ignores case.
                var old = cards.Controls.Cast<Control>().ToArray();
                Ui.Field<TextBox>(form, "overviewFilter").Text = "RUS";
                Assert.Equal("rust", Ui.All(cards).OfType<Label>().First().Text);
                Assert.Single(cards.Controls);
                Assert.All(old, card => Assert.True(card.IsDisposed));
                Ui.Field<TextBox>(form, "overviewFilter").Text = "";
                Instance("valheim");
                // After the filter is cleared, a third folder created on disk must show up as a
                // card without any click.
                await Ui.Until(() => cards.Controls.Count == 3, 5);

                // A section button is clicked where the user sees it: no other control covers its middle.
                Func<Button, bool> onTop = b => b.Parent.GetChildAtPoint(new System.Drawing.Point(b.Left + b.Width / 2, b.Top + b.Height / 2)) == b;
                // Collapsing the overview shrinks its panel to 55 pixels and hides the cards. The
                // toggle must stay inside the panel and uncovered so it can reopen the panel,
                // which then regains at least 420 pixels.
                var panel = cards.Parent;
                var collapseOverview = Ui.Find<Button>(panel, "▲");
                collapseOverview.PerformClick();
                Assert.Equal(55, panel.Width);
                Assert.False(cards.Visible);
                Assert.True(panel.ClientRectangle.Contains(collapseOverview.Bounds));
                Assert.True(onTop(collapseOverview));
                collapseOverview.PerformClick();
                Assert.True(panel.Width >= 420);
                Assert.True(cards.Visible);

                // The console section collapses the same way, and on reopening the command box and
                // the send button must come back with it.
                var console = Ui.Field<RichTextBox>(form, "console");
                var collapseConsole = Ui.Find<Button>(console.Parent, "▼");
                collapseConsole.PerformClick();
                Assert.False(console.Visible);
                Assert.True(onTop(collapseConsole));
                collapseConsole.PerformClick();
                Assert.True(console.Visible && Ui.Field<TextBox>(form, "commandBox").Visible && Ui.Find<Button>(console.Parent, "SENDEN").Visible);
            });
        }

        [Fact]
        public void CreateServerOpensTheMatchingInstaller()
        {
            var form = OpenMain();
            Ui.Run(async () =>
            {
                // Without a change to the game list's selection, installing opens the Minecraft
                // installer.
                Ui.Click(Ui.Field<Button>(form, "embeddedCreateButton"));
                var choice = await Ui.Opened<CreateInstanceForm>();
                Ui.Click(Ui.Find<Button>(choice, "SERVER INSTALLIEREN"));
                (await Ui.Opened<MinecraftInstallerForm>()).Close();

                Ui.Click(Ui.Field<Button>(form, "embeddedCreateButton"));
                choice = await Ui.Opened<CreateInstanceForm>();
                var games = Ui.Field<ListView>(choice, "games");
                // Choosing Valheim opens the Steam catalogue with the dedicated server's name
                // already in its search box.
                games.Items.Cast<ListViewItem>().First(i => i.Text.StartsWith("Valheim")).Selected = true;
                Ui.Click(Ui.Find<Button>(choice, "SERVER INSTALLIEREN"));
                var catalog = await Ui.Opened<SteamCatalogForm>();
                Assert.Equal("Valheim Dedicated Server", Ui.Field<TextBox>(catalog, "searchBox").Text);
                catalog.Close();
                // Closing the catalogue must also close the choice dialog.
                await Ui.Until(() => !Application.OpenForms.OfType<CreateInstanceForm>().Any());
            });
        }

        [Fact]
        public void CardStartRestartAndStopWithOutputInTheConsole()
        {
            string folder = GameInstance("rust");
            var form = OpenMain();
            var console = Ui.Field<RichTextBox>(form, "console");
            Ui.Run(async () =>
            {
                // START on the rust card launches the test server, and its output reaches the
                // console prefixed with the folder name.
                Ui.Click(() => CardButton(form, "rust", "START"));
                await Ui.Until(() => console.Text.Contains("[rust] Server läuft: -batchmode"));
                Assert.Contains("[rust] Starte Testserver", console.Text);
                // The PID is read back from the server folder, where the running process is
                // recorded, and the card must show it.
                int first = GameServerDashboardForm.ReadPid(folder);
                Assert.True(GameServerDashboardForm.IsPidRunning(first));
                await Ui.Until(() => Text(Ui.Field<FlowLayoutPanel>(form, "instanceCards")).Contains("● ONLINE   PID: " + first));

                Ui.Answer(DialogResult.OK);
                // A second start while the server runs gives a message instead of a second
                // process.
                Ui.Click(() => CardButton(form, "rust", "START"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.Equal("Dieser Gameserver läuft bereits.", Ui.Messages[0]);

                // Restart asks twice, and both answers are Yes. It counts as done once a running
                // PID other than the first is recorded, and the old process must end.
                Ui.Answer(DialogResult.Yes, DialogResult.Yes);
                Ui.Click(() => CardButton(form, "rust", "NEUSTART"));
                await Ui.Until(() => GameServerDashboardForm.IsPidRunning(GameServerDashboardForm.ReadPid(folder)) && GameServerDashboardForm.ReadPid(folder) != first);
                await Ui.Until(() => !GameServerDashboardForm.IsPidRunning(first), 5);

                int second = GameServerDashboardForm.ReadPid(folder);
                // Stop also asks twice. The console then holds the stopped line twice, one from
                // the restart and one from this stop.
                Ui.Answer(DialogResult.Yes, DialogResult.Yes);
                Ui.Click(() => CardButton(form, "rust", "STOPP"));
                await Ui.Until(() => console.Text.Split('\n').Count(l => l == "[rust] gestoppt.") == 2);
                // Stopping removes the PID file from the server folder.
                Assert.False(File.Exists(Path.Combine(folder, ".manager.pid")));
                await Ui.Until(() => !GameServerDashboardForm.IsPidRunning(second), 5);
                // The first confirmation names the server and the PID of the process being
                // stopped.
                Assert.StartsWith("Gameserver stoppen?\n\nrust\nPID: " + second, Ui.Messages[0]);
            });
        }

        [Fact]
        public void ConfigureStartAcceptsOnlyAFileInTheFolderAndAddsTheFirewallRule()
        {
            string folder = GameInstance("rust");
            string outside = Path.Combine(Temp("outside"), "other.exe");
            File.WriteAllText(outside, "");
            // HOME points at a fresh folder so that the firewall rule file is written where the
            // test can read it. The finally block restores HOME for later tests.
            string home = Temp("home"), oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            var form = OpenMain();
            try
            {
                Ui.Run(async () =>
                {
                    Ui.Click(() => CardButton(form, "rust", "START KONFIGURIEREN"));
                    var dialog = await Ui.Opened<GameLaunchConfigForm>();
                    var executable = Ui.Field<TextBox>(dialog, "executableBox");
                    // A start file outside the server folder is refused with a message.
                    Ui.Answer(outside, DialogResult.OK);
                    Ui.Click(Ui.Find<Button>(dialog, "…"));
                    await Ui.Until(() => Ui.Messages.Count == 1);
                    Assert.Equal("Die Startdatei muss im Gameserverordner liegen.", Ui.Messages[0]);

                    // A file inside the folder is accepted and shown relative to it, as just
                    // server.exe.
                    Ui.Answer(Path.Combine(folder, "server.exe"));
                    Ui.Click(Ui.Find<Button>(dialog, "…"));
                    await Ui.Until(() => executable.Text == "server.exe");
                    // The {PORT} placeholder is saved literally, as the saved Arguments show.
                    Ui.Field<TextBox>(dialog, "argumentsBox").Text = "-port {PORT}";
                    Ui.Field<NumericUpDown>(dialog, "portBox").Value = 27020;
                    Ui.Field<ComboBox>(dialog, "protocolBox").SelectedItem = "UDP";
                    // Saving asks about the firewall rule, and Yes writes one inbound UDP rule for
                    // port 27020.
                    Ui.Answer(DialogResult.Yes);
                    Ui.Click(Ui.Find<Button>(dialog, "SPEICHERN"));
                    await Ui.Until(() => !dialog.Visible);
                });
                var saved = GameServerDashboardForm.LoadLaunchConfig(folder);
                // AdditionalPorts stays empty because no extra ports were entered.
                Assert.Equal(("server.exe", "-port {PORT}", 27020, "UDP", ""), (saved.Executable, saved.Arguments, saved.Port, saved.Protocol, saved.AdditionalPorts));
                Assert.StartsWith("Windows-Firewallregel für Port 27020 (UDP)", Ui.Messages.Single());
                Assert.Equal("name=VeldeTo rust UDP|dir=in|action=allow|protocol=UDP|localport=27020|profile=any|", File.ReadAllText(Path.Combine(home, ".veldeto-firewall-rules")).Trim());
            }
            finally { Environment.SetEnvironmentVariable("HOME", oldHome); }
        }

        [Fact]
        public void ServerSettingsListsOpensAndSavesAConfigFileWithItsBackup()
        {
            // The listed config files hold their own path as text, as the editor and backup checks
            // show. They are listed sorted with forward slashes, while the executable and the
            // older backup under .manager-backups are left out.
            string folder = Instance("rust", "server.cfg", "cfg/game.ini", "RustDedicated.exe", ".manager-backups/2020-01-01_00-00-00/server.cfg");
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Click(() => CardButton(form, "rust", "SERVER SETTINGS"));
                var settings = await Ui.Opened<GameSettingsForm>();
                var files = Ui.Field<ListBox>(settings, "fileList");
                Assert.Equal(new[] { "cfg/game.ini", "server.cfg" }, files.Items.Cast<string>());
                files.SelectedItem = "server.cfg";
                var editor = Ui.Field<RichTextBox>(settings, "editor");
                Assert.Equal("server.cfg", editor.Text);
                editor.Text = "server.port 28015";
                // Saving first asks and then reports success, which gives two messages.
                Ui.Answer(DialogResult.Yes, DialogResult.OK);
                Ui.Click(Ui.Find<Button>(settings, "SPEICHERN"));
                await Ui.Until(() => Ui.Messages.Count == 2);
                Assert.StartsWith("Konfiguration gespeichert.", Ui.Messages[1]);
                settings.Close();
            });
            Assert.Equal("server.port 28015", File.ReadAllText(Path.Combine(folder, "server.cfg")));
            // The new backup is the server.cfg under .manager-backups outside the older dated
            // folder, and it holds the text from before saving.
            string backup = Directory.GetFiles(Path.Combine(folder, ".manager-backups"), "server.cfg", SearchOption.AllDirectories).Single(f => !f.Contains("2020-01-01"));
            Assert.Equal("server.cfg", File.ReadAllText(backup));
        }

        [Fact]
        public void UninstallZipsAndDeletesAndCardActionsStayUnderServer()
        {
            string folder = Instance("rust", "server.cfg");
            var form = OpenMain();
            Ui.Run(async () =>
            {
                // Uninstalling asks once, and the server folder is gone when it is done.
                Ui.Answer(DialogResult.Yes);
                Ui.Click(() => CardButton(form, "rust", "DEINSTALLIEREN"));
                await Ui.Until(() => !Directory.Exists(folder));

                Ui.Answer(DialogResult.OK);
                // A name that climbs out of the server root with .. must not resolve:
                // GetCompactServerPath returns null and the user is told the server was not found.
                Ui.Call(form, "SelectInstance", "../Datastores");
                Assert.Null(Ui.Call(form, "GetCompactServerPath"));
                Assert.Equal("Der ausgewählte Gameserver wurde nicht gefunden.", Ui.Messages.Single());
            });
            // The last rust-*.zip by name among the uninstall backups must hold only server.cfg at
            // its root.
            string zip = Directory.GetFiles(Path.Combine(AppPaths.ManagerDirectory, "Uninstall-Backups"), "rust-*.zip").OrderBy(f => f).Last();
            using (var archive = ZipFile.OpenRead(zip)) Assert.Equal("server.cfg", archive.Entries.Single().FullName);
        }

        [Fact]
        public void FolderButtonsOpenTheirFolders()
        {
            string server = Temp("java-server");
            ConfigStore.Save(new ManagerConfig { ServerPath = server });
            // Each of the three sidebar entries below must launch explorer.exe once, and the log
            // must then hold one line per folder.
            string log = Record("explorer.exe");
            var form = OpenMain();
            Ui.Run(async () =>
            {
                foreach (var entry in new[] { "▤  DATENSPEICHER", "▥  BEREITSTELLUNGSLOG", "▱  DATEIMANAGER" }) Ui.Click(Sidebar(form, entry));
                await Ui.Until(() => File.ReadAllLines(log).Length == 3);
            });
            // The launch order is not fixed, so both lists are sorted before comparing.
            Assert.Equal(new[] { AppPaths.DatastoreRoot, AppPaths.DeploymentLogRoot, server }.OrderBy(l => l), File.ReadAllLines(log).OrderBy(l => l));
        }

        [Fact]
        public void ScheduleRegistersAndRemovesDailyTasks()
        {
            // The name has a space and parentheses, and the task names use it as MyServer1 without
            // them.
            Instance("My Server (1)");
            var form = OpenMain();
            // Reads the current user's crontab, where each scheduled task appears as a line ending
            // with a schtasks: marker that names the task.
            Func<string> crontab = () => { var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("crontab", "-l") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }); string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; };
            Ui.Run(async () =>
            {
                Ui.Click(Sidebar(form, "▦  ZEITPLAN"));
                var schedule = await Ui.Opened<ScheduleForm>();
                Ui.Field<ComboBox>(schedule, "timeBox").SelectedItem = "05:30 Uhr";
                Ui.Click(Ui.Find<Button>(schedule, "AKTIVIEREN / SPEICHERN"));
                await Ui.Until(() => Ui.Field<Label>(schedule, "status").Text.StartsWith("Status: aktiviert"));
                Ui.Answer(DialogResult.OK);
                Ui.Click(Ui.Find<Button>(schedule, "BACKUP AKTIVIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                // The backup is scheduled daily at 03:00, apart from the restart time of 05:30
                // chosen above.
                Assert.StartsWith("Automatisches Backup aktiviert:\nMy Server (1)\nTäglich um 03:00 Uhr", Ui.Messages[0]);
                schedule.Close();
                string tasks = crontab();
                // In cron order, 05:30 every day is minute 30, hour 5, and stars for the rest.
                Assert.Contains("30 5 * * *", tasks.Split('\n').Single(l => l.EndsWith("# schtasks:VeldeTo-Restart-MyServer1")));
                Assert.Contains("--scheduled-backup", tasks.Split('\n').Single(l => l.EndsWith("# schtasks:VeldeTo-Backup-MyServer1")));

                Ui.Click(Sidebar(form, "▦  ZEITPLAN"));
                schedule = await Ui.Opened<ScheduleForm>();
                // Reopening the dialog reads the active schedule back, including the chosen time
                // in both the status and the time box.
                Assert.Equal("Status: aktiviert · Gameserver: My Server (1)\nTäglicher Neustart: 05:30 Uhr", Ui.Field<Label>(schedule, "status").Text.Replace("\r", ""));
                Assert.Equal("05:30 Uhr", Ui.Field<ComboBox>(schedule, "timeBox").SelectedItem);
                Ui.Click(Ui.Find<Button>(schedule, "DEAKTIVIEREN"));
                await Ui.Until(() => Ui.Field<Label>(schedule, "status").Text.StartsWith("Status: deaktiviert"));
                Ui.Answer(DialogResult.OK);
                Ui.Click(Ui.Find<Button>(schedule, "BACKUP DEAKTIVIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                schedule.Close();
            });
            // After both deactivations, crontab holds no line for the server, and the restart
            // task's file under the schedule root is gone.
            Assert.DoesNotContain("MyServer1", crontab());
            Assert.False(File.Exists(Path.Combine(AppPaths.ScheduleRoot, "VeldeTo-Restart-MyServer1.txt")));
        }

        [Fact]
        public void SettingsRefuseAShortTokenClampThePortAndSave()
        {
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Click(Sidebar(form, "⚙  KONFIGURATION"));
                var settings = await Ui.Opened<SettingsForm>();
                var token = Ui.Field<TextBox>(settings, "remoteTokenBox");
                // A token shorter than 32 characters blocks saving with a message, and the dialog
                // stays open.
                token.Text = "zu-kurz";
                Ui.Field<TextBox>(settings, "nameBox").Text = " Testwelt ";
                Ui.Field<TextBox>(settings, "remotePortBox").Text = "80";
                Ui.Answer(DialogResult.OK);
                Ui.Click(Ui.Find<Button>(settings, "SPEICHERN"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.Equal("Der Zugriffsschlüssel muss mindestens 32 Zeichen lang sein.", Ui.Messages[0]);
                Assert.True(settings.Visible);
                token.Text = new string('x', 32);
                Ui.Click(Ui.Find<Button>(settings, "SPEICHERN"));
                await Ui.Until(() => Ui.Field<RichTextBox>(form, "console").Text.Contains("[Manager] Einstellungen gespeichert."));
            });
            var saved = ConfigStore.Load();
            // The name is saved trimmed, port 80 is raised to 1024, and the 32-character token is
            // accepted.
            Assert.Equal(("Testwelt", 1024, new string('x', 32)), (saved.ServerName, saved.RemoteWebPort, saved.RemoteWebToken));
        }

        [Fact]
        public void BackupZipsTheServerFolderWithoutLogsAndCaches()
        {
            // The folders above the server folder don't count, even one named like an excluded folder.
            string server = Temp("logs/java-server"), backups = Temp("backups");
            // Only paper.jar and world/level.dat may reach the archive; the logs and cache folders
            // and session.lock are left out.
            foreach (var file in new[] { "paper.jar", "world/level.dat", "logs/latest.log", "cache/x.bin", "world/session.lock" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(server, file)));
                File.WriteAllText(Path.Combine(server, file), file);
            }
            ConfigStore.Save(new ManagerConfig { ServerName = "Welt", ServerPath = server, BackupPath = backups });
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Answer(DialogResult.OK);
                Ui.Click(Sidebar(form, "▥  BACKUPS"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.StartsWith("Backup erfolgreich erstellt:", Ui.Messages[0]);
            });
            // The archive is named after the server name with -MANAGER-, and exactly one must
            // exist.
            using (var archive = ZipFile.OpenRead(Directory.GetFiles(backups, "Welt-MANAGER-*.zip").Single()))
                Assert.Equal(new[] { "paper.jar", "world/level.dat" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
        }

        [Fact]
        public void LanguageBoxSwitchesAllOpenWindowsAndIsSaved()
        {
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Click(Ui.Field<Button>(form, "embeddedCreateButton"));
                var choice = await Ui.Opened<CreateInstanceForm>();
                // The language box is the only combo box that offers English.
                var language = Ui.All(form).OfType<ComboBox>().Single(c => c.Items.Contains("English"));
                var command = Ui.Field<TextBox>(form, "commandBox");
                // Text typed in the command box must survive the language switch.
                command.Text = "C:\\Gameserver\\rust";
                language.SelectedItem = "English";
                Assert.Equal("C:\\Gameserver\\rust", command.Text);
                // The second button is the datastores entry, whose label follows the language.
                Assert.Equal("▤  DATASTORES", Ui.All(form).OfType<Button>().ElementAt(1).Text);
                // The choice dialog that is already open is relabelled too, and each switch is
                // saved to the config at once.
                Assert.Equal("CREATE SERVER", Ui.All(choice).OfType<Label>().First().Text);
                Assert.Equal("English", ConfigStore.Load().Language);
                language.SelectedItem = "Français";
                Assert.Equal("CRÉER UN SERVEUR", Ui.All(choice).OfType<Label>().First().Text);
                language.SelectedItem = "Deutsch";
                Assert.Equal("SERVER ERSTELLEN", Ui.All(choice).OfType<Label>().First().Text);
                Assert.Equal("▥  BACKUPS", Sidebar(form, "▥  BACKUPS").Text);
                Assert.Equal("Deutsch", ConfigStore.Load().Language);
                choice.Close();
            });
        }

        [Fact]
        public void AdminAreaNeedsAValidLicence()
        {
            Instance("rust");
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Answer(DialogResult.OK);
                // Without a licence, the admin entry only shows a message and opens no admin
                // window.
                Ui.Click(Sidebar(form, "♛  ADMIN-BEREICH"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.Equal("Für den Admin-Bereich ist eine gültige Lizenz erforderlich.", Ui.Messages[0]);
                Assert.False(Application.OpenForms.OfType<AdminAreaForm>().Any());
            });
            string log = Record("explorer.exe");
            Ui.Run(async () =>
            {
                // Built directly with a valid licence. The area counts the one installed server,
                // shows edition and id, disables the owner-only generator and opens the server
                // root folder.
                var admin = new AdminAreaForm(new LicenseInfo { IsValid = true, Edition = "PRO", LicenseId = "L-1", Customer = "Kunde" });
                admin.Show();
                Assert.Contains("Installierte/importierte Gameserver: 1", Text(admin));
                Assert.Contains("Lizenz: PRO · L-1", Text(admin));
                Assert.False(Ui.Find<Button>(admin, "LIZENZGENERATOR (OWNER)").Enabled);
                Ui.Click(Ui.Find<Button>(admin, "SERVERORDNER"));
                await Ui.Until(() => File.ReadAllText(log).Trim() == AppPaths.ServerRoot);
            });
        }

        [Fact]
        public void SupportShowsTheLicenceStateAndOffersTheImport()
        {
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Click(Sidebar(form, "●  SUPPORT / LIZENZ"));
                var about = await Ui.Opened<AboutLicenseForm>();
                // With no licence installed, the window shows the missing-file reason and the
                // machine id in one text.
                Assert.Contains("Keine gültige Lizenz\nKeine Lizenzdatei installiert.\nPC-ID: " + LicenseManager.GetMachineId(), Text(about));
                Ui.Click(Ui.Find<Button>(about, "LIZENZ IMPORTIEREN"));
                var activation = await Ui.Opened<LicenseActivationForm>();
                // Leaving the activation dialog returns to the about window, which stays visible.
                Ui.Click(Ui.Find<Button>(activation, "BEENDEN"));
                await Ui.Until(() => !activation.Visible);
                Assert.True(about.Visible);
                Ui.Click(Ui.Find<Button>(about, "SCHLIESSEN"));
                await Ui.Until(() => !about.Visible);
            });
        }

        [Fact]
        public void DashboardEntryOpensTheDashboard()
        {
            Instance("rust");
            Instance("valheim");
            var form = OpenMain();
            Ui.Run(async () =>
            {
                Ui.Click(Sidebar(form, "◧  DASHBOARD"));
                var dashboard = await Ui.Opened<GameServerDashboardForm>();
                // The dashboard grid lists the two instances in its first column, rust before
                // valheim.
                Assert.Equal(new[] { "rust", "valheim" }, Ui.Field<DataGridView>(dashboard, "grid").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                dashboard.Close();
                await Ui.Until(() => !Application.OpenForms.OfType<GameServerDashboardForm>().Any());
            });
        }
    }
}
