/*
 * Turns a fetched course outline into one flat lesson sequence for playback, tracking the current
 * lesson and which lessons count as done. OpenAsync is the only way to build a player: it needs a
 * token, fetches the outline, turns network failures into an offline message and refuses a course
 * without lessons, returning either a player or an error text. Previous, Next, Position and
 * FileGroups are recomputed from Current's place in Ordered on every read. The done set starts
 * from the server's completed flags and grows through MarkDoneAsync, after the server accepts, or
 * through Ended, without any server call.
 */
namespace Obtalix.Core.Online;

/// <summary>Playback state for one course.</summary>
public sealed class CoursePlayer
{
    private readonly IPlayerApi _api;
    private readonly Func<string?> _token;
    private readonly HashSet<int> _done;

    private CoursePlayer(
        IPlayerApi api,
        Func<string?> token,
        CourseOutline outline,
        int? lessonId)
    {
        _api = api;
        _token = token;
        Outline = outline;
        // Flattening keeps section order and then lesson order, so an index in Ordered is the
        // course-wide position.
        Ordered = outline.Sections.SelectMany(s => s.Lessons).ToList();
        _done = Ordered.Where(l => l.Completed).Select(l => l.Id).ToHashSet();
        // Falls back from the requested lesson to the resume lesson to the first one. Ordered[0]
        // cannot fail because OpenAsync rejects outlines with no lessons. For example, requested
        // id 99 missing and resume id 5 present gives lesson 5.
        Current = Ordered.FirstOrDefault(l => l.Id == lessonId)
                  ?? Ordered.FirstOrDefault(l => l.Id == outline.ResumeLessonId)
                  ?? Ordered[0];
    }

    public CourseOutline Outline { get; }
    public IReadOnlyList<PlayerLesson> Ordered { get; }
    public PlayerLesson Current { get; private set; }
    public PlayerLesson? Previous =>
        Ordered.Select((l, i) => (l, i))
            .Where(x => x.l.Id == Current.Id)
            .Select(x => x.i > 0 ? Ordered[x.i - 1] : null).FirstOrDefault();
    public PlayerLesson? Next =>
        Ordered.Select((l, i) => (l, i))
            .Where(x => x.l.Id == Current.Id)
            .Select(x => x.i + 1 < Ordered.Count ? Ordered[x.i + 1] : null)
            .FirstOrDefault();
    public int DoneCount => _done.Count;
    /// <summary>
    /// The index found is zero-based, so adding one makes the third of ten lessons show 3 and 10.
    /// </summary>
    public string Position =>
        $"บทที่ {Ordered.ToList().FindIndex(l => l.Id == Current.Id) + 1} จาก {Ordered.Count}";

    public bool IsDone(int lessonId) => _done.Contains(lessonId);
    public string VideoAddress(int? seconds) => PlayerAddress.At(Current.EmbedUrl, seconds);

    /// <summary>Files grouped per lesson, current first, empty lessons omitted.</summary>
    public IReadOnlyList<LessonFiles> FileGroups
    {
        get
        {
            var all = Ordered.Select((l, i) =>
                new LessonFiles(i + 1, l, l.Id == Current.Id)).Where(g => g.Lesson.Files.Count > 0).ToList();
            // Group numbers are assigned before filtering, so they keep the course position. With
            // files in lessons 1 to 3 and lesson 2 current, the order is 2, 1, 3.
            return [.. all.Where(g => g.IsCurrent), .. all.Where(g => !g.IsCurrent)];
        }
    }

    public int FilesCount => Ordered.Sum(l => l.Files.Count);

    public static async Task<(CoursePlayer?, string? error)> OpenAsync(
        IPlayerApi api, Func<string?> token, int courseId, int? lessonId,
        CancellationToken cancellationToken = default)
    {
        var accessToken = token();
        if (accessToken is null) return (null, "เข้าสู่ระบบที่แท็บบัญชีก่อน");
        ApiResult<CourseOutline> outline;
        // Only these network-type exceptions, cancellation included, become Offline; any other
        // exception propagates to the caller.
        try { outline = await api.OutlineAsync(accessToken, courseId, cancellationToken); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        { outline = ApiResult<CourseOutline>.Failure(ApiError.Offline); }
        if (!outline.Ok)
            return (null, outline.Error == ApiError.Offline
                ? "ติดต่อเว็บไซต์ไม่ได้ — ต่อเน็ตแล้วลองอีกครั้ง"
                : outline.Message ?? "เปิดคอร์สนี้ไม่ได้ตอนนี้");
        return !outline.Value!.Sections.SelectMany(s => s.Lessons).Any()
            ? (null, "คอร์สนี้ยังไม่มีบทเรียน")
            : (new CoursePlayer(api, token, outline.Value, lessonId), null);
    }

    public void Choose(int lessonId)
    {
        var target = Ordered.FirstOrDefault(l => l.Id == lessonId);
        // An id outside this course is ignored and Current stays unchanged.
        if (target is not null) Current = target;
    }

    /// <summary>Tick the current lesson on the server; the local mark follows
    /// only once the server accepted it.</summary>
    public async Task<string?> MarkDoneAsync(CancellationToken cancellationToken = default)
    {
        var token = _token();
        if (token is null) return "เข้าสู่ระบบที่แท็บบัญชีก่อน";
        // The id is captured before the await, so a Choose during the call still marks the lesson
        // that was sent.
        var lessonId = Current.Id;
        try
        {
            var result = await _api.CompleteLessonAsync(token, lessonId, cancellationToken);
            if (!result.Ok) return result.Message ?? "บันทึกไม่สำเร็จ — ลองอีกครั้ง";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        { return "ติดต่อเว็บไซต์ไม่ได้ — ต่อเน็ตแล้วลองอีกครั้ง"; }
        // Reached only after the server call succeeded, so a failure leaves the local set
        // unchanged.
        _done.Add(lessonId);
        return null;
    }

    /// <summary>The embed reported the video ended, which counts as done locally.</summary>
    public void Ended() => _done.Add(Current.Id);
}
