// Stand-in of the Unity engine: WWW, WWWForm and UnityWebRequest hand on to HttpClient (file:// URLs read the
// file). A request runs in the background; isDone, error, text and bytes answer once it has finished, so that
// coroutines that poll or yield on it resume then. The "completed" event is raised on the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    // One HTTP exchange on HttpClient.
    internal sealed class HttpJob
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, ServerCertificateCustomValidationCallback = TrustLoopback }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        internal Task task;
        internal long status;
        internal byte[] body = new byte[0];
        internal string error;
        internal bool networkError;
        internal Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
        internal long uploadLength;

        internal bool done { get { return task != null && task.IsCompleted; } }

        /// <summary>Certificates are checked as usual, but this machine's own (loopback) servers are trusted.</summary>
        internal static bool TrustLoopback(HttpRequestMessage request, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None || request.RequestUri.IsLoopback;
        }

        internal void Start(string url, string method, byte[] payload, string contentType, IDictionary<string, string> headers, int timeoutSeconds)
        {
            uploadLength = payload == null ? 0 : payload.Length;
            if (timeoutSeconds > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            Interlocked.Increment(ref Engine.backgroundWork);
            task = Task.Run(async () => { try { await Run(url, method, payload, contentType, headers); } finally { Interlocked.Decrement(ref Engine.backgroundWork); } });
        }

        async Task Run(string url, string method, byte[] payload, string contentType, IDictionary<string, string> headers)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) { networkError = true; error = "Cannot resolve destination host"; return; }
                string to;
                if (Engine.Hosts.TryGetValue(uri.Host, out to)) uri = new Uri(to + uri.PathAndQuery);
                if (uri.IsFile)
                {
                    var path = uri.LocalPath;
                    if (File.Exists(path)) { body = File.ReadAllBytes(path); status = 200; }
                    else { networkError = true; error = "Cannot connect to destination host"; }
                    return;
                }
                using (var req = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (payload != null)
                    {
                        req.Content = new ByteArrayContent(payload);
                        if (!string.IsNullOrEmpty(contentType)) req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    if (headers != null)
                        foreach (var h in headers)
                        {
                            if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                            {
                                if (req.Content != null) { req.Content.Headers.Remove("Content-Type"); req.Content.Headers.TryAddWithoutValidation("Content-Type", h.Value); }
                            }
                            else if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null) req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    using (var resp = await client.SendAsync(req, cancel.Token).ConfigureAwait(false))
                    {
                        status = (long)resp.StatusCode;
                        body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        foreach (var h in resp.Headers.Concat(resp.Content.Headers)) responseHeaders[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                        if (status >= 400) error = "HTTP/1.1 " + status + " " + resp.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException) { networkError = true; error = cancel.IsCancellationRequested ? "Request timeout" : "Request aborted"; }
            catch (Exception e) { networkError = true; error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message; }
        }

        internal void Abort() { cancel.Cancel(); }
    }

    public class UnityWebRequest : IDisposable
    {
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        readonly string url, method;
        readonly byte[] payload;
        readonly string contentType;
        HttpJob job;

        UnityWebRequest(string url, string method, DownloadHandler downloadHandler, byte[] payload, string contentType)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.payload = payload; this.contentType = contentType;
        }
        internal static UnityWebRequest Make(string url, byte[] postData, string contentType)
        {
            return new UnityWebRequest(url, postData == null ? "GET" : "POST", new DownloadHandler(), postData, contentType);
        }

        public DownloadHandler downloadHandler { get; private set; }
        /// <summary>
        /// Unity's SetRequestHeader throws once the request has been sent and rejects some header
        /// names and characters; this stub stores any name and value at any time, and headers set
        /// after sending never reach the job.
        /// </summary>
        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unity throws an InvalidOperationException when SendWebRequest is called a second
            // time on the same request; here a repeat call starts nothing new and returns another
            // operation on the first job.
            if (job == null)
            {
                job = new HttpJob();
                job.Start(url, method, payload, contentType, requestHeaders, 0);
            }
            return new UnityWebRequestAsyncOperation(this);
        }
        internal void Abort() { if (job != null) job.Abort(); }
        /// <summary>
        /// This Dispose does nothing and leaves a running job going; Unity's releases the request's
        /// native resources and, by default, its download handler.
        /// </summary>
        public void Dispose() { }

        public bool isDone
        {
            get
            {
                if (job == null || !job.done) return false;
                if (!downloadHandler.received) downloadHandler.Receive(job.body);
                return true;
            }
        }
        public bool isNetworkError { get { return isDone && job.networkError; } }
        public bool isHttpError { get { return isDone && !job.networkError && job.status >= 400; } }
        /// <summary>Null on success; the connection or HTTP error otherwise.</summary>
        public string error { get { return isDone ? job.error : null; } }
        internal long downloadedBytes { get { return isDone ? job.body.Length : 0; } }

        public static UnityWebRequest Put(string uri, byte[] bodyData) { return new UnityWebRequest(uri, "PUT", new DownloadHandler(), bodyData ?? new byte[0], "application/octet-stream"); }
        internal static UnityWebRequest GetAudio(string uri) { return new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri), null, null); }

        public static string EscapeURL(string s) { return s == null ? null : System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8); }
    }

    /// <summary>Completes (on the frame loop) when its request has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
            Action poll = null;
            poll = () => { if (request.isDone) { Engine.framePolls.Remove(poll); Complete(); } };
            Engine.framePolls.Add(poll);
        }
        public override bool isDone { get { return request.isDone; } }
    }

    public class DownloadHandler
    {
        internal bool received;
        byte[] bytes;
        internal void Receive(byte[] body) { bytes = body; received = true; }
        public byte[] data { get { return bytes; } }
        internal string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
    }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string url;
        AudioClip clip;
        internal DownloadHandlerAudioClip(string url) { this.url = url; }
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.isNetworkError) throw new InvalidOperationException(www.error);
            var h = (DownloadHandlerAudioClip)www.downloadHandler;
            if (h.clip == null) h.clip = AudioClip.FromBytes(Path.GetFileNameWithoutExtension(h.url ?? ""), h.data ?? new byte[0]);
            return h.clip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored here and the clip is made by AudioClip.FromBytes;
        /// Unity uses audioType to choose how the downloaded data is decoded.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return UnityWebRequest.GetAudio(uri); }
    }
}
