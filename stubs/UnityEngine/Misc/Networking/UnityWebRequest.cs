// Stand-in for the Unity engine's UnityWebRequest: a real HTTP GET run in the background, yieldable from coroutines.
using System;
using System.Net.Http;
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
            ProtocolError
        }

        /// <summary>
        /// Every request here times out after 30 seconds, while Unity's UnityWebRequest waits
        /// without a limit unless its timeout property is set.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly string url;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        private UnityWebRequest(string url) { this.url = url; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await client.GetAsync(url, cancel.Token);
                    downloadHandler.text = await response.Content.ReadAsStringAsync(cancel.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        result = Result.Success;
                    }
                    else
                    {
                        error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                        result = Result.ProtocolError;
                    }
                }
                catch (Exception e)
                {
                    error = e is TaskCanceledException ? "Request timeout" : e.Message;
                    result = Result.ConnectionError;
                }
                op.done = true;
            });
            return op;
        }

        public void Dispose() => cancel.Cancel();
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    // Done once the background fetch has finished, with or without success.
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal volatile bool done;

        public override bool isDone => done;
    }
}
