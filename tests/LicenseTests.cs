/*
 * Checks that the licence checks of the manager (LicenseManager and LicenseActivationForm) and of
 * the setup program refuse a key built from a well-formed licence that has a wrong signature, each
 * with its own message. It also checks that the setup still unpacks the manager behind that check.
 * The setup's SetupForm type is loaded by reflection from the setup executable, so its
 * DecodeAndValidate and ExtractPayload are reached by name. Key wraps any XML the way both
 * programs read it: the MNMC1- prefix followed by the Base64 of its UTF-8 bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    /// <summary>
    /// The licence checks of both programs, which refuse every key here, and the setup behind its
    /// check.
    /// </summary>
    public class LicenseTests : ManagerTest
    {
        /// <summary>
        /// A well-formed licence whose signature is not the maker's.
        /// </summary>
        const string Forged = "<VeldeToLicense><LicenseId>L-1</LicenseId><Customer>Kunde</Customer><Email>a@b.de</Email><Edition>PRO</Edition><Issued>2026-01-01</Issued><Expires>2099-12-31</Expires><Updates>true</Updates><Machine></Machine><Signature>AAAA</Signature></VeldeToLicense>";
        /// <summary>
        /// For example, the three bytes "abc" become "MNMC1-YWJj". Only keys made this way get past
        /// the format checks to the signature check.
        /// </summary>
        static string Key(string xml) => "MNMC1-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        /// <summary>
        /// Resolved once, when the class is first used. If the type name is absent, GetType returns
        /// null, and the later GetMethod and Activator calls on Setup fail.
        /// </summary>
        static readonly Type Setup = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup-VeldeTo-Server-Manager.exe")).GetType("DravaRel.SetupForm");

        [Fact]
        public void ActivationDialogRefusesKeysAndFilesAndExits()
        {
            // A licence file that stops after its opening tag, so that choosing it ends in the
            // read error rather than the signature check.
            string damaged = Path.Combine(Temp("licence"), "license.xml");
            File.WriteAllText(damaged, "<VeldeToLicense>");
            Ui.Run(async () =>
            {
                var dialog = new LicenseActivationForm();
                dialog.Show();
                var status = Ui.Field<Label>(dialog, "status");
                Assert.Equal("Keine Lizenzdatei installiert.", status.Text);
                // The machine id sits after a line break inside one control's text, so the test
                // searches the texts of all controls rather than one named field.
                Assert.Contains("PC-ID:\n" + LicenseManager.GetMachineId(), Ui.All(dialog).Select(c => c.Text));
                // The forged key is well formed, so activating it must fail on the signature and
                // not on the format.
                Ui.Field<TextBox>(dialog, "keyBox").Text = Key(Forged);
                Ui.Click(Ui.Find<Button>(dialog, "SCHLÜSSEL AKTIVIEREN"));
                await Ui.Until(() => status.Text == "Die digitale Signatur ist ungültig.");
                Ui.Answer(damaged);
                // Choosing the damaged file must fail while reading it. The status is matched only
                // by its prefix, because the reader's own message follows it.
                Ui.Click(Ui.Find<Button>(dialog, "DATEI AUSWÄHLEN"));
                await Ui.Until(() => status.Text.StartsWith("Lizenz konnte nicht gelesen werden: "));
                Ui.Click(Ui.Find<Button>(dialog, "PC-ID KOPIEREN"));
                // Copying is checked through the system clipboard against the same machine id that
                // the dialog shows.
                await Ui.Until(() => Clipboard.GetText() == LicenseManager.GetMachineId());
                Ui.Click(Ui.Find<Button>(dialog, "BEENDEN"));
                await Ui.Until(() => !dialog.Visible);
                // Leaving without a licence closes the dialog with Cancel.
                Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            });
            // None of the refused keys or files may have been installed as the licence file.
            Assert.False(File.Exists(LicenseManager.LicenseFile));
        }

        [Fact]
        public void EachRefusalHasItsOwnMessageAndKeepsTheInstalledFile()
        {
            // With no licence file present, Validate reports the missing file.
            Assert.Equal("Keine Lizenzdatei installiert.", LicenseManager.Validate().Error);
            // Text that is not XML gives the read error, whose tail is the parser's message, so it
            // is matched only by prefix.
            File.WriteAllText(LicenseManager.LicenseFile, "kein xml");
            Assert.StartsWith("Lizenz konnte nicht gelesen werden: ", LicenseManager.Validate().Error);
            // Forged is valid XML, so it passes reading and fails on the signature.
            File.WriteAllText(LicenseManager.LicenseFile, Forged);
            Assert.Equal("Die digitale Signatur ist ungültig.", LicenseManager.Validate().Error);

            // The space and the exclamation mark lie outside the Base64 alphabet, so decoding
            // fails before any XML is read.
            Assert.False(LicenseManager.ImportKey("MNMC1-kein base64!", out string error));
            Assert.Equal("Der Lizenzschlüssel hat kein gültiges Format.", error);
            // Changing the id gives a second forged licence. Its refusal must leave the installed
            // Forged file untouched, as the next assert checks.
            Assert.False(LicenseManager.ImportKey(Key(Forged.Replace("L-1", "L-2")), out error));
            Assert.Equal("Die digitale Signatur ist ungültig.", error);
            Assert.Equal(Forged, File.ReadAllText(LicenseManager.LicenseFile));
            Assert.False(LicenseManager.Validate().IsValid);
        }

        [Fact]
        public void SetupRefusesKeysWithTheirReasons()
        {
            // DecodeAndValidate takes three arguments, and the error is the third. Reflection
            // copies out values back into the args array, so args[2] holds the message after the
            // call.
            Func<string, string> refuse = key =>
            {
                var args = new object[] { key, null, null };
                Assert.False((bool)Setup.GetMethod("DecodeAndValidate").Invoke(null, args));
                return (string)args[2];
            };
            // The three keys reach the checks in order: a missing prefix, a payload that is not
            // Base64, and a sound payload with a bad signature.
            Assert.Equal("Der Lizenzschlüssel muss mit MNMC1- beginnen.", refuse(Convert.ToBase64String(Encoding.UTF8.GetBytes(Forged))));
            Assert.Equal("Der Lizenzschlüssel ist beschädigt oder ungültig.", refuse("MNMC1-kein base64!"));
            Assert.Equal("Die digitale Signatur des Lizenzschlüssels ist ungültig.", refuse(Key(Forged)));

            string keyFile = Path.Combine(Temp("setup-key"), "key.txt");
            File.WriteAllText(keyFile, Key(Forged));
            // The setup's command-line self test reads the key from a file, and it must yield 1
            // and a failure line that carries the same message.
            Assert.Equal((1, "SETUP_LICENSE_TEST_FAILED Die digitale Signatur des Lizenzschlüssels ist ungültig."), Mono("Setup-VeldeTo-Server-Manager.exe", "--license-self-test", keyFile));
        }

        [Fact]
        public void SetupWindowRefusesTheKeyAndUnpacksTheManagerBehindTheCheck()
        {
            // The target is not created beforehand, so its absence after the refusal shows that
            // nothing was unpacked.
            string target = Path.Combine(Temp("setup"), "VeldeTo Server Manager");
            Ui.Run(async () =>
            {
                var setup = (Form)Activator.CreateInstance(Setup);
                setup.Show();
                Ui.Field<TextBox>(setup, "path").Text = target;
                Ui.Field<TextBox>(setup, "key").Text = Key(Forged);
                Ui.Click(Ui.Find<Button>(setup, "JETZT INSTALLIEREN"));
                await Ui.Until(() => Ui.Field<Label>(setup, "status").Text == "Die digitale Signatur des Lizenzschlüssels ist ungültig.");
                setup.Close();
            });
            Assert.False(Directory.Exists(target));

            // ExtractPayload is called directly on a folder the test creates, which leaves out the
            // licence check that the window enforces.
            Directory.CreateDirectory(target);
            Ui.Call(Setup, "ExtractPayload", target);
            // The payload is exactly the manager executable and its config file, compared after
            // sorting by name.
            Assert.Equal(new[] { "VeldeTo-Server-Manager.exe", "VeldeTo-Server-Manager.exe.config" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            // The unpacked manager must run and print the same machine id as the LicenseManager
            // under test, so both compute the PC id alike.
            Assert.Equal((0, LicenseManager.GetMachineId()), Mono(Path.Combine(target, "VeldeTo-Server-Manager.exe"), "--machine-id"));
        }
    }
}
