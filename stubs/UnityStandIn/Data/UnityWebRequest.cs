// Stand-in for Unity's web request API (not the engine): UnityWebRequest.Get does a real HTTP GET
// with HttpClient (file:// URLs are read from disk); completion is reported on the thread that
// sent the request (the main thread's SynchronizationContext when there is one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        static readonly HttpClient s_Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        CancellationTokenSource m_Cancel;
        bool m_Aborted;
        UnityWebRequestAsyncOperation m_Operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; set; }
        public string method { get; set; }
        // Seconds; 0 means no limit.
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) { m_Headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Operation = new UnityWebRequestAsyncOperation();
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            SynchronizationContext context = SynchronizationContext.Current;
            CancellationToken token = m_Cancel.Token;
            Task.Run(async () =>
            {
                Outcome outcome = await Fetch(token);
                if (context != null) context.Post(_ => Finish(outcome), null);
                else Finish(outcome);
            });
            return m_Operation;
        }

        public void Abort()
        {
            m_Aborted = true;
            try { m_Cancel?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            // Disposing only cancels the request here, so the download handler and its data stay
            // usable, whereas Unity by default also disposes the download handler.
            Abort();
        }

        sealed class Outcome
        {
            public Result Result;
            public string Error;
            public byte[] Data;
        }

        async Task<Outcome> Fetch(CancellationToken token)
        {
            var o = new Outcome();
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    o.Data = await File.ReadAllBytesAsync(uri.LocalPath, token);
                    o.Result = Result.Success;
                    return o;
                }
                using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                foreach (KeyValuePair<string, string> h in m_Headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using HttpResponseMessage response = await s_Client.SendAsync(request, token);
                o.Data = await response.Content.ReadAsByteArrayAsync(token);
                if (response.IsSuccessStatusCode)
                {
                    o.Result = Result.Success;
                }
                else
                {
                    o.Result = Result.ProtocolError;
                    o.Error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                o.Result = Result.ConnectionError;
                o.Error = m_Aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is UnauthorizedAccessException || e is NotSupportedException)
            {
                o.Result = Result.ConnectionError;
                // Every other failure, including a host name that cannot be resolved, gets this
                // one message here, while Unity reports an unresolvable host as "Cannot resolve
                // destination host".
                o.Error = e is UriFormatException ? "Malformed URL" : "Cannot connect to destination host";
            }
            return o;
        }

        void Finish(Outcome o)
        {
            result = o.Result;
            error = o.Error;
            if (downloadHandler != null) downloadHandler.m_Data = o.Data ?? new byte[0];
            m_Operation.Complete();
        }
    }

    public class UnityWebRequestAsyncOperation
    {
        Action<UnityWebRequestAsyncOperation> m_Completed;
        bool m_Done;

        // Raised once on completion; a handler added after that runs at once.
        public event Action<UnityWebRequestAsyncOperation> completed
        {
            add
            {
                if (m_Done) value?.Invoke(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal void Complete()
        {
            m_Done = true;
            Action<UnityWebRequestAsyncOperation> handlers = m_Completed;
            m_Completed = null;
            handlers?.Invoke(this);
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        // UTF-8 text without a leading byte order mark.
        public string text
        {
            get
            {
                if (m_Data == null) return null;
                int skip = m_Data.Length >= 3 && m_Data[0] == 0xEF && m_Data[1] == 0xBB && m_Data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Data, skip, m_Data.Length - skip);
            }
        }

        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
