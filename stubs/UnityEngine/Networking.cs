// Stand-in for the Unity engine: WWW, WWWForm and UnityWebRequest over System.Net.Http (real HTTP, real file reads).
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always true in this base class, unlike Unity, where isDone reports whether the operation
        /// has actually finished; only the web request operation overrides it here.
        /// </summary>
        public virtual bool isDone => true;
    }

    public class WWWForm
    {
        readonly MultipartFormDataContent content = new MultipartFormDataContent();
        public void AddBinaryData(string fieldName, byte[] contents, string fileName = "file.dat", string mimeType = "application/octet-stream")
        {
            var part = new ByteArrayContent(contents);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);
            content.Add(part, fieldName, fileName);
        }
        internal HttpContent ToContent() => content;
    }

    // Reads a file path, a file:// URL or an http(s) URL; for HTTP in the background.
    public class WWW : IDisposable
    {
        volatile bool done;
        public WWW(string url)
        {
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                var request = UnityWebRequest.Get(url);
                request.SendWebRequest();
                request.task.ContinueWith(_ =>
                {
                    bytes = request.downloadHandler.data ?? bytes;
                    error = request.error;
                    done = true;
                });
                return;
            }
            var path = LocalPath(url);
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                error = $"Couldn't open file {path}: {e.Message}";
            }
            done = true;
        }
        // The file a file:// URL names: file:///a/b (or file://a/b) is /a/b; other text is a path already.
        internal static string LocalPath(string url) =>
            url.StartsWith("file://") ? "/" + Uri.UnescapeDataString(url.Substring(7)).TrimStart('/') : url;
        public bool isDone => done;
        public byte[] bytes { get; private set; } = new byte[0];
        public string error { get; private set; }
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        HttpContent body;
        volatile bool done;
        internal Task task;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }
        public string url { get; }
        public string method { get; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isDone => done;
        public float downloadProgress { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, "PUT") { body = new ByteArrayContent(bodyData) };
        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            new UnityWebRequest(uri, "POST") { body = formData.ToContent() };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            task = Task.Run(Send);
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        // A file:// URL is read from disk by WWW's rule.
        async Task Send()
        {
            try
            {
                if (url.StartsWith("file://"))
                    downloadHandler.data = File.ReadAllBytes(WWW.LocalPath(url));
                else
                    await Download();
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = cancel.IsCancellationRequested ? "Request aborted" : $"Cannot connect to destination host ({e.Message})";
            }
            downloadProgress = 1;
            done = true;
        }

        async Task Download()
        {
            using var message = new HttpRequestMessage(new HttpMethod(method), url) { Content = body };
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            int code = (int)response.StatusCode;
            long? total = response.Content.Headers.ContentLength;
            using var stream = await response.Content.ReadAsStreamAsync(cancel.Token);
            var data = new MemoryStream();
            var buffer = new byte[16384];
            int n;
            while ((n = await stream.ReadAsync(buffer, cancel.Token)) > 0)
            {
                data.Write(buffer, 0, n);
                if (total > 0)
                    downloadProgress = Math.Min(1f, (float)data.Length / total.Value);
            }
            downloadHandler.data = data.ToArray();
            if (code >= 400)
                error = $"HTTP/1.1 {code} {response.ReasonPhrase}";
        }

        public void Abort() => cancel.Cancel();
        public void Dispose() => cancel.Cancel();
    }
}
