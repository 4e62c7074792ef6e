/*
 * Declares the online service calls the core code depends on, grouped by area: account and
 * devices, licence seat, releases, courses, the course player and videos. Every call takes a
 * CancellationToken. Every call except LoginAsync also takes a saved token first; LoginAsync takes
 * an e-mail, password and DeviceInfo instead and returns a TokenGrant. Most results come wrapped
 * in ApiResult. HeartbeatAsync returns a bare SeatState, and LogoutAsync and ReleaseAsync return
 * only a Task.
 */
namespace Obtalix.Core.Online;

public interface IOnlineApi
{
    Task<ApiResult<OnlineAccount>> MeAsync(string token, CancellationToken cancellationToken);

    Task LogoutAsync(string token, CancellationToken cancellationToken);

    Task<ApiResult<TokenGrant>> LoginAsync(string email, string password, DeviceInfo device, CancellationToken cancellationToken);

    Task<ApiResult<LinkedDevices>> DevicesAsync(string token, CancellationToken cancellationToken);

    Task<ApiResult<bool>> RevokeDeviceAsync(string token, int deviceId, CancellationToken cancellationToken);
}

public interface ILicenseApi
{
    Task<ApiResult<SignedTicket>> LicenseAsync(string token, CancellationToken cancellationToken);

    Task<SeatState> HeartbeatAsync(string token, CancellationToken cancellationToken);

    Task ReleaseAsync(string token, CancellationToken cancellationToken);

    /// <summary>
    /// Besides the token, a takeover names the device id, a TakeoverMode of Stop or Logout, and a
    /// password.
    /// </summary>
    Task<ApiResult<bool>> TakeoverAsync(string token, int deviceId, TakeoverMode mode, string password, CancellationToken cancellationToken);
}

public interface IReleaseApi
{
    Task<ApiResult<ReleaseInfo>> LatestReleaseAsync(string token, CancellationToken cancellationToken);
}

public interface ICourseApi
{
    Task<ApiResult<CourseList>> CoursesAsync(string token, CancellationToken cancellationToken);

    /// <summary>
    /// The e-mail and password are optional and come after the cancellation token, so a caller can
    /// pass just the token and the page.
    /// </summary>
    Task<ApiResult<string>> WebLoginAsync(string token, string page, CancellationToken cancellationToken, string? email = null, string? password = null);
}

public interface IPlayerApi
{
    Task<ApiResult<CourseOutline>> OutlineAsync(string token, int courseId, CancellationToken cancellationToken);

    Task<ApiResult<bool>> CompleteLessonAsync(string token, int lessonId, CancellationToken cancellationToken);
}

public interface IVideoApi
{
    Task<ApiResult<IReadOnlyList<string>>> VideoTermsAsync(string token, CancellationToken cancellationToken);

    Task<ApiResult<VideoSearchResult>> SearchVideosAsync(string token, string query, CancellationToken cancellationToken);

    Task<ApiResult<VideoSearchResult>> LatestVideosAsync(string token, CancellationToken cancellationToken);

    Task<ApiResult<VideoDetail>> VideoAsync(string token, int id, CancellationToken cancellationToken);
}
