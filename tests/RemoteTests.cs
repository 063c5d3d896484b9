/*
 * Tests the manager's web access over HTTP. Each of the two form tests saves a ManagerConfig that
 * turns web access on at a free loopback port with a known token, opens MainForm on the shared UI
 * thread and calls the api endpoint with WebClient. The first test checks that status and the page
 * answer when given the token, and that a command without the token or with a wrong one is refused
 * without reaching the console. The second drives a real Java server through start, commands,
 * backup, restart and stop, mixing API calls with the window's controls. The third checks JSON
 * escaping directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    public class RemoteTests : ManagerTest
    {
        /// <summary>
        /// The same value is saved as RemoteWebToken and appended to every authorised request, so
        /// the two must stay equal.
        /// </summary>
        static readonly string Token = new string('a', 40);

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port; the probe is stopped so the
        /// manager can bind that port itself.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return port;
        }

        /// <summary>
        /// WebClient throws WebException on an error status such as 403; that is turned into the
        /// response's status code with an empty body, so callers can assert on the status.
        /// Exceptions without an HTTP response still propagate.
        /// </summary>
        static (HttpStatusCode, string) Get(string url)
        {
            try { using (var client = new WebClient()) return (HttpStatusCode.OK, client.DownloadString(url)); }
            catch (WebException ex) when (ex.Response is HttpWebResponse response) { return (response.StatusCode, ""); }
        }

        [Fact]
        public void StatusNeedsTheTokenAndAnswersNameAndRunningFlag()
        {
            int port = FreePort();
            ConfigStore.Save(new ManagerConfig { ServerName = "Testwelt", RemoteWebEnabled = true, RemoteWebPort = port, RemoteWebToken = Token });
            MainForm form = null;
            Ui.Run(() => { form = new MainForm(); form.Show(); });
            // The console text is taken before any request and compared at the end to show that
            // the refused commands wrote nothing.
            string before = Ui.Get(() => Ui.Field<RichTextBox>(form, "console").Text);
            string root = "http://127.0.0.1:" + port + "/";

            var (status, body) = Get(root + "api?action=status&token=" + Token);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"running\":false", body);
            Assert.Contains("\"name\":\"Testwelt\"", body);
            Assert.Contains("Webzugriff", Get(root + "?token=" + Token).Item2);

            Assert.Equal(HttpStatusCode.Forbidden, Get(root + "api?action=command&value=say%20hi").Item1);
            Assert.Equal(HttpStatusCode.Forbidden, Get(root + "api?action=command&value=say%20hi&token=falsch").Item1);
            Assert.Equal(before, Ui.Get(() => Ui.Field<RichTextBox>(form, "console").Text));
            // Ui.Messages holds every message box text, so an empty list shows that no dialog
            // opened.
            Assert.Empty(Ui.Messages);
        }

        [Fact]
        public void JavaServerStartsTakesCommandsBacksUpRestartsAndStopsOverTheApiAndTheWindow()
        {
            int port = FreePort();
            string server = Temp("java-server"), backups = Temp("backups");
            // The jar is taken from the stubs build folder three levels above the test output and
            // named paper.jar, since BuildStartInfo starts .jar files with java -jar.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "build", "minecraft-server.jar"), Path.Combine(server, "paper.jar"));
            // The first PATH entry that holds a file named java wins; splitting on ':' expects a
            // Unix PATH, and First throws when there is no java.
            string java = Environment.GetEnvironmentVariable("PATH").Split(':').Select(p => Path.Combine(p, "java")).First(File.Exists);
            ConfigStore.Save(new ManagerConfig { ServerName = "Testwelt", ServerPath = server, JavaPath = java, MinMemory = "64M", MaxMemory = "256M", BackupPath = backups, RemoteWebEnabled = true, RemoteWebPort = port, RemoteWebToken = Token });
            var form = OpenMain();
            var console = Ui.Field<RichTextBox>(form, "console");
            Func<string, string> api = action => Get("http://127.0.0.1:" + port + "/api?token=" + Token + "&action=" + action).Item2;
            Func<string, int> count = text => Ui.Get(() => console.Lines.Count(l => l.Contains(text)));
            // until polls every 100 ms for at most 300 tries, about 30 seconds, then asserts, so a
            // timeout fails the test.
            Action<Func<bool>> until = condition => { for (int i = 0; i < 300 && !condition(); i++) System.Threading.Thread.Sleep(100); Assert.True(condition()); };

            Assert.Equal("{\"ok\":true}", api("start"));
            until(() => count("Done (") == 1);
            Assert.Contains("\"running\":true", api("status"));
            // A close that is cancelled keeps the web access.
            Ui.Answer(DialogResult.Cancel);
            Ui.Run(() => form.Close());
            Assert.Contains("\"running\":true", api("status"));
            Assert.Equal("{\"ok\":true}", api("command&value=say%20hallo"));
            until(() => count("Command: say hallo") == 1);
            // The window's text box and send button log "Command: list" like the API does, and
            // they also echo "> list" once.
            Ui.Run(() => { Ui.Field<TextBox>(form, "commandBox").Text = "list"; Ui.Find<Button>(form, "SENDEN").PerformClick(); });
            until(() => count("Command: list") == 1);
            Assert.Equal(1, count("> list"));

            // Answer also clears Messages, so the single message awaited next is the one that ends
            // the backup, answered with OK.
            Ui.Answer(DialogResult.OK);
            api("backup");
            until(() => Ui.Messages.Count == 1);
            Assert.Single(Directory.GetFiles(backups, "Testwelt-MANAGER-*.zip"));
            api("restart");
            until(() => count("Done (") == 2);
            api("stop");
            until(() => api("status").Contains("\"running\":false"));
            // Two stop lines: one from the restart and one from the final stop.
            Assert.Equal(2, count("Stopping the server"));
        }

        [Fact]
        public void JsonEscapesQuoteBackslashAndLineBreak()
        {
            Assert.Equal("a\\\"b\\\\c\\nd\\u0001", RemoteManagerServer.Json("a\"b\\c\nd\u0001"));
        }
    }
}
