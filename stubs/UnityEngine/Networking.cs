// Part of the Unity stand-in: web requests, handed on to HttpClient (which follows http_proxy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// The fields are only stored: this stub has no data or headers to send them, and a repeated
    /// name replaces the earlier value; Unity's WWWForm encodes every field added, duplicates
    /// included, into its data.
    /// </summary>
    public class WWWForm
    {
        readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        public void AddField(string fieldName, string value)
        {
            fields[fieldName] = value;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get { return data == null ? string.Empty : Encoding.UTF8.GetString(data); }
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>
    /// Send() works in the background: progress and bytes can be read while it runs. A request that outlasts
    /// its timeout reports error "timeout"; a network fault or a bad URL reports isError (a system error, as in
    /// the engine) with the reason in error. A status that is not success is in responseCode and error only.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly string method;
        long received;
        long expected = -1;
        volatile bool done;
        volatile string failure;
        volatile string httpFailure;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; set; }

        /// <summary>Seconds; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone
        {
            get { return done; }
        }

        public string error
        {
            get { return failure ?? httpFailure; }
        }

        public bool isError
        {
            get { return failure != null; }
        }

        /// <summary>The answer's HTTP status; 0 before it arrives.</summary>
        public long responseCode { get; private set; }

        public ulong downloadedBytes
        {
            get { return (ulong)Interlocked.Read(ref received); }
        }

        public float downloadProgress
        {
            get
            {
                long length = Interlocked.Read(ref expected);
                if (done)
                {
                    return 1f;
                }
                return length > 0 ? (float)downloadedBytes / length : 0f;
            }
        }

        /// <summary>Only headers that were set would be found, and none are.</summary>
        public string GetRequestHeader(string name)
        {
            return null;
        }

        /// <summary>
        /// Calling Send again here starts a second transfer on the same request; Unity refuses to
        /// send a request twice.
        /// </summary>
        public UnityWebRequestAsyncOperation Send()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Task.Run(() => Transfer(operation));
            return operation;
        }

        async Task Transfer(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                if (timeout > 0)
                {
                    cancel.CancelAfter(timeout * 1000);
                }
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                    }
                    using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        responseCode = (long)response.StatusCode;
                        Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);
                        MemoryStream body = new MemoryStream();
                        using (Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token))
                        {
                            byte[] buffer = new byte[81920];
                            int count;
                            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                            {
                                body.Write(buffer, 0, count);
                                Interlocked.Add(ref received, count);
                            }
                        }
                        if (downloadHandler != null)
                        {
                            downloadHandler.data = body.ToArray();
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            httpFailure = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                failure = "timeout";
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
            done = true;
            operation.isDone = true;
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }
}
