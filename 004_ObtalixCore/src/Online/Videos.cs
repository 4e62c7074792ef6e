/*
 * Drives the in-app video tab. VideosSession holds the visible state (terms, latest list, search
 * results, open detail, busy text, message), and each operation updates that state and then raises
 * Changed for the UI to re-read it. Every API call goes through Ask, which turns network
 * exceptions into an Offline failure, and Why turns any failure into a message for the user.
 * LoadFileAsync downloads an attachment and then sends it by kind to the open model, an open
 * action, or IVideoFiles.Show. MarkedText separately splits search snippets into highlighted and
 * plain parts.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Online;

/// <summary>รายละเอียดวีดีโอสอนหนึ่งตัว พร้อมบทและไฟล์ประกอบ</summary>
public sealed record VideoDetail(int Id, string Title, string Excerpt, string Software,
    string Duration, string ThumbnailUrl, string Url, bool CanWatch,
    IReadOnlyList<VideoChapterInfo> Chapters, IReadOnlyList<VideoFileInfo> Files,
    string EmbedUrl = null);

/// <summary>
/// ข้อความชิ้นของผลค้น - คำที่ API วางในแท็ก &lt;mark&gt; ถูกทำเครื่องหมายว่าพบ แท็กอื่นถูกทิ้ง
/// ข้อความถอด entity แล้วแต่ไม่ตีความเป็น HTML เพราะมาจาก HTTP อย่างไว้ใจไม่ได้
/// </summary>
public static partial class MarkedText
{
    public sealed record Part(string Text, bool Found);

    /// <summary>แยกข้อความเป็นช่วง ๆ ตามแท็ก &lt;mark&gt; - แท็กอื่นถูกทิ้ง</summary>
    public static IReadOnlyList<Part> Parse(string html)
    {
        var parts = new List<Part>();
        bool found = false;
        // The capture group makes Split keep each tag as its own piece. For example, "a
        // <mark>b</mark>" becomes "a ", "<mark>", "b", "</mark>", "". Empty pieces are skipped,
        // and found carries over until the closing tag.
        foreach (var piece in Tag().Split(html ?? string.Empty))
        {
            if (piece.StartsWith('<'))
            {
                // Only a bare tag matches, so "<mark class=x>" is discarded like any other tag and
                // does not start a highlight.
                if (piece.Equals("<mark>", StringComparison.OrdinalIgnoreCase)) found = true;
                else if (piece.Equals("</mark>", StringComparison.OrdinalIgnoreCase)) found = false;
            }
            else if (piece.Length > 0)
            {
                // Decoding happens after the split, so an encoded "&lt;mark&gt;" ends up as
                // literal text and is never read as a tag.
                parts.Add(new Part(WebUtility.HtmlDecode(piece), found));
            }
        }
        return parts;
    }

    [GeneratedRegex("(<[^>]*>)")]
    private static partial Regex Tag();
}

/// <summary>
/// แท็บวีดีโอในโปรแกรม - โหลดหมวดกับรายการล่าสุด ค้นหา ดูรายละเอียด
/// และโหลดไฟล์ประกอบเข้าโมเดลหรือเปิดในเครื่อง
/// </summary>
public sealed class VideosSession
{
    private readonly IVideoApi _api;
    private readonly Func<string> _token;
    private readonly IVideoFiles _files;
    private readonly IPurchaseModel _model;
    private readonly Uri _website;

    public VideosSession(IVideoApi api, Func<string> token, IVideoFiles files, IPurchaseModel model, Uri website)
    {
        _api = api;
        _token = token;
        _files = files;
        _model = model;
        _website = website;
    }

    /// <summary>
    /// The token delegate is called each time, so this reflects the current sign-in state rather
    /// than the state at construction.
    /// </summary>
    public bool SignedIn => _token() != null;

    /// <summary>true หลังค้นสำเร็จ - บอก UI ไม่ให้แจ้งว่าว่าง ทั้งที่แค่ยังไม่ได้ค้น</summary>
    public bool Searched { get; private set; }
    public IReadOnlyList<string> Terms { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<VideoResult> Latest { get; private set; } = Array.Empty<VideoResult>();
    public string AllUrl { get; private set; }
    public string Query { get; private set; } = string.Empty;
    public IReadOnlyList<VideoResult> Results { get; private set; } = Array.Empty<VideoResult>();
    public VideoDetail Detail { get; private set; }
    public string Busy { get; private set; }
    public string Message { get; private set; }

    public event Action Changed;

    /// <summary>
    /// ลิงก์ รับเฉพาะ http/https ของไซต์นี้ (ข้อมูลจาก HTTP ไว้ใจไม่ได้ ไม่งั้นคลิกนำไปเว็บหลอกได้) นอกจากนี้คืน null
    /// </summary>
    public Uri Link(string url)
    {
        bool own = Uri.TryCreate(url, UriKind.Absolute, out Uri found)
            && found.Scheme is "http" or "https"
            && String.Equals(found.Host, _website.Host, StringComparison.OrdinalIgnoreCase);
        return own ? found : null;
    }

    /// <summary>เปิดแท็บ - หมวด (กดเลือกหาต่อได้) กับรายการล่าสุด</summary>
    public async Task LoadStartAsync(CancellationToken cancellationToken = default)
    {
        // The two calls are independent. Each one updates its own list only on success, so the
        // earlier list stays if a call fails.
        var terms = await Ask(() => _api.VideoTermsAsync(_token(), cancellationToken));
        if (terms.Ok) Terms = terms.Value;

        var latest = await Ask(() => _api.LatestVideosAsync(_token(), cancellationToken));
        if (latest.Ok) Latest = latest.Value.Videos;
        else if (!terms.Ok) Message = Why(latest);
        Raise();
    }

    /// <summary>ค้นหา - คำว่างเปล่าล้างผลค้นโดยไม่เรียก API</summary>
    public async Task SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // Clearing Detail returns the view from an open video to the result list.
        Query = (query ?? string.Empty).Trim();
        Detail = null;
        // A blank query makes no API call, and it resets Searched so the UI does not report "no
        // results".
        if (Query.Length == 0)
        {
            Results = Array.Empty<VideoResult>();
            Searched = false;
            Raise();
            return;
        }

        // Busy is raised before the await so the UI shows progress while the request runs.
        Busy = "ค้นหา…";
        Message = null;
        Raise();

        var answer = await Ask(() => _api.SearchVideosAsync(_token(), Query, cancellationToken));
        Busy = null;
        if (answer.Ok)
        {
            Results = answer.Value.Videos;
            // AllUrl changes only on success, so after a failed search it still holds the previous
            // search's value.
            AllUrl = answer.Value.AllUrl;
            Searched = true;
        }
        else
        {
            Results = Array.Empty<VideoResult>();
            Searched = false;
            Message = Why(answer);
        }
        Raise();
    }

    /// <summary>ดูรายละเอียดวีดีโอหนึ่งตัว</summary>
    public async Task OpenAsync(int id, CancellationToken cancellationToken = default)
    {
        Busy = "เปิดรายละเอียด…";
        Message = null;
        Raise();

        var answer = await Ask(() => _api.VideoAsync(_token(), id, cancellationToken));
        Busy = null;
        Detail = answer.Ok ? answer.Value : null;
        if (!answer.Ok) Message = Why(answer);
        Raise();
    }

    public void Back()
    {
        Detail = null;
        Message = null;
        Raise();
    }

    /// <summary>
    /// ดาวน์โหลด แล้วจัดตามชนิด - แฟมิลี่โหลดเข้าโมเดลที่เปิดอยู่ โปรเจกต์เปิด ไฟล์อื่นให้แสดง
    /// - ไฟล์ที่ไม่มีสิทธิ์โหลดจะแจ้งข้อความแทน
    /// </summary>
    public Task LoadFileAsync(VideoFileInfo file, CancellationToken cancellationToken = default) =>
        LoadFileAsync(file, (progress, ct) => _files.DownloadAsync(_token(), file, progress, ct), cancellationToken);

    public async Task LoadFileAsync(VideoFileInfo file,
        Func<IProgress<double>, CancellationToken, Task<string>> download, CancellationToken cancellationToken = default)
    {
        // Any busy state blocks this, including a running search or detail load, and the call
        // returns without a message.
        if (Busy != null) return;
        if (!file.CanDownload)
        {
            Message = SignedIn
                ? file.FileName + ": บัญชีนี้ยังไม่มีสิทธิ์โหลดไฟล์นี้"
                : file.FileName + ": เข้าสู่ระบบที่แท็บบัญชีก่อนเพื่อโหลดไฟล์นี้";
            Raise();
            return;
        }

        var kind = LibraryItemKinds.Of(file.FileName);
        // FamilyNamesAsync returning null is taken to mean no model is open. Checking this before
        // downloading avoids fetching a family that cannot be loaded.
        if (kind == LibraryItemKind.Family && await _model.FamilyNamesAsync() == null)
        {
            Message = "เปิดโมเดลก่อน แล้วค่อยโหลดแฟมิลี่";
            Raise();
            return;
        }

        try
        {
            string name = file.FileName;
            Busy = "ดาวน์โหลด " + name;
            Message = null;
            Raise();

            // Each progress report rewrites the busy text, so 0.42 shows as 42% after the file
            // name.
            var progress = new Progress<double>(p =>
            {
                Busy = $"ดาวน์โหลด {name} {p:P0}";
                Raise();
            });
            string path = await download(progress, cancellationToken);
            // The item name is the downloaded file name without its extension, not the name given
            // by the API.
            var item = new LibraryItem(0, Path.GetFileNameWithoutExtension(path), path, kind);

            switch (kind)
            {
                case LibraryItemKind.Family:
                    Busy = "โหลดเข้าโมเดล";
                    Raise();
                    var loaded = await _model.LoadFilesAsync(new[] { item }, true);
                    // Load failures are joined with " · ", and a clean load clears the message.
                    Message = loaded.Failures.Count > 0 ? string.Join(" · ", loaded.Failures) : null;
                    break;
                case LibraryItemKind.Model:
                case LibraryItemKind.Template:
                    await _model.OpenAsync(item);
                    break;
                default:
                    // ไฟล์ชนิดอื่นให้ IVideoFiles แสดงเอง
                    _files.Show(path);
                    break;
            }
        }
        catch (Exception e)
        {
            // Every exception from the download or load lands here, including cancellation, and is
            // reported with the file name.
            Message = file.FileName + ": โหลดไม่สำเร็จ (" + e.Message + ")";
        }
        finally
        {
            // Clearing Busy in finally keeps the guard at the top from blocking later loads after
            // a failure.
            Busy = null;
            Raise();
        }
    }

    /// <summary>
    /// Offline names the site host. Other failures use the API's own message, or a generic retry
    /// message when it has none.
    /// </summary>
    private string Why<T>(ApiResult<T> answer) => answer.Error == ApiError.Offline
        ? "ติดต่อ " + _website.Host + " ไม่ได้ — ต่อเน็ตแล้วลองค้นอีกครั้ง"
        : answer.Message ?? "คลังวิดีโอตอบกลับไม่ได้ตอนนี้ — ลองอีกครั้ง";

    private static async Task<ApiResult<T>> Ask<T>(Func<Task<ApiResult<T>>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            return ApiResult<T>.Failure(ApiError.Offline);
        }
    }

    /// <summary>
    /// With no subscribers this does nothing.
    /// </summary>
    private void Raise() => Changed?.Invoke();
}
