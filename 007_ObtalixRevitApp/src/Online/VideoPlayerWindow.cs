using System.Globalization;
using System.IO;
using System.Windows;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Threading;
using Obtalix.Core.Online;
using Obtalix.Ui;
using Obtalix.Ui.Theme;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Serilog;
using System.Text.Json;
using Colors = System.Windows.Media.Colors;
using MessageBox = Obtalix.Ui.MessageWindow;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace Obtalix.Revit.App.Online;

/// <summary>The course window: the online videos in WebView2 — a course with its lessons, or a single library video.
///
/// One video at a time, with the course's lesson list and check marks, its topic documents in a second view,
/// and previous / next buttons.
///
/// A video that ends moves the course on to the next lesson on its own. A sign-in request from the page shows
/// the sign-in window, and a stale session — a lesson page shown as a guest while the add-in is signed in —
/// signs the web session in again, once per address.
/// The window keeps its place and size, normal and in the corner, and a window left off the screen is brought back.</summary>
public static class VideoPlayerWindow
{
    /// <summary>
    /// The player window; null when no window is open. Open uses it to tell reuse from a fresh
    /// build.
    /// </summary>
    private static VideoPlayerFrame? _frame;
    private static WebView2? _view;
    private static WebView2? _docs;
    // The course the documents view is holding - revisiting the same course reuses the page (no reload).
    private static int? _docsCourse;
    private static bool _docsReady;     // the page is up and listening for messages
    private static string? _topic;      // the highlighted topic
    private static CourseFiles? _watched;
    /// <summary>
    /// Keyed by address, so a page that lists the same file again gets the same request and the
    /// same download state.
    /// </summary>
    private static readonly Dictionary<string, CourseFileRequest> _docFiles = new(); // a topic document, remembered by its address
    private static IntPtr _owner;
    /// <summary>
    /// The normal place, the corner place and whether the list is hidden; all three are saved to
    /// LayoutFile.
    /// </summary>
    private static LessonWindowLayout _layout = new(null, null, false);

