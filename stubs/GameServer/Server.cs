// Plain stand-in of the game's server (a game server is not rebuilt): answers `gateway.php` on a loopback
// port. Requests are GETs or form POSTs with a `method` field; replies are JSON objects with `result`
// (1 success, 0 failure, -1 bad session token) and the fields that the game's reply handlers read.
// Everything it answers comes from what it was sent before, kept in memory for the life of the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GameServer
{
    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Gateway gateway = new Gateway();
        Thread thread;
        Tls tls;

        public int Port { get; private set; }
        /// <summary>host:port, the form that the game's appServerAddressDebug setting takes.</summary>
        public string Address { get { return "127.0.0.1:" + Port; } }
        public Gateway Gateway { get { return gateway; } }
        /// <summary>The same server over https (StartTls), as the game's production settings name it: the host, with
        /// the port only when it is not https's own.</summary>
        public string SecureAddress { get { return "127.0.0.1" + (tls.Port == 443 ? "" : ":" + tls.Port); } }

        public Server Start(int port = 0)
        {
            Port = port != 0 ? port : FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            gateway.AssetRoot = "http://" + Address + "/";
            thread = new Thread(Serve) { IsBackground = true, Name = "GameServer" };
            thread.Start();
            return this;
        }

        /// <summary>Also answers over https on the given loopback port (443 for a host named without a port).</summary>
        public Server StartTls(int port)
        {
            tls = new Tls(Port, port);
            return this;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            try
            {
                var path = ctx.Request.Url.AbsolutePath;
                byte[] body;
                string type = "application/json";
                if (path.EndsWith("gateway.php", StringComparison.Ordinal))
                {
                    var fields = Forms.Read(ctx.Request);
                    lock (gateway) body = Encoding.UTF8.GetBytes(gateway.Handle(fields));
                }
                else
                {
                    // A file is also served under assets/, as the image maker's asset host names it.
                    lock (gateway) body = gateway.Queue(ctx.Request.HttpMethod, path.TrimStart('/'), ctx.Request.Url.Query) ?? gateway.File(path.TrimStart('/'))
                        ?? (path.StartsWith("/assets/", StringComparison.Ordinal) ? gateway.File(path.Substring(8)) : null);
                    type = "application/octet-stream";
                    if (body == null) { ctx.Response.StatusCode = 404; body = new byte[0]; }
                }
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                // A server stopped while it answers has nobody left to answer.
                if (!listener.IsListening) return;
                Console.Error.WriteLine("GameServer: " + e);
                try { ctx.Response.StatusCode = 500; } catch (Exception) { }
            }
            finally { try { ctx.Response.Close(); } catch (Exception) { } }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
            tls?.Dispose();
        }
    }

    // The query string and the form body (url-encoded or multipart) as one set of fields.
    static class Forms
    {
        internal static Dictionary<string, string> Read(HttpListenerRequest request)
        {
            var fields = new Dictionary<string, string>();
            Parse(request.Url.Query.TrimStart('?'), fields);
            if (!request.HasEntityBody) return fields;
            byte[] data;
            using (var ms = new MemoryStream()) { request.InputStream.CopyTo(ms); data = ms.ToArray(); }
            var ct = request.ContentType ?? "";
            int b = ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (ct.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && b >= 0)
                Multipart(data, ct.Substring(b + 9).Trim('"'), fields);
            else
                Parse(Encoding.UTF8.GetString(data), fields);
            return fields;
        }

        static void Parse(string text, Dictionary<string, string> fields)
        {
            foreach (var pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                var key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                fields[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        static void Multipart(byte[] data, string boundary, Dictionary<string, string> fields)
        {
            // Byte for byte (Latin-1), so that a file part keeps its bytes; text fields are read as UTF-8.
            var text = Encoding.Latin1.GetString(data);
            foreach (var part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (head < 0) continue;
                var headers = part.Substring(0, head);
                int n = headers.IndexOf("name=\"", StringComparison.Ordinal);
                if (n < 0) continue;
                var name = headers.Substring(n + 6, headers.IndexOf('"', n + 6) - n - 6);
                var value = part.Substring(head + 4);
                if (value.EndsWith("\r\n", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 2);
                fields[name] = headers.Contains("filename=") ? value : Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value));
            }
        }
    }

    static class Json
    {
        internal static string Write(Dictionary<string, object> reply) { return JsonSerializer.Serialize(reply); }
    }
}
