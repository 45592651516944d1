// Plain stand-in of the game's web-pipe helper program (a Windows program that the game starts and that makes
// its web requests for it; not rebuilt). It speaks the helper's side of the game's WebPipeClient protocol: request
// lines "id url timeout headers body method" on the pipe ME-WebPipe-Requests, each answered on its own pipe
// ME-WebPipe-<id> with one line "id OK <base64 body>" or "id ERR <error_with_underscores>". The requests
// themselves go out through HttpClient. The pipes of one process live in a folder of its own (TMPDIR), so that
// several games on one machine do not meet.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace GameServer
{
    public static class WebPipe
    {
        static readonly HttpClient http = new HttpClient();
        static bool running;

        /// <summary>Starts the helper once for the process, as the helper program runs once beside the game.</summary>
        public static void Start()
        {
            lock (http)
            {
                if (running) return;
                running = true;
                var dir = Path.Combine(Path.GetTempPath(), "webpipe-" + Environment.ProcessId);
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable("TMPDIR", dir);
            }
            new Thread(Serve) { IsBackground = true, Name = "WebPipe" }.Start();
        }

        static void Serve()
        {
            while (true)
            {
                try
                {
                    using (var requests = new NamedPipeServerStream("ME-WebPipe-Requests", PipeDirection.InOut, 1))
                    {
                        requests.WaitForConnection();
                        var reader = new StreamReader(requests);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var request = line;
                            ThreadPool.QueueUserWorkItem(_ => Answer(request));
                        }
                    }
                }
                catch (Exception) { Thread.Sleep(50); }
            }
        }

        static void Answer(string line)
        {
            var p = line.Split(' ');
            if (p.Length < 6) return;
            string id = p[0], reply;
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(p[5]), p[1]);
                if (p[4] != "") message.Content = new ByteArrayContent(Convert.FromBase64String(p[4]));
                foreach (var pair in p[3].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string key = pair.Substring(0, eq), value = Uri.UnescapeDataString(pair.Substring(eq + 1));
                    if (message.Content != null && key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        message.Content.Headers.TryAddWithoutValidation(key, value);
                    else message.Headers.TryAddWithoutValidation(key, value);
                }
                int timeout;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(int.TryParse(p[2], out timeout) && timeout > 0 ? timeout : 20)))
                {
                    var response = http.SendAsync(message, cts.Token).Result;
                    var body = response.Content.ReadAsByteArrayAsync().Result;
                    reply = response.IsSuccessStatusCode ? id + " OK " + Convert.ToBase64String(body)
                        : id + " ERR HTTP_" + (int)response.StatusCode;
                }
            }
            catch (Exception e) { reply = id + " ERR " + (e.InnerException ?? e).Message.Replace(' ', '_'); }
            try
            {
                using (var pipe = new NamedPipeServerStream("ME-WebPipe-" + id, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    var bytes = Encoding.UTF8.GetBytes(reply + "\n");
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
            }
            catch (Exception) { }
        }
    }
}
