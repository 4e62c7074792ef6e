/*
 * Hosts one modeless WebView2 lesson window owned by Revit, kept in static fields so each call to
 * Show reuses it while it is open. Show either points the open window at a new page or builds a
 * frame, wires its toolbar events, places it from the saved layout, and starts the browser in the
 * background through StartAsync. The layout in _layout is read from a JSON file when a window is
 * built, updated by Remember when switching between normal and corner views and on closing, and
 * written back by SaveLayout after each change. The video-only and corner views work by injecting
 * VideoOnlyScript, and the lesson list is read from the page by OutlineScript and shown in a panel
 * owned by the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Obtalix.Core.Online;
using Obtalix.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// Plays a lesson video inside Revit. A modeless window next to Revit rather
/// than a dialog over it: the model stays visible and workable while the
/// video plays. One window, so opening a second lesson replaces the
/// first instead of stacking.
/// </summary>
public static class LessonPlayerWindow
{
    /// <summary>
    /// A JavaScript function expression that is not called here: ApplyVideoOnly appends "(true)" or
    /// "(false)" to run it. It finds the video stage, tags it, adds the style sheet only once
    /// (checked by its id), and toggles a class on every ancestor up to the root. Those ancestors
    /// lose transforms and filters, which would otherwise make the fixed-position stage fill the
    /// ancestor instead of the viewport. It returns false when the page has no stage, so the caller
    /// learns whether a video exists.
    /// </summary>
    private const string VideoOnlyScript =
        "(function (on) {\n" +
        "  var stage = document.querySelector('.stage') || document.querySelector('.vd-stage');\n" +
        "  if (!stage) return false;\n" +
        "  stage.classList.add('kh-vo-stage');\n" +
        "  if (!document.getElementById('kh-video-only')) {\n" +
        "    var s = document.createElement('style');\n" +
        "    s.id = 'kh-video-only';\n" +
        "    s.textContent =\n" +
        "      'html.kh-vo,html.kh-vo body{overflow:hidden!important}' +\n" +
        "      'html.kh-vo .kh-vo-up{transform:none!important;filter:none!important;backdrop-filter:none!important;contain:none!important;will-change:auto!important}' +\n" +
        "      'html.kh-vo .kh-vo-stage{position:fixed!important;inset:0!important;width:100vw!important;height:100vh!important;max-width:none!important;' +\n" +
        "      'margin:0!important;padding:0!important;border-radius:0!important;aspect-ratio:auto!important;background:#000!important;box-shadow:none!important;z-index:2147483646!important}' +\n" +
        "      'html.kh-vo .kh-vo-stage iframe,html.kh-vo .kh-vo-stage video{position:absolute!important;inset:0!important;width:100%!important;height:100%!important;max-width:none!important;border:0!important;border-radius:0!important}' +\n" +
        "      'html.kh-vo .kh-vo-stage .lesson-chip,html.kh-vo .kh-vo-stage .lwd-intro,html.kh-vo .kh-vo-stage::before,' +\n" +
        "      'html.kh-vo .kh-vo-stage .vd-resume,html.kh-vo .kh-vo-stage .vd-next{display:none!important}';\n" +
        "    document.head.appendChild(s);\n" +
        "  }\n" +
        "  for (var e = stage.parentElement; e && e !== document.documentElement; e = e.parentElement) e.classList.toggle('kh-vo-up', on);\n" +
        "  document.documentElement.classList.toggle('kh-vo', on);\n" +
        "  return true;\n" +
        "})";

    /// <summary>
    /// Unlike VideoOnlyScript, this runs immediately and returns {pct, sections:[{title,
    /// lessons}]}. pct falls back to 0 when the element is missing or not a number. A lesson counts
    /// as done when its icon markup contains '--green', and href holds the resolved absolute link
    /// only when the row has an href attribute. Without a sidebar it returns null, which
    /// ExecuteScriptAsync hands back as the JSON text null.
    /// </summary>
    private const string OutlineScript =
        "(function () {\n" +
        "  var aside = document.querySelector('.pl-left');\n" +
        "  if (!aside) return null;\n" +
        "  var pct = parseInt(((document.getElementById('pct') || {}).textContent || '0'), 10) || 0;\n" +
        "  var sections = [];\n" +
        "  aside.querySelectorAll('details.pl-sec').forEach(function (d) {\n" +
        "    var name = d.querySelector('summary span');\n" +
        "    var lessons = [];\n" +
        "    d.querySelectorAll('.lrow').forEach(function (r) {\n" +
        "      var ico = r.querySelector('.ico');\n" +
        "      var title = r.querySelector('.ltitle');\n" +
        "      var dur = r.querySelector('.dur');\n" +
        "      lessons.push({\n" +
        "        title: (title ? title.textContent : '').replace(/\\s+/g, ' ').trim(),\n" +
        "        dur: (dur ? dur.textContent : '').trim(),\n" +
        "        href: r.getAttribute('href') ? r.href : null,\n" +
        "        done: !!(ico && ico.innerHTML.indexOf('--green') >= 0),\n" +
        "        active: r.classList.contains('active'),\n" +
        "        locked: r.classList.contains('locked')\n" +
        "      });\n" +
        "    });\n" +
        "    sections.push({ title: name ? name.textContent.trim() : '', lessons: lessons });\n" +
        "  });\n" +
        "  return { pct: pct, sections: sections };\n" +
        "})()";

    /// <summary>
    /// The open lesson list, or null. Only the panel's own Closed handler clears it, which lets
    /// ShowLessons work as a toggle.
    /// </summary>
    private static LessonListPanel? _panel;
    /// <summary>
    /// _frame and _view are set together when a window is built and cleared together in Closed;
    /// Show reuses the window only while both are set.
    /// </summary>
    private static LessonFrame? _frame;
    private static WebView2? _view;
    /// <summary>
    /// Revit's window handle, used to size and place the window against Revit.
    /// </summary>
    private static IntPtr _owner;

    public static void Show(
        Uri page,
        IntPtr owner,
        Action<Uri> openInBrowser,
        bool corner = false)
    {
        // Reuse path: the page changes in place and the window comes forward, and corner mode is
        // switched only when the requested mode differs.
        if (_frame != null && _view != null)
        {
            if (_frame.IsCorner != corner)
            {
                SetCorner(corner);
            }

            // CoreWebView2 stays null while StartAsync is still initializing; in that case the
            // page is handed to Source instead.
            var loaded = _view.CoreWebView2;
            if (loaded != null)
            {
                loaded.Navigate(page.AbsoluteUri);
            }
            else
            {
                _view.Source = page;
            }

            if (_frame.Window.WindowState == WindowState.Minimized)
            {
                _frame.Window.WindowState = WindowState.Normal;
            }

            _frame.Window.Activate();
            return;
        }

        // The layout file is read only when a new window is built, not on reuse.
        _owner = owner;
        _layout = ReadLayout();

        var frame = new LessonFrame(owner);
        var view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
        frame.Content = view;
        _frame = frame;
        _view = view;

        // The saved normal place is used if LessonWindow.Fit accepts it against the screen;
        // otherwise the window is centred on Revit.
        Place(frame.Window, _layout.Normal, Middle(frame.Window));

        frame.Back += () => { if (view.CanGoBack) view.GoBack(); };
        frame.Forward += () => { if (view.CanGoForward) view.GoForward(); };
        frame.Reload += () => view.Reload();
        // Opens the page currently shown, which may differ from the one first requested; before
        // the first navigation sets Source this does nothing.
        frame.OpenInBrowser += () => { var here = view.Source; if (here != null) openInBrowser(here); };

        frame.ToggleVideo += () =>
        {
            // The flag is flipped and saved even in the corner, where ApplyVideoOnly shows the
            // video alone regardless, so the choice takes effect once the window leaves the
            // corner.
            _layout = _layout with { VideoOnly = !_layout.VideoOnly };
            _ = ApplyVideoOnly();
            SaveLayout();
        };

        frame.ToggleCorner += () => SetCorner(!frame.IsCorner);

        // Closes an open list; otherwise reads the outline and shows the panel.
        frame.ShowLessons += () =>
        {
            if (_panel != null)
            {
                _panel.Close();
            }
            else
            {
                _ = ShowOutlineAsync();
            }
        };

        // Closing runs while the window still has its real bounds, so Remember records them here
        // and Closed writes them to disk afterwards.
        frame.Window.Closing += (_, _) =>
        {
            _panel?.Close();
            Remember();
        };

        frame.Window.Closed += (_, _) =>
        {
            SaveLayout();
            // Clearing the statics makes the next Show build a fresh window.
            _frame = null;
            _view = null;
            view.Dispose();
        };

        frame.Window.Show();

        // Applied before the page loads, so it does not play full-size first
        // and shrink afterwards.
        if (corner)
        {
            SetCorner(true);
        }

        // Not awaited: Show returns while the browser starts, and StartAsync reports its own
        // failures.
        StartAsync(view, frame, page);
    }

    /// <summary>
    /// Initializes the browser in the shared environment from WebSession, hooks the page events to
    /// the frame's header and buttons, and then navigates to the first page. If starting fails, the
    /// error is logged and shown, and the window is closed, which runs the Closed cleanup in Show.
    /// </summary>
    private static async Task StartAsync(WebView2 view, LessonFrame frame, Uri page)
    {
        try
        {
            Log.Information(
                "Player: WebView2 {Version} · runtime {Runtime}",
                typeof(CoreWebView2Environment).Assembly.GetName().Version,
                CoreWebView2Environment.GetAvailableBrowserVersionString());

            var environment = await WebSession.EnvironmentAsync();
            await view.EnsureCoreWebView2Async(environment);
            var web = view.CoreWebView2;
            WebSession.Prepare(web);

            web.NavigationStarting += (_, e) =>
            {
                Log.Information("Player: navigating {Uri}", e.Uri);
                frame.SetLoading(true);
            };

            web.NavigationCompleted += (_, e) =>
            {
                frame.SetLoading(false);
                frame.SetNavigation(view.CanGoBack, view.CanGoForward);
                if (!e.IsSuccess)
                {
                    Log.Warning("Player: {Uri} did not load ({Status})", web.Source, e.WebErrorStatus);
                }
            };

            // Reapplied on each new document, because the injected style and classes live in the
            // page and are gone after a navigation.
            web.DOMContentLoaded += (_, _) => _ = ApplyVideoOnly();
            web.DocumentTitleChanged += (_, _) =>
            {
                var (course, lesson) = LessonWindow.Titles(web.DocumentTitle);
                frame.SetTitles(course, lesson);
            };
            web.HistoryChanged += (_, _) => frame.SetNavigation(view.CanGoBack, view.CanGoForward);

            web.ProcessFailed += (_, e) =>
            {
                Log.Warning("Player: browser process failed {Kind} {Reason}", e.ProcessFailedKind, e.Reason);
            };

            // A link that opens a new window is shown in this window instead:
            // it has nowhere else to go.
            web.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                web.Navigate(e.Uri);
            };

            web.Navigate(page.AbsoluteUri);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Player: WebView2 did not start");
            // The message has no owner, because the lesson window is closed right after it.
            MessageWindow.Show(
                IntPtr.Zero,
                MessageKind.Failed,
                "OBTALIX ออนไลน์",
                "เปิดหน้าบทเรียนใน Revit ไม่ได้",
                ex.Message);

            frame.Window.Close();
        }
    }

    /// <summary>Closes the lesson window. Does nothing if the learner was not
    /// watching anything.</summary>
    public static void Close() => _frame?.Window.Close();

    /// <summary>
    /// Opens the lesson list as a panel ABOVE the window (owned by it, not
    /// dropped into it): the lesson stays full-size behind it, and the panel
    /// lines up with the window's body so the header over it is the window's own.
    /// </summary>
    private static async Task ShowOutlineAsync()
    {
        // Needs an open window, a started browser and a current address. The address is passed to
        // LessonOutline.FromJson together with the script result.
        if (_frame is not { } frame || _view?.CoreWebView2 is not { } web || _view.Source is not { } here)
        {
            return;
        }

        OutlineOf? outline = null;
        try
        {
            outline = LessonOutline.FromJson(await web.ExecuteScriptAsync(OutlineScript), here);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Player: could not read the lesson list");
        }

        if (outline is null)
        {
            // Nothing to pick from: show the whole page instead.
            ShowWholePage();
            return;
        }

        var window = frame.Window;
        // The panel's place comes from the window's current outer bounds and the whole virtual
        // screen, computed by LessonWindow.Panel.
        var anchor = LessonWindow.Panel(new WindowRect(
            window.Left,
            window.Top,
            window.ActualWidth,
            window.ActualHeight), Screen());

        var panel = new LessonListPanel(outline, window);
        panel.Choose += lesson => web.Navigate(lesson.AbsoluteUri);
        panel.OpenFullPage += ShowWholePage;
        panel.Window.Closed += (_, _) =>
        {
            // The reference check clears _panel only when this panel is still the current one, so
            // a panel that closes late cannot forget a newer one.
            if (ReferenceEquals(_panel, panel))
            {
                _panel = null;
            }
        };

        _panel = panel;
        panel.Show(anchor);
    }

    /// <summary>
    /// Back to the whole lesson page: out of video-only view and, if that was
    /// how it was shown, out of the corner window too.
    /// </summary>
    private static void ShowWholePage()
    {
        if (_frame is not { } frame)
        {
            return;
        }

        // Leaving the corner already reapplies the view inside SetCorner, so ApplyVideoOnly is
        // called directly only in the normal window.
        _layout = _layout with { VideoOnly = false };

        if (frame.IsCorner)
        {
            SetCorner(false);
        }
        else
        {
            _ = ApplyVideoOnly();
        }

        SaveLayout();
    }

    /// <summary>
    /// Makes the page's video open on the video alone. Reversible - CSS
    /// only changes how the page looks, so taking the mode back up restores it.
    /// </summary>
    private static async Task ApplyVideoOnly()
    {
        if (_frame is not { } frame || _view?.CoreWebView2 is not { } web)
        {
            return;
        }

        // The corner window is for having the lesson open alongside Revit, so
        // there the video fills the window rather than sitting beside text the
        // window has no room for.
        var on = frame.IsCorner || _layout.VideoOnly;

        try
        {
            // Example: in the corner with VideoOnly false, on is true, so the script runs as
            // (true). When a stage is found it returns true, and the frame is told that a video
            // exists and is shown alone.
            var found = await web.ExecuteScriptAsync(VideoOnlyScript + "(" + (on ? "true" : "false") + ")");
            // ExecuteScriptAsync returns JSON text, so a boolean result comes back as the string
            // "true".
            var hadVideo = found == "true";
            frame.SetVideo(hadVideo, hadVideo && on);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Player: could not switch the video-only view");
        }
    }

    /// <summary>
    /// Switches between the window and the small corner window. Restores
    /// first - a maximised window does not take a new size - then remembers
    /// where the window stood, so switching back returns it there.
    /// </summary>
    private static void SetCorner(bool on)
    {
        if (_frame is not { } frame)
        {
            return;
        }

        var window = frame.Window;

        // Remember runs before frame.SetCorner flips IsCorner, so the current bounds are stored
        // under the view being left rather than the one being entered.
        Remember();

        if (window.WindowState != WindowState.Normal)
        {
            window.WindowState = WindowState.Normal;
        }

        frame.SetCorner(on);

        if (on)
        {
            // The corner is anchored to Revit's window, or to the whole virtual screen when
            // Revit's bounds can't be read.
            Place(window, _layout.Corner, LessonWindow.Corner(RevitRect(window) ?? Screen()));
        }
        else
        {
            Place(window, _layout.Normal, Middle(window));
        }

        _ = ApplyVideoOnly();
        SaveLayout();
    }

    /// <summary>Takes note of where the window is now, as the place for the
    /// view it is showing (normal or corner).</summary>
    private static void Remember()
    {
        if (_frame is not { } frame)
        {
            return;
        }

        // When the window is maximised or minimised, Left, Top, Width and Height do not describe
        // its normal place, so RestoreBounds is used instead. RestoreBounds is Rect.Empty before
        // the window is shown, and that case is skipped.
        var bounds = frame.Window.WindowState == WindowState.Normal
            ? new Rect(frame.Window.Left, frame.Window.Top, frame.Window.Width, frame.Window.Height)
            : frame.Window.RestoreBounds;

        if (bounds.IsEmpty)
        {
            return;
        }

        var rect = new WindowRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);

        _layout = frame.IsCorner ? _layout with { Corner = rect } : _layout with { Normal = rect };
    }

    private static void Place(Window window, WindowRect? saved, WindowRect fallback)
    {
        // LessonWindow.Fit chooses between the saved rect and the fallback, checked against the
        // bounds of the virtual screen.
        var rect = LessonWindow.Fit(saved, Screen(), fallback);
        window.Left = rect.X;
        window.Top = rect.Y;
        window.Width = rect.Width;
        window.Height = rect.Height;
    }

    /// <summary>
    /// Spans all monitors rather than only the primary one, so places on other monitors are
    /// measured against the full desktop.
    /// </summary>
    private static WindowRect Screen() => new(
        SystemParameters.VirtualScreenLeft,
        SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth,
        SystemParameters.VirtualScreenHeight);

    /// <summary>Revit's own window, in the units WPF lays windows out in.</summary>
    private static WindowRect? RevitRect(Window window)
    {
        // Returns null when there is no owner handle or the call fails; callers then fall back to
        // the screen or the work area.
        if (_owner == IntPtr.Zero || !GetWindowRect(_owner, out var raw))
        {
            return null;
        }

        // GetWindowRect gives physical pixels; a WPF window is laid out in
        // 96-DPI units, so they are converted.
        var fromScreen = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;

        // A missing presentation source, or 100% scaling, leaves the identity matrix. The
        // monitor's DPI scale is then inverted instead: at 150%, a width of 1500 pixels becomes
        // 1000 units.
        if (fromScreen.IsIdentity)
        {
            var dpi = VisualTreeHelper.GetDpi(window);
            fromScreen = new Matrix(1 / dpi.DpiScaleX, 0, 0, 1 / dpi.DpiScaleY, 0, 0);
        }

        var topLeft = fromScreen.Transform(new Point(raw.Left, raw.Top));
        var bottomRight = fromScreen.Transform(new Point(raw.Right, raw.Bottom));

        // Width and height come from the two converted corners, so they are in the same units as
        // the position.
        return new WindowRect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
    }

    private static WindowRect Middle(Window window)
    {
        var anchor = RevitRect(window) ?? new WindowRect(
            SystemParameters.WorkArea.X,
            SystemParameters.WorkArea.Y,
            SystemParameters.WorkArea.Width,
            SystemParameters.WorkArea.Height);

        // The window is at most 1100 by 700, with at least 20 units spare on each side. For a 1920
        // by 1040 anchor it is 1100 by 700 at X+410, Y+170; a 900-wide anchor gives it a width of
        // 860.
        var width = Math.Min(1100d, anchor.Width - 40);
        var height = Math.Min(700d, anchor.Height - 40);

        var middle = new WindowRect(
            anchor.X + ((anchor.Width - width) / 2),
            anchor.Y + ((anchor.Height - height) / 2),
            width,
            height);

        return middle;
    }

    #region Window layout

    /// <summary>
    /// Kept per user under the roaming profile, next to the licence file.
    /// </summary>
    private static readonly string LayoutFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX",
        "Revit",
        "lesson-window.json");

    /// <summary>
    /// No saved places and video-only off until ReadLayout replaces this.
    /// </summary>
    private static LessonWindowLayout _layout = new(null, null, false);

    /// <summary>
    /// A missing file passes null to FromJson; a read error gives the same empty layout.
    /// </summary>
    private static LessonWindowLayout ReadLayout()
    {
        try
        {
            return LessonWindowLayout.FromJson(
                System.IO.File.Exists(LayoutFile) ? System.IO.File.ReadAllText(LayoutFile) : null);
        }
        catch (System.IO.IOException)
        {
            return new LessonWindowLayout(null, null, false);
        }
    }

    /// <summary>
    /// Creates the folder on first save. A failed write is only logged, and the layout then lives
    /// on in memory for this session only.
    /// </summary>
    private static void SaveLayout()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LayoutFile)!);
            System.IO.File.WriteAllText(LayoutFile, _layout.ToJson());
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Player: could not keep the window's place");
        }
    }

    /// <summary>
    /// Sequential layout keeps the field order of the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returns false on failure, which RevitRect treats as having no Revit bounds.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    #endregion
}
