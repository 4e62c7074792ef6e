namespace Obtalix.Core.Online;

/// <summary>
/// The Courses tab, as plain logic. Pure: the caller owns the UI thread, the browser
/// control, and presentation. What it shows is the learner's own enrolments, the latest
/// first.
/// </summary>
public sealed class CoursesSession
{
    private readonly ICourseApi _api;
    private readonly Func<string?> _token;
    private readonly Uri _website;

    /// <summary>
    /// Enrolled courses, newest activity first — as the server sends them. The view reads
    /// only the seam; it must not re-sort.
    /// </summary>
    public IReadOnlyList<EnrolledCourse> Courses { get; private set; } = [];

    public CoursesSession(ICourseApi api, Func<string?> token, Uri website)
    {
        _api = api;
        _token = token;
        _website = website;
    }

    public LibraryState State { get; private set; }

    /// <summary>
    /// Where the all-courses button goes, as the server sends it; null when there is none.
    /// </summary>
    public string? AllUrl { get; private set; }

    public string? Message { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// The newest enrolment, shown first. FirstOrDefault() is null on none; the view hides
    /// it then.
    /// </summary>
    public EnrolledCourse? Latest => Courses.FirstOrDefault(c => c.NextLesson is not null);

    /// <summary>
    /// The rest of the library, in the same newest-first order. LINQ's Where preserves
    /// order; ToList() is deliberate — the seam is a snapshot, so a later Courses update
    /// must not change a list already handed out.
    /// </summary>
    public IReadOnlyList<EnrolledCourse> Others =>
        Courses.Where(c => c != Latest).ToList();

    /// <summary>
    /// The website is where lessons actually play, so anything that does not point back
    /// there is not followed: http/https only, on the same host (compared ignoring case).
    /// </summary>
    public Uri? Link(string url)
    {
        Uri? uri;
        // Only absolute URLs pass. A relative path from the server has no host to compare, so it
        // is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
            || uri.Scheme is not ("http" or "https")
            || !string.Equals(uri.Host, _website.Host, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return uri;
    }

    /// <summary>
    /// A lesson only exists behind login, so ask the server for a login URL seeded with
    /// this person's own session that leads on to the lesson. With no token there is
    /// nothing to ask, and when the server refuses or cannot be reached we hand back the
    /// lesson itself and the site's own login gate takes over.
    ///
    /// Returns the URL to load — never null — and, whenever a token was present, sets
    /// WebLoginRefusal as a side effect.
    /// </summary>
    public async Task<Uri> LessonPageAsync(Uri lesson, CancellationToken cancellationToken = default)
    {
        // The token is read fresh on every call rather than captured in the constructor, so
        // signing in or out between calls takes effect on the next one.
        string? token = _token();
        if (token is null)
        {
            return lesson;
        }

        try
        {
            ApiResult<string?> reply = await _api.WebLoginAsync(token, lesson.AbsoluteUri, cancellationToken)
                .ConfigureAwait(false);
            // This is set on every reply, so a success clears an earlier refusal. When the server
            // gives no message, the error's enum name stands in for one.
            WebLoginRefusal = reply.Ok
                ? null
                : (reply.Message ?? reply.Error.ToString());
            // A continuation URL is followed only when Link accepts it, meaning it is on the
            // website's own host over http or https. Anything else falls through to the plain
            // lesson, so a reply pointing elsewhere is never loaded.
            if (reply.Ok && Link(reply.Value!) is Uri continuationUrl)
            {
                return continuationUrl;
            }

            return lesson;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // Offline — return the plain lesson URL; the site's login gate will handle it.
            WebLoginRefusal = "ออฟไลน์";
            return lesson;
        }
    }

    /// <summary>
    /// For a browser with no session at all: the learner gave us their website email and
    /// password, and we use them here only — once, against the same login endpoint above,
    /// alongside the token. Never stored, and only a continuation URL on this app's own
    /// website is accepted.
    /// </summary>
    public async Task<(Uri? Url, string? Refusal)> LessonPageWithPasswordAsync(
        Uri lesson, string email, string password, CancellationToken cancellationToken = default)
    {
        string? token = _token();
        if (token is null)
        {
            // Without an add-in token the endpoint is not called, so the email and password never
            // leave this method.
            return (null, "เข้าสู่ระบบ add-in ก่อน");
        }

        try
        {
            ApiResult<string?> reply = await _api
                .WebLoginAsync(token, lesson.AbsoluteUri, cancellationToken, email, password)
                .ConfigureAwait(false);
            // Unlike LessonPageAsync, a rejected continuation yields no URL at all, because there
            // is no lesson fallback once credentials were supplied.
            if (reply.Ok && Link(reply.Value!) is Uri continuationUrl)
            {
                return (continuationUrl, null);
            }

            return (null, reply.Message ?? "เข้าสู่ระบบไม่สำเร็จ");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            return (null, "ติดต่อเว็บไม่ได้ — ตรวจอินเทอร์เน็ตแล้วลองใหม่");
        }
    }

    /// <summary>
    /// Why the last LessonPageAsync could not get a login URL, or null when it could.
    /// Written by every LessonPageAsync call that had a token.
    /// </summary>
    public string? WebLoginRefusal { get; private set; }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        string? token = _token();
        if (token is null)
        {
            State = LibraryState.SignedOut;
            Raise();
            return;
        }

        // Loading is raised before the await so the view can show progress. Changed therefore
        // fires twice per refresh that has a token.
        State = LibraryState.Loading;
        Raise();

        ApiResult<CourseList> result;
        try
        {
            result = await _api.CoursesAsync(token, cancellationToken).ConfigureAwait(false);
        }
        // Offline is part of normal service for a laptop: a failed request is treated as
        // offline rather than blanking the tab.
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // A thrown network failure is folded into an Offline result, so it shares the same
            // non-Unauthorized branch below.
            result = ApiResult<CourseList>.Failure(ApiError.Offline);
        }

        if (result.Ok)
        {
            // Courses and AllUrl are replaced only on success. On failure the previous list stays,
            // which is what the offline message describes.
            Courses = result.Value!.Courses;
            AllUrl = result.Value.AllUrl;
            State = LibraryState.Ready;
            Message = null;
        }
        else if (result.Error is ApiError.Unauthorized)
        {
            // Courses is not cleared here either, so the last list remains readable while State is
            // SignedOut.
            State = LibraryState.SignedOut;
            Message = "ออกจากระบบแล้ว — เข้าสู่ระบบใหม่ที่แท็บบัญชี";
        }
        else
        {
            State = LibraryState.Offline;
            Message = "ออฟไลน์ — แสดงรายการครั้งล่าสุด · ต่อเน็ตแล้วเปิดหน้าต่างใหม่ การเรียนต้องใช้เน็ต";
        }
        // This always runs, so every refresh ends with exactly one notification carrying the final
        // state.
        Raise();
    }

    /// <summary>
    /// The null-conditional makes a refresh with no subscribers a no-op rather than a
    /// NullReferenceException.
    /// </summary>
    private void Raise() => Changed?.Invoke();
}
