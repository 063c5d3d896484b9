/*
 * A modal dialog that edits a ManagerConfig. It adds one label-and-text-box row per setting,
 * filled from the given config. On save it builds a new config from the trimmed values, clamps the
 * remote port and requires an access key of at least 32 characters. Callers read Result once the
 * dialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValbeBex
{
    public class SettingsForm : Form
    {
        private TextBox nameBox, serverBox, javaBox, jarBox, minBox, maxBox, backupBox, remotePortBox, remoteTokenBox;
        private CheckBox remoteEnabledBox;
        /// <summary>
        /// Kept for the values this dialog does not edit: Language is copied through, and the
        /// remote port is used as a fallback.
        /// </summary>
        private readonly ManagerConfig original;
        /// <summary>
        /// This stays null until a save. It is assigned before the key check, so after a rejected
        /// save it holds those values while DialogResult is not OK; check DialogResult first.
        /// </summary>
        public ManagerConfig Result { get; private set; }

        public SettingsForm(ManagerConfig config)
        {
            original = config;
            Text = "Manager-Einstellungen";
            Width = 700; Height = 650;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(16, 24, 36); ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            // Rows are 55 pixels apart; after the checkbox the gap is 40, then 45.
            nameBox = AddField("Servername", config.ServerName, 25);
            serverBox = AddField("Serverordner", config.ServerPath, 80);
            javaBox = AddField("Java-Datei", config.JavaPath, 135);
            jarBox = AddField("Server-JAR", config.JarFile, 190);
            minBox = AddField("Minimaler RAM (z. B. 2G)", config.MinMemory, 245);
            maxBox = AddField("Maximaler RAM (z. B. 6G)", config.MaxMemory, 300);
            backupBox = AddField("Backup-Ordner", config.BackupPath, 355);
            remoteEnabledBox = new CheckBox { Text = "Webzugriff über die Server-IP aktivieren", Checked = config.RemoteWebEnabled, Location = new Point(220, 410), AutoSize = true, ForeColor = Color.FromArgb(0, 210, 255) };
            Controls.Add(remoteEnabledBox);
            remotePortBox = AddField("Remote-Web-Port", config.RemoteWebPort.ToString(), 450);
            remoteTokenBox = AddField("Zugriffsschlüssel", config.RemoteWebToken, 495);

            var save = new Button
            {
                Text = "SPEICHERN",
                Location = new Point(525, 550),
                Size = new Size(130, 35),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(0, 210, 255)
            };
            save.Click += (_, __) =>
            {
                int port;
                // Text that does not parse, such as "abc", falls back to the original port.
                if (!int.TryParse(remotePortBox.Text.Trim(), out port))
                    port = original.RemoteWebPort;

                Result = new ManagerConfig
                {
                    ServerName = nameBox.Text.Trim(),
                    ServerPath = serverBox.Text.Trim(),
                    JavaPath = javaBox.Text.Trim(),
                    JarFile = jarBox.Text.Trim(),
                    MinMemory = minBox.Text.Trim(),
                    MaxMemory = maxBox.Text.Trim(),
                    BackupPath = backupBox.Text.Trim(),
                    Language = original.Language,
                    RemoteWebEnabled = remoteEnabledBox.Checked,
                    RemoteWebPort = Math.Max(1024, Math.Min(65535, port)),
                    RemoteWebToken = remoteTokenBox.Text.Trim()
                };
                // Length is checked after trimming, and the check applies even when remote access
                // is off. Returning leaves the dialog open for correction.
                if (Result.RemoteWebToken.Length < 32) { MessageBox.Show("Der Zugriffsschlüssel muss mindestens 32 Zeichen lang sein."); return; }
                // Setting DialogResult closes the modal dialog.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(save);
        }

        /// <summary>
        /// Places the label at x 25 and the box at x 220 on the same row, then returns the box so
        /// the save handler can read it.
        /// </summary>
        private TextBox AddField(string labelText, string value, int top)
        {
            var label = new Label { Text = labelText, Location = new Point(25, top), Size = new Size(190, 23) };
            Controls.Add(label);

            var box = new TextBox
            {
                Text = value,
                Location = new Point(220, top),
                Size = new Size(435, 25),
                BackColor = Color.FromArgb(28, 40, 58),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            Controls.Add(box);
            return box;
        }
    }
}
