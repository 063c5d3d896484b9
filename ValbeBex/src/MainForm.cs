/*
 * Runs the main window: it builds a sidebar, a header with a name filter, a host-load strip, a
 * grid of instance cards and a live console, then keeps them fresh from a one-second timer. It
 * drives two kinds of server. The first is the single configured java server in `config`, started
 * with redirected standard input and output so the console can show its output and send it
 * commands. The second is the set of instance folders under `AppPaths.ServerRoot`, each tracked
 * through a `.manager.pid` file and a launch config. `UpdateStatus` refills a hidden `ListView`
 * with one row per instance, and `RenderInstanceCards` turns those rows into cards. Process events
 * and remote web requests arrive off the UI thread and reach the controls only through
 * `BeginInvoke` or `Invoke`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Sockets;
using System.Text;

namespace ValbeBex
{
    /// <summary>
    /// Process output, process exit and remote requests arrive on other threads; everything else
    /// here runs on the UI thread, including the `Forms.Timer` ticks.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded in the constructor and replaced after the settings and data-transfer dialogs. It
        /// supplies the java server's paths and memory values, the backup target and the remote web
        /// settings.
        /// </summary>
        ManagerConfig config;
        /// <summary>
        /// Set only by `StartServer`, so only this process has a writable standard input. `null`
        /// means any matching java process was started elsewhere and can only be killed, not
        /// stopped from the console.
        /// </summary>
        Process managedProcess;
        /// <summary>
        /// Set when `StartServer` launches the process, or taken from an external process's
        /// `StartTime`.
        /// </summary>
        DateTime serverStarted;
        /// <summary>
        /// Reset to zero together with `lastCpuSample` each time `StartServer` launches the java
        /// process.
        /// </summary>
        long lastCpuTicks;
        DateTime lastCpuSample;

        Label statusLabel;
        Label totalCountLabel;
        Label onlineCountLabel;
        Label offlineCountLabel;
        Label configuredCountLabel;
        Label instanceCountLabel;
        Label pathLabel;
        RichTextBox console;
        TextBox commandBox;
        ListView gameOverview;
        FlowLayoutPanel instanceCards;
        Button embeddedCreateButton;
        /// <summary>
        /// Folder name of the instance that card actions act on. `GetCompactServerPath` resolves it
        /// under the server root, and `UpdateStatus` falls back to the first listed row when it is
        /// empty or its folder is gone.
        /// </summary>
        string selectedInstanceName;
        /// <summary>
        /// Holds every row's cell texts joined together, plus the card panel width. Cards are
        /// rebuilt only when this string changes, and setting it to `""` forces the next rebuild.
        /// </summary>
        string instanceCardSignature = "";
        TextBox overviewFilter;
        Timer statusTimer;
        RemoteManagerServer remoteWebServer;
        Label hostCpuValue;
        Label hostRamValue;
        Label hostDiskValue;
        ProgressBar hostCpuBar;
        ProgressBar hostRamBar;
        ProgressBar hostDiskBar;

        readonly Color Background = Color.FromArgb(12, 18, 28);
        readonly Color PanelColor = Color.FromArgb(20, 29, 43);
        readonly Color PanelLight = Color.FromArgb(27, 39, 57);
        readonly Color Cyan = Color.FromArgb(0, 210, 255);
        readonly Color Green = Color.FromArgb(42, 219, 126);
        readonly Color Red = Color.FromArgb(255, 76, 96);
        readonly Color Muted = Color.FromArgb(150, 165, 185);
        /// <summary>
        /// Last `TotalProcessorTime` and sample time for each PID. `GetInstanceLoad` needs two
        /// samples of the same PID to compute a CPU share.
        /// </summary>
        readonly Dictionary<int, TimeSpan> instanceCpuTimes = new Dictionary<int, TimeSpan>();
        readonly Dictionary<int, DateTime> instanceCpuSamples = new Dictionary<int, DateTime>();
        /// <summary>
        /// Folder sizes and the time they were measured. Keys ignore case to match Windows paths,
        /// and a folder is rescanned at most every five seconds.
        /// </summary>
        readonly Dictionary<string, long> instanceSizeCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> instanceSizeSamples = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters here. `BuildInterface` reads `config.Language`, so the config is loaded
        /// first. External process detection runs before the first status pass, and the remote
        /// server starts last because it logs to the console, which must already exist.
        /// </summary>
        public MainForm()
        {
            config = ConfigStore.Load();
            BuildInterface();
            FindExistingServerProcess();
            UpdateStatus();
            StartRemoteWebServer();
        }

        void BuildInterface()
        {
            Text = "VeldeTo Server Manager";
            Width = 1280;
            Height = 800;
            MinimumSize = new Size(1050, 680);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = true;
            BackColor = Background;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            // The icon is taken from the running executable; any failure leaves the default form
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel sidebar = new Panel();
            sidebar.Dock = DockStyle.Left;
            sidebar.Width = 220;
            sidebar.AutoScroll = true;
            sidebar.BackColor = Color.FromArgb(47, 47, 47);
            Controls.Add(sidebar);

            Label profile = new Label();
            profile.Text = "●  admin\n\nHAUPTMENÜ";
            profile.Font = new Font("Segoe UI", 14F, FontStyle.Regular); profile.ForeColor = Color.White;
            profile.Location = new Point(14, 16); profile.Size = new Size(190, 95);
            sidebar.Controls.Add(profile);
            // This entry only moves focus to the card panel; every other sidebar entry opens a
            // dialog, a folder or an action.
            AddSidebarButton(sidebar, "▣  GAMESERVER", 120, delegate { instanceCards.Focus(); });
            AddSidebarButton(sidebar, "▤  DATENSPEICHER", 165, OpenDatastores);
            AddSidebarButton(sidebar, "▥  BEREITSTELLUNGSLOG", 210, OpenDeploymentLogs);
            AddSidebarButton(sidebar, "▦  ZEITPLAN", 255, OpenSchedules);
            AddSidebarButton(sidebar, "⚙  KONFIGURATION", 300, ShowSettings);
            AddSidebarButton(sidebar, "▱  DATEIMANAGER", 345, OpenServerFolder);
            // The async lambda fits `EventHandler`. `CreateBackup` catches its own exceptions, so
            // nothing escapes this void delegate.
            AddSidebarButton(sidebar, "▥  BACKUPS", 390, async delegate { await CreateBackup(); });
            AddSidebarButton(sidebar, "▰  STEAM-SERVER", 435, ShowSteamCatalog);
            AddSidebarButton(sidebar, "▦  MINECRAFT", 480, ShowMinecraftInstaller);
            AddSidebarButton(sidebar, "⇄  IMPORT / EXPORT", 525, ShowDataTransfer);
            AddSidebarButton(sidebar, "⚒  SERVER-SETTINGS", 570, ShowGameSettings);
            AddSidebarButton(sidebar, "↕  FTP-DATEITRANSFER", 615, ShowFtpTransfer);
            AddSidebarButton(sidebar, "●  SUPPORT / LIZENZ", 660, ShowCopyright);
            AddSidebarButton(sidebar, "♛  ADMIN-BEREICH", 705, ShowAdminArea);
            AddSidebarButton(sidebar, "◧  DASHBOARD", 750, ShowGameDashboard);

            Label languageLabel = new Label();
            languageLabel.Text = "Sprache";
            languageLabel.ForeColor = Muted;
            languageLabel.Location = new Point(22, 798);
            languageLabel.AutoSize = true;
            sidebar.Controls.Add(languageLabel);
            ComboBox languageBox = new ComboBox();
            languageBox.Location = new Point(22, 820);
            languageBox.Size = new Size(178, 27);
            languageBox.DropDownStyle = ComboBoxStyle.DropDownList;
            languageBox.Items.AddRange(new object[] { "Deutsch", "English", "Français", "Español", "Italiano" });
            // A saved language that is not in the list falls back to Deutsch. This happens before
            // the handler below is attached, so the initial choice is not saved back.
            languageBox.SelectedItem = languageBox.Items.Contains(config.Language) ? config.Language : "Deutsch";
            // On a change, the choice is stored in the config, made current in `Localization`,
            // written to disk and then applied to every open form.
            languageBox.SelectedIndexChanged += delegate {
                config.Language = Convert.ToString(languageBox.SelectedItem);
                Localization.CurrentLanguage = config.Language;
                ConfigStore.Save(config);
                Localization.ApplyToOpenForms();
            };
            sidebar.Controls.Add(languageBox);

            Label version = new Label();
            // The license is checked once while the window is built, so the edition shown here
            // stays as it was at startup.
            LicenseInfo license = LicenseManager.Validate();
            version.Text = "VELDETO\nSERVER MANAGER\nVersion 3.0.0 · " + license.Edition + "\n© 2026 VeldeTo";
            version.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            version.ForeColor = Muted;
            version.Location = new Point(22, 860);
            version.Size = new Size(185, 70);
            version.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            version.AutoSize = false;
            sidebar.Controls.Add(version);

            Panel header = new Panel();
            header.Dock = DockStyle.Top; header.Height = 88; header.BackColor = PanelColor;
            Controls.Add(header);

            Label title = new Label();
            title.Text = "Gameserver · VeldeTo-Server"; title.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
            title.Location = new Point(250, 20); title.AutoSize = true;
            header.Controls.Add(title);
            overviewFilter = new TextBox();
            overviewFilter.Location = new Point(760, 28); overviewFilter.Size = new Size(245, 30);
            overviewFilter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            overviewFilter.BackColor = Color.FromArgb(29, 29, 29); overviewFilter.ForeColor = Color.White; overviewFilter.BorderStyle = BorderStyle.FixedSingle;
            // Every keystroke in the filter refreshes the list at once instead of waiting for the
            // next timer tick.
            overviewFilter.TextChanged += delegate { UpdateStatus(); };
            header.Controls.Add(overviewFilter);

            statusLabel = new Label();
            statusLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.Location = new Point(1035, 25); statusLabel.Size = new Size(180, 38);
            statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(statusLabel);

            Panel content = new Panel(); content.Location = new Point(240, 105); content.Size = new Size(1015, 625);
            content.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            content.BackColor = Background;
            Controls.Add(content);

            Panel hero = MakePanel(0, 0, 1015, 145);
            hero.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            hero.BackColor = Color.FromArgb(53, 135, 187);
            content.Controls.Add(hero);
            Label overviewTitle = new Label();
            overviewTitle.Text = "GAMESERVER-ÜBERSICHT";
            overviewTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            overviewTitle.Location = new Point(24, 18); overviewTitle.AutoSize = true;
            hero.Controls.Add(overviewTitle);
            hero.Controls.Add(new Label { Text = "● LIVE · AKTUALISIERUNG JEDE SEKUNDE", Location = new Point(500, 18), Size = new Size(260, 22), TextAlign = ContentAlignment.MiddleRight, ForeColor = Green, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) });

            pathLabel = new Label(); pathLabel.Text = AppPaths.ServerRoot; pathLabel.ForeColor = Muted;
            pathLabel.Location = new Point(27, 58); pathLabel.Size = new Size(620, 22);
            hero.Controls.Add(pathLabel);
            // Kept hidden, but its text is still updated after the settings and data-transfer
            // dialogs.
            pathLabel.Visible = false;
            // These five labels receive the summary counts that `UpdateStatus` writes on each
            // tick.
            totalCountLabel = new Label();
            onlineCountLabel = new Label();
            offlineCountLabel = new Label();
            configuredCountLabel = new Label();
            instanceCountLabel = new Label();
            AddHostMetric(hero, "CPU", 20, Color.FromArgb(65, 105, 225), out hostCpuValue, out hostCpuBar);
            AddHostMetric(hero, "ARBEITSSPEICHER", 260, Color.FromArgb(165, 0, 165), out hostRamValue, out hostRamBar);
            AddHostMetric(hero, "FESTPLATTE", 500, Color.FromArgb(35, 155, 45), out hostDiskValue, out hostDiskBar);

            Panel overviewPanel = MakePanel(0, 165, 760, 460);
            overviewPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            content.Controls.Add(overviewPanel);
            Label inst = new Label(); inst.Text = "LOCAL INSTANCES · GAMESERVER"; inst.Font = new Font("Segoe UI", 11F, FontStyle.Bold); inst.ForeColor = Cyan;
            inst.Location = new Point(18, 8); inst.AutoSize = true; overviewPanel.Controls.Add(inst);

            // Invisible and 1×1, this list works as the data model for the cards.
            // `RenderInstanceCards` reads its cells by index: 0 name, 1 status, 2 PID, 3 port, 4
            // start file, 5 CPU, 6 RAM, 7 size, 8 drive. The column order must therefore match
            // what `UpdateStatus` adds.
            gameOverview = new ListView();
            gameOverview.Location = new Point(205, 58); gameOverview.Size = new Size(1, 1);
            gameOverview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gameOverview.BackColor = Color.FromArgb(7,11,18); gameOverview.ForeColor = Color.White; gameOverview.BorderStyle = BorderStyle.None;
            gameOverview.View = View.Details; gameOverview.FullRowSelect = true; gameOverview.GridLines = false;
            gameOverview.Columns.Add("Gameserver", 125);
            gameOverview.Columns.Add("Status", 65);
            gameOverview.Columns.Add("PID", 45);
            gameOverview.Columns.Add("Port", 55);
            gameOverview.Columns.Add("Startdatei", 120);
            gameOverview.Columns.Add("CPU", 55);
            gameOverview.Columns.Add("RAM", 70);
            gameOverview.Columns.Add("Größe", 75);
            gameOverview.Columns.Add("Laufwerk", 100);
            gameOverview.Visible = false;
            overviewPanel.Controls.Add(gameOverview);
            // The visible card grid, placed where the hidden list sits and wrapping cards left to
            // right.
            instanceCards = new FlowLayoutPanel();
            instanceCards.Location = new Point(205, 58); instanceCards.Size = new Size(537, 388);
            instanceCards.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            instanceCards.AutoScroll = true; instanceCards.FlowDirection = FlowDirection.LeftToRight;
            instanceCards.WrapContents = true; instanceCards.BackColor = Color.FromArgb(7,11,18);
            overviewPanel.Controls.Add(instanceCards);
            embeddedCreateButton = new Button();
            embeddedCreateButton.Text = "Server erstellen\n\n＋";
            embeddedCreateButton.Location = new Point(18, 58);
            embeddedCreateButton.Size = new Size(172, 320);
            embeddedCreateButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            embeddedCreateButton.FlatStyle = FlatStyle.Flat;
            embeddedCreateButton.FlatAppearance.BorderSize = 0;
            embeddedCreateButton.BackColor = Color.FromArgb(48, 99, 139);
            embeddedCreateButton.ForeColor = Color.White;
            embeddedCreateButton.Font = new Font("Segoe UI", 13F);
            embeddedCreateButton.Cursor = Cursors.Hand;
            // The list is refreshed after the dialog closes so that a newly created instance
            // folder appears at once.
            embeddedCreateButton.Click += delegate { using (CreateInstanceForm form = new CreateInstanceForm()) form.ShowDialog(this); UpdateStatus(); };
            overviewPanel.Controls.Add(embeddedCreateButton);
            // These bottom buttons stay hidden but keep their handlers. Each one acts on
            // `selectedInstanceName`, just as the card buttons do.
            Button startButton = MakeFlatButton("START", Green);
            startButton.Location = new Point(18, 412); startButton.Size = new Size(95, 34); startButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; startButton.Click += async delegate { await StartCompactServer(); }; overviewPanel.Controls.Add(startButton);
            startButton.Visible = false;
            Button stopButton = MakeFlatButton("STOPP", Red);
            stopButton.Location = new Point(122, 412); stopButton.Size = new Size(95, 34); stopButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; stopButton.Click += async delegate { await StopCompactServer(); }; overviewPanel.Controls.Add(stopButton);
            stopButton.Visible = false;
            Button restartButton = MakeFlatButton("NEUSTART", Color.FromArgb(255, 178, 45));
            restartButton.Location = new Point(226, 412); restartButton.Size = new Size(115, 34); restartButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // `StopCompactServer` also returns `true` when the instance was already off, so the
            // start then runs anyway. A `false` return (declined or failed) skips the start.
            restartButton.Click += async delegate { if (await StopCompactServer()) await StartCompactServer(); };
            overviewPanel.Controls.Add(restartButton);
            restartButton.Visible = false;
            Button quickSettings = MakeFlatButton("START KONFIGURIEREN", Cyan);
            quickSettings.Location = new Point(350, 412); quickSettings.Size = new Size(195, 34); quickSettings.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            quickSettings.Click += delegate { ConfigureCompactServer(); };
            overviewPanel.Controls.Add(quickSettings);
            quickSettings.Visible = false;
            Label hint = new Label();
            hint.Text = "Markierten Gameserver steuern";
            hint.ForeColor = Muted;
            hint.Location = new Point(18, 390);
            hint.AutoSize = true;
            hint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            overviewPanel.Controls.Add(hint);
            hint.Visible = false;
            Button collapseOverview = MakeFlatButton("▲", Cyan);
            collapseOverview.Location = new Point(543, 6);
            collapseOverview.Size = new Size(38, 28);
            collapseOverview.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            overviewPanel.Controls.Add(collapseOverview);
            collapseOverview.BringToFront();

            Panel consolePanel = MakePanel(780, 165, 235, 460);
            consolePanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            content.Controls.Add(consolePanel);
            Label cLabel = new Label(); cLabel.Text = "LIVE-KONSOLE"; cLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold); cLabel.ForeColor = Cyan;
            cLabel.Location = new Point(20, 13); cLabel.AutoSize = true;
            consolePanel.Controls.Add(cLabel);
            Button collapseConsole = MakeFlatButton("▼", Cyan);
            collapseConsole.Location = new Point(178, 7);
            collapseConsole.Size = new Size(38, 28);
            collapseConsole.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            consolePanel.Controls.Add(collapseConsole);
            collapseConsole.BringToFront();

            console = new RichTextBox();
            console.Location = new Point(18, 45); console.Size = new Size(199, 350);
            console.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            console.BackColor = Color.FromArgb(7, 11, 18); console.ForeColor = Color.FromArgb(205, 220, 235);
            console.BorderStyle = BorderStyle.None; console.ReadOnly = true; console.Font = new Font("Consolas", 9F); console.DetectUrls = false;
            consolePanel.Controls.Add(console);
            commandBox = new TextBox();
            commandBox.Location = new Point(18, 412); commandBox.Size = new Size(100, 30);
            commandBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            commandBox.BackColor = PanelLight; commandBox.ForeColor = Color.White; commandBox.BorderStyle = BorderStyle.FixedSingle;
            commandBox.Font = new Font("Consolas", 10F);
            commandBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { SendCommand(); e.SuppressKeyPress = true; } };
            consolePanel.Controls.Add(commandBox);
            Button sendButton = MakeFlatButton("SENDEN", Cyan);
            sendButton.Location = new Point(125, 409); sendButton.Size = new Size(92, 34); sendButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            sendButton.Click += delegate { SendCommand(); };
            consolePanel.Controls.Add(sendButton);

            // A draggable vertical bar between the overview and the console. Its horizontal drag
            // sets the overview width, and the console takes the rest.
            Panel resizeBar = new Panel();
            resizeBar.Location = new Point(763, 165);
            resizeBar.Size = new Size(14, 460);
            resizeBar.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            resizeBar.BackColor = Color.FromArgb(0, 110, 140);
            resizeBar.Cursor = Cursors.VSplit;
            content.Controls.Add(resizeBar);
            resizeBar.BringToFront();

            // Clamps the overview width to between 55 and the content width minus 195, then places
            // the bar 3 px to its right and the console 3 px after the bar. Example: content width
            // 1015 and a request of 900 give an overview of 820, a bar from 823 to 837, and a
            // console starting at 840 that is 175 wide.
            Action<int> resizeSections = delegate(int overviewWidth) {
                int total = content.ClientSize.Width;
                int minimumConsoleWidth = 55;
                overviewWidth = Math.Max(55, Math.Min(Math.Max(55, total - 195), overviewWidth));
                overviewPanel.Width = overviewWidth;
                // Both panels start at y 165 and fill the rest of the content height, but never
                // less than 100 px.
                overviewPanel.Height = Math.Max(100, content.ClientSize.Height - 165);
                resizeBar.Left = overviewPanel.Right + 3;
                resizeBar.Top = 165;
                resizeBar.Height = overviewPanel.Height;
                consolePanel.Left = resizeBar.Right + 3;
                consolePanel.Top = 165;
                consolePanel.Width = Math.Max(minimumConsoleWidth, total - consolePanel.Left);
                consolePanel.Height = overviewPanel.Height;
            };

            bool draggingSections = false;
            int dragStartX = 0;
            int dragStartWidth = 0;
            // Starting a drag first re-shows everything the collapse buttons hid. It records the
            // cursor X and the current overview width. Mouse capture keeps move events arriving
            // after the pointer leaves the thin bar.
            resizeBar.MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) {
                    embeddedCreateButton.Visible = instanceCards.Visible = true;
                    console.Visible = commandBox.Visible = sendButton.Visible = true;
                    draggingSections = true;
                    dragStartX = Cursor.Position.X;
                    dragStartWidth = overviewPanel.Width;
                    resizeBar.Capture = true;
                }
            };
            // The new width is the start width plus the horizontal mouse offset. Example: a start
            // width of 700 with the mouse moved 40 px left gives 660, before clamping.
            resizeBar.MouseMove += delegate {
                if (draggingSections) {
                    resizeSections(dragStartWidth + Cursor.Position.X - dragStartX);
                }
            };
            // Releasing any mouse button ends the drag and frees the capture.
            resizeBar.MouseUp += delegate {
                draggingSections = false;
                resizeBar.Capture = false;
            };

            // An overview whose cards are shown collapses to the 55 px minimum and hides its
            // contents; the button moves to x 9, inside the collapsed panel and in front of its
            // title. Otherwise it is restored to three fifths of the content width, but at least
            // 420, and the button goes back to 217 px left of the right edge, as at x 543 of the
            // first 760. Example: a width of 1015 restores to 609.
            collapseOverview.Click += delegate {
                bool shouldCollapse = instanceCards.Visible;
                resizeSections(shouldCollapse ? 55 : Math.Max(420, content.ClientSize.Width * 3 / 5));
                collapseOverview.Left = shouldCollapse ? 9 : overviewPanel.Width - 217;
                embeddedCreateButton.Visible = instanceCards.Visible = !shouldCollapse;
                collapseOverview.Text = shouldCollapse ? "▼" : "▲";
            };
            // A console whose output is shown collapses: it asks for an overview width of the total
            // minus 75, which `resizeSections` clamps to the total minus 195, and its button stays
            // in front of the title it then overlaps. Otherwise it is restored by the same
            // three-fifths rule as the overview button.
            collapseConsole.Click += delegate {
                bool shouldCollapse = console.Visible;
                resizeSections(shouldCollapse ? content.ClientSize.Width - 75 : Math.Max(420, content.ClientSize.Width * 3 / 5));
                console.Visible = commandBox.Visible = sendButton.Visible = !shouldCollapse;
                collapseConsole.Text = shouldCollapse ? "▲" : "▼";
            };
            // On every resize the current overview width is kept and the bar and console are laid
            // out again around it.
            content.Resize += delegate {
                resizeSections(overviewPanel.Width);
            };

            // A `Windows.Forms` timer ticks on the UI thread, so `UpdateStatus` can touch the
            // controls directly, once per second.
            statusTimer = new Timer();
            statusTimer.Interval = 1000;
            statusTimer.Tick += delegate { UpdateStatus(); };
            statusTimer.Start();

            // If the managed process is still running, Cancel aborts the close. No closes and
            // leaves the process running. The remote server is disposed only when the window
            // really closes, so a cancelled close keeps remote web access running.
            FormClosing += async delegate(object sender, FormClosingEventArgs e) {
                if (managedProcess != null && !managedProcess.HasExited) {
                    DialogResult result = MessageBox.Show("Der Server läuft. Soll er vor dem Schließen sauber gestoppt werden?", "Server läuft", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    if (result == DialogResult.Cancel) { e.Cancel = true; return; }
                    // For Yes, this close attempt is cancelled while the graceful stop is awaited,
                    // and then `Close` is called again. If the process has exited by then, the
                    // second pass finds nothing running and closes. If it is still alive, the
                    // question comes again.
                    if (result == DialogResult.Yes) {
                        e.Cancel = true;
                        await StopServer();
                        Close();
                    }
                }
                if (!e.Cancel && remoteWebServer != null) remoteWebServer.Dispose();
            };
        }

        Panel MakePanel(int x, int y, int width, int height)
        {
            return new Panel { Location = new Point(x, y), Size = new Size(width, height), BackColor = PanelColor };
        }

        /// <summary>
        /// Sidebar entries share x 15, a width of 190 and a height of 40, while callers step the
        /// top by 45 px.
        /// </summary>
        void AddSidebarButton(Panel panel, string text, int top, EventHandler action)
        {
            Button b = MakeFlatButton(text, Cyan);
            b.Location = new Point(15, top); b.Size = new Size(190, 40); b.TextAlign = ContentAlignment.MiddleLeft; b.Padding = new Padding(12,0,0,0);
            b.Click += action;
            panel.Controls.Add(b);
        }

        /// <summary>
        /// Common flat style: the accent colour only sets the border, and callers that want
        /// coloured text override `ForeColor` themselves.
        /// </summary>
        Button MakeFlatButton(string text, Color accent)
        {
            return new Button {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = accent, MouseOverBackColor = Color.FromArgb(35, 55, 72) },
                BackColor = PanelLight,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Builds a larger bold button whose text takes the accent colour, placed at the given
        /// position.
        /// </summary>
        Button MakeActionButton(string text, Color color, int x, int y)
        {
            Button b = MakeFlatButton(text, color);
            b.Location = new Point(x, y); b.Size = new Size(105, 43); b.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            b.ForeColor = color;
            return b;
        }

        /// <summary>
        /// Adds a muted title label and a bold value label 55 px to its right and 1 px higher, and
        /// returns the value label so the caller can update it later.
        /// </summary>
        Label AddMetric(Control parent, string title, string value, int x, int y)
        {
            Label a = new Label(); a.Text = title; a.ForeColor = Muted; a.Location = new Point(x, y); a.AutoSize = true;
            parent.Controls.Add(a);
            Label b = new Label(); b.Text = value; b.Font = new Font("Segoe UI", 10F, FontStyle.Bold); b.Location = new Point(x + 55, y - 1); b.AutoSize = true;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Builds one 225×88 tile at y 42 of the parent, with a coloured strip on the left. Through
        /// the `out` parameters it returns the value label and a 0–100 bar, which
        /// `UpdateHostMetrics` fills.
        /// </summary>
        void AddHostMetric(Control parent, string title, int x, Color accent, out Label value, out ProgressBar bar)
        {
            Panel metric = new Panel {
                Location = new Point(x, 42), Size = new Size(225, 88),
                BackColor = Color.FromArgb(45,45,45)
            };
            Panel accentBar = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = accent };
            metric.Controls.Add(accentBar);
            Label titleLabel = new Label {
                Text = title, Location = new Point(15, 9), AutoSize = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = Color.White
            };
            metric.Controls.Add(titleLabel);
            value = new Label {
                Text = "-", Location = new Point(15, 34), Size = new Size(195, 20),
                TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F)
            };
            metric.Controls.Add(value);
            bar = new ProgressBar { Location = new Point(15, 62), Size = new Size(195, 14), Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
            metric.Controls.Add(bar);
            parent.Controls.Add(metric);
        }


        /// <summary>
        /// Does nothing when any matching java process is already running (managed or external) or
        /// when the config fails validation. The memory values are inserted as given, so a
        /// `MinMemory` of `"2G"` becomes `-Xms2G`. The jar name is quoted and resolved against
        /// `ServerPath`, the working directory.
        /// </summary>
        async Task StartServer()
        {
            if (IsServerRunning()) return;
            if (!ValidateConfig()) return;

            AppendConsole("[Manager] Starte " + config.ServerName + " ...");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = config.JavaPath;
            psi.WorkingDirectory = config.ServerPath;
            psi.Arguments = "-Xms" + config.MinMemory + " -Xmx" + config.MaxMemory + " -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200 -XX:+DisableExplicitGC -jar \"" + config.JarFile + "\" --nogui";
            // Redirecting standard input, output and error requires `UseShellExecute` to be
            // `false`. The UTF-8 encodings apply to the output and error streams.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;

            managedProcess = new Process();
            managedProcess.StartInfo = psi;
            // Without `EnableRaisingEvents` the `Exited` handler below would never fire.
            managedProcess.EnableRaisingEvents = true;
            // These handlers run on thread-pool threads, and `AppendConsole` marshals them to the
            // UI. A `null` `Data` marks the end of a stream and is skipped.
            managedProcess.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AppendConsole(e.Data); };
            managedProcess.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AppendConsole("[ERR] " + e.Data); };
            // `Exited` is raised off the UI thread, so the status refresh is posted with
            // `BeginInvoke`.
            managedProcess.Exited += delegate {
                AppendConsole("[Manager] Serverprozess wurde beendet.");
                BeginInvoke((MethodInvoker)delegate { UpdateStatus(); });
            };

            try {
                managedProcess.Start();
                // Asynchronous line reading can begin only after `Start`. Until these calls run,
                // the output buffers are not drained.
                managedProcess.BeginOutputReadLine();
                managedProcess.BeginErrorReadLine();
                serverStarted = DateTime.Now;
                lastCpuTicks = 0;
                lastCpuSample = DateTime.Now;
                // The status refresh follows 300 ms after the start instead of immediately.
                await Task.Delay(300);
                UpdateStatus();
            } catch (Exception ex) {
                AppendConsole("[Manager] Startfehler: " + ex.Message);
                MessageBox.Show(ex.Message, "Server konnte nicht gestartet werden", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// `GetServerProcess` picks the target. The managed process gets the console command `stop`
        /// and is polled every 500 ms for up to 60 s, after which the user may kill it. An external
        /// process has no console, so the only option is a confirmed kill followed by a wait of up
        /// to 10 s.
        /// </summary>
        async Task StopServer()
        {
            Process process = GetServerProcess();
            if (process == null) return;

            if (managedProcess != null && process.Id == managedProcess.Id && !managedProcess.HasExited) {
                AppendConsole("[Manager] Sende sicheren Stop-Befehl ...");
                try {
                    managedProcess.StandardInput.WriteLine("stop");
                    managedProcess.StandardInput.Flush();
                    // The polling loop awaits between checks, so the window stays responsive
                    // during the wait of up to a minute.
                    DateTime end = DateTime.Now.AddSeconds(60);
                    while (!managedProcess.HasExited && DateTime.Now < end) await Task.Delay(500);
                    if (!managedProcess.HasExited) {
                        DialogResult result = MessageBox.Show("Der Server reagiert seit 60 Sekunden nicht. Prozess beenden?", "Zeitüberschreitung", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (result == DialogResult.Yes) managedProcess.Kill();
                    }
                } catch (Exception ex) {
                    AppendConsole("[Manager] Stopfehler: " + ex.Message);
                }
            } else {
                DialogResult result = MessageBox.Show("Der Server wurde außerhalb dieses Managers gestartet. Ein sauberer Konsolen-Stop ist nicht verfügbar.\n\nProzess wirklich beenden?", "Externer Serverprozess", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.Yes) {
                    try { process.Kill(); process.WaitForExit(10000); } catch (Exception ex) { MessageBox.Show(ex.Message); }
                }
            }
            // The status is refreshed whatever the outcome, including a declined kill or an
            // exception.
            UpdateStatus();
        }

        /// <summary>
        /// The second check means a start happens only if the stop really ended the process. A
        /// declined kill leaves the old process running and nothing new is started.
        /// </summary>
        async Task RestartServer()
        {
            if (IsServerRunning()) await StopServer();
            if (!IsServerRunning()) await StartServer();
        }

        /// <summary>
        /// Blank input is ignored. Commands need the managed process, because only it has a
        /// redirected standard input. The box is cleared only after a successful write, and the
        /// command is echoed as `&gt; command`.
        /// </summary>
        void SendCommand()
        {
            string command = commandBox.Text.Trim();
            if (command.Length == 0) return;
            if (managedProcess == null || managedProcess.HasExited) {
                MessageBox.Show("Konsolenbefehle sind nur möglich, wenn der Server über diesen Manager gestartet wurde.", "Keine verbundene Konsole", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try {
                managedProcess.StandardInput.WriteLine(command);
                managedProcess.StandardInput.Flush();
                AppendConsole("> " + command);
                commandBox.Clear();
            } catch (Exception ex) { AppendConsole("[Manager] Befehlsfehler: " + ex.Message); }
        }

        /// <summary>
        /// The name comes from `selectedInstanceName` or else the selected list row, and is
        /// resolved under the server root. The prefix check with a trailing separator accepts only
        /// folders strictly inside the root. Example: with a root of `C:\Servers`, the name
        /// `..\Other` resolves to `C:\Other` and is rejected, and so is the sibling `C:\Servers2`.
        /// A rejected or missing folder also clears the selection.
        /// </summary>
        string GetCompactServerPath()
        {
            string name = selectedInstanceName;
            if (string.IsNullOrWhiteSpace(name) && gameOverview.SelectedItems.Count > 0) name = gameOverview.SelectedItems[0].Text;
            if (string.IsNullOrWhiteSpace(name)) {
                MessageBox.Show("Bitte auf der Gameserver-Karte direkt Start, Stopp, Neustart, Settings oder Deinstallieren auswählen.");
                return null;
            }
            string root = Path.GetFullPath(AppPaths.ServerRoot);
            string folder = Path.GetFullPath(Path.Combine(AppPaths.ServerRoot, name));
            if (!folder.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder)) {
                selectedInstanceName = null;
                MessageBox.Show("Der ausgewählte Gameserver wurde nicht gefunden.");
                return null;
            }
            return folder;
        }

        /// <summary>
        /// Returns `true` only when the dialog ends with OK and its result has been saved.
        /// Cancelling leaves the stored launch config unchanged.
        /// </summary>
        bool ConfigureCompactServer()
        {
            string folder = GetCompactServerPath();
            if (folder == null) return false;
            GameLaunchConfig existing = GameServerDashboardForm.LoadLaunchConfig(folder);
            using (GameLaunchConfigForm form = new GameLaunchConfigForm(folder, existing)) {
                if (form.ShowDialog(this) != DialogResult.OK) return false;
                GameServerDashboardForm.SaveLaunchConfig(folder, form.Result);
                UpdateStatus(); return true;
            }
        }

        /// <summary>
        /// Refuses to start when the PID in the folder's PID file is still alive. A missing or
        /// unset executable opens the config dialog first and aborts if it is cancelled; after a
        /// save the launch settings are read again.
        /// </summary>
        async Task StartCompactServer()
        {
            string folder = GetCompactServerPath();
            if (folder == null) return;
            int oldPid = GameServerDashboardForm.ReadPid(folder);
            if (GameServerDashboardForm.IsPidRunning(oldPid)) {
                MessageBox.Show("Dieser Gameserver läuft bereits.");
                return;
            }
            GameLaunchConfig config = GameServerDashboardForm.LoadLaunchConfig(folder);
            string executable = string.IsNullOrWhiteSpace(config.Executable) ? null : Path.Combine(folder, config.Executable);
            if (executable == null || !File.Exists(executable)) {
                if (!ConfigureCompactServer()) return;
                config = GameServerDashboardForm.LoadLaunchConfig(folder);
                executable = Path.Combine(folder, config.Executable);
            }
            try {
                string name = Path.GetFileName(folder);
                Process process = new Process();
                // `{PORT}` is replaced only when a port above zero is set. Example: a port of
                // 27015 with `-port {PORT}` gives `-port 27015`. With no port the arguments pass
                // unchanged, placeholder included.
                string arguments = config.Port <= 0 ? config.Arguments : (config.Arguments ?? "").Replace("{PORT}", config.Port.ToString());
                process.StartInfo = GameServerDashboardForm.BuildStartInfo(Path.GetFullPath(executable), arguments, folder);
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AppendConsole("[" + name + "] " + e.Data); };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AppendConsole("[" + name + "] " + e.Data); };
                // When the process exits, its PID file is deleted so the next status pass shows it
                // as offline, unless a restart has meanwhile written the next process's PID. A
                // failed delete is ignored.
                process.Exited += delegate { try { if (GameServerDashboardForm.ReadPid(folder) == process.Id) File.Delete(Path.Combine(folder, ".manager.pid")); } catch { } AppendConsole("[" + name + "] Prozess beendet."); };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // The PID is written as plain ASCII digits after the start. `UpdateStatus` and the
                // stop and uninstall paths read this file back to find the process.
                File.WriteAllText(Path.Combine(folder, ".manager.pid"), process.Id.ToString(), Encoding.ASCII);
                AppendConsole("[" + name + "] gestartet, PID " + process.Id + ".");
                await Task.Delay(500); UpdateStatus();
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Serverstart fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Returns `true` when the instance was already off or has been stopped. It returns `false`
        /// when no folder resolves, when the user declines either prompt, or when an error occurs,
        /// so callers such as restart and uninstall can abort.
        /// </summary>
        async Task<bool> StopCompactServer()
        {
            string folder = GetCompactServerPath();
            if (folder == null) return false;
            int pid = GameServerDashboardForm.ReadPid(folder);
            if (!GameServerDashboardForm.IsPidRunning(pid)) {
                MessageBox.Show("Dieser Gameserver ist bereits aus.");
                return true;
            }
            string name = Path.GetFileName(folder);
            if (MessageBox.Show("Gameserver stoppen?" + "\n\n" + name + "\nPID: " + pid, "Stopp bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            try {
                Process process = Process.GetProcessById(pid);
                AppendConsole("[" + name + "] Stoppsignal wird gesendet …");
                // `CloseMainWindow` asks the process to close its main window and returns `false`
                // when it has none. In that case there is no wait, and the forced-stop prompt
                // follows at once.
                bool requested = process.CloseMainWindow();
                // Waiting on a pool thread keeps the UI responsive during the grace period of up
                // to 8 s.
                if (requested) await Task.Run(delegate { process.WaitForExit(8000); });
                if (!process.HasExited) {
                    if (MessageBox.Show("Der Server reagiert nicht auf das normale Stoppsignal.\nProzessbaum jetzt beenden?", "Stopp erzwingen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
                    // `/T` also ends child processes of the PID and `/F` forces termination. The
                    // call waits until `taskkill` itself has finished.
                    using (Process killer = Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + pid + " /T /F") { UseShellExecute = false, CreateNoWindow = true })) killer.WaitForExit();
                }
                // The PID file is removed here as well as in the `Exited` handler of a process
                // started by `StartCompactServer`. A process started elsewhere has no such
                // handler.
                File.Delete(Path.Combine(folder, ".manager.pid"));
                AppendConsole("[" + name + "] gestoppt.");
                UpdateStatus(); return true;
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Stoppfehler", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Zips `config.ServerPath` into `BackupPath` and creates the backup directory if needed.
        /// The archive is built on a pool thread. Per-file read errors skip just that file, and any
        /// other failure reaches the catch below.
        /// </summary>
        async Task CreateBackup()
        {
            if (!Directory.Exists(config.ServerPath)) {
                MessageBox.Show("Der zu sichernde Serverordner wurde nicht gefunden:\n" + config.ServerPath, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Directory.CreateDirectory(config.BackupPath);
            // The timestamp resolves to the second, and `FileMode.CreateNew` throws if the name
            // already exists. A second backup within the same second therefore fails and is
            // reported below.
            string target = Path.Combine(config.BackupPath, config.ServerName + "-MANAGER-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip");
            AppendConsole("[Manager] Backup wird erstellt: " + target);

            try {
                await Task.Run(delegate {
                    using (FileStream backupStream = new FileStream(target, FileMode.CreateNew)) using (ZipArchive zip = new ZipArchive(backupStream, ZipArchiveMode.Create)) {
                        foreach (string file in Directory.GetFiles(config.ServerPath, "*", SearchOption.AllDirectories)) {
                            // Entry names are paths relative to the server folder. Example: with
                            // `ServerPath` `D:\srv`, the file `D:\srv\world\level.dat` becomes
                            // `world\level.dat`.
                            string relative = file.Substring(config.ServerPath.Length).TrimStart(Path.DirectorySeparatorChar);
                            string normalized = ("\\" + relative).Replace(Path.DirectorySeparatorChar, '\\').ToLowerInvariant();
                            // Matching runs on the lower-cased path inside the server folder, with
                            // a leading backslash and its separators written as backslashes, with
                            // a backslash on both sides. Any folder segment with one of these
                            // names excludes everything under it, at any depth, and so do
                            // `session.lock` files; the folders above the server folder don't.
                            bool excluded = new[] { "\\cache\\", "\\logs\\", "\\runtime\\", "\\libraries\\", "\\backups\\", "\\.manager-backups\\" }.Any(x => normalized.Contains(x));
                            if (excluded || Path.GetFileName(file).Equals("session.lock", StringComparison.OrdinalIgnoreCase)) continue;
                            try {
                                var entry = zip.CreateEntry(relative, CompressionLevel.Optimal);
                                // Opening with `ReadWrite` and `Delete` sharing lets files that
                                // another process holds open still be read. A file locked entirely
                                // throws `IOException`, which is logged and skipped.
                                using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                using (var destination = entry.Open()) source.CopyTo(destination);
                            } catch (IOException) { AppendConsole("[Manager] Gesperrte Datei übersprungen: " + relative); }
                        }
                    }
                });
                AppendConsole("[Manager] Backup erfolgreich erstellt.");
                MessageBox.Show("Backup erfolgreich erstellt:\n" + target, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                AppendConsole("[Manager] Backupfehler: " + ex.Message);
                MessageBox.Show(ex.Message, "Backup fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Does nothing when the configured server folder does not exist.
        /// </summary>
        void OpenServerFolder(object sender, EventArgs e)
        {
            if (Directory.Exists(config.ServerPath)) Process.Start("explorer.exe", config.ServerPath);
        }

        /// <summary>
        /// The folder is created first, so the file explorer always has a location to open.
        /// </summary>
        void OpenDatastores(object sender, EventArgs e)
        {
            Directory.CreateDirectory(AppPaths.DatastoreRoot);
            Process.Start("explorer.exe", AppPaths.DatastoreRoot);
        }

        void OpenDeploymentLogs(object sender, EventArgs e)
        {
            Directory.CreateDirectory(AppPaths.DeploymentLogRoot);
            Process.Start("explorer.exe", AppPaths.DeploymentLogRoot);
        }

        void OpenSchedules(object sender, EventArgs e)
        {
            using (ScheduleForm form = new ScheduleForm()) form.ShowDialog(this);
        }

        void ShowCopyright(object sender, EventArgs e)
        {
            using (AboutLicenseForm form = new AboutLicenseForm()) form.ShowDialog(this);
        }

        void ShowSteamCatalog(object sender, EventArgs e)
        {
            using (SteamCatalogForm form = new SteamCatalogForm(null)) form.ShowDialog(this);
        }


        /// <summary>
        /// The license is validated again at click time, so the admin area follows the current
        /// license state rather than the one read at startup.
        /// </summary>
        void ShowAdminArea(object sender, EventArgs e)
        {
            LicenseInfo license = LicenseManager.Validate();
            if (!license.IsValid) {
                MessageBox.Show("Für den Admin-Bereich ist eine gültige Lizenz erforderlich.", "Zugriff verweigert", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (AdminAreaForm form = new AdminAreaForm(license)) form.ShowDialog(this);
        }

        void ShowFtpTransfer(object sender, EventArgs e)
        {
            using (FtpTransferForm form = new FtpTransferForm()) form.ShowDialog(this);
        }

        void ShowMinecraftInstaller(object sender, EventArgs e)
        {
            using (MinecraftInstallerForm form = new MinecraftInstallerForm()) form.ShowDialog(this);
        }

        /// <summary>
        /// Maps the message box buttons to installers: Yes opens the catalog dialog, No opens the
        /// installer dialog, and Cancel does nothing.
        /// </summary>
        void ShowInstallerChoice(object sender, EventArgs e)
        {
            DialogResult choice = MessageBox.Show("Welche Art von Gameserver möchtest du installieren?\n\nJa = SteamCMD-Gameserver\nNein = Minecraft-Server", "Gameserver installieren", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (choice == DialogResult.Yes) ShowSteamCatalog(sender, e);
            else if (choice == DialogResult.No) ShowMinecraftInstaller(sender, e);
        }

        /// <summary>
        /// After the dialog the config is reloaded from the store, so anything the dialog saved
        /// takes effect here.
        /// </summary>
        void ShowDataTransfer(object sender, EventArgs e)
        {
            using (DataTransferForm form = new DataTransferForm()) form.ShowDialog(this);
            config = ConfigStore.Load(); pathLabel.Text = config.ServerPath;
        }

        void ShowGameSettings(object sender, EventArgs e)
        {
            using (GameSettingsForm form = new GameSettingsForm(null)) form.ShowDialog(this);
        }


        void ShowGameDashboard(object sender, EventArgs e)
        {
            using (GameServerDashboardForm form = new GameServerDashboardForm()) form.ShowDialog(this);
        }

        /// <summary>
        /// Only on OK: the returned config replaces the current one and is saved. The remote server
        /// restarts with the new port and token, and detection of an external java server runs
        /// again.
        /// </summary>
        void ShowSettings(object sender, EventArgs e)
        {
            using (SettingsForm form = new SettingsForm(config)) {
                if (form.ShowDialog(this) == DialogResult.OK) {
                    config = form.Result;
                    ConfigStore.Save(config);
                    StartRemoteWebServer();
                    pathLabel.Text = config.ServerPath;
                    AppendConsole("[Manager] Einstellungen gespeichert.");
                    FindExistingServerProcess();
                }
            }
        }

        /// <summary>
        /// Any previous server is disposed first, so its port is released before a new one binds.
        /// When remote access is disabled, none runs afterwards. The logged address hides the
        /// token.
        /// </summary>
        void StartRemoteWebServer()
        {
            if (remoteWebServer != null) { remoteWebServer.Dispose(); remoteWebServer = null; }
            if (!config.RemoteWebEnabled) return;
            try {
                remoteWebServer = new RemoteManagerServer(config.RemoteWebPort, config.RemoteWebToken, HandleRemoteRequest);
                remoteWebServer.Start();
                AppendConsole("[Remote] Webzugriff aktiv: http://SERVER-IP:" + config.RemoteWebPort + "/?token=***");
            } catch (Exception ex) {
                AppendConsole("[Remote] Startfehler: " + ex.Message);
                MessageBox.Show("Webzugriff konnte nicht gestartet werden:\n" + ex.Message + "\n\nFalls Windows den Port blockiert, Manager als Administrator starten.", "Remote-Webzugriff", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Called by the remote server, possibly on another thread. `Invoke` blocks until the UI
        /// thread has run the delegate, so `result` is set before it is returned. Status replies
        /// carry the running flag, the server name and the whole console text, escaped through
        /// `RemoteManagerServer.Json`. Start, stop, restart and backup are called without `await`,
        /// so `ok:true` is returned once the action has begun. A command goes through the command
        /// box, and `SendCommand` clears it again on success.
        /// </summary>
        string HandleRemoteRequest(string action, string value)
        {
            string result = "";
            this.Invoke((MethodInvoker)delegate {
                if (action == "status") result = "{\"running\":" + (IsServerRunning() ? "true" : "false") + ",\"name\":\"" + RemoteManagerServer.Json(config.ServerName) + "\",\"console\":\"" + RemoteManagerServer.Json(console.Text) + "\"}";
                else if (action == "start") { StartServer(); result = "{\"ok\":true}"; }
                else if (action == "stop") { StopServer(); result = "{\"ok\":true}"; }
                else if (action == "restart") { RestartServer(); result = "{\"ok\":true}"; }
                else if (action == "backup") { CreateBackup(); result = "{\"ok\":true}"; }
                else if (action == "command") { commandBox.Text = value ?? ""; SendCommand(); result = "{\"ok\":true}"; }
                else result = "{\"ok\":false,\"message\":\"Unbekannte Aktion\"}";
            });
            return result;
        }

        /// <summary>
        /// Collects every invalid entry and shows them in one dialog. When `JarFile` is an absolute
        /// path, `Path.Combine` returns it unchanged, so the jar check uses that path directly.
        /// </summary>
        bool ValidateConfig()
        {
            List<string> problems = new List<string>();
            if (!Directory.Exists(config.ServerPath)) problems.Add("Serverordner");
            if (!File.Exists(config.JavaPath)) problems.Add("Java");
            if (!File.Exists(Path.Combine(config.ServerPath, config.JarFile))) problems.Add("Server-JAR");
            if (problems.Count == 0) return true;
            MessageBox.Show("Folgende Angaben sind ungültig:\n- " + string.Join("\n- ", problems), "Einstellungen prüfen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Takes the first java process whose executable path equals `config.JavaPath`, ignoring
        /// case. Reading `MainModule` can throw for processes this one may not inspect, and those
        /// count as no match. When a different process is found, `managedProcess` is dropped and
        /// its start time adopted.
        /// </summary>
        void FindExistingServerProcess()
        {
            var existing = Process.GetProcessesByName("java").FirstOrDefault(p => { try { return string.Equals(p.MainModule.FileName, config.JavaPath, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
            if (existing != null && (managedProcess == null || managedProcess.Id != existing.Id)) {
                managedProcess = null;
                serverStarted = existing.StartTime;
                AppendConsole("[Manager] Laufender externer Server erkannt (PID " + existing.Id + ").");
            }
        }

        /// <summary>
        /// The managed process wins while it is alive. If reading `HasExited` throws, for example
        /// on a process that never started, the code falls back to the same process scan as
        /// `FindExistingServerProcess`.
        /// </summary>
        Process GetServerProcess()
        {
            if (managedProcess != null) {
                try { if (!managedProcess.HasExited) return managedProcess; } catch { }
            }
            return Process.GetProcessesByName("java").FirstOrDefault(p => { try { return string.Equals(p.MainModule.FileName, config.JavaPath, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
        }

        bool IsServerRunning() { return GetServerProcess() != null; }

        /// <summary>
        /// Stores the name for `GetCompactServerPath` and mirrors it into the hidden list's
        /// selection, so both sources agree.
        /// </summary>
        void SelectInstance(string name)
        {
            selectedInstanceName = name;
            foreach (ListViewItem item in gameOverview.Items) {
                item.Selected = string.Equals(item.Text, name, StringComparison.OrdinalIgnoreCase);
                if (item.Selected) gameOverview.FocusedItem = item;
            }
        }

        /// <summary>
        /// Returns four display strings: CPU, RAM, folder size and drive space. CPU is the
        /// processor time used since the previous sample of this PID, divided by the wall time and
        /// the core count. Example: 2000 ms of CPU over 1000 ms on 8 cores gives 25.0 %. The first
        /// sample for a PID, or a process that has gone, shows `0 %`.
        /// </summary>
        string[] GetInstanceLoad(string folder, int pid, bool running)
        {
            string cpu = "0 %";
            string ram = "0 MB";
            if (running) {
                try {
                    Process process = Process.GetProcessById(pid);
                    ram = FormatBytes(process.WorkingSet64);
                    TimeSpan total = process.TotalProcessorTime;
                    DateTime now = DateTime.UtcNow;
                    if (instanceCpuTimes.ContainsKey(pid) && instanceCpuSamples.ContainsKey(pid)) {
                        TimeSpan elapsed = now - instanceCpuSamples[pid];
                        double wallMs = elapsed.TotalMilliseconds;
                        if (wallMs > 0) {
                            TimeSpan consumed = total - instanceCpuTimes[pid];
                            // The result is clamped to 0–100 before formatting, and a zero wall
                            // interval leaves the default value.
                            double cpuPercent = consumed.TotalMilliseconds / wallMs / Math.Max(1, Environment.ProcessorCount) * 100;
                            cpu = Math.Max(0, Math.Min(100, cpuPercent)).ToString("0.0") + " %";
                        }
                    }
                    // The sample is stored even on the first call, so the next tick has a
                    // baseline.
                    instanceCpuTimes[pid] = total;
                    instanceCpuSamples[pid] = now;
                } catch { }
            }
            long size = 0;
            DateTime lastMeasurement;
            // The folder is rescanned only when it has no sample or the sample is older than five
            // seconds; otherwise the cached size is used. Unreadable files count as 0 bytes. A
            // failed directory scan reports 0 and leaves the cache unchanged.
            if (!instanceSizeSamples.TryGetValue(folder, out lastMeasurement) || DateTime.UtcNow - lastMeasurement > TimeSpan.FromSeconds(5)) {
                try { size = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(file => { try { return new FileInfo(file).Length; } catch { return 0L; } }); instanceSizeCache[folder] = size; instanceSizeSamples[folder] = DateTime.UtcNow; } catch { }
            } else instanceSizeCache.TryGetValue(folder, out size);
            // Shows free and total space on the drive that holds the folder, and falls back to
            // this text when the drive cannot be queried.
            string drive = "Laufwerk unbekannt";
            try {
                DriveInfo info = new DriveInfo(Path.GetPathRoot(folder));
                drive = FormatBytes(info.AvailableFreeSpace) + " frei / " + FormatBytes(info.TotalSize);
            } catch { }
            return new[] { cpu, ram, FormatBytes(size), drive };
        }

        /// <summary>
        /// Uses binary steps of 1024 and picks the largest unit the value reaches. Example:
        /// 1,572,864 bytes gives 1.5 MB. `ToString` follows the current culture, so the decimal
        /// separator can be a comma.
        /// </summary>
        static string FormatBytes(long bytes)
        {
            if (bytes >= 1099511627776L) return (bytes / 1099511627776D).ToString("0.00") + " TB";
            if (bytes >= 1073741824L) return (bytes / 1073741824D).ToString("0.00") + " GB";
            if (bytes >= 1048576L) return (bytes / 1048576D).ToString("0.0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024D).ToString("0.0") + " KB";
            return bytes + " B";
        }

        void RenderInstanceCards()
        {
            // The signature joins every row's cell texts and the panel width. When nothing has
            // changed since the last tick, the cards are left alone, which avoids rebuilding
            // controls every second.
            string signature = string.Join("|", gameOverview.Items.Cast<ListViewItem>().Select(item => string.Join(";", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(part => part.Text)))) + "#" + instanceCards.ClientSize.Width;
            if (signature == instanceCardSignature) return;
            instanceCardSignature = signature;
            // Layout is suspended while the old cards are disposed and the new ones are built, so
            // the panel arranges them once at `ResumeLayout`.
            instanceCards.SuspendLayout();
            // A copy is walked, because each disposed card leaves the collection.
            foreach (Control control in instanceCards.Controls.Cast<Control>().ToArray()) control.Dispose();
            instanceCards.Controls.Clear();
            foreach (ListViewItem item in gameOverview.Items) {
                string itemName = item.Text;
                // "Online" depends on the exact status text `ONLINE` that `UpdateStatus` writes
                // into the second cell.
                bool online = item.SubItems[1].Text == "ONLINE";
                Panel card = new Panel {
                    Width = 250, Height = 258,
                    Margin = new Padding(0,0,12,12),
                    BackColor = Color.FromArgb(20,35,52)
                };
                PictureBox cover = new PictureBox {
                    Location = new Point(10,10), Size = new Size(88,55),
                    SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(8,13,21),
                    Image = LoadInstanceCover(itemName)
                };
                card.Controls.Add(cover);
                card.Controls.Add(new Label { Text = itemName, Location = new Point(108,10), Size = new Size(132,28), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.White });
                card.Controls.Add(new Label { Text = (online ? "● ONLINE" : "● OFFLINE") + "   PID: " + item.SubItems[2].Text, Location = new Point(108,39), Size = new Size(132,22), ForeColor = online ? Green : Red });
                card.Controls.Add(new Label { Text = "Port: " + item.SubItems[3].Text + "   Start: " + item.SubItems[4].Text, Location = new Point(10,70), Size = new Size(230,20), ForeColor = Muted });
                card.Controls.Add(new Label { Text = "CPU: " + item.SubItems[5].Text + "   RAM: " + item.SubItems[6].Text + "\nServergröße: " + item.SubItems[7].Text + "   Festplatte: " + item.SubItems[8].Text, Location = new Point(10,94), Size = new Size(230,38), ForeColor = Color.FromArgb(190,210,225), Font = new Font("Segoe UI", 8.5F) });
                Button start = CardButton("START", Green, 8,136,70);
                // Each card captures its own `itemName`. Selecting it first makes
                // `GetCompactServerPath` resolve this card's folder and not the previously
                // selected one.
                start.Click += async delegate { SelectInstance(itemName); await StartCompactServer(); };
                Button stop = CardButton("STOPP", Red, 84,136,70);
                stop.Click += async delegate { SelectInstance(itemName); await StopCompactServer(); };
                Button restart = CardButton("NEUSTART", Color.FromArgb(255,178,45),160,136,82);
                restart.Click += async delegate { SelectInstance(itemName); if (await StopCompactServer()) await StartCompactServer(); };
                Button settings = CardButton("SERVER SETTINGS", Cyan, 8,174,112);
                settings.Click += delegate {
                    using (GameSettingsForm form = new GameSettingsForm(itemName)) form.ShowDialog(this);
                };
                Button uninstall = CardButton("DEINSTALLIEREN", Red, 126,174,116);
                // Uninstall passes the name directly and selects it inside
                // `UninstallInstanceCard`.
                uninstall.Click += async delegate { await UninstallInstanceCard(itemName); };
                Button configure = CardButton("START KONFIGURIEREN", Cyan, 8,212,234);
                configure.Click += delegate { SelectInstance(itemName); ConfigureCompactServer(); };
                card.Controls.Add(start); card.Controls.Add(stop); card.Controls.Add(restart); card.Controls.Add(settings); card.Controls.Add(uninstall); card.Controls.Add(configure);
                instanceCards.Controls.Add(card);
            }
            instanceCards.ResumeLayout();
        }

        Button CardButton(string text, Color color, int x, int y, int width)
        {
            Button button = MakeFlatButton(text, color);
            button.Location = new Point(x,y); button.Size = new Size(width,32);
            button.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold); button.ForeColor = color;
            return button;
        }

        /// <summary>
        /// Names containing either of the two keywords get the manager's own image. Other names are
        /// matched against the built-in catalog by exact slug, by catalog name containing the name,
        /// or by name containing the slug; the first entry in catalog order wins.
        /// </summary>
        System.Drawing.Image LoadInstanceCover(string name)
        {
            string cover = null;
            if (name.IndexOf("minecraft", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("VeldeTo", StringComparison.OrdinalIgnoreCase) >= 0)
                cover = Path.Combine(AppPaths.ManagerDirectory, "VeldeTo-Server-Manager-64x64.png");
            else {
                List<SteamGame> catalog = SteamCatalogForm.BuiltInGames();
                SteamGame game = catalog.FirstOrDefault(entry => string.Equals(entry.Slug, name, StringComparison.OrdinalIgnoreCase) || entry.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(entry.Slug, StringComparison.OrdinalIgnoreCase) >= 0);
                if (game != null) cover = Path.Combine(AppPaths.ManagerDirectory, "steam-covers", game.StoreAppId + ".jpg");
            }
            try {
                // The decoded image is copied into a new `Bitmap`, so the file stream can be
                // closed and the image stays usable afterwards. Any load failure returns `null`,
                // which leaves the picture box empty.
                if (cover != null && File.Exists(cover)) using (var stream = File.OpenRead(cover)) using (var image = System.Drawing.Image.FromStream(stream)) return new System.Drawing.Bitmap(image);
            } catch {}
            return null;
        }

        /// <summary>
        /// A running instance is stopped first, and a declined or failed stop aborts. After
        /// confirmation the folder is backed up and deleted, the signature is cleared so the cards
        /// are rebuilt, and the list is refreshed.
        /// </summary>
        async Task UninstallInstanceCard(string name)
        {
            SelectInstance(name);
            string folder = GetCompactServerPath();
            if (folder == null) return;
            int pid = GameServerDashboardForm.ReadPid(folder);
            if (GameServerDashboardForm.IsPidRunning(pid)) {
                bool stopped = await StopCompactServer();
                if (!stopped) return;
            }
            DialogResult result = MessageBox.Show("Gameserver deinstallieren und vorher sichern?" + "\n\n" + name, "Deinstallieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            try {
                GameServerRemoval.BackupAndDelete(folder, true);
                instanceCardSignature = "";
                UpdateStatus();
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Deinstallation fehlgeschlagen"); }
        }

        /// <summary>
        /// The code reads the array as CPU percent at index 0, used and total RAM at 1 and 2, and
        /// used and total disk at 3 and 4. Example: 8 GiB used of 16 GiB gives 50 %. A total of
        /// zero gives 0 % instead of dividing.
        /// </summary>
        void UpdateHostMetrics()
        {
            try {
                double[] values = HostSystemInfo.Load(AppPaths.ServerRoot);
                int cpu = Math.Max(0, Math.Min(100, (int)Math.Round(values[0])));
                int ramPercent = values[2] > 0 ? (int)Math.Round(values[1] * 100 / values[2]) : 0;
                int diskPercent = values[4] > 0 ? (int)Math.Round(values[3] * 100 / values[4]) : 0;
                // The values are clamped again because `ProgressBar.Value` throws outside its
                // minimum and maximum. Any failure leaves the previous readings on screen.
                hostCpuBar.Value = Math.Max(0, Math.Min(100, cpu));
                hostRamBar.Value = Math.Max(0, Math.Min(100, ramPercent));
                hostDiskBar.Value = Math.Max(0, Math.Min(100, diskPercent));
                hostCpuValue.Text = cpu + "% · " + Environment.ProcessorCount + " Threads";
                hostRamValue.Text = ramPercent + "% · " + FormatBytes((long)values[1]) + " / " + FormatBytes((long)values[2]);
                hostDiskValue.Text = diskPercent + "% · " + FormatBytes((long)values[3]) + " / " + FormatBytes((long)values[4]);
            } catch {}
        }

        /// <summary>
        /// Each direct subfolder of the server root is one instance, listed in name order. The
        /// previous row selection is kept by name. Any exception during the pass shows a
        /// status-error label instead of the counts.
        /// </summary>
        void UpdateStatus()
        {
            try {
                UpdateHostMetrics();
                Directory.CreateDirectory(AppPaths.ServerRoot);
                string[] folders = Directory.GetDirectories(AppPaths.ServerRoot);
                int online = 0;
                int configured = 0;
                // The selected name is captured before `Items.Clear` removes the rows.
                string focused = gameOverview.SelectedItems.Count > 0 ? gameOverview.SelectedItems[0].Text : null;
                gameOverview.BeginUpdate();
                gameOverview.Items.Clear();
                foreach (string folder in folders.OrderBy(x => Path.GetFileName(x))) {
                    string filter = overviewFilter == null ? "" : overviewFilter.Text.Trim();
                    // The filter is a case-insensitive substring match on the folder name. An
                    // empty filter lists every folder.
                    if (filter.Length > 0 && Path.GetFileName(folder).IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The PID comes from the folder's PID file. A missing or unparsable file, or
                    // one whose number a later process has taken, leaves it at 0.
                    int pid = GameServerDashboardForm.ReadPid(folder);
                    bool isRunning = false;
                    // The instance counts as running only when a process with that PID exists and
                    // has not exited. A lookup that throws counts as not running.
                    if (pid > 0) { try { isRunning = !Process.GetProcessById(pid).HasExited; } catch { isRunning = false; } }
                    string executable = ""; string ports = "-"; string launchFile = Path.Combine(folder, ".manager-launch.xml");
                    try {
                        GameLaunchConfig launch = GameServerDashboardForm.LoadLaunchConfig(folder);
                        executable = string.IsNullOrWhiteSpace(launch.Executable) ? "nicht konfiguriert" : launch.Executable;
                        // Shows the port, the protocol and any additional ports, or `-` when no
                        // port is set. A folder counts as configured only when its launch file
                        // exists.
                        ports = launch.Port > 0 ? launch.Port + " " + launch.Protocol + (string.IsNullOrWhiteSpace(launch.AdditionalPorts) ? "" : " · " + launch.AdditionalPorts) : "-";
                        if (File.Exists(launchFile)) configured++;
                    } catch { executable = "Konfiguration fehlerhaft"; }
                    if (isRunning) online++;
                    ListViewItem item = new ListViewItem(Path.GetFileName(folder));
                    item.SubItems.Add(isRunning ? "ONLINE" : "OFFLINE");
                    item.SubItems.Add(isRunning ? pid.ToString() : "-");
                    item.SubItems.Add(ports);
                    item.SubItems.Add(executable);
                    string[] load = GetInstanceLoad(folder, pid, isRunning);
                    item.SubItems.Add(load[0]); item.SubItems.Add(load[1]); item.SubItems.Add(load[2]); item.SubItems.Add(load[3]);
                    item.ForeColor = isRunning ? Green : Color.White;
                    gameOverview.Items.Add(item);
                    if (string.Equals(item.Text, focused, StringComparison.OrdinalIgnoreCase)) item.Selected = true;
                }
                gameOverview.EndUpdate();
                // The stored selection is checked against all folders, not just the filtered rows.
                // A selection hidden by the filter therefore stays. Only an empty or vanished name
                // falls back to the first visible row.
                if (string.IsNullOrWhiteSpace(selectedInstanceName) || !folders.Any(folder => string.Equals(Path.GetFileName(folder), selectedInstanceName, StringComparison.OrdinalIgnoreCase))) {
                    if (gameOverview.Items.Count > 0) selectedInstanceName = gameOverview.Items[0].Text;
                }
                RenderInstanceCards();
                // The summary counts for total, online, offline and configured instances go into
                // these labels; total appears twice.
                totalCountLabel.Text = folders.Length.ToString();
                onlineCountLabel.Text = online.ToString();
                offlineCountLabel.Text = (folders.Length - online).ToString();
                configuredCountLabel.Text = configured.ToString();
                instanceCountLabel.Text = folders.Length.ToString();
                statusLabel.Text = online > 0 ? "● " + online + " ONLINE" : "● ALLE OFFLINE";
                statusLabel.ForeColor = online > 0 ? Green : Muted;
            } catch {
                statusLabel.Text = "● STATUSFEHLER"; statusLabel.ForeColor = Red;
            }
        }

        /// <summary>
        /// Replays `logs/latest.log` in order. A name is added on `joined the game` and removed on
        /// `left the game`, taken as the text after the last `": "` before that phrase, so a line
        /// ending `...]: Alex joined the game` yields `Alex`. Returns `?` when the log is missing
        /// or unreadable.
        /// </summary>
        string ReadOnlinePlayers()
        {
            try {
                string log = Path.Combine(config.ServerPath, "logs", "latest.log");
                if (!File.Exists(log)) return "?";
                string[] lines = File.ReadAllLines(log);
                HashSet<string> players = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines) {
                    int joined = line.IndexOf(" joined the game");
                    int left = line.IndexOf(" left the game");
                    if (joined > 0) { string before = line.Substring(0, joined); players.Add(before.Substring(before.LastIndexOf(": ") + 2).Trim()); }
                    else if (left > 0) { string before = line.Substring(0, left); players.Remove(before.Substring(before.LastIndexOf(": ") + 2).Trim()); }
                }
                return players.Count.ToString();
            } catch { return "?"; }
        }

        /// <summary>
        /// Calls from other threads are reposted with `BeginInvoke` and return at once. Each call
        /// appends one line and scrolls to the end.
        /// </summary>
        void AppendConsole(string text)
        {
            if (console.InvokeRequired) { console.BeginInvoke((MethodInvoker)delegate { AppendConsole(text); }); return; }
            console.AppendText(text + Environment.NewLine);
            console.SelectionStart = console.TextLength;
            console.ScrollToCaret();
            // Once the console passes 5000 lines, the oldest 1000 are dropped. Example: 5001 lines
            // leave 4001.
            if (console.Lines.Length > 5000) console.Text = string.Join(Environment.NewLine, console.Lines.Skip(1000).ToArray());
        }
    }
}
