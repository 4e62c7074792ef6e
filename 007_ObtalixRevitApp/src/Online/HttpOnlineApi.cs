using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Obtalix.Core.Feedback;
using Obtalix.Core.Online;

namespace Obtalix.Revit.App.Online
{
    /// <summary>
    /// The OBTALIX website's add-in API: sign-in and seats, the licence, releases, courses and
    /// videos, purchases and the family library. Every answer is read by Core's parsers in
    /// <see cref="OnlineResponses"/>; only transport failures are mapped here.
    /// </summary>
    public sealed class HttpOnlineApi : IOnlineApi, ILicenseApi, IReleaseApi, ICourseApi, IPlayerApi, IVideoApi, IPurchaseApi, IFamilyApi
    {
        private const string Unreachable = "ติดต่อเว็บไม่ได้ — ต่ออินเทอร์เน็ตแล้วลองใหม่";

        private readonly HttpClient _http;

        public HttpOnlineApi(Uri website, string addinVersion)
        {
            // The proxy is skipped when the website is this machine, so local requests do not go
            // through a system proxy.
            var handler = new HttpClientHandler { UseProxy = !OnlineEndpoint.IsThisMachine(website) };
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(website, "api/v2/addin/"),
                // Downloads can run long, so the client never times out by itself; callers cancel.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBTALIX-Revit", addinVersion));
        }

        // ---- account ---------------------------------------------------------------------

        public Task<ApiResult<TokenGrant>> LoginAsync(string email, string password, DeviceInfo device, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, "login", null, new JsonObject
            {
                ["email"] = email,
                ["password"] = password,
                ["device"] = new JsonObject { ["name"] = device.Name, ["revit"] = device.Revit, ["addin"] = device.Addin },
            }, (status, body) => OnlineResponses.Login(status, body, DateTimeOffset.Now), cancellationToken);

        public Task<ApiResult<OnlineAccount>> MeAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "me", token, null, (status, body) => OnlineResponses.Me(status, body, DateTimeOffset.Now), cancellationToken);

        public Task LogoutAsync(string token, CancellationToken cancellationToken = default) =>
            ExchangeAsync(HttpMethod.Post, "logout", token, null, (status, _) => status, cancellationToken);

