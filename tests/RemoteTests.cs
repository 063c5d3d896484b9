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
        static readonly string Token = new string('a', 40);

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return port;
        }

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
            Assert.Empty(Ui.Messages);
        }

        [Fact]
        public void JsonEscapesQuoteBackslashAndLineBreak()
        {
            Assert.Equal("a\\\"b\\\\c\\nd\\u0001", RemoteManagerServer.Json("a\"b\\c\nd\u0001"));
        }
    }
}
