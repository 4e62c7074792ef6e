namespace Obtalix.Core.Online;

/// <summary>Where one course file is: already in the folder, being brought, or failed.</summary>
public sealed record CourseFileStatus(CourseFileState State, double Progress = 0, string? Error = null);

/// <summary>Everything needed to fetch one course file and find it again.</summary>
/// <param name="Key">The web link, normalised — the row's identity.</param>
/// <param name="FileName">What the file is called, exercise folders keep theirs.</param>
/// <param name="CourseTitle">Names the course folder.</param>
/// <param name="LessonNumber">Names the lesson folder; null puts it at the top of the course.</param>
/// <param name="LessonFileId">The exercise's lesson-file id; null for a document.</param>
/// <param name="Doc">Where a document portal file's bytes live.</param>
public sealed record CourseFileRequest(
    string Key, string FileName, string CourseTitle,
    int? LessonNumber, int? LessonFileId, DocFileSource? Doc);

/// <summary>
/// A course's files in the learner's library folder and the one action that brings them in.
/// The course knows what a file is; the store knows where courses live and how to fetch;
/// the model knows what can be opened in it (a project or a family loads where it lands).
/// </summary>
public sealed class CourseFiles
{
    /// <summary>The longest course folder name kept.</summary>
    private const int MaxSegment = 60;

    private readonly ICourseFileStore _store;
    private readonly IPurchaseModel _model;
    private readonly Dictionary<string, CourseFileStatus> _status = [];
    /// <summary>
    /// Keyed by request Key; an entry exists only while that key's Fetch is in flight, and it keeps
    /// a second fetch of the same row from starting.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = [];

    public CourseFiles(ICourseFileStore store, IPurchaseModel model)
    {
        _store = store;
        _model = model;
    }

    /// <summary>Raised after a row's status changes — the tree refreshes that row.</summary>
    public event Action? Changed;

    /// <summary>The learner's sentence about the last load, or null when there is nothing to say.</summary>
    public string? Message { get; private set; }

    /// <summary>
    /// Where a file lands: the library folder, then course and lesson folders from the names
    /// the card already shows (the learner recognises "บทที่ 01 … CT01", not an id). Null when
    /// the library folder cannot be found — the tree offers to choose it.
    /// </summary>
    public string? PathOf(CourseFileRequest request)
    {
        var root = _store.LibraryRoot;
        if (root is null)
        {
            return null;
        }

        // A lesson number is zero-padded to two digits, so 3 gives "บทที่ 03"; no lesson number
        // puts the file in the "เอกสารประกอบ" folder.
        var lesson = request.LessonNumber is { } number
            ? "บทที่ " + number.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
            : "เอกสารประกอบ";

        return Path.Combine(root, "คอร์ส",
            Segment(request.CourseTitle, "คอร์ส"), lesson, FileName(request.FileName));
    }

    /// <summary>Where one row stands, as it was left: a failure, or the plan from the folder.</summary>
    /// <param name="key">The request's Key.</param>
    /// <returns>The row's state.</returns>
    public CourseFileStatus StatusOf(string key) =>
        _status.TryGetValue(key, out var status) ? status : new CourseFileStatus(CourseFileState.Idle);

    /// <summary>Where the row stands right now.</summary>
    /// <param name="request">The file's link and places.</param>
    /// <returns>The row's state.</returns>
    public CourseFileStatus StatusOf(CourseFileRequest request)
    {
        var status = StatusOf(request.Key);

        // An outcome of this run stays in front until the row is clicked again; otherwise
        // the folder says what the learner has — so a file brought last time shows green.
        if (status.State is CourseFileState.Downloading or CourseFileState.Failed)
        {
            return status;
        }

        var path = PathOf(request);
        return path is not null && _store.Exists(path)
            ? new CourseFileStatus(CourseFileState.Here)
            : new CourseFileStatus(CourseFileState.Idle);
    }

    /// <summary>
    /// Brings a file into the folder and loads it: a project activates, family files load.
    /// <paramref name="again"/> fetches a fresh copy over the one in the folder.
    /// </summary>
    /// <param name="request">The file's link and places.</param>
    /// <param name="again">Fetch a fresh copy over the one in the folder.</param>
    /// <returns>What happened, for the learner's sentence.</returns>
    public async Task<CourseFileOutcome> OpenAsync(CourseFileRequest request, bool again = false)
    {
        var path = PathOf(request);
        if (path is null)
        {
            return CourseFileOutcome.NeedsFolder;
        }

        // The file is fetched only when asked again or when it is missing; otherwise the copy in
        // the folder is used.
        if (again || !_store.Exists(path))
        {
            // A non-Done fetch returns before Use, so nothing is opened after a cancel or failure.
            var got = await Fetch(request, path);
            if (got != CourseFileOutcome.Done)
            {
                return got;
            }
        }

        await Use(path);
        return CourseFileOutcome.Done;
    }

