// Stand-in of the Unity engine: WWW and WWWForm over HttpClient (through UnityWebRequest's background job).
// A WWW is a CustomYieldInstruction: a coroutine that yields it resumes once the request has finished.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, byte[] value, string fileName, string mime)> fields = new List<(string, byte[], string, string)>();
        readonly string boundary = "----StandinBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
        bool hasFiles;

        public void AddField(string fieldName, string value) { fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, "text/plain; charset=\"utf-8\"")); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        public void AddBinaryData(string fieldName, byte[] contents) { AddBinaryData(fieldName, contents, null, null); }
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) { AddBinaryData(fieldName, contents, fileName, null); }
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            hasFiles = true;
            fields.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        /// <summary>Content-Type: url-encoded, or multipart when binary data was added.</summary>
        public Dictionary<string, string> headers
        {
            get { return new Dictionary<string, string> { { "Content-Type", hasFiles ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded" } }; }
        }

        public byte[] data
        {
            get
            {
                if (!hasFiles)
                    return Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => Uri.EscapeDataString(f.name) + "=" + Uri.EscapeDataString(Encoding.UTF8.GetString(f.value)))));
                var ms = new MemoryStream();
                Action<string> put = s => { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); };
                foreach (var f in fields)
                {
                    put("--" + boundary + "\r\n");
                    if (f.fileName == null) put("Content-Type: " + f.mime + "\r\nContent-disposition: form-data; name=\"" + f.name + "\"\r\n\r\n");
                    else put("Content-Type: " + f.mime + "\r\nContent-disposition: form-data; name=\"" + f.name + "\"; filename=\"" + f.fileName + "\"\r\n\r\n");
                    ms.Write(f.value, 0, f.value.Length);
                    put("\r\n");
                }
                put("--" + boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly UnityWebRequest request;
        Texture2D tex;

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, WWWForm form) : this(url, form == null ? null : form.data, form == null ? null : form.headers) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            string contentType = null;
            if (headers != null) headers.TryGetValue("Content-Type", out contentType);
            request = UnityWebRequest.Make(url, postData, postData == null ? null : contentType ?? "application/x-www-form-urlencoded");
            if (headers != null) foreach (var h in headers) if (h.Key != "Content-Type") request.SetRequestHeader(h.Key, h.Value);
            request.SendWebRequest();
        }

        public string url { get; private set; }
        public override bool keepWaiting { get { return !isDone; } }
        public bool isDone { get { return request.isDone; } }
        /// <summary>
        /// Unity's WWW reports progress as a fraction between 0 and 1 while downloading; this stub
        /// gives 0 until the request has finished and 1 afterwards, and uploadProgress does the
        /// same.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }
        public float uploadProgress { get { return isDone ? 1f : 0f; } }
        public int bytesDownloaded { get { return (int)request.downloadedBytes; } }
        /// <summary>Null on success; the connection or HTTP error otherwise.</summary>
        public string error { get { return request.error; } }
        public byte[] bytes { get { return isDone ? request.downloadHandler.data ?? new byte[0] : new byte[0]; } }
        public string text { get { return isDone ? request.downloadHandler.text ?? "" : ""; } }
        /// <summary>
        /// Unity's WWW allocates a new Texture2D on each read of texture; this stub builds one once
        /// and returns that same object afterwards, so a read made before the request finished
        /// keeps an unloaded 2x2 texture.
        /// </summary>
        public Texture2D texture { get { if (tex == null) { tex = new Texture2D(2, 2); if (isDone) tex.LoadImage(bytes); } return tex; } }
        public void LoadImageIntoTexture(Texture2D texture) { if (isDone && texture != null) texture.LoadImage(bytes); }
        public void Dispose() { if (!request.isDone) request.Abort(); }

        public static string EscapeURL(string s) { return UnityWebRequest.EscapeURL(s); }
    }
}