    private static readonly string LayoutFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "video-window.json");

    // The open course, and the video shown: exactly one of the two is set.
    private static CoursePlayer? _course;
    /// <summary>
    /// Setting one of these always clears the other, and Render goes by whichever is set.
    /// </summary>
    private static VideoDetail? _video;
    /// <summary>
    /// Only the first navigation of a window goes through LessonPageAsync. It is cleared for a new
    /// window and before signing in again, so the next page is asked for signed in.
    /// </summary>
    private static bool _signedInOnce;  // the signed-in lesson page was asked for once
    private static string? _address;
    /// <summary>
    /// Keeps a guest "locked" page from starting a sign-in loop: each address gets one silent
    /// retry.
    /// </summary>
    private static string? _retried;    // the address the stale-session retry ran for

    private static HttpOnlineApi Api => OnlineServices.Api();
    private static Func<string?> Token => OnlineServices.Token;

    /// <summary>Plays a course, from the lesson given or the one the course opens at, in the player window —
    /// in the middle of the Revit window's monitor or in its corner.
    /// A course that cannot be opened ends as a dialog; any other failure is logged.</summary>
    public static async void PlayCourse(int courseId, int? lessonId, IntPtr owner, bool corner)
    {
        try
        {
            var (player, refusal) = await CoursePlayer.OpenAsync(Api, Token, courseId, lessonId);
            if (player is null)
            {
                // A null refusal becomes an empty message rather than no dialog text.
                MessageBox.Show(owner, MessageKind.Failed, "OBTALIX ออนไลน์",
                    "เปิดคอร์สไม่ได้", refusal ?? string.Empty);
                return;
            }

            _course = player;
            _video = null;
            // Open comes before Render and Navigate: both need _frame and _view, and Open is what
            // sets them.
            Open(owner, corner);
            Render();
            await Navigate(player.VideoAddress(null));
            Log.Information("Video window: course {Course} lesson {Lesson}", courseId, player.Current.Id);
        }
        catch (Exception caught)
        {
            Log.Error(caught, "Video window: could not open course {Course}", courseId);
        }
    }

    /// <summary>Plays a library video, from the second named when there is one.
    /// The video's details are read again for the player's address.
    /// A video that cannot be opened ends as a dialog; any other failure is logged.</summary>
    public static async void PlayVideo(int videoId, int? seconds, IntPtr owner, bool corner)
    {
        try
        {
            ApiResult<VideoDetail> video;
            try
            {
                video = await Api.VideoAsync(Token(), videoId);
            }
            catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException or IOException)
            {
                video = ApiResult<VideoDetail>.Failure(ApiError.Offline);
            }

            // A video with no player address cannot play, so it is refused the same way as a
            // failed request.
            if (!video.Ok || video.Value!.EmbedUrl is null)
            {
                MessageBox.Show(owner, MessageKind.Failed, "OBTALIX ออนไลน์",
                    "เปิดวิดีโอไม่ได้",
                    video.Error == ApiError.Offline
                        ? "ติดต่อเว็บไซต์ไม่ได้ — ต่อเน็ตแล้วลองอีกครั้ง"
                        : video.Message ?? "วิดีโอนี้เปิดไม่ได้ตอนนี้");
                return;
            }

            _video = video.Value;
            _course = null;
            Open(owner, corner);
            Render();
            // At puts the start second into the embed address; a null second plays from the start.
            await Navigate(PlayerAddress.At(_video.EmbedUrl, seconds));
            Log.Information("Video window: library video {Video} from {Seconds}", videoId, seconds ?? 0);
        }
        catch (Exception caught)
        {
            Log.Error(caught, "Video window: could not open video {Video}", videoId);
        }
    }

    /// <summary>Closes the player window, if it is up.</summary>
    public static void Close() => _frame?.Window.Close();

    private static void Open(IntPtr owner, bool corner)
    {
        if (_frame is not null)
        {
            // A second call with the window open reuses it: it only switches mode, restores it and
            // brings it forward.
            if (_frame.IsCorner != corner) SetCorner(corner);
            if (_frame.Window.WindowState == WindowState.Minimized)
                _frame.Window.WindowState = WindowState.Normal;
            _frame.Window.Activate();
            return;
        }

        _owner = owner;
        // Read only when the window is first built. The _layout in memory is the live copy after
        // that.
        _layout = ReadLayout();

        var frame = new VideoPlayerFrame(owner);
        var view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Black };
        frame.Video = view;

        _frame = frame;
        _view = view;
        // A new window starts a new web session, so it must ask once more for the signed-in lesson
        // page.
        _signedInOnce = false;

        Place(frame.Window, _layout.Normal, Middle(frame.Window));
        frame.SetList(!_layout.VideoOnly);
        frame.ListToggled += shown =>
        {
            _layout = _layout with { VideoOnly = !shown };
            SaveLayout();
        };
        frame.ToggleCorner += () => SetCorner(!frame.IsCorner);
        // The sheet pauses the video when it opens (see OpenTopic), so closing it resumes the
        // video.
        frame.SheetClosed += () => Post("{\"resume\":true}");

        // Runs on Closing, while the window's bounds are still readable. Closed then saves what
        // was kept here.
        frame.Window.Closing += (_, _) => Remember();
        // Clears everything tied to this window, so the next PlayCourse or PlayVideo builds a
        // fresh window and a fresh documents view.
        frame.Window.Closed += (_, _) =>
        {
            SaveLayout();
            _frame = null;
            _view = null;
            _course = null;
            _video = null;
            view.Dispose();
            _docs?.Dispose();
            _docs = null;
            _docsCourse = null;
            _docsReady = false;
            _topic = null;
            _docFiles.Clear();
        };

        frame.Window.Show();
        if (corner) SetCorner(true);
    }

    private static async Task Navigate(string address)
    {
        var view = _view;
        // A relative or malformed address is ignored, and _address keeps the last good one.
        if (view is null || !Uri.TryCreate(address, UriKind.Absolute, out var page)) return;

        _address = address;
        // The browser core is started lazily on the first navigation. If Start fails the core
        // stays null and nothing is loaded.
        if (view.CoreWebView2 is null) await Start(view);
        var core = view.CoreWebView2;
        if (core is null) return;

        var target = page;
        // Signed in, the first page is swapped for the one LessonPageAsync returns, so the web
        // session takes on the add-in's sign-in.
        if (!_signedInOnce && Token() is not null)
        {
            target = await OnlineServices.Courses().LessonPageAsync(page);
            _signedInOnce = true;
        }

        core.Navigate(target.AbsoluteUri);
    }

    private static async Task Start(WebView2 view)
    {
        try
        {
            var environment = await WebSession.EnvironmentAsync();
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2!;

            // The shared settings, then no context menu.
            WebSession.Prepare(core);
            core.Settings.AreDefaultContextMenusEnabled = false;

            core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
            core.NewWindowRequested += (_, e) =>
            {
                // Handled stops WebView2 from opening its own popup window; the link goes to the
                // user's browser instead.
                e.Handled = true;
                OpenInBrowser(e.Uri);
            };
            core.ProcessFailed += (_, e) => Log.Warning(
                "Video window: browser process failed {Kind} {Reason}", e.ProcessFailedKind, e.Reason);
        }
        catch (Exception caught)
        {
            Log.Error(caught, "Video window: WebView2 did not start");
            MessageBox.Show(IntPtr.Zero, MessageKind.Failed, "OBTALIX ออนไลน์",
                "เปิดวิดีโอใน Revit ไม่ได้", caught.Message);
            // The window is of no use without its browser, so a failed start closes it, and Closed
            // then resets the state.
            _frame?.Window.Close();
        }
    }

    private static void OnMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var type = document.RootElement.TryGetProperty("type", out var value) ? value.GetString() : null;

            // A page being a guest page while you are signed in means the web session let you go —
            // fix the session, then load the page again.
            var guest = document.RootElement.TryGetProperty("guest", out var g) &&
                        g.ValueKind == JsonValueKind.True;
            // Only a guest "locked" page while a token is held, and only once per address. A
            // second guest page at the same address falls through to the checks below.
            if (type == "locked" && guest && Token() is not null && _address is { } retry
                                  && _retried != retry)
            {
                _retried = retry;
                // ask: false never shows the sign-in window; it only renews the web session for
                // the current address.
                _ = SignInAgain(ask: false);
                return;
            }

            if (type == "signin")
            {
                var login = document.RootElement.TryGetProperty("login", out var l) ? l.GetString() : null;
                _ = SignInAgain(ask: true, login);
                return;
            }

            if (type == "ended" && _course is { } course)
            {
                course.Ended();
                Render();
                // The ended lesson's id is passed on, so the delayed move can tell whether the
                // user has chosen another lesson since.
                if (course.Next is { CanWatch: true } next) _ = GoNext(course.Current.Id, next.Id);
            }
        }
        catch (JsonException)
        {
            // A malformed message carries nothing to act on.
        }
    }

    private static async Task SignInAgain(bool ask, string? login = null)
    {
        try
        {
            if (Token() is null)
            {
                // A silent retry with no token does nothing. Only a page's own sign-in request
                // opens the sign-in window.
                if (!ask) return;
                var session = OnlineServices.Session();
                // Ends here if the dialog is cancelled, or closes without leaving a token.
                if (!SignInDialog.Show(_owner, session.Website, session.SignInWithPasswordAsync,
                    uri => OpenInBrowser(uri.AbsoluteUri)) || Token() is null)
                    return;
            }

            Log.Information("Video window: signing the web session in again");
            // Cleared so that Navigate asks for the signed-in lesson page again.
            _signedInOnce = false;
            if (_address is { } address) await Navigate(address);

            // A website that signs this account in only by hand: the add-in's sign-in window asks for the
            // password, and the lesson page it gives back is opened in the player.
            if (ask && OnlineServices.Courses().WebLoginRefusal is { } why &&
                _address is { } lessonAddress && Uri.TryCreate(lessonAddress, UriKind.Absolute, out var lessonUri))
            {
                Log.Information("Video window: the website signs this account in only by hand ({Why}) - the add-in's sign-in window", why);
                Uri? link = null;
                var session = OnlineServices.Session();
                // link is set inside the password callback. The page is opened only when the
                // dialog succeeded and a link came back.
                if (SignInDialog.Show(_owner, session.Website, async (email, password) =>
                    {
                        var (page, refusal) = await OnlineServices.Courses().LessonPageWithPasswordAsync(lessonUri, email, password);
                        link = page;
                        return refusal;
                    }, uri => OpenInBrowser(uri.AbsoluteUri)) && link is not null)
                    _view?.CoreWebView2?.Navigate(link.AbsoluteUri);
            }
        }
        catch (Exception caught)
        {
            Log.Error(caught, "Video window: could not sign in again");
        }
    }

    // After a short pause, moves on to the next lesson — unless another lesson was chosen meanwhile.
    private static async Task GoNext(int endedId, int nextId)
    {
        // Gives the page a moment after the end before the next lesson replaces it.
        await Task.Delay(1500);
        // If a lesson was chosen during the pause, Current no longer matches and the move is
        // dropped.
        if (_course?.Current.Id == endedId) Choose(nextId);
    }

    private static void Post(string json) => _view?.CoreWebView2?.PostWebMessageAsJson(json);

    // ---- course documents — a second WebView2 in the sheet over the player --------

    // A topic opens in the documents sheet over the player (the video pauses). The view is made once,
    // and a course it already holds only gets the topic as a message, not the page again.
    private static async void OpenTopic(string topicId)
    {
        try
        {
            var frame = _frame;
            if (frame is null || _course is not { } course || course.Outline.DocsUrl is not { } docsUrl) return;

            _topic = topicId;
            var docs = _docs ??= new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };

            // Read before OpenSheet, so the pause below is sent only when the sheet was closed.
            // Switching topics in an open sheet does not pause again.
            var open = frame.SheetOpen;
            frame.OpenSheet(course.Outline.Title, VideoPlayerFrame.DocTree(course.Outline.Docs, topicId, OpenTopic), docs);
            if (!open) Post("{\"pause\":true}");

            if (docs.CoreWebView2 is null) await StartDocs(docs);
            var core = docs.CoreWebView2;
            if (core is null) return;

            // The page is reused only for the same course and only once it has said "ready".
            // Otherwise the topic message would have no listener.
            if (_docsCourse == course.Outline.CourseId && _docsReady)
            {
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new { topic = topicId }));
                return;
            }

            _docsCourse = course.Outline.CourseId;
            // Stays false until the new page sends "ready".
            _docsReady = false;
            var page = new Uri(CourseDocs.Page(docsUrl, topicId));
            // This shares the once-per-window flag with the player, so whichever view loads first
            // asks for the signed-in page.
            if (!_signedInOnce && Token() is not null)
            {
                page = await OnlineServices.Courses().LessonPageAsync(page);
                _signedInOnce = true;
            }
            core.Navigate(page.AbsoluteUri);
        }
        catch (Exception caught)
        {
            Log.Error(caught, "Video window: could not open topic {Topic}", topicId);
        }
    }

    // The documents view: the shared settings, its messages, and links that ask for a new window open in the browser.
    private static async Task StartDocs(WebView2 view)
    {
        try
        {
            var environment = await WebSession.EnvironmentAsync();
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            WebSession.Prepare(core);
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.WebMessageReceived += (_, e) => OnDocsMessage(e.WebMessageAsJson);
            // Any navigation makes the page deaf until it sends "ready" again.
            core.NavigationStarting += (_, _) => _docsReady = false;
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                OpenInBrowser(e.Uri);
            };
        }
        catch (Exception caught)
        {
            Log.Error(caught, "Video window: the documents view did not start");
        }
    }

    // Messages from the documents view: the page is ready, lists its files, or acts on one of them.
    private static void OnDocsMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var type = document.RootElement.TryGetProperty("type", out var value) ? value.GetString() : null;
            // After "ready", OpenTopic sends topics as messages instead of reloading the page.
            if (type == "ready") { _docsReady = true; return; }

            // The downloadable files a topic page lists: remembered by their address, and their states sent back.
            if (type == "files" && document.RootElement.TryGetProperty("files", out var listed) &&
                listed.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in listed.EnumerateArray())
                    DocRequest(entry.TryGetProperty("url", out var u) ? u.GetString() : null,
                               entry.TryGetProperty("name", out var n) ? n.GetString() : null);
                // Files() is called before the states are sent, so their later changes reach the
                // page too.
                Files();
                SendDocStates();
                return;
            }

            var address = document.RootElement.TryGetProperty("url", out var link) ? link.GetString() : null;
            // Every action below needs a file address; a message without one is dropped.
            if (address is null) return;

            var request = DocRequest(address, document.RootElement.TryGetProperty("name", out var nm) ? nm.GetString() : null);

            switch (type)
            {
                case "file":
                    // An address FileSource does not recognise has no request, so it opens in the
                    // browser. The other actions ignore it.
                    if (request is null) OpenInBrowser(address);  // not a recognised course file → the web
                    else _ = OpenCourseFile(request);
                    break;
                case "cancel":
                    if (request is not null) OnlineServices.CourseFiles()?.Cancel(request.Key);
                    break;
                case "saveas":
                    if (request is not null) _ = SaveCourseFileAs(request);
                    break;
                case "folder":
                    if (request is not null) OnlineServices.CourseFiles()?.ShowInFolder(request);
                    break;
            }
        }
        catch (JsonException) { }
    }

    // A course file request for a file named on a document page, remembered by its address.
    private static CourseFileRequest? DocRequest(string? address, string? shownName)
    {
        var course = _course;
        if (address is null || course is null) return null;
        // A known address returns its first request, with the name it got the first time.
        if (_docFiles.TryGetValue(address, out var known)) return known;
        if (CourseDocs.FileSource(OnlineServices.Website(), address) is not { } source) return null;
        // The page's name is used only if it has a real extension. "plan.pdf" has ".pdf", length
        // 4, and is used; "plan." or "plan" falls back to the source's own file name.
        var name = shownName is { Length: > 0 } n && Path.GetExtension(n).Length > 1 ? n : source.FileName;
        // "doc:" keys keep document files apart from lesson files, whose keys start with
        // "lesson:".
        var made = new CourseFileRequest("doc:" + address, name, course.Outline.Title, null, null,
            source with { FileName = name });
        _docFiles[address] = made;
        return made;
    }

    // Sends the states of the listed files — saved, downloading with its progress, or failed — to the
    // documents page. A change raised off the window's thread is handed to its dispatcher first.
    private static void SendDocStates()
    {
        // Changed can fire on the download worker, and WebView2 must be called on the window's
        // thread.
        if (_frame is { Window: { } frameWindow } && !frameWindow.Dispatcher.CheckAccess())
        {
            frameWindow.Dispatcher.InvokeAsync(SendDocStates);
            return;
        }
        if (_docs?.CoreWebView2 is not { } web || OnlineServices.CourseFiles() is not { } files ||
            _docFiles.Count == 0) return;
        var states = _docFiles.Select(pair =>
        {
            var status = files.StatusOf(pair.Value);
            return new
            {
                url = pair.Key,
                state = status.State.ToString().ToLowerInvariant(),
                progress = (int)Math.Round(status.Progress * 100),
                error = status.Error,
            };
        });
        web.PostWebMessageAsJson(JsonSerializer.Serialize(new { files = states }));
    }

    // The course-files object behind the documents, wired to repaint the file page whenever it
    // changes (downloads move on a background worker — the repaint hops back to the window's thread).
    private static CourseFiles? Files()
    {
        var files = OnlineServices.CourseFiles();
        // Subscribes once per CourseFiles object. A new object from OnlineServices gets its own
        // subscription.
        if (files is not null && !ReferenceEquals(files, _watched))
        {
            _watched = files;
            files.Changed += SendDocStates;
        }
        return files;
    }

    // Opens a course file, downloading it first when needed; the library folder is asked for when none is chosen yet.
    private static async Task OpenCourseFile(CourseFileRequest request, bool again = false)
    {
        var files = Files();
        if (files is null)
        {
            MessageBox.Show(IntPtr.Zero, MessageKind.Failed, "ไฟล์ประกอบ", request.FileName,
                "เปิดหน้าต่าง OBTALIX ออนไลน์ก่อน แล้วลองอีกครั้ง");
            return;
        }
        // NeedsLibrary means no library folder is set yet. Once the user picks one, the same open
        // is tried a second time; a cancelled folder dialog ends here.
        if (await files.OpenAsync(request, again) == CourseFileOutcome.NeedsFolder && AskLibraryFolder())
            await files.OpenAsync(request, again);
        // Any refusal left by the last attempt is shown, including after a second try.
        if (files.Message is { } refusal)
            MessageBox.Show(IntPtr.Zero, MessageKind.Info, "ไฟล์ประกอบ", request.FileName, refusal);
    }

    // The same as the browser's "save as": copied out of the library into a folder chosen by the user.
    private static async Task SaveCourseFileAs(CourseFileRequest request)
    {
        var files = Files();
        if (files is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "บันทึกไฟล์ประกอบเป็น…",
            FileName = request.FileName,
            Filter = Path.GetExtension(request.FileName).TrimStart('.').ToUpperInvariant() +
                     "|*" + Path.GetExtension(request.FileName) + "|ทุกไฟล์|*.*",
        };
        if (dialog.ShowDialog(_frame?.Window) == true)
            await files.SaveAsAsync(request, dialog.FileName);
    }

    // Asks where the library and the course files are kept.
    private static bool AskLibraryFolder()
    {
        var dialog = new OpenFolderDialog { Title = "เลือกโฟลเดอร์เก็บคลังไฟล์ (ใช้ร่วมกับไฟล์ที่ซื้อ) — แนะนำไดรฟ์ที่มีที่ว่าง เช่น D:\\OBTALIX-Library" };
        if (dialog.ShowDialog(_frame?.Window) != true) return false;
        OnlineServices.ChooseLibraryFolder(dialog.FolderName);
        return true;
    }

    // One course file row: its name and state, an action button and a menu of more — or, while the
    // file is downloading, a progress bar with a small ✕ to stop it.
    private static UIElement CourseFileRow(LessonFiles group, VideoFileInfo file)
    {
        // One request per lesson file id, so each row and each download share the same key.
        var request = new CourseFileRequest("lesson:" + file.Id.ToString(CultureInfo.InvariantCulture),
            file.FileName, _course?.Outline.Title ?? "คอร์ส", group.Number, file.Id, null);
        // The file must be downloadable and its lesson watchable; otherwise the row only shows the
        // size and a note.
        var canUse = group.Lesson.CanWatch && file.CanDownload;
        var kind = Path.GetExtension(file.FileName).ToLowerInvariant();

        var name = new TextBlock { Text = file.FileName, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
        ToolTipService.SetToolTip(name, file.FileName);
        var sub = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };

        // The buttons of a file that is here (open + one more) and the bar of one being downloaded —
        // only one of the two is shown at a time.
        var action = GlassWindow.SecondaryButton(string.Empty);
        action.Padding = new Thickness(10, 0, 10, 0);
        action.MinHeight = 28;

        var more = GlassWindow.SecondaryButton("⋯");
        more.MinWidth = 30;
        more.MinHeight = 28;
        more.Padding = new Thickness(6, 0, 6, 0);
        more.Margin = new Thickness(6, 0, 0, 0);
        ToolTipService.SetToolTip(more, "บันทึกเป็น… · เปิดโฟลเดอร์ · ดาวน์โหลดใหม่");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(action);
        buttons.Children.Add(more);

        var stop = GlassWindow.SecondaryButton("✕");
        stop.MinWidth = 28;
        stop.MinHeight = 24;
        stop.Padding = new Thickness(4, 0, 4, 0);
        stop.Margin = new Thickness(8, 0, 0, 0);
        ToolTipService.SetToolTip(stop, "ยกเลิกการดาวน์โหลด");
        // Two star columns split the bar by progress; done starts empty.
        var done = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
        var left = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        var bar = new Grid { Height = 5, VerticalAlignment = VerticalAlignment.Center };
        bar.ColumnDefinitions.Add(done);
        bar.ColumnDefinitions.Add(left);
        var track = new Border
        {
            Background = Arctic.Brush("Hairline"), CornerRadius = new CornerRadius(3),
        };
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track);
        bar.Children.Add(new Border { Background = Arctic.Brush("Accent"), CornerRadius = new CornerRadius(3) });
        var progress = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(stop, Dock.Right);
        progress.Children.Add(stop);
        progress.Children.Add(bar);

        var text = new StackPanel();
        text.Children.Add(name);
        text.Children.Add(sub);
        text.Children.Add(progress);
        text.Children.Add(buttons);
        var body = new Border
        {
            Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(4, 3, 4, 3),
            Child = text,
        };

        void Refresh()
        {
            var status = OnlineServices.CourseFiles()?.StatusOf(request) ?? new CourseFileStatus(CourseFileState.Idle, 0, null);
            // Only one of the two is shown: the progress bar while downloading, the buttons
            // otherwise.
            var coming = status.State == CourseFileState.Downloading;
            progress.Visibility = coming ? Visibility.Visible : Visibility.Collapsed;
            buttons.Visibility = coming ? Visibility.Collapsed : Visibility.Visible;
            more.Visibility = canUse ? Visibility.Visible : Visibility.Collapsed;
            // Each part is held at 0.001 or more, so a zero part stays out of sight. At 0.3 the
            // columns are 0.3* and 0.7*, and the accent fills 30%.
            done.Width = new GridLength(Math.Max(status.Progress, 0.001), GridUnitType.Star);
            left.Width = new GridLength(Math.Max(1 - status.Progress, 0.001), GridUnitType.Star);
            sub.Foreground = status.State switch
            {
                CourseFileState.Here => Arctic.Brush("Success"),
                CourseFileState.Failed => Arctic.Brush("Danger"),
                _ => Arctic.Brush("Muted"),
            };
            sub.Text = !canUse
                ? file.SizeLabel + " · ลงทะเบียนคอร์สก่อนเพื่อโหลดไฟล์นี้"
                : status.State switch
                {
                    CourseFileState.Downloading => $"กำลังดาวน์โหลด {status.Progress:P0} · จาก {file.SizeLabel}",
                    CourseFileState.Here => "✓ อยู่ในเครื่องแล้ว · " + file.SizeLabel,
                    CourseFileState.Failed => status.Error ?? "ดาวน์โหลดไม่สำเร็จ",
                    _ => file.SizeLabel,
                };
            // Failed always offers a retry. Otherwise the label follows the file kind, with a
            // saved file of other kinds opening its folder.
            action.Content = status.State == CourseFileState.Failed ? "ลองอีกครั้ง"
                : kind switch
                {
                    ".ifc" => "โหลดเข้าโมเดล",
                    ".rvt" or ".dwg" => "เปิดใน Revit",
                    _ => status.State == CourseFileState.Here ? "เปิดโฟลเดอร์" : "ดาวน์โหลด",
                };
            action.IsEnabled = canUse;
        }

        action.Click += (_, _) => OpenCourseFile(request);
        stop.Click += (_, _) => OnlineServices.CourseFiles()?.Cancel(request.Key);
        more.Click += (_, _) =>
        {
            var files = OnlineServices.CourseFiles();
            var saved = files is not null && files.StatusOf(request).State == CourseFileState.Here;
            var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var saveAs = new MenuItem { Header = "บันทึกเป็น…" };
            saveAs.Click += (_, _) => SaveCourseFileAs(request);
            menu.Items.Add(saveAs);
            // Opening the folder and downloading again only make sense for a file already saved.
            if (saved)
            {
                var folder = new MenuItem { Header = "เปิดโฟลเดอร์" };
                folder.Click += (_, _) => OnlineServices.CourseFiles()?.ShowInFolder(request);
                var again = new MenuItem { Header = "ดาวน์โหลดใหม่" };
                again.Click += (_, _) => OpenCourseFile(request, again: true);
                menu.Items.Add(folder);
                menu.Items.Add(again);
            }
            menu.IsOpen = true;
        };
        // Keeps one delegate so the same handler can be removed; it moves Refresh onto the row's
        // thread.
        Action progressChanged = () =>
        {
            if (body.Dispatcher.CheckAccess()) Refresh();
            else body.Dispatcher.InvokeAsync(Refresh);
        };
        body.Loaded += (_, _) =>
        {
            var files = Files();
            if (files is not null)
            {
                // Loaded can fire more than once. Removing first keeps a reloaded row from
                // subscribing twice.
                files.Changed -= progressChanged;
                files.Changed += progressChanged;
            }
            Refresh();
        };
        // Rows dropped by Render stop listening, so they are not refreshed after they are gone.
        body.Unloaded += (_, _) =>
        {
            if (OnlineServices.CourseFiles() is { } files) files.Changed -= progressChanged;
        };

        Refresh();
        return body;
    }

    // A link opens in the user's browser — the window stays as it is.
    private static void OpenInBrowser(string address)
    {
        // Only http and https addresses are handed to the shell; anything else is ignored.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https")) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private static void Choose(int lessonId)
    {
        var course = _course;
        if (course is null) return;
        course.Choose(lessonId);
        Render();
        _ = Navigate(course.VideoAddress(null));
    }

    // Asks the page to seek the player to the second given.
    private static void Seek(int seconds)
    {
        var core = _view?.CoreWebView2;
        // The page takes {"seek":N}, N in whole seconds.
        if (core is not null) core.PostWebMessageAsJson($"{{\"seek\":{seconds}}}");
    }

    // The window's listing: the course (its lessons with their check marks, its documents, the
    // step-over buttons below), or a library video (a title and its files).
    private static void Render()
    {
        // Messages can arrive after the window closed; without a window there is nothing to draw.
        if (_frame is not { } frame) return;

        if (_course is { } course)
        {
            // The footer buttons are built fresh on each Render, and they capture this course.
            frame.SetTitles(course.Current.Title,
                $"คอร์ส: {course.Outline.Title} · {course.Position}");
            frame.SetListContent(VideoPlayerFrame.CourseList(course, Choose));
            frame.SetInfo(VideoPlayerFrame.CourseInfo(course));
            // The topic documents and files of the course.
            frame.SetSideContent(VideoPlayerFrame.DocsPanel(course, OpenTopic, CourseFileRow));
            // The open topic sheet's tree is refreshed too.
            if (frame.SheetOpen) frame.SetSheetTree(VideoPlayerFrame.DocTree(course.Outline.Docs, _topic, OpenTopic));

            var back = GlassWindow.SecondaryButton("◀  บทก่อน");
            back.IsEnabled = course.Previous is not null;
            back.Click += (_, _) => { if (course.Previous is { } previous) Choose(previous.Id); };

            var done = GlassWindow.SecondaryButton(
                course.IsDone(course.Current.Id) ? "✓  เรียนจบแล้ว" : "✓  เรียนจบบทนี้");
            // Disabled once the lesson is marked, or when it cannot be watched.
            done.IsEnabled = !course.IsDone(course.Current.Id) && course.Current.CanWatch;
            done.Click += async (_, _) =>
            {
                // Disabled at once so a second click cannot send the mark twice while it is saved.
                done.IsEnabled = false;
                var failure = await course.MarkDoneAsync();
                if (failure is not null)
                    MessageBox.Show(IntPtr.Zero, MessageKind.Failed, "OBTALIX ออนไลน์", "บันทึกไม่สำเร็จ", failure);
                // Runs on failure too: the buttons are rebuilt from the course's state.
                Render();   // keeps the sheet tree in step with the new mark
            };

            var next = GlassWindow.PrimaryButton("บทถัดไป  ▶");
            // Enter in the window does not press next.
            next.IsDefault = false;
            next.IsEnabled = course.Next is not null;
            next.Click += (_, _) => { if (course.Next is { } item) Choose(item.Id); };

            frame.SetFooter([back], [done, next]);
            return;
        }

        if (_video is { } video)
        {
            frame.SetTitles(video.Title,
                "คลังวิดีโอ" + (video.Software.Length > 0 ? " · " + video.Software : string.Empty) +
                (video.Duration is null ? string.Empty : " · " + video.Duration));
            frame.SetListContent(VideoPlayerFrame.LibraryList(video, Seek, FileRow));
            frame.SetInfo(null);             // no course: the caption already names the video and software
            frame.SetSideContent(null);      // no course documents for a library video
            frame.CloseSheet();              // no topic sheet for a library video
            frame.SetFooter([], []);         // single video: no step-over buttons
        }
    }

    // One downloadable file: IFC loads into the open model, RVT and DWG open in Revit, anything else is saved.
    private static UIElement FileRow(VideoFileInfo file)
    {
        var button = GlassWindow.SecondaryButton(
            Path.GetExtension(file.FileName).ToLowerInvariant() switch
            {
                ".ifc" => "โหลดเข้าโมเดล",
                ".rvt" or ".dwg" => "เปิดใน Revit",
                _ => "บันทึก",
            });
        button.IsEnabled = file.CanDownload;
        ToolTipService.SetToolTip(button, file.CanDownload ? null : "เข้าสู่ระบบหรือลงทะเบียนก่อนเพื่อโหลดไฟล์นี้");
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 6, 0, 0);
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            var videos = OnlineServices.ExistingVideos;
            // With no videos session the button stays disabled.
            if (videos is null) return;                  // no videos session to load with
            await videos.LoadFileAsync(file);
            if (videos.Message is { } refusal)
                MessageBox.Show(IntPtr.Zero, MessageKind.Failed, "ไฟล์ประกอบ", file.FileName, refusal);
            button.IsEnabled = true;
        };

        var text = new StackPanel();
        var main = new TextBlock { Text = file.FileName, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
        ToolTipService.SetToolTip(main, file.FileName);
        text.Children.Add(main);
        text.Children.Add(new TextBlock { Text = file.SizeLabel, FontSize = 11.5, Foreground = Arctic.Brush("Muted") });
        text.Children.Add(button);
        return new Border
        {
            Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(4, 3, 4, 3),
            Child = text,
        };
    }

    // ---- corner mode: the window parks small in a corner of the Revit window's monitor --------
    // Turning it off puts the window back where it was left.
    private static void SetCorner(bool on)
    {
        if (_frame is not { } frame) return;
        var window = frame.Window;
        // IsCorner still names the mode being left, so its place is kept before the switch.
        Remember();                       // the place and size just left are where it belongs
        // A maximised or minimised window would ignore the Left, Top, Width and Height set by
        // Place.
        if (window.WindowState != WindowState.Normal) window.WindowState = WindowState.Normal;
        frame.SetCorner(on);
        // The corner is taken from the Revit window, or from the whole virtual screen when that is
        // unknown.
        if (on) Place(window, _layout.Corner, LessonWindow.Corner(RevitRect(window) ?? Screen()));
        else Place(window, _layout.Normal, Middle(window));
        SaveLayout();
    }

    // Keeps the window's current place and size as the normal or the corner one.
    private static void Remember()
    {
        if (_frame is not { } frame) return;
        // A maximised or minimised window keeps its normal place only in RestoreBounds.
        var bounds = frame.Window.WindowState == WindowState.Normal
            ? new Rect(frame.Window.Left, frame.Window.Top, frame.Window.Width, frame.Window.Height)
            : frame.Window.RestoreBounds;
        // An empty rectangle has no place to keep, so the previous one stays.
        if (bounds.IsEmpty) return;
        var place = new WindowRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        _layout = frame.IsCorner ? _layout with { Corner = place } : _layout with { Normal = place };
    }

    // Where to put the window: the place it was last left, brought back if it lies off the screen.
    private static void Place(Window window, WindowRect saved, WindowRect fallback)
    {
        // Fit is given the saved place, the screen and a default. A saved place off the virtual
        // screen is brought back, and a missing one takes the default.
        var r = LessonWindow.Fit(saved, Screen(), fallback);
        window.Left = r.X;
        window.Top = r.Y;
        window.Width = r.Width;
        window.Height = r.Height;
    }

    // The whole virtual screen, in window units.
    private static WindowRect Screen() => new(
        SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

    // The window in the middle of the Revit window — or of the main monitor's work area.
    private static WindowRect Middle(Window window)
    {
        var rect = RevitRect(window) ?? new WindowRect(
            SystemParameters.WorkArea.X, SystemParameters.WorkArea.Y,
            SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        // Up to 1100 by 700, with a 20-unit margin on each side. For a 1920 by 1040 area it is
        // 1100 by 700 at +410, +170; for a 1000-wide area it is 960 wide.
        var width = Math.Min(1100, rect.Width - 40);
        var height = Math.Min(700, rect.Height - 40);
        return new WindowRect(rect.X + (rect.Width - width) / 2, rect.Y + (rect.Height - height) / 2, width, height);
    }

    // The Revit window's bounds in the units a window's Left/Top/Width/Height are set in
    // (its physical pixels scaled by the monitor's DPI).
    private static WindowRect? RevitRect(Window window)
    {
        // With no owner, or a failed call, callers use the screen or the work area instead.
        if (_owner == IntPtr.Zero || !GetWindowRect(_owner, out var r)) return null;
        var dpi = System.Windows.Media.Matrix.Identity;
        var transform = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice;
        if (transform.HasValue) dpi = transform.Value;
        // Before the window is shown there is no composition target, so the transform stays
        // identity and the DPI is read instead.
        if (dpi.IsIdentity)
        {
            var scale = System.Windows.Media.VisualTreeHelper.GetDpi(window);          // monitors routinely scale
            // At 150% the scale is 1.5, so 1500 physical pixels become 1000 window units.
            dpi = new System.Windows.Media.Matrix(1 / scale.DpiScaleX, 0, 0, 1 / scale.DpiScaleY, 0, 0);
        }
        var tl = dpi.Transform(new Point(r.Left, r.Top));
        var br = dpi.Transform(new Point(r.Right, r.Bottom));
        return new WindowRect(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
    }

    // The window's remembered state; absent or unreadable is empty (a window that was never placed).
    private static LessonWindowLayout ReadLayout()
    {
        try
        {
            // FromJson is given null when no file exists yet.
            return LessonWindowLayout.FromJson(File.Exists(LayoutFile) ? File.ReadAllText(LayoutFile) : null);
        }
        catch (IOException)
        {
            return new LessonWindowLayout(null, null, false);
        }
    }

    private static void SaveLayout()
    {
        try
        {
            // The OBTALIX\Revit folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile)!);
            File.WriteAllText(LayoutFile, _layout.ToJson());
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // Failing to save the place is logged only; the window goes on as it is.
            Log.Warning(caught, "Video window: could not keep the window's place");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    private struct NativeRect { public int Left, Top, Right, Bottom; }
}
