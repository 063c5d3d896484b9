/*
 * Lets the user list, upload and download files over FTP or FTPS, using a form whose controls and
 * colour theme are all built in the constructor. Each button handler starts one FtpWebRequest
 * inside Task.Run, awaits it, and then writes the outcome to the status label. BuildUri and
 * CreateRequest serve all three operations and read the host, port, folder, login and TLS fields
 * anew on every request, so edits take effect on the next click. No connection is kept between
 * operations. Any failure in a handler goes to ShowError.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValbeBex
{
    public class FtpTransferForm : Form
    {
        /// <summary>
        /// Created in the constructor and read again by BuildUri and CreateRequest for every
        /// request; the credentials are only held in these boxes.
        /// </summary>
        private TextBox hostBox, userBox, passwordBox, pathBox;
        private NumericUpDown portBox;
        private CheckBox tlsBox;
        private ListBox remoteFiles;
        private Label status;
        /// <summary>
        /// Theme colours shared by the controls; the status label uses Cyan while busy, Green on
        /// success and Muted at start.
        /// </summary>
        private readonly Color Background = Color.FromArgb(12, 18, 28);
        private readonly Color PanelColor = Color.FromArgb(20, 29, 43);
        private readonly Color Cyan = Color.FromArgb(0, 210, 255);
        private readonly Color Green = Color.FromArgb(42, 219, 126);
        private readonly Color Muted = Color.FromArgb(150, 165, 185);

        public FtpTransferForm()
        {
            Text = "VeldeTo – FTP-Dateitransfer";
            Width = 900;
            Height = 680;
            MinimumSize = new Size(760, 600);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Background;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5F);

            var title = new Label { Text = "FTP-DATEITRANSFER", Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = Cyan, Location = new Point(28, 22), AutoSize = true };
            Controls.Add(title);
            Controls.Add(new Label { Text = "Dateien sicher hochladen und herunterladen. Für öffentliche Server wird FTPS empfohlen.", ForeColor = Muted, Location = new Point(31, 67), AutoSize = true });

            // Child controls are positioned relative to this panel; AddText places each caption 22
            // px above its box, so boxes at y 40 line up with the Port caption at y 18.
            var connection = new Panel { BackColor = PanelColor, Location = new Point(28, 105), Size = new Size(826, 155), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(connection);
            hostBox = AddText(connection, "Serveradresse", 20, 40, 245); hostBox.Text = "ftp.example.de";
            // The range 1–65535 keeps the value within TCP ports; BuildUri writes it straight into
            // the URI authority.
            portBox = new NumericUpDown { Location = new Point(285, 40), Size = new Size(80, 28), Minimum = 1, Maximum = 65535, Value = 21, BackColor = Color.FromArgb(27, 39, 57), ForeColor = Color.White };
            connection.Controls.Add(new Label { Text = "Port", Location = new Point(285, 18), AutoSize = true }); connection.Controls.Add(portBox);
            userBox = AddText(connection, "Benutzer", 385, 40, 180);
            passwordBox = AddText(connection, "Passwort", 585, 40, 215); passwordBox.UseSystemPasswordChar = true;
            pathBox = AddText(connection, "Entfernter Ordner", 20, 105, 545); pathBox.Text = "/";
            tlsBox = new CheckBox { Text = "FTPS (TLS) verwenden", Checked = true, AutoSize = true, Location = new Point(585, 108), ForeColor = Color.White };
            connection.Controls.Add(tlsBox);

            remoteFiles = new ListBox { Location = new Point(28, 282), Size = new Size(826, 245), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(7, 11, 18), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10F) };
            Controls.Add(remoteFiles);

            var list = MakeButton("VERBINDEN / AKTUALISIEREN", Cyan, 28, 548, 225); Controls.Add(list);
            var upload = MakeButton("DATEI HOCHLADEN", Green, 268, 548, 180); Controls.Add(upload);
            var download = MakeButton("DATEI HERUNTERLADEN", Color.FromArgb(255, 178, 45), 463, 548, 210); Controls.Add(download);
            var close = MakeButton("SCHLIESSEN", Muted, 688, 548, 166); Controls.Add(close);
            // Bottom anchoring keeps the button row below the list when the window is resized,
            // while the list stretches in all four directions.
            download.Anchor = list.Anchor = upload.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            // These async lambdas become async void handlers; each awaited method catches its own
            // exceptions from the transfer, so failures end in ShowError.
            list.Click += async (sender, e) => await RefreshRemoteFiles();
            upload.Click += async (sender, e) => await UploadFile();
            download.Click += async (sender, e) => await DownloadFile();
            close.Click += (sender, e) => Close();

            status = new Label { Text = "Noch nicht verbunden. Zugangsdaten werden nicht gespeichert.", Location = new Point(31, 604), Size = new Size(820, 25), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Muted };
            Controls.Add(status);
        }

        /// <summary>
        /// Adds a caption label and a themed text box to the parent and returns the box so the
        /// caller can keep it in a field.
        /// </summary>
        private TextBox AddText(Control parent, string label, int x, int y, int width)
        {
            parent.Controls.Add(new Label { Text = label, Location = new Point(x, y - 22), AutoSize = true });
            var box = new TextBox { Location = new Point(x, y), Size = new Size(width, 28), BackColor = Color.FromArgb(27,39,57), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Flat button whose text and border share the accent colour; the caller adds it to
        /// Controls and sets Anchor.
        /// </summary>
        private Button MakeButton(string text, Color color, int x, int y, int width)
        {
            var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(27,39,57), ForeColor = color, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = color;
            return button;
        }

        private Uri BuildUri(string fileName)
        {
            var host = hostBox.Text.Trim();
            if (host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(6);
            host = host.TrimEnd('/');
            // Thrown inside the try of every caller, so the handler catches it and shows it like
            // any other FTP error.
            if (host.Length == 0) throw new InvalidOperationException("Bitte eine FTP-Serveradresse eingeben.");
            var rawPath = (pathBox.Text.Trim().Length == 0 ? "/" : pathBox.Text.Trim()).Replace("\\", "/");
            if (!rawPath.StartsWith("/")) rawPath = "/" + rawPath;
            if (!rawPath.EndsWith("/")) rawPath += "/";
            // Splitting on '/' and escaping each segment keeps the slashes as separators while
            // encoding spaces, '#' and other reserved characters; the empty first and last
            // segments keep the leading and trailing slash.
            var escapedPath = string.Join("/", rawPath.Split('/').Select(part => Uri.EscapeDataString(part)).ToArray());
            // An empty fileName leaves the URI ending in '/', which is the folder form used for
            // the listing.
            return new Uri($"ftp://{host}:{portBox.Value}{escapedPath}{(string.IsNullOrEmpty(fileName) ? "" : Uri.EscapeDataString(fileName))}");
        }

        /// <summary>
        /// Builds a fresh request for one operation, on the UI thread, which alone may read the
        /// form's boxes; the caller's worker thread only sends it. Binary mode passes bytes
        /// unchanged, passive mode has the client open the data connection, and KeepAlive false
        /// closes the control connection afterwards. Both timeouts are 30000 ms.
        /// </summary>
        private FtpWebRequest CreateRequest(Uri uri, string method)
        {
            var req = (FtpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.Credentials = new NetworkCredential(userBox.Text, passwordBox.Text);
            req.EnableSsl = tlsBox.Checked;
            req.UseBinary = true;
            req.UsePassive = true;
            req.KeepAlive = false;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            return req;
        }

        private async Task RefreshRemoteFiles()
        {
            try
            {
                SetBusy("Verbinde mit dem FTP-Server …");
                // ListDirectory asks for names only, one per line, and the reply is decoded as UTF-8.
                var req = CreateRequest(BuildUri(""), WebRequestMethods.Ftp.ListDirectory);
                var text = await Task.Run(() =>
                {
                    using (var response = (FtpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                        return reader.ReadToEnd();
                });
                // The list is cleared only after the reply is received, so a failed refresh leaves
                // the previous entries visible.
                remoteFiles.Items.Clear();
                // Removing '\r' and then splitting on '\n' handles both CRLF and LF replies. Blank
                // lines and the "." and ".." entries are skipped, so the count shown excludes
                // them.
                foreach (var entry in text.Replace("\r", "").Split('\n'))
                {
                    if (!string.IsNullOrWhiteSpace(entry) && entry != "." && entry != "..") remoteFiles.Items.Add(entry.Trim());
                }
                status.ForeColor = Green;
                status.Text = $"Verbunden – {remoteFiles.Items.Count} Einträge gefunden.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Uploads the chosen local file under its own file name into the remote folder. Cancelling
        /// the dialog returns before any request is made.
        /// </summary>
        private async Task UploadFile()
        {
            using (var dialog = new OpenFileDialog { Title = "Datei zum Hochladen auswählen" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    SetBusy("Lade " + Path.GetFileName(dialog.FileName) + " hoch …");
                    var target = BuildUri(Path.GetFileName(dialog.FileName));
                    var req = CreateRequest(target, WebRequestMethods.Ftp.UploadFile);
                    await Task.Run(() =>
                    {
                        using (var source = File.OpenRead(dialog.FileName))
                        {
                            // ContentLength is set from the local file size before the request
                            // stream is opened.
                            req.ContentLength = source.Length;
                            using (var stream = req.GetRequestStream()) source.CopyTo(stream);
                        }
                        // Reading the response after the request stream is closed finishes the
                        // transfer and turns an error reply from the server into an exception
                        // here.
                        using (req.GetResponse()) { }
                    });
                    status.ForeColor = Green; status.Text = "Upload abgeschlossen: " + Path.GetFileName(dialog.FileName);
                    // The refresh shows the new file in the list and reports its own errors; if it
                    // fails, it overwrites the upload message.
                    await RefreshRemoteFiles();
                }
                catch (Exception ex) { ShowError(ex); }
            }
        }

        private async Task DownloadFile()
        {
            // Without a selection there is nothing to name in the URI, so the method stops before
            // any dialog opens.
            if (remoteFiles.SelectedItem == null) { MessageBox.Show("Bitte zuerst eine Datei in der FTP-Liste markieren."); return; }
            var remoteName = Convert.ToString(remoteFiles.SelectedItem);
            // BuildUri escapes the whole name as one segment, so a '/' or '\' would not act as a
            // path separator; such entries are rejected.
            if (remoteName.Contains("/") || remoteName.Contains("\\")) { MessageBox.Show("Bitte eine Datei und keinen Unterordner auswählen."); return; }
            using (var dialog = new SaveFileDialog { Title = "FTP-Datei speichern", FileName = remoteName })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    SetBusy("Lade " + remoteName + " herunter …");
                    var req = CreateRequest(BuildUri(remoteName), WebRequestMethods.Ftp.DownloadFile);
                    await Task.Run(() =>
                    {
                        using (var response = (FtpWebResponse)req.GetResponse())
                        using (var stream = response.GetResponseStream())
                        using (var output = File.Create(dialog.FileName)) stream.CopyTo(output);
                    });
                    status.ForeColor = Green; status.Text = "Download abgeschlossen: " + dialog.FileName;
                }
                catch (Exception ex) { ShowError(ex); }
            }
        }

        /// <summary>
        /// Cyan status marks an operation in progress until a success or error message replaces it.
        /// </summary>
        private void SetBusy(string text) { status.ForeColor = Cyan; status.Text = text; }
        /// <summary>
        /// Reports the exception message twice: once in red in the status line, where it stays, and
        /// once in a modal error box.
        /// </summary>
        private void ShowError(Exception ex)
        {
            status.ForeColor = Color.FromArgb(255, 90, 105);
            status.Text = "FTP-Fehler: " + ex.Message;
            MessageBox.Show(ex.Message, "FTP-Verbindung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
