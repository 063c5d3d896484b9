/*
 * Tests DataTransferForm's export and import and FtpTransferForm against a local FTP server. Each
 * test opens the form on the shared UI thread, queues answers for the dialogs that a button will
 * open, and clicks through Ui.Click so the modal window runs while the test awaits Ui.Until. It
 * then checks the message texts and the files left on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    /// <summary>
    /// Import, export and FTP. The FTP tests need the FTP server on 127.0.0.1:2121 (user veldeto,
    /// password ftp-test) that .ci/run starts.
    /// </summary>
    public class TransferTests : ManagerTest
    {
        /// <summary>
        /// The form is made and shown on the UI thread, and later access to it must go through
        /// Ui.Run too.
        /// </summary>
        static DataTransferForm OpenTransfer()
        {
            DataTransferForm form = null;
            Ui.Run(() => { form = new DataTransferForm(); form.Show(); });
            return form;
        }

        [Fact]
        public void ExportWritesSettingsAndServersIntoOneZip()
        {
            // A saved config and one rust instance give the export a known content of exactly
            // three entries.
            ConfigStore.Save(new ManagerConfig { ServerName = "Exportwelt" });
            Instance("rust", "server.cfg");
            string zip = Path.Combine(Temp("export"), "export.zip");
            var form = OpenTransfer();
            Ui.Run(async () =>
            {
                Ui.Field<CheckBox>(form, "includeServers").Checked = true;
                // The zip path answers the save dialog, and OK answers the success message.
                Ui.Answer(zip, DialogResult.OK);
                Ui.Click(Ui.Find<Button>(form, "DATEN EXPORTIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.Equal("Datenexport erfolgreich erstellt:\n" + zip, Ui.Messages[0]);
            });
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Ordinal sort puts uppercase before lowercase, so "EXPORT-INFO.txt" and
                // "Server/…" come before "manager-config.xml".
                Assert.Equal(new[] { "EXPORT-INFO.txt", "Server/rust/server.cfg", "manager-config.xml" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                using (var reader = new StreamReader(archive.GetEntry("manager-config.xml").Open())) Assert.Contains("<ServerName>Exportwelt</ServerName>", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ImportCopiesAServerFolderIntoServer()
        {
            string source = Path.Combine(Temp("import"), "MyWorld");
            foreach (var file in new[] { "server.properties", "world/level.dat" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, file)));
                File.WriteAllText(Path.Combine(source, file), file);
            }
            var form = OpenTransfer();
            Ui.Run(async () =>
            {
                // The folder path answers the folder dialog, Yes the question and OK the final
                // message, so Messages ends with two texts.
                Ui.Answer(source, DialogResult.Yes, DialogResult.OK);
                Ui.Click(Ui.Find<Button>(form, "DATEN IMPORTIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 2);
                // The question names the source, a target under ServerRoot with the same folder
                // name, and 2 files, which counts the file in the subfolder.
                Assert.StartsWith("Serverordner importieren?\n\nQuelle: " + source + "\nZiel: " + Path.Combine(AppPaths.ServerRoot, "MyWorld") + "\nDateien: 2", Ui.Messages[0]);
            });
            string target = Path.Combine(AppPaths.ServerRoot, "MyWorld");
            // Each file holds its relative path, so its content proves it landed in the same
            // relative place.
            Assert.Equal("world/level.dat", File.ReadAllText(Path.Combine(target, "world", "level.dat")));
            Assert.Equal("server.properties", File.ReadAllText(Path.Combine(target, "server.properties")));
        }

        /// <summary>
        /// TLS is turned off for the local plain FTP server; callers choose the password.
        /// </summary>
        static FtpTransferForm OpenFtp(string password)
        {
            FtpTransferForm form = null;
            Ui.Run(() =>
            {
                form = new FtpTransferForm();
                form.Show();
                Ui.Field<TextBox>(form, "hostBox").Text = "127.0.0.1";
                Ui.Field<NumericUpDown>(form, "portBox").Value = 2121;
                Ui.Field<TextBox>(form, "userBox").Text = "veldeto";
                Ui.Field<TextBox>(form, "passwordBox").Text = password;
                Ui.Field<CheckBox>(form, "tlsBox").Checked = false;
            });
            return form;
        }

        [Fact]
        public void FtpListsUploadsAndDownloadsTheSameBytes()
        {
            // A GUID in the name keeps files from earlier runs on the server from matching, and
            // the download target has a non-ASCII name.
            string folder = Temp("ftp"), name = "welt-" + Guid.NewGuid().ToString("N") + ".dat", local = Path.Combine(folder, name), back = Path.Combine(folder, "zurück.dat");
            // 70000 bytes of value i*7 mod 256, more than 65536 and not text.
            var bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(local, bytes);
            var form = OpenFtp("ftp-test");
            Ui.Run(async () =>
            {
                var status = Ui.Field<Label>(form, "status");
                var files = Ui.Field<ListBox>(form, "remoteFiles");
                // Only a path is queued, so it answers the open dialog; after the upload the
                // listing shows the name.
                Ui.Answer(local);
                Ui.Click(Ui.Find<Button>(form, "DATEI HOCHLADEN"));
                await Ui.Until(() => files.Items.Contains(name));
                Assert.StartsWith("Verbunden – ", status.Text);

                // The selected name picks the file to fetch, the queued path answers the save
                // dialog, and the status text marks the end.
                files.SelectedItem = name;
                Ui.Answer(back);
                Ui.Click(Ui.Find<Button>(form, "DATEI HERUNTERLADEN"));
                await Ui.Until(() => status.Text == "Download abgeschlossen: " + back);
            });
            Assert.Equal(bytes, File.ReadAllBytes(back));
        }

        [Fact]
        public void FtpShowsTheErrorOfAWrongPassword()
        {
            var form = OpenFtp("falsch");
            Ui.Run(async () =>
            {
                // OK answers the error box; its text carries the FTP reply code 530, and the
                // status label repeats it after a prefix.
                Ui.Answer(DialogResult.OK);
                Ui.Click(Ui.Find<Button>(form, "VERBINDEN / AKTUALISIEREN"));
                await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.Contains("530", Ui.Messages[0]);
                Assert.Equal("FTP-Fehler: " + Ui.Messages[0], Ui.Field<Label>(form, "status").Text);
            });
        }

        [Fact]
        public void FtpAddressEscapesEachPartAndNeedsAHost()
        {
            var form = OpenFtp("");
            Ui.Run(() =>
            {
                // A scheme and a trailing slash around the host still give example.org, with port
                // 2121 from OpenFtp. The backslash acts as a path separator, and the space and #
                // are escaped in each part, the file name included.
                Ui.Field<TextBox>(form, "hostBox").Text = "ftp://example.org/";
                Ui.Field<TextBox>(form, "pathBox").Text = "mein ordner\\#1";
                Assert.Equal("ftp://example.org:2121/mein%20ordner/%231/a%20b.txt", ((Uri)Ui.Call(form, "BuildUri", "a b.txt")).AbsoluteUri);
                Ui.Field<TextBox>(form, "hostBox").Text = " ";
                // A call made by reflection wraps the exception in TargetInvocationException; a
                // blank host counts as missing.
                var error = Assert.Throws<TargetInvocationException>(() => Ui.Call(form, "BuildUri", ""));
                Assert.Equal("Bitte eine FTP-Serveradresse eingeben.", error.InnerException.Message);
            });
        }
    }
}
