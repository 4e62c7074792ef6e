/*
 * Calls the website's add-in AI endpoints for the credit balance and for running a task, sending a
 * bearer token fetched from a delegate on every request. SendAsync turns the HTTP status and body
 * into an AiAnswer through a reader that each public method supplies. A missing token or a network
 * failure becomes a failure value rather than an exception.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Obtalix.Core.Online;

namespace Obtalix.Revit.App.Online
{
    public sealed class HttpAiCredit : IAiCredit
    {
        private readonly HttpClient _http;
        private readonly Func<string?> _token;

        public HttpAiCredit(Uri website, string addinVersion, Func<string?> token)
        {
            _token = token;
            // The proxy is bypassed when OnlineEndpoint.IsThisMachine matches the website. The
            // base address ends in a slash, so paths such as ai/balance are appended below
            // api/v1/addin/.
            var handler = new HttpClientHandler { UseProxy = !OnlineEndpoint.IsThisMachine(website) };
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(website, "api/v1/addin/"),
                Timeout = TimeSpan.FromSeconds(150),
            };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBTALIX-Revit", addinVersion));
        }

        public static HttpAiCredit Create() => new(OnlineServices.Website(),
            typeof(OnlineServices).Assembly.GetName().Version?.ToString(3) ?? "?", OnlineServices.Token);

        public Task<AiAnswer<AiBalance>> BalanceAsync(CancellationToken cancellationToken) =>
            SendAsync(HttpMethod.Get, "ai/balance", null, AiResponses.Balance, cancellationToken);

        public Task<AiAnswer<AiRun>> RunAsync(string task, JsonObject input, CancellationToken cancellationToken) =>
            SendAsync(HttpMethod.Post, "ai/run", AiResponses.RunBody(task, input), AiResponses.Run, cancellationToken);

        private async Task<AiAnswer<T>> SendAsync<T>(HttpMethod method, string path, string? body,
            Func<int, string, AiAnswer<T>> read, CancellationToken cancellationToken)
        {
            var token = _token();
            if (string.IsNullOrEmpty(token))
                return AiAnswer<T>.Fail(AiFailure.SignedOut);
            try
            {
                using var request = new HttpRequestMessage(method, path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await _http.SendAsync(request, cancellationToken);
                // The status code is passed through unchecked, so the reader decides how error
                // responses are handled.
                return read((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
            }
            catch (HttpRequestException) { return AiAnswer<T>.Fail(AiFailure.Offline); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return AiAnswer<T>.Fail(AiFailure.Offline); }
        }
    }
}
