// Stand-in of the BestHTTP plugin over System.Net.Http.HttpClient: a request is sent on a worker task and is
// itself an enumerator that a coroutine waits on until it finishes. Its progress and finish callbacks run on the
// frame loop (in the waiting coroutine or the hidden "[BestHTTP]" pump). With IgnoreHTTPS set, "https" URLs are
// asked for over plain "http". There is no proxy: ProxyResponse stays null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
    public enum HTTPMethods : byte { Get, Head, Post, Put, Delete, Patch, Merge, Options }
    public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);
    public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

    public class HTTPResponse
    {
        public int StatusCode { get; internal set; }
        public string Message { get; internal set; }
        public byte[] Data { get; internal set; }
        public Dictionary<string, List<string>> Headers { get; } = new Dictionary<string, List<string>>();
        public string DataAsText { get { return Data == null ? null : System.Text.Encoding.UTF8.GetString(Data); } }

        public Texture2D DataAsTexture2D
        {
            get
            {
                if (Data == null) return null;
                var tex = new Texture2D(0, 0);
                tex.LoadImage(Data);
                return tex;
            }
        }
    }

    public class HTTPRequest : IEnumerator
    {
        // Certificates are checked as usual, but this machine's own (loopback) servers are trusted.
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => e == System.Net.Security.SslPolicyErrors.None || m.RequestUri.IsLoopback }) { Timeout = TimeSpan.FromSeconds(60) };
        public static bool IgnoreHTTPS;

        public Uri Uri { get; private set; }
        public HTTPMethods MethodType { get; set; }
        public bool IsKeepAlive { get; set; }
        public bool DisableCache { get; set; }
        public bool UseStreaming { get; set; }
        public HTTPRequestStates State { get; private set; }
        public HTTPResponse Response { get; private set; }
        public HTTPResponse ProxyResponse { get { return null; } }
        public Exception Exception { get; private set; }
        public OnRequestFinishedDelegate Callback { get; set; }
        public event OnDownloadProgressDelegate OnProgress;

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        byte[] rawData;
        string contentType;
        volatile bool finished;
        int downloaded, downloadLength, reportedDownloaded = -1;
        bool notified;

        public HTTPRequest(Uri uri) : this(uri, HTTPMethods.Get, true, false, null) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType) : this(uri, methodType, true, false, null) { }
        public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback) : this(uri, HTTPMethods.Get, true, false, callback) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback) : this(uri, methodType, true, false, callback) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
        {
            Uri = uri; MethodType = methodType; IsKeepAlive = isKeepAlive; DisableCache = disableCache; Callback = callback;
        }


        /// <summary>The body of a form post: the form's bytes and content type.</summary>
        public void SetFields(WWWForm form)
        {
            rawData = form.data;
            string type;
            contentType = form.headers.TryGetValue("Content-Type", out type) ? type : "application/x-www-form-urlencoded";
        }

        public HTTPRequest Send()
        {
            if (State != HTTPRequestStates.Initial) return this;
            State = HTTPRequestStates.Processing;
            HTTPPump.Watch(this);
            var uri = Uri;
            if (IgnoreHTTPS && uri.Scheme == "https") uri = new UriBuilder(uri) { Scheme = "http", Port = uri.IsDefaultPort ? -1 : uri.Port }.Uri;
            Task.Run(async () =>
            {
                try
                {
                    var message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), uri);
                    if (rawData != null)
                    {
                        message.Content = new ByteArrayContent(rawData);
                        if (contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    foreach (var h in headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (!IsKeepAlive) message.Headers.ConnectionClose = true;
                    using (var reply = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                    {
                        var response = new HTTPResponse { StatusCode = (int)reply.StatusCode, Message = reply.ReasonPhrase };
                        foreach (var h in reply.Headers) response.Headers[h.Key] = new List<string>(h.Value);
                        foreach (var h in reply.Content.Headers) response.Headers[h.Key] = new List<string>(h.Value);
                        downloadLength = (int)(reply.Content.Headers.ContentLength ?? 0);
                        using (var stream = await reply.Content.ReadAsStreamAsync())
                        using (var buffer = new System.IO.MemoryStream())
                        {
                            var chunk = new byte[16384]; int n;
                            while ((n = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0) { buffer.Write(chunk, 0, n); downloaded += n; }
                            response.Data = buffer.ToArray();
                        }
                        Response = response;
                        State = HTTPRequestStates.Finished;
                    }
                }
                catch (TaskCanceledException e) { Exception = e; State = HTTPRequestStates.TimedOut; }
                catch (Exception e) { Exception = e; State = HTTPRequestStates.Error; }
                finished = true;
            });
            return this;
        }

        /// <summary>
        /// In this stub Abort only sets State to Aborted. The worker task is not cancelled, so it
        /// can later set State to Finished, Error or TimedOut, and Callback still runs only once
        /// that task ends. BestHTTP's Abort instead stops the connection and runs the callback with
        /// the Aborted state.
        /// </summary>
        public void Abort() { if (!finished) { State = HTTPRequestStates.Aborted; } }

        /// <summary>Runs the progress and finish callbacks that are due; called on the frame loop.</summary>
        internal bool Pump()
        {
            if (downloaded != reportedDownloaded && downloaded > 0) { reportedDownloaded = downloaded; OnProgress?.Invoke(this, downloaded, downloadLength > 0 ? downloadLength : downloaded); }
            if (!finished) return false;
            if (!notified) { notified = true; Callback?.Invoke(this, Response); }
            return true;
        }

        public object Current { get { return null; } }
        public bool MoveNext() { return !Pump(); }
        public void Reset() { }
    }

    public static class HTTPManager
    {
        public static HTTPRequest SendRequest(string url, OnRequestFinishedDelegate callback) { return SendRequest(url, HTTPMethods.Get, true, false, callback); }
        public static HTTPRequest SendRequest(string url, HTTPMethods methodType, OnRequestFinishedDelegate callback = null) { return SendRequest(url, methodType, true, false, callback); }
        public static HTTPRequest SendRequest(string url, HTTPMethods methodType, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
        {
            return new HTTPRequest(new Uri(url), methodType, isKeepAlive, disableCache, callback).Send();
        }
        public static HTTPRequest SendRequest(HTTPRequest request) { return request.Send(); }
    }

    /// <summary>Runs the callbacks of requests that nothing waits on, once a frame.</summary>
    public class HTTPPump : MonoBehaviour
    {
        static HTTPPump pump;
        readonly List<HTTPRequest> requests = new List<HTTPRequest>();

        internal static void Watch(HTTPRequest request)
        {
            if (pump == null)
            {
                var go = new GameObject("[BestHTTP]");
                DontDestroyOnLoad(go);
                pump = go.AddComponent<HTTPPump>();
            }
            pump.requests.Add(request);
        }

        void Update()
        {
            requests.RemoveAll(r => r.Pump());
            // The requests run in real time: a frame while one is on its way gives it a moment, so frames
            // stepped back to back (by a test) do not race past its reply.
            if (requests.Count > 0) System.Threading.Thread.Sleep(1);
        }
    }
}
