// Stand-in for Unity's networking (UnityEngine.Networking, WWW, WWWForm): requests go through
// HttpClient on a background task and the game's coroutines poll them. file:// URLs and plain
// absolute paths read files. Requests to the game's fixed hosts (EngineHost.MappedHosts) go to
// EngineHost.ServerUrl with their path kept; requests to 127.0.0.1 and localhost go as they are;
// any other host fails as an unreachable one would, so no run reaches an outside address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal override bool Done() { return webRequest.isDone; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        byte[] uploadData;
        string uploadContentType;
        UnityWebRequestAsyncOperation operation;
        volatile bool done;
        volatile bool networkError;
        volatile string errorText;
        long code;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>
        /// This and useHttpContinue are stored but never read when the request is built here, while
        /// Unity applies both to the outgoing request.
        /// </summary>
        public bool chunkedTransfer { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public int timeout { get; set; }

        public bool isDone { get { return done; } }
        public bool isNetworkError { get { return done && networkError; } }
        public bool isHttpError { get { return done && !networkError && code >= 400; } }
        public string error { get { return errorText; } }
        public long responseCode { get { return Interlocked.Read(ref code); } }
        /// <summary>
        /// This only jumps from 0 to 1 once the whole body has arrived, whereas Unity reports the
        /// fraction received as the download goes on.
        /// </summary>
        public float downloadProgress { get { return done ? 1f : downloadHandler != null ? downloadHandler.progress : 0f; } }
        /// <summary>
        /// This becomes 1 as soon as the request is sent, before any body is uploaded, whereas
        /// Unity reports the real fraction of upload data sent.
        /// </summary>
        public float uploadProgress { get { return done || operation != null ? 1f : 0f; } }

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest r = new UnityWebRequest(uri) { method = kHttpVerbPOST, downloadHandler = new DownloadHandlerBuffer() };
            r.uploadData = formData.data;
            r.uploadContentType = formData.headers["Content-Type"];
            return r;
        }

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public AsyncOperation Send() { return SendWebRequest(); }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second send returns the first operation here, whereas Unity throws
            // InvalidOperationException when a request is sent again.
            if (operation != null) return operation;
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            DownloadHandler handler = downloadHandler;
            Interlocked.Increment(ref EngineHost.inFlight);
            Task.Run(async () =>
            {
                try
                {
                    await Execute(handler);
                }
                finally
                {
                    Interlocked.Decrement(ref EngineHost.inFlight);
                }
            });
            return operation;
        }

        /// <summary>Where a URL really goes: a file path, or an http URL on this machine; null if unreachable.</summary>
        internal static string Resolve(string url, out bool isFile)
        {
            isFile = false;
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                isFile = true;
                return Uri.UnescapeDataString(url.Substring(7));
            }
            if (url.StartsWith("/"))
            {
                isFile = true;
                return url;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return null;
            if (EngineHost.MappedHosts.Contains(uri.Host.ToLowerInvariant()))
            {
                return EngineHost.ServerUrl.TrimEnd('/') + uri.PathAndQuery;
            }
            if (uri.IsLoopback) return url;
            return null;
        }

        async Task Execute(DownloadHandler handler)
        {
            try
            {
                string target = Resolve(url ?? "", out bool isFile);
                if (target == null)
                {
                    Fail("Cannot resolve destination host", 0);
                    return;
                }
                if (isFile)
                {
                    if (!File.Exists(target))
                    {
                        Fail("Cannot connect to destination host", 0);
                        return;
                    }
                    handler?.Receive(File.ReadAllBytes(target));
                    Interlocked.Exchange(ref code, 200);
                    done = true;
                    return;
                }
                using (HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), target))
                {
                    if (uploadData != null)
                    {
                        msg.Content = new ByteArrayContent(uploadData);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadContentType);
                    }
                    foreach (KeyValuePair<string, string> h in headers)
                    {
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            msg.Content?.Headers.Remove("Content-Type");
                            msg.Content?.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                        }
                        else if (!h.Key.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase))
                        {
                            msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                    if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using (HttpResponseMessage resp = await client.SendAsync(msg, cancel.Token))
                    {
                        byte[] body = await resp.Content.ReadAsByteArrayAsync(cancel.Token);
                        Interlocked.Exchange(ref code, (long)resp.StatusCode);
                        handler?.Receive(body);
                        if ((int)resp.StatusCode >= 400)
                        {
                            errorText = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                        }
                        done = true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail(timeout > 0 && !aborted ? "Request timeout" : "Request aborted", 0);
            }
            catch (Exception e)
            {
                Fail(e is HttpRequestException ? "Cannot connect to destination host" : e.Message, 0);
            }
        }

        volatile bool aborted;

        void Fail(string message, long status)
        {
            networkError = true;
            errorText = message;
            Interlocked.Exchange(ref code, status);
            done = true;
        }

        public void Abort()
        {
            aborted = true;
            cancel.Cancel();
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }

    public class DownloadHandler : IDisposable
    {
        volatile byte[] received;

        public bool isDone { get { return received != null; } }
        public byte[] data { get { return received; } }
        public string text { get { return received == null ? null : Encoding.UTF8.GetString(received); } }
        internal float progress { get { return received != null ? 1f : 0f; } }

        internal void Receive(byte[] bytes) { received = bytes; }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public DownloadHandlerTexture() : this(true) { }
        /// <summary>
        /// The readable flag is ignored and no texture is decoded here; the bytes are only kept as
        /// a buffer would keep them, while in Unity the flag decides whether the texture's data can
        /// be read from script.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle bundle;

        /// <summary>
        /// The url and crc are ignored here, so no checksum is checked, whereas in Unity a nonzero
        /// crc makes the download fail when the bundle does not match it.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc) { }

        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && data != null) bundle = AssetBundle.FromBytes(data);
                return bundle;
            }
        }
    }

    /// <summary>Nothing decodes sound here: the clip has the file's name and no samples.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { }

        public AudioClip audioClip
        {
            get
            {
                if (clip == null && data != null) clip = new AudioClip();
                return clip;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) { return GetTexture(uri, false); }

        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture(!nonReadable) };
        }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAssetBundle(uri, 0) };
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.Networking;

    /// <summary>Fields sent as application/x-www-form-urlencoded; a repeated name is sent once a value.</summary>
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public Dictionary<string, string> headers { get; } = new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } };

        public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }

        public byte[] data
        {
            get
            {
                return Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value))));
            }
        }
    }

    /// <summary>A GET request that a coroutine can wait on.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly UnityWebRequest request;

        public WWW(string url)
        {
            request = url.StartsWith("/") || url.Contains("://") ? UnityWebRequest.Get(url) : UnityWebRequest.Get("file://" + url);
            request.SendWebRequest();
        }

        public override bool keepWaiting { get { return !request.isDone; } }
        public string error { get { return request.isDone ? request.error : null; } }
        public byte[] bytes { get { return request.downloadHandler.data ?? new byte[0]; } }
        public string text { get { return request.downloadHandler.text ?? ""; } }

        AssetBundle bundle;
        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && request.downloadHandler.data != null) bundle = AssetBundle.FromBytes(request.downloadHandler.data);
                return bundle;
            }
        }

        public void LoadImageIntoTexture(Texture2D tex) { tex.LoadImage(bytes); }

        public void Dispose() { request.Abort(); }
    }
}
