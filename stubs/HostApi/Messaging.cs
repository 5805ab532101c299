// Stand-in for the host's messaging with the tracker: requests go over HTTP to the address in TRACKER_URL.
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Finkit.ManicTime.Common.Messaging
{
    public class ExceptionInfo(string message)
    {
        public string Message => message;
    }

    public class MessageHandlerException(ExceptionInfo exceptionInfo) : Exception(exceptionInfo.Message)
    {
        public ExceptionInfo ExceptionInfo => exceptionInfo;
    }

    public class MessageClient
    {
        private readonly Uri baseAddress = new((Environment.GetEnvironmentVariable("TRACKER_URL") ?? "http://127.0.0.1:5080/tracker").TrimEnd('/') + "/");
        private HttpClient client;

        public bool IsConnected => client != null;

        /// <summary>Throws TimeoutException when the tracker does not answer in time.</summary>
        public async Task ConnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var candidate = new HttpClient { BaseAddress = baseAddress, Timeout = timeout };
            try
            {
                (await candidate.GetAsync("connect", cancellationToken).ConfigureAwait(false)).EnsureSuccessStatusCode();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                candidate.Dispose();
                throw new TimeoutException("The tracker did not answer.", e);
            }
            client = candidate;
        }

        public async Task SendAsync(object request, bool waitForResponse, CancellationToken cancellationToken)
        {
            var response = await client.PostAsJsonAsync("messages/" + request.GetType().Name, request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false);
                throw new MessageHandlerException(new ExceptionInfo(body?["message"]?.GetValue<string>() ?? response.ReasonPhrase));
            }
        }

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            client?.Dispose();
            client = null;
            return Task.CompletedTask;
        }
    }
}

namespace Finkit.ManicTime.Common.ActiveTags.Messaging
{
    public class MtcStopStopwatchRequest
    {
    }
}
