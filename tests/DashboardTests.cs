/*
 * Drives GameServerDashboardForm through one session on the UI thread: two game instances are
 * listed, both are started, one is restarted, all are stopped, three dialogs are opened and
 * closed, and the second instance is uninstalled. Message boxes take the answers queued by
 * Ui.Answer in order, and Ui.Messages holds the texts they showed, so each action's confirmations
 * are queued before its button is clicked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    public class DashboardTests : ManagerTest
    {
        [Fact]
        public void DashboardRowsAndTheirActions()
        {
            string rust = GameInstance("rust"), valheim = GameInstance("valheim");
            // A pid file older than the process that now has its number: that process is not the server.
            var unrelated = Process.Start("sleep", "600");
            File.WriteAllText(Path.Combine(rust, ".manager.pid"), unrelated.Id.ToString());
            File.SetLastWriteTime(Path.Combine(rust, ".manager.pid"), DateTime.Now.AddMinutes(-5));
            GameServerDashboardForm dashboard = null;
            Ui.Run(async () =>
            {
                dashboard = new GameServerDashboardForm();
                dashboard.Show();
                var grid = Ui.Field<DataGridView>(dashboard, "grid");
                var console = Ui.Field<RichTextBox>(dashboard, "console");
                // Each row reads name, state, pid, ports and launch file; the rust row stays
                // OFFLINE with pid "-" despite the live process named in its pid file.
                Assert.Equal(new[] { "rust|OFFLINE|-|28015 UDP · Query: 28016 UDP; RCON: 28016 TCP|start.bat", "valheim|OFFLINE|-|2456 UDP · Portbereich: 2456-2458 UDP|start.bat" },
                    grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));

                Ui.Click(Ui.Find<Button>(dashboard, "▶  Start All"));
                await Ui.Until(() => console.Text.Contains("[rust] Server läuft") && console.Text.Contains("[valheim] Server läuft"));
                int first = GameServerDashboardForm.ReadPid(rust);
                // The grid refreshes on its own, so this waits until the first row shows ONLINE
                // with the pid just read from the folder.
                await Ui.Until(() => (string)grid.Rows[0].Cells[1].Value == "ONLINE" && (string)grid.Rows[0].Cells[2].Value == first.ToString());

                grid.CurrentCell = grid.Rows[0].Cells[0];
                Ui.Answer(DialogResult.Yes, DialogResult.Yes);
                Ui.Click(Ui.Find<Button>(dashboard, "NEUSTART"));
                // The restart is done once a pid different from the first one is running.
                await Ui.Until(() => GameServerDashboardForm.IsPidRunning(GameServerDashboardForm.ReadPid(rust)) && GameServerDashboardForm.ReadPid(rust) != first);

                Ui.Answer(DialogResult.Yes, DialogResult.Yes, DialogResult.Yes);
                Ui.Click(Ui.Find<Button>(dashboard, "■  Stop All"));
                // Stopping removes the pid file of each instance, which is what this waits for.
                await Ui.Until(() => !File.Exists(Path.Combine(rust, ".manager.pid")) && !File.Exists(Path.Combine(valheim, ".manager.pid")));
                Assert.Equal("Alle laufenden Gameserver stoppen?", Ui.Messages[0]);

                grid.CurrentCell = grid.Rows[0].Cells[0];
                Ui.Click(Ui.Find<Button>(dashboard, "SETTINGS"));
                var settings = await Ui.Opened<GameSettingsForm>();
                // The settings dialog opens with the server of the selected row chosen.
                Assert.Equal("rust", Ui.Field<ComboBox>(settings, "serverBox").SelectedItem);
                settings.Close();
                Ui.Click(Ui.Find<Button>(dashboard, "⬇  Update All"));
                (await Ui.Opened<SteamCatalogForm>()).Close();
                Ui.Click(Ui.Find<Button>(dashboard, "⊕  Create Instance"));
                (await Ui.Opened<CreateInstanceForm>()).Close();

                grid.CurrentCell = grid.Rows[1].Cells[0];
                // Selecting the second row targets valheim; both questions are answered No, and
                // the final report is dismissed with OK.
                Ui.Answer(DialogResult.No, DialogResult.No, DialogResult.OK);
                Ui.Click(Ui.Find<Button>(dashboard, "ORDNER / DEINSTALLIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 3);
                Assert.Equal("Gameserver wurde deinstalliert.\n\nEs wurde kein Backup erstellt.", Ui.Messages[2]);
                // After the uninstall only the rust row is left, and its folder is gone once the
                // UI run ends.
                Assert.Equal(new[] { "rust" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
            });
            Assert.False(Directory.Exists(valheim));
            unrelated.Kill();
        }
    }
}