        public Task<ApiResult<LinkedDevices>> DevicesAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "devices", token, null, OnlineResponses.Devices, cancellationToken);

        public Task<ApiResult<bool>> RevokeDeviceAsync(string token, int deviceId, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Delete, $"devices/{deviceId}", token, null, OnlineResponses.RevokeDevice, cancellationToken);

        // ---- licence and seat ------------------------------------------------------------

        public Task<ApiResult<SignedTicket>> LicenseAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, "license", token, null, OnlineResponses.License, cancellationToken);

        public Task<SeatState> HeartbeatAsync(string token, CancellationToken cancellationToken = default) =>
            ExchangeAsync(HttpMethod.Post, "heartbeat", token, null, OnlineResponses.Heartbeat, cancellationToken);

        public Task ReleaseAsync(string token, CancellationToken cancellationToken = default) =>
            ExchangeAsync(HttpMethod.Post, "release-seat", token, null, (status, _) => status, cancellationToken);

        public Task<ApiResult<bool>> TakeoverAsync(string token, int deviceId, TakeoverMode mode, string password, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, "takeover", token, new JsonObject
            {
                ["device_id"] = deviceId,
                ["mode"] = mode.ToString().ToLowerInvariant(),
                ["password"] = password,
            }, OnlineResponses.Takeover, cancellationToken);

        // ---- releases, courses, videos ---------------------------------------------------

        public async Task<ApiResult<ReleaseInfo>> LatestReleaseAsync(string token, CancellationToken cancellationToken = default) =>
            (await SendAsync(HttpMethod.Get, "releases/latest", token, null, OnlineResponses.Release, cancellationToken))!;

        public Task<ApiResult<CourseList>> CoursesAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "courses", token, null, OnlineResponses.Courses, cancellationToken);

        public Task<ApiResult<string>> WebLoginAsync(string token, string page, CancellationToken cancellationToken = default, string? email = null, string? password = null) =>
            SendAsync(HttpMethod.Post, "web-login", token, new JsonObject
            {
                ["page"] = page,
                ["email"] = email,
                ["password"] = password,
            }, OnlineResponses.WebLogin, cancellationToken);

        public Task<ApiResult<CourseOutline>> OutlineAsync(string token, int courseId, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, $"courses/{courseId}/outline", token, null, OnlineResponses.CourseOutline, cancellationToken);

        public Task<ApiResult<bool>> CompleteLessonAsync(string token, int lessonId, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, $"lessons/{lessonId}/complete", token, null, OnlineResponses.LessonComplete, cancellationToken);

        public Task<ApiResult<IReadOnlyList<string>>> VideoTermsAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "videos/terms", token, null, OnlineResponses.VideoTerms, cancellationToken);

        public Task<ApiResult<VideoSearchResult>> SearchVideosAsync(string token, string query, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "videos/search?q=" + Uri.EscapeDataString(query), token, null, OnlineResponses.VideoSearch, cancellationToken);

        public Task<ApiResult<VideoSearchResult>> LatestVideosAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "videos/latest", token, null, OnlineResponses.VideoSearch, cancellationToken);

        public Task<ApiResult<VideoDetail>> VideoAsync(string token, int id, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, $"videos/{id}", token, null, OnlineResponses.VideoDetail, cancellationToken);

        // ---- purchases and families ------------------------------------------------------

        public Task<ApiResult<IReadOnlyList<PurchasedProduct>>> PurchasesAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "purchases", token, null, OnlineResponses.Purchases, cancellationToken);

        public Task<ApiResult<FamilyCatalog>> FamiliesAsync(string token, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Get, "family-library", token, null, OnlineResponses.Families, cancellationToken);

        /// <summary>POST feedback: the report as a form, its pictures and the log as files; the token only when signed in.</summary>
        public async Task<ApiResult<string>> FeedbackAsync(string? token, FeedbackDraft draft, FeedbackVersions versions, string? log,
            CancellationToken cancellationToken = default)
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(draft.Kind.ToString().ToLowerInvariant()), "kind" },
                { new StringContent(draft.Body), "body" },
                { new StringContent(draft.Contact), "contact" },
                { new StringContent(versions.Text), "versions" },
            };
            var files = draft.Images.Select(path => (Name: "images[]", Path: path)).ToList();
            if (draft.AttachLog && log is not null) files.Add(("log", log));
            foreach (var (name, path) in files)
                // The log is being written by this very add-in, so it is read with write sharing.
                form.Add(new ByteArrayContent(await ReadShared(path, cancellationToken)), name, Path.GetFileName(path));
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "feedback") { Content = form };
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, cancellationToken);
                return OnlineResponses.Feedback((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
            }
            catch (HttpRequestException) { return ApiResult<string>.Failure(ApiError.Offline, Unreachable); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return ApiResult<string>.Failure(ApiError.Offline, Unreachable); }
        }

        // ---- bytes -----------------------------------------------------------------------

        /// <summary>One family file of the library, into <paramref name="target"/>.</summary>
        public Task DownloadFamilyAsync(string token, int familyId, Stream target, IProgress<double>? progress, CancellationToken cancellationToken) =>
            DownloadAsync(new Uri(_http.BaseAddress!, $"family-library/{familyId}/file"), token, target, progress, cancellationToken);

        /// <summary>One file of a purchase; bytes already in <paramref name="target"/> are kept and the rest asked for.</summary>
        public Task DownloadPurchaseAsync(string token, int fileId, Stream target, long size, IProgress<double>? progress, CancellationToken cancellationToken) =>
            DownloadAsync(new Uri(_http.BaseAddress!, $"purchases/files/{fileId}"), token, target, progress, cancellationToken, size);

        /// <summary>One video or lesson file.</summary>
        public Task DownloadVideoFileAsync(string token, int fileId, Stream target, IProgress<double>? progress, CancellationToken cancellationToken) =>
            DownloadAsync(new Uri(_http.BaseAddress!, $"videos/files/{fileId}"), token, target, progress, cancellationToken);

        /// <summary>A public file, such as a family's picture, with no sign-in.</summary>
        public async Task<byte[]> DownloadPublicAsync(Uri address, CancellationToken cancellationToken)
        {
            using var response = await _http.GetAsync(address, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }

        /// <summary>
        /// Any file the website names by address, into <paramref name="target"/>, with the token when
        /// one is given. With <paramref name="size"/> set, the bytes already in the stream are kept
        /// and only the rest is asked for.
        /// </summary>
        public async Task DownloadAsync(Uri address, string? token, Stream target, IProgress<double>? progress,
            CancellationToken cancellationToken, long size = 0)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var from = size > 0 ? target.Length : 0;
            if (from > 0)
            {
                if (from >= size) { progress?.Report(1); return; }
                request.Headers.Range = new RangeHeaderValue(from, null);
            }
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(OnlineResponses.RefusalMessage((int)response.StatusCode,
                    await response.Content.ReadAsStringAsync(cancellationToken)) ?? $"เว็บตอบ {(int)response.StatusCode}");
            // A server that ignores the range sends the whole file again, so the stream starts over.
            if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) { target.SetLength(0); from = 0; }
            target.Seek(0, SeekOrigin.End);
            var total = response.Content.Headers.ContentLength is { } length ? from + length : size;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[81920];
            long done = from;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        private static async Task<byte[]> ReadShared(string path, CancellationToken cancellationToken)
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var copy = new MemoryStream();
            await file.CopyToAsync(copy, cancellationToken);
            return copy.ToArray();
        }

        /// <summary>
        /// Sends one call and hands every HTTP status, errors included, to <paramref name="read"/>
        /// with its body; a website that cannot be reached becomes <see cref="ApiError.Offline"/>.
        /// </summary>
        private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string? token, JsonObject? body,
            Func<int, string, ApiResult<T>> read, CancellationToken cancellationToken)
        {
            try { return await ExchangeAsync(method, path, token, body, read, cancellationToken); }
            catch (HttpRequestException) { return ApiResult<T>.Failure(ApiError.Offline, Unreachable); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return ApiResult<T>.Failure(ApiError.Offline, Unreachable); }
        }

        /// <summary>One call whose transport failure goes to the caller, which decides what offline means.</summary>
        private async Task<T> ExchangeAsync<T>(HttpMethod method, string path, string? token, JsonObject? body,
            Func<int, string, T> read, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, path);
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancellationToken);
            return read((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
        }
    }
}
