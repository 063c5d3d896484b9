/*
 * Checks a signed XML license stored in the manager directory, and lets the user install a new one
 * from a pasted key or a file. Validation loads the XML and rebuilds a fixed text from eight
 * fields. It verifies that text's RSA SHA-256 signature against the embedded public key, then
 * checks expiry, PC binding and required fields in that order. Installing writes the candidate to
 * the license path first and validates it from there, restoring the previous file or deleting the
 * new one on failure. The activation window shows the current validation error and this PC's ID,
 * and closes with OK only after an import succeeds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Globalization;

namespace ValbeBex {

    /// <summary>
    /// All members are static and share one license path; Validate always reads from disk, so code
    /// that changes the file must write it before calling Validate.
    /// </summary>
    internal static class LicenseManager {
        public static readonly string LicenseFile = Path.Combine(AppPaths.ManagerDirectory, "license.xml");
        /// <summary>
        /// Holds only modulus and exponent, so it can verify signatures but not create them.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>pVudpq7BGDUcmJYkqDWsEVAAOjjmJiuIBe6kro0A4fKMnpNDqkOQbpSqNlC6pThhxL2tm+VeHiZeJwO2kiNOyQw9b+yYK1rO1qwHAPzYyHaK8QDuLR9sJpQS/haJr6Tg9gcAtHyi2hanqKEDkcQf69p688ZN0xR8ALQJsIft5YdKo0f0lbtHgHq+yfD35H2uKI7G+ML8XdhtPLtsxUGsO/bFCIZs/vSNoAFogE591guiQIhMicfWMcimB7OlPt23mvgfZ+mlOJd7yUWfBIcInLZTf474oeyzi3Lz/wrf8HJkV4UWnO2KzduJBsYdAwuhjpx3A/snWZY+s9+wh053bEDelGCgec8neyd5NYtoPfr6hL3w4wjPzTX7exGjYpXfGqg/u/KmBNdleKTr1qLFzAKJG/jvCKp0vuKFEBn52/JKDvZos/zWw8S8UDTWZTO85GjTH97OyQXE6U2hupEYr13vzSNK2ev0jdGIpGsFavRoEtBu59OVtWG+Xfb5TPEt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Never throws: a missing file, malformed XML or bad Base64 signature all return a
        /// LicenseInfo with Error set, and IsValid is assigned true only after every check below
        /// passes.
        /// </summary>
        public static LicenseInfo Validate() {
            LicenseInfo i = new LicenseInfo();
            try {
                if (!File.Exists(LicenseFile)) { i.Error = "Keine Lizenzdatei installiert."; return i; }

                XmlDocument doc = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities named
                // in the file.
                doc.XmlResolver = null;
                doc.Load(LicenseFile);

                // Missing elements read as empty strings via Value, so a partial file still
                // reaches the signature check instead of failing here.
                i.LicenseId = Value(doc, "LicenseId");
                i.Customer = Value(doc, "Customer");
                i.Email = Value(doc, "Email");
                i.Edition = Value(doc, "Edition");
                i.Issued = Value(doc, "Issued");
                i.Expires = Value(doc, "Expires");
                // Any casing of true counts; any other text, including an absent element, means
                // false.
                i.Updates = string.Equals(Value(doc, "Updates"), "true", StringComparison.OrdinalIgnoreCase);
                i.Machine = Value(doc, "Machine");
                string signatureText = Value(doc, "Signature");

                // The signed text is these eight fields in this fixed order, joined by line feeds,
                // with Updates normalised to lowercase and carriage returns stripped; e.g. an
                // Updates element reading TRUE contributes true. Changing the order, separator or
                // spelling would reject every issued license.
                string payload = string.Join("\n", new[] { i.LicenseId, i.Customer, i.Email, i.Edition, i.Issued, i.Expires, i.Updates ? "true" : "false", i.Machine }).Replace("\r", "");
                bool signatureOk;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    // Checks a PKCS#1 signature over the SHA-256 hash of the UTF-8 payload; a
                    // signature that isn't Base64 throws and lands in the catch.
                    signatureOk = rsa.VerifyData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signatureText));
                }
                if (!signatureOk) { i.Error = "Die digitale Signatur ist ungültig."; return i; }

                DateTime expires;
                // Only the exact yyyy-MM-dd layout parses; anything else, such as a value with a
                // time part, is rejected.
                if (!DateTime.TryParseExact(i.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires)) { i.Error = "Das Ablaufdatum ist ungültig."; return i; }
                // Compares whole days in UTC: on the expiry day itself both dates are equal, so
                // the license still works through that day.
                if (DateTime.UtcNow.Date > expires) { i.Error = "Die Lizenz ist am " + expires.ToString("dd.MM.yyyy") + " abgelaufen."; return i; }
                // Only the TEST edition, in any casing, may leave Machine empty.
                if (!string.Equals(i.Edition, "TEST", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(i.Machine)) { i.Error = "Diese Lizenz ist nicht an einen PC gebunden und wurde aus Sicherheitsgründen gesperrt."; return i; }
                // A present machine ID must equal this PC's 24-character ID, ignoring case.
                if (!string.IsNullOrWhiteSpace(i.Machine) && !string.Equals(i.Machine, GetMachineId(), StringComparison.OrdinalIgnoreCase)) { i.Error = "Die Lizenz gehört zu einem anderen PC."; return i; }
                if (string.IsNullOrWhiteSpace(i.LicenseId) || string.IsNullOrWhiteSpace(i.Edition)) { i.Error = "Die Lizenzdaten sind unvollständig."; return i; }
                i.IsValid = true;
                return i;
            } catch (Exception error) { i.Error = "Lizenz konnte nicht gelesen werden: " + error.Message; return i; }
        }

        /// <summary>
        /// Picks the format from content: text starting with &lt; after trimming is installed as
        /// XML, anything else goes through ImportKey. Read errors return false with the exception
        /// message.
        /// </summary>
        public static bool Import(string source, out string error) {
            try {
                string content = File.ReadAllText(source, Encoding.UTF8).Trim();
                return content.StartsWith("<") ? InstallXml(content, out error) : ImportKey(content, out error);
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        public static bool ImportKey(string key, out string error) {
            error = "";
            try {
                // Line breaks and spaces are removed so a key wrapped over lines or pasted with
                // spaces still decodes.
                string clean = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
                // The six-character prefix that ExportKey adds is optional and matched in any
                // casing.
                if (clean.StartsWith("MNMC1-", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(6);
                // Invalid Base64 throws and becomes the generic format message; the XML content is
                // judged only by InstallXml.
                string xml = Encoding.UTF8.GetString(Convert.FromBase64String(clean));
                return InstallXml(xml, out error);
            } catch { error = "Der Lizenzschlüssel hat kein gültiges Format."; return false; }
        }

        /// <summary>
        /// Validation runs on the written file because Validate reads only LicenseFile; the old
        /// content is held in memory first so a rejected license never replaces a working one.
        /// </summary>
        private static bool InstallXml(string xml, out string error) {
            error = "";
            string backup = null;
            try {
                Directory.CreateDirectory(AppPaths.ManagerDirectory);
                if (File.Exists(LicenseFile)) backup = File.ReadAllText(LicenseFile, Encoding.UTF8);
                File.WriteAllText(LicenseFile, xml, new UTF8Encoding(false));
                LicenseInfo info = Validate();
                if (info.IsValid) return true;
                // With no earlier license the rejected file is deleted, leaving no license instead
                // of an invalid one.
                if (backup != null) File.WriteAllText(LicenseFile, backup, new UTF8Encoding(false)); else if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
                error = info.Error;
                return false;
            } catch (Exception e) {
                // The restore is best effort; its own failure is swallowed so the first error is
                // the one reported.
                if (backup != null) { try { File.WriteAllText(LicenseFile, backup, new UTF8Encoding(false)); } catch { } }
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Prefixes the Base64 of the installed file's raw bytes, the form ImportKey accepts;
        /// throws when no license file exists.
        /// </summary>
        public static string ExportKey() {
            return "MNMC1-" + Convert.ToBase64String(File.ReadAllBytes(LicenseFile));
        }

        /// <summary>
        /// Any change to the machine name, OS version string or system directory gives a different
        /// ID and breaks a bound license.
        /// </summary>
        public static string GetMachineId() {
            string raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString + "|" + Environment.SystemDirectory;
            // 32 hash bytes give 64 hex digits once BitConverter's dashes are removed; the first
            // 24, covering 12 bytes, form the uppercase ID.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").Substring(0, 24);
        }

        /// <summary>
        /// Looks only at direct children of the fixed root element; the first match wins if an
        /// element repeats, and a missing node gives an empty string.
        /// </summary>
        private static string Value(XmlDocument doc, string name) {
            XmlNode node = doc.SelectSingleNode("/VeldeToLicense/" + name);
            return node == null ? "" : node.InnerText;
        }
    }

    /// <summary>
    /// Closes with DialogResult OK only after a successful key or file import, and with Cancel from
    /// the exit button.
    /// </summary>
    public class LicenseActivationForm : Form {
        private Label status;
        private TextBox keyBox;
        public LicenseActivationForm() {
            Text = "VeldeTo Server Manager – Aktivierung";
            Width = 700;
            Height = 560;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(12, 18, 28);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Label title = new Label { Text = "OFFLINE-LIZENZ AKTIVIEREN", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(0, 210, 255), Location = new Point(25, 22), AutoSize = true };
            Controls.Add(title);
            // Shows why the installed license fails, evaluated once when the window is built.
            status = new Label { Text = LicenseManager.Validate().Error, Location = new Point(28, 85), Size = new Size(590, 55), ForeColor = Color.FromArgb(255, 110, 120) };
            Controls.Add(status);
            Label machine = new Label { Text = "PC-ID:\n" + LicenseManager.GetMachineId(), Location = new Point(28, 150), Size = new Size(590, 50), ForeColor = Color.FromArgb(190, 205, 225) };
            Controls.Add(machine);
            Label keyTitle = new Label { Text = "Lizenzschlüssel:", Location = new Point(28, 210), AutoSize = true };
            Controls.Add(keyTitle);
            keyBox = new TextBox { Location = new Point(28, 235), Size = new Size(630, 105), Multiline = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(keyBox);
            Button activate = new Button { Text = "SCHLÜSSEL AKTIVIEREN", Location = new Point(28, 355), Size = new Size(220, 40), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(42, 219, 126) };
            activate.Click += ActivateKeyClicked;
            Controls.Add(activate);
            Button copy = new Button { Text = "PC-ID KOPIEREN", Location = new Point(263, 355), Size = new Size(165, 40) };
            // Copies the same ID shown above, the value a machine-bound license must carry.
            copy.Click += (s, e) => Clipboard.SetText(LicenseManager.GetMachineId());
            Controls.Add(copy);
            Button b = new Button { Text = "DATEI AUSWÄHLEN", Location = new Point(443, 355), Size = new Size(215, 40), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(0, 210, 255) };
            b.Click += ImportClicked;
            Controls.Add(b);
            Button exit = new Button { Text = "BEENDEN", Location = new Point(533, 430), Size = new Size(125, 38) };
            exit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(exit);
            Label hint = new Label { Text = "Die Aktivierung benötigt keine Internetverbindung. Nur von VeldeTo digital signierte Lizenzdateien werden akzeptiert.", Location = new Point(28, 430), Size = new Size(480, 55), ForeColor = Color.FromArgb(150, 165, 185) };
            Controls.Add(hint);
        }

        private void ActivateKeyClicked(object sender, EventArgs e) {
            string error;
            // On failure the window stays open and the reason replaces the status text.
            if (!LicenseManager.ImportKey(keyBox.Text, out error)) {
                status.Text = error;
                return;
            }
            MessageBox.Show("Lizenzschlüssel erfolgreich aktiviert.", "Aktiviert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ImportClicked(object sender, EventArgs e) {
            using (OpenFileDialog d = new OpenFileDialog()) {
                d.Filter = "VeldeTo Lizenz (*.key;*.xml)|*.key;*.xml";
                // Cancelling the file picker leaves the installed license untouched.
                if (d.ShowDialog() != DialogResult.OK) return;
                string error;
                if (!LicenseManager.Import(d.FileName, out error)) { status.Text = error; return; }
                MessageBox.Show("Lizenz erfolgreich aktiviert.", "Aktiviert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
