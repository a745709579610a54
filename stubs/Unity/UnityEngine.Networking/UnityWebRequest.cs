// Stand-in for Unity's UnityWebRequest: the transfer is real, over HttpClient. As in Unity, a 4xx/5xx answer
// is a ProtocolError and a failed connection a ConnectionError; other answers (304 too) are a Success.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new();
        private readonly Dictionary<string, string> _requestHeaders = new();
        private HttpResponseMessage _response;

        public UnityWebRequest(string url, string method = "GET")
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public string method { get; }
        /// <summary>
        /// Unlike Unity, whose UnityWebRequest(url, method) constructor leaves the download handler
        /// null, every request here starts with a buffer.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;

        public string GetResponseHeader(string name)
        {
            if (_response == null) return null;
            if (_response.Headers.TryGetValues(name, out var values) || _response.Content.Headers.TryGetValues(name, out values))
                return values.FirstOrDefault();
            return null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest() => new(this, Send());

        private async Task Send()
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                foreach (var (name, value) in _requestHeaders) request.Headers.TryAddWithoutValidation(name, value);
                _response = await Client.SendAsync(request);
                responseCode = (long)_response.StatusCode;
                downloadHandler.data = await _response.Content.ReadAsByteArrayAsync();
                if (responseCode >= 400)
                {
                    error = $"HTTP/1.1 {responseCode} {_response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else result = Result.Success;
            }
            catch (HttpRequestException e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            downloadHandler.error = error;
        }

        public void Dispose() => _response?.Dispose();
    }

    /// <summary>
    /// Unlike Unity's, this does not derive from AsyncOperation, so it has no isDone, progress or
    /// completed event, only the internal task.
    /// </summary>
    public sealed class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request, Task transfer)
        {
            webRequest = request;
            this.transfer = transfer;
        }

        public UnityWebRequest webRequest { get; }
        internal Task transfer { get; }
    }

    public abstract class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string error { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>The downloaded image, decoded.</summary>
        public static Texture2D GetContent(UnityWebRequest request)
        {
            var texture = new Texture2D(2, 2);
            // This reads whatever handler the request has, unlike Unity, which throws unless the
            // handler is a DownloadHandlerTexture.
            if (!texture.LoadImage(request.downloadHandler.data)) throw new InvalidOperationException("The download is not an image.");
            return texture;
        }
    }

    public static class UnityWebRequestTexture
    {
        /// <summary>
        /// nonReadable is ignored here; in Unity it keeps the texture's pixels from being read by
        /// scripts.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable = false) =>
            new(uri) { downloadHandler = new DownloadHandlerTexture() };
    }
}
