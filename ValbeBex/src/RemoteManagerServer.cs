/*
 * Serves the manager's remote web access: one German HTML page and one API address, on every
 * network interface at the configured port. Every request must carry the configured token in its
 * query parameter "token"; without it the answer is 403 and the handler is never called. The API
 * address hands the action and its value to the handler and answers its JSON. Requests are served
 * on pool threads, so the handler has to marshal onto the UI thread itself.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ValbeBex
{
    public class RemoteManagerServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string token;
        /// <summary>
        /// Called with the action ("status", "start", "stop", "restart", "backup" or "command")
        /// and its value, and returns the JSON reply.
        /// </summary>
        private readonly Func<string, string, string> handler;

        public RemoteManagerServer(int port, string token, Func<string, string, string> handler)
        {
            this.token = token ?? "";
            this.handler = handler;
            // "+" binds every interface, which is what the address logged as SERVER-IP needs.
            listener.Prefixes.Add("http://+:" + port + "/");
        }

        /// <summary>
        /// Binds the port at once, so a port in use throws here and reaches the caller; the
        /// requests are then accepted on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            Thread accept = new Thread(AcceptLoop) { IsBackground = true, Name = "RemoteManagerServer" };
            accept.Start();
        }

        private void AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes GetContext throw, which ends the loop.
                try { context = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string given = context.Request.QueryString["token"] ?? "";
                // The token is compared exactly; an empty configured token never matches.
                if (token.Length == 0 || !string.Equals(given, token, StringComparison.Ordinal))
                {
                    Reply(context, 403, "text/plain; charset=utf-8", "Zugriff verweigert.");
                    return;
                }
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (path == "/api") Reply(context, 200, "application/json; charset=utf-8", handler(context.Request.QueryString["action"] ?? "", context.Request.QueryString["value"]));
                else if (path.Length == 0) Reply(context, 200, "text/html; charset=utf-8", Page);
                else Reply(context, 404, "text/plain; charset=utf-8", "Nicht gefunden.");
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, "application/json; charset=utf-8", "{\"ok\":false,\"message\":\"" + Json(ex.Message) + "\"}"); } catch { }
            }
        }

        private static void Reply(HttpListenerContext context, int status, string type, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = data.Length;
            using (Stream output = context.Response.OutputStream) output.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Escapes text for use inside a JSON string literal: backslash, quote and every control
        /// character. Example: a line break becomes \n, and a tab becomes \t.
        /// </summary>
        public static string Json(string value)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (c == '\\') result.Append("\\\\");
                else if (c == '"') result.Append("\\\"");
                else if (c == '\n') result.Append("\\n");
                else if (c == '\r') result.Append("\\r");
                else if (c == '\t') result.Append("\\t");
                else if (c < ' ') result.Append("\\u").Append(((int)c).ToString("x4"));
                else result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Stops listening and frees the port, so a new server can bind it at once.
        /// </summary>
        public void Dispose()
        {
            try { listener.Close(); } catch { }
        }

        /// <summary>
        /// The page keeps the token from its own address and sends it along with every API call.
        /// </summary>
        private const string Page = @"<!DOCTYPE html>
<html lang=""de""><head><meta charset=""utf-8""><title>VeldeTo Server Manager – Webzugriff</title>
<style>body{background:#0c121c;color:#fff;font-family:Segoe UI,sans-serif;margin:30px}h1{color:#00d2ff}button{margin:4px;padding:8px 16px}pre{background:#070b12;padding:12px;height:360px;overflow:auto;white-space:pre-wrap}</style></head>
<body><h1>VELDETO SERVER MANAGER</h1><p id=""status"">Status wird geladen …</p>
<button onclick=""act('start')"">START</button><button onclick=""act('stop')"">STOPP</button><button onclick=""act('restart')"">NEUSTART</button><button onclick=""act('backup')"">BACKUP</button>
<p><input id=""command"" size=""50"" placeholder=""Konsolenbefehl""><button onclick=""act('command',document.getElementById('command').value)"">SENDEN</button></p>
<pre id=""console""></pre>
<script>
var token=new URLSearchParams(location.search).get('token')||'';
function api(action,value){return fetch('/api?token='+encodeURIComponent(token)+'&action='+action+'&value='+encodeURIComponent(value||'')).then(function(r){return r.json();});}
function act(action,value){api(action,value).then(function(r){if(r.ok===false)alert(r.message);refresh();});}
function refresh(){api('status').then(function(s){document.getElementById('status').textContent=s.name+': '+(s.running?'läuft':'gestoppt');document.getElementById('console').textContent=s.console;});}
refresh();setInterval(refresh,3000);
</script></body></html>";
    }
}