    /// <summary>Fetches a file to somewhere the learner chose, and shows it.</summary>
    /// <param name="request">The file's link and places.</param>
    /// <param name="target">The place the learner chose.</param>
    /// <returns>What happened, for the learner's sentence.</returns>
    public async Task<CourseFileOutcome> SaveAsAsync(CourseFileRequest request, string target)
    {
        var folder = PathOf(request);
        // A copy already in the library folder is copied to the target instead of fetched again.
        if (folder is not null && _store.Exists(folder))
        {
            _store.Copy(folder, target);
        }
        else
        {
            var got = await Fetch(request, target);
            if (got != CourseFileOutcome.Done)
            {
                return got;
            }
        }

        _store.Show(target);
        return CourseFileOutcome.Done;
    }

    /// <summary>Shows a file already in the learner's folder.</summary>
    /// <param name="request">The file's link and places.</param>
    public void ShowInFolder(CourseFileRequest request)
    {
        var path = PathOf(request);
        if (path is not null && _store.Exists(path))
        {
            _store.Show(path);
        }
    }

    /// <summary>Lets go of a download in flight, if one exists.</summary>
    /// <param name="key">The request's Key.</param>
    public void Cancel(string key)
    {
        if (_running.TryGetValue(key, out var cancel))
        {
            cancel.Cancel();
        }
    }

    private async Task<CourseFileOutcome> Fetch(CourseFileRequest request, string path)
    {
        // A second fetch for a key already downloading returns Cancelled at once and leaves the
        // running download as it is.
        if (_running.ContainsKey(request.Key))
        {
            return CourseFileOutcome.Cancelled;
        }

        // The source is disposed when Fetch ends, after the finally has removed it from _running.
        using var cancel = new CancellationTokenSource();
        _running[request.Key] = cancel;
        Message = null;
        Set(request.Key, new CourseFileStatus(CourseFileState.Downloading));

        // The bar moves in whole-percent steps — enough for a progress line, and it keeps
        // the tree from raising an event on every block of the stream.
        var shown = 0.0;
        var progress = new Relay(p =>
        {
            // Reports less than one percent past the last shown value are dropped; p >= 1 always
            // goes through, so the bar reaches full.
            if (p - shown >= 0.01 || p >= 1)
            {
                shown = p;
                Set(request.Key, new CourseFileStatus(CourseFileState.Downloading, p));
            }
        });

        try
        {
            await _store.DownloadAsync(request, path, progress, cancel.Token);
            Set(request.Key, new CourseFileStatus(CourseFileState.Here));
            return CourseFileOutcome.Done;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Removing the entry, rather than storing Idle, lets StatusOf fall back to what the
            // folder holds.
            _status.Remove(request.Key);
            Raise();
            return CourseFileOutcome.Cancelled;
        }
        catch (Exception error)
        {
            Set(request.Key, new CourseFileStatus(CourseFileState.Failed, Error: error.Message));
            return CourseFileOutcome.Failed;
        }
        finally
        {
            _running.Remove(request.Key);
        }
    }

    private async Task Use(string path)
    {
        var kind = LibraryItemKinds.Of(Path.GetFileName(path));
        // The id 0 and empty last argument only fill LibraryItem's shape for the model's call.
        var item = new LibraryItem(0, Path.GetFileNameWithoutExtension(path), path, kind, "");

        switch (kind)
        {
            case LibraryItemKind.Model or LibraryItemKind.Template:
                await _model.OpenAsync(item);
                break;
            case LibraryItemKind.Family:
                // A null from FamilyNamesAsync means there is no open model to load into; the file
                // stays in the folder and the learner is told to open a model first.
                if (await _model.FamilyNamesAsync() is null)
                {
                    Message = "เปิดโมเดลก่อน แล้วค่อยโหลดแฟมิลี่ — ไฟล์เก็บไว้ในโฟลเดอร์คลังแล้ว";
                    Raise();
                    break;
                }

                var loaded = await _model.LoadFilesAsync([item], place: true);
                Message = loaded.Failures.Count > 0 ? string.Join(" · ", loaded.Failures) : null;
                Raise();
                break;
            default:
                // A kind that can't be opened or loaded is shown in its folder instead.
                _store.Show(path);
                break;
        }
    }

    private void Set(string key, CourseFileStatus status)
    {
        _status[key] = status;
        Raise();
    }

    private void Raise() => Changed?.Invoke();

    private static string Segment(string text, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var segment = new string(text.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        // Runs of spaces collapse to one, and leading or trailing dots and spaces are trimmed,
        // since Windows does not keep a trailing dot or space in a folder name.
        segment = string.Join(' ', segment.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        if (segment.Length > MaxSegment)
        {
            // A cut at 60 characters is trimmed again, so it cannot end in a dot or space.
            segment = segment[..MaxSegment].TrimEnd('.', ' ');
        }

        return segment.Length > 0 ? segment : fallback;
    }

    private static string FileName(string name)
    {
        // Only the last segment is kept, after backslashes become slashes, so a name can't reach
        // outside the lesson folder.
        var last = (name.Replace('\\', '/').Split('/').LastOrDefault() ?? string.Empty).Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(last.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        // A name made only of dots, or empty, falls back to "file".
        return safe.Trim('.').Length > 0 ? safe : "file";
    }

    /// <summary>Forwards a download's progress to the given action.</summary>
    private sealed class Relay(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
