using System.Net.Http.Json;
using CECommon.Structures;

namespace CECallbacks
{
    public enum CallbackStates
    {
        InProcess,
        Processed
    }

    /// <summary>
    /// Tells the caller that started a process (through the API, with a callback URI) how the
    /// process stands. Processes without a callback URI are skipped.
    /// </summary>
    public class CallBackHandler
    {
        private static readonly HttpClient client = new();

        /// <summary>
        /// Posts { ProcessId, State } as JSON to the callback URI; a failed call throws.
        /// </summary>
        public void SendProcessNotification(string? callbackUri, int processId, CallbackStates state, IProgress<ProgressMessage> progress)
        {
            if (string.IsNullOrWhiteSpace(callbackUri))
            {
                return;
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, callbackUri)
            {
                Content = JsonContent.Create(new { ProcessId = processId, State = state.ToString() })
            };
            using HttpResponseMessage response = client.Send(request);
            response.EnsureSuccessStatusCode();
            progress?.Report(new ProgressMessage($"Callback '{state}' for process {processId} sent to {callbackUri}"));
        }
    }
}
