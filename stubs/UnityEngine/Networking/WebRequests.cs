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
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        internal Task task;
        internal long status;
        internal byte[] body = new byte[0];
        internal string error;
        internal bool networkError;
        internal Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
        internal long uploadLength;

        internal bool done { get { return task != null && task.IsCompleted; } }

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

    public enum UnityWebRequestResult { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        internal HttpJob job;
        bool aborted;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get { return new Uri(url); } set { url = value.ToString(); } }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public bool chunkedTransfer { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public int redirectLimit { get; set; } = 32;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }
        public string GetRequestHeader(string name) { string v; return requestHeaders.TryGetValue(name, out v) ? v : null; }
        public string GetResponseHeader(string name) { string v; return job != null && job.done && job.responseHeaders.TryGetValue(name.ToUpperInvariant(), out v) ? v : null; }
        public Dictionary<string, string> GetResponseHeaders() { return job != null && job.done ? new Dictionary<string, string>(job.responseHeaders) : null; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (job == null)
            {
                job = new HttpJob();
                byte[] payload = uploadHandler == null ? null : uploadHandler.data;
                job.Start(url, method, payload, uploadHandler == null ? null : uploadHandler.contentType, requestHeaders, timeout);
            }
            return new UnityWebRequestAsyncOperation(this);
        }
        [Obsolete] public AsyncOperation Send() { return SendWebRequest(); }
        public void Abort() { aborted = true; if (job != null) job.Abort(); }
        public void Dispose() { }

        internal void Finish()
        {
            if (downloadHandler != null && !downloadHandler.received) downloadHandler.Receive(job.body, job.responseHeaders);
        }

        public bool isDone { get { if (job == null || !job.done) return aborted; Finish(); return true; } }
        public bool isNetworkError { get { return isDone && job != null && job.networkError; } }
        public bool isHttpError { get { return isDone && job != null && !job.networkError && job.status >= 400; } }
        public UnityWebRequestResult result
        {
            get { return !isDone ? UnityWebRequestResult.InProgress : isNetworkError || aborted ? UnityWebRequestResult.ConnectionError : isHttpError ? UnityWebRequestResult.ProtocolError : UnityWebRequestResult.Success; }
        }
        public string error { get { return aborted ? "Request aborted" : isDone ? job.error : null; } }
        public long responseCode { get { return isDone && job != null ? job.status : 0; } }
        public float downloadProgress { get { return isDone ? 1f : job == null ? -1f : 0f; } }
        public float uploadProgress { get { return job == null ? -1f : isDone ? 1f : 0f; } }
        public ulong downloadedBytes { get { return isDone && job != null ? (ulong)job.body.Length : 0; } }
        public ulong uploadedBytes { get { return isDone && job != null ? (ulong)job.uploadLength : 0; } }
        public bool isModifiable { get { return job == null; } }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null); }
        public static UnityWebRequest Delete(string uri) { return new UnityWebRequest(uri, kHttpVerbDELETE); }
        public static UnityWebRequest Head(string uri) { return new UnityWebRequest(uri, kHttpVerbHEAD); }
        public static UnityWebRequest Put(string uri, byte[] bodyData) { return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" }); }
        public static UnityWebRequest Put(string uri, string bodyData) { return Put(uri, Encoding.UTF8.GetBytes(bodyData ?? "")); }
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] });
            return r;
        }
        public static UnityWebRequest Post(string uri, string postData)
        {
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(EscapeURL(postData ?? "") ?? "")) { contentType = "application/x-www-form-urlencoded" });
        }
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var f = new WWWForm();
            foreach (var p in formFields) f.AddField(p.Key, p.Value);
            return Post(uri, f);
        }

        public static string EscapeURL(string s) { return s == null ? null : System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8); }
        public static string EscapeURL(string s, Encoding e) { return s == null ? null : System.Web.HttpUtility.UrlEncode(s, e); }
        public static string UnEscapeURL(string s) { return s == null ? null : System.Web.HttpUtility.UrlDecode(s, Encoding.UTF8); }
        public static string UnEscapeURL(string s, Encoding e) { return s == null ? null : System.Web.HttpUtility.UrlDecode(s, e); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
            Action poll = null;
            poll = () => { if (request.isDone) { Engine.framePolls.Remove(poll); Complete(); } };
            Engine.framePolls.Add(poll);
        }
        public UnityWebRequest webRequest { get; private set; }
        public override bool isDone { get { return webRequest.isDone; } }
        public override float progress { get { return webRequest.isDone ? 1f : 0f; } }
    }

    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) { return true; }
        public void Dispose() { }
    }

    public class DownloadHandler : IDisposable
    {
        internal bool received;
        byte[] bytes;
        internal virtual void Receive(byte[] body, Dictionary<string, string> headers) { bytes = body; received = true; }
        public bool isDone { get { return received; } }
        public byte[] data { get { return bytes; } }
        public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
        public void Dispose() { }
        protected static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.isNetworkError) throw new InvalidOperationException(www.error);
            return (T)www.downloadHandler;
        }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) { return GetCheckedDownloader<DownloadHandlerBuffer>(www).text; }
    }
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        public bool removeFileOnAbort { get; set; }
        internal override void Receive(byte[] body, Dictionary<string, string> headers) { File.WriteAllBytes(path, body); base.Receive(body, headers); }
    }
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D tex;
        readonly bool readable;
        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }
        public Texture2D texture { get { if (tex == null && data != null) { tex = new Texture2D(2, 2); tex.LoadImage(data); } return tex; } }
        public static Texture2D GetContent(UnityWebRequest www) { return GetCheckedDownloader<DownloadHandlerTexture>(www).texture; }
    }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string url;
        AudioClip clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get { if (clip == null && data != null) clip = AudioClip.FromBytes(Path.GetFileNameWithoutExtension(url ?? ""), data); return clip; } }
        public static AudioClip GetContent(UnityWebRequest www) { return GetCheckedDownloader<DownloadHandlerAudioClip>(www).audioClip; }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public float progress { get { return 0f; } }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) { return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null); }
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) { return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null); }
    }
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null); }
    }
}
