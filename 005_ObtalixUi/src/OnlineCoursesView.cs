/*
 * Builds the course-library page as WPF elements and keeps the surrounding window's footer in step
 * with it. Update rebuilds everything from the session's current state: a sign-in prompt, or an
 * optional warning banner followed by a highlighted latest course and rows for the others. Course
 * titles, thumbnails and ▶ buttons all funnel into Learn. Learn plays the course in the video
 * window when one was given; otherwise Open resolves the URL through the session and sends it to
 * the in-host opener if there is one, else to the browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.Parts;

namespace Obtalix.Ui;

internal sealed class OnlineCoursesView
{
    /// <summary>
    /// Source of state, messages, course lists and URL resolution (Link); it is read on every
    /// Update.
    /// </summary>
    private readonly CoursesSession _session;
    private readonly Action _toAccount;
    private readonly Action<Uri> _openInBrowser;
    /// <summary>
    /// Optional; when null, Open falls back to _openInBrowser. The bool is the corner flag passed
    /// through from Learn.
    /// </summary>
    private readonly Action<Uri, bool>? _openInRevit;
    /// <summary>
    /// When present it takes priority over both URL openers for every course click.
    /// </summary>
    private readonly IVideoWindow? _player;
    /// <summary>
    /// Single content host that stays inside Root; each Update swaps only its Content, so the
    /// scroll viewer itself is never replaced.
    /// </summary>
    private readonly ContentControl _body = new();

    /// <param name="openInRevit">
    /// เปิดหน้าคอร์สภายใน Revit — `corner` = เรียนต่อในจอเล็กมุม Revit.
    /// ถ้าไม่ส่งมา จะเปิดผ่าน openInBrowser แทน
    /// </param>
    /// <param name="player">
    /// หน้าต่างวิดีโอของ OBTALIX (C#) ในโปรเซส — ถ้ามี ชื่อคอร์ส / รูป / ▶ จะเล่นคอร์สในหน้าต่างนี้
    /// ส่วนฟุตเตอร์ "คอร์สทั้งหมด" ยังเปิดในเบราว์เซอร์
    /// </param>
    public OnlineCoursesView(CoursesSession session, Action toAccount, Action<Uri> openInBrowser,
        Action<Uri, bool>? openInRevit = null, IVideoWindow? player = null)
    {
        _player = player;
        _openInRevit = openInRevit;
        _session = session;
        _toAccount = toAccount;
        _openInBrowser = openInBrowser;
        Root = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public UIElement Root { get; }

    /// <summary>
    /// Call again whenever the session changes, because nothing here rebuilds the page on its own.
    /// The footer note mirrors the opener priority in Learn and Open: player first, then the
    /// in-host opener, then the browser. The "all courses" button always goes to the browser,
    /// whichever opener is set.
    /// </summary>
    public void Update(GlassWindow glass)
    {
        _body.Content = Page();

        var allUrl = _session.Link(_session.AllUrl);
        // The footer appears only when the session resolves AllUrl to a non-null Uri and the user
        // is not signed out; otherwise SetFooter(null) clears any earlier footer.
        if (allUrl != null && _session.State != LibraryState.SignedOut)
        {
            var all = GlassWindow.SecondaryButton("คอร์สทั้งหมดบนเว็บ");
            all.Click += delegate { _openInBrowser(allUrl); };
            glass.SetFooter(GlassWindow.Note(_player != null
                    ? "▶ หรือชื่อคอร์ส = เรียนในหน้าต่างวิดีโอของ OBTALIX"
                    : _openInRevit == null
                        ? "กดที่ชื่อหรือรูป = เปิดหน้าคอร์ส · ▶ = เรียนต่อ"
                        : "ชื่อหรือรูป = หน้าคอร์ส · ▶ = เรียนต่อในจอเล็กมุม Revit"),
                all);
        }
        else
        {
            glass.SetFooter(null);
        }
    }

    // ---- layout ------------------------------------------------------------

    private UIElement Page()
    {
        // A signed-out user sees only the centered prompt, whose button runs _toAccount. The
        // session message replaces the default text when it is set.
        if (_session.State == LibraryState.SignedOut)
            return Centered("เข้าสู่ระบบก่อนเพื่อดูคอร์สของคุณ",
                _session.Message ?? "คอร์สที่ลงทะเบียนบน courses.example จะอยู่ที่นี่ กดแล้วเรียนต่อในเบราว์เซอร์",
                "ไปที่แท็บบัญชี", _toAccount);

        var page = new StackPanel();
        // ข้อความจากเซสชัน (เช่น บัญชีที่ยังไม่ยืนยันอีเมล) — แสดงเป็นแบนเนอร์เตือน
        // แทนที่จะเป็นข้อความเงียบ ๆ ว่าไม่มีคอร์ส
        if (_session.Message != null)
        {
            page.Children.Add(OnlineLibraryView.Banner(_session.Message, warning: true));
            page.Children.Add(Gap(10));
        }

        // With no courses the page stops here. The note distinguishes a load still in progress
        // from an empty enrolment.
        if (_session.Courses.Count == 0)
        {
            page.Children.Add(GlassWindow.Note(_session.State == LibraryState.Loading
                ? "กำลังอ่านรายการจากเว็บ…"
                : "ยังไม่มีคอร์สที่ลงทะเบียน — ดูคอร์สได้ที่เว็บไซต์"));
            return page;
        }

        // Hero แยก "เรียนต่อ" ออกจาก list — สิ่งที่ผู้เรียนอยากเห็นก่อน
        var latest = _session.Latest;
        // Latest may be null even when courses exist; the heading of the remaining list then
        // changes so it does not read as "other courses".
        if (latest != null)
        {
            page.Children.Add(Label("เรียนล่าสุด", null));
            page.Children.Add(Hero(latest));
            page.Children.Add(Gap(14));
        }

        var rest = _session.Others;
        if (rest.Count > 0)
        {
            // The count badge shows rest.Count. The last row is flagged so it draws no bottom
            // divider.
            page.Children.Add(Label(latest == null ? "คอร์สของฉัน" : "คอร์สอื่น", rest.Count));
            for (var i = 0; i < rest.Count; i++)
                page.Children.Add(Row(rest[i], last: i == rest.Count - 1));
        }
        return page;
    }

    /// <summary>คอร์สล่าสุด — thumbnail ใหญ่ + progress bar, ปุ่ม "เรียนต่อ" เด่น.</summary>
    private Border Hero(EnrolledCourse course)
    {
        // Column 0 is fixed at the thumbnail width of 176; the details column takes the remaining
        // space.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var picture = Picture(course, 176, 99, 8);
        grid.Children.Add(picture);

        var details = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(Title(course, 14.5, wrap: true));
        details.Children.Add(Sub(course));
        details.Children.Add(Gap(8));
        details.Children.Add(Bar(course));

        // The resume button is docked right before the text is added, so the text, as the last
        // child, fills whatever space remains.
        var actionRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var resume = GlassWindow.PrimaryButton("▶  เรียนต่อ");
        // The resume action uses ResumeUrl with corner=true, unlike a title or picture click,
        // which uses CourseUrl with corner=false.
        resume.Click += delegate { Learn(course, course.ResumeUrl, corner: true); };
        DockPanel.SetDock(resume, Dock.Right);
        actionRow.Children.Add(resume);
        actionRow.Children.Add(new TextBlock
        {
            Text = $"{course.LessonsCompleted} / {course.LessonsCount} บท · {course.Progress}%",
            FontSize = 12,
            Foreground = Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        details.Children.Add(actionRow);
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        return new Border
        {
            Background = Arctic.Brush("Field"),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = grid,
        };
    }

    private Border Row(EnrolledCourse course, bool last)
    {
        // Right-docked children are added before the middle stack and stack inward from the edge:
        // ▶ button, then percentage, then title and subtitle filling the rest.
        var grid = new DockPanel();
        var picture = Picture(course, 64, 36, 6);
        picture.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(picture, Dock.Left);
        grid.Children.Add(picture);

        // Completed courses get no resume button. A 40-wide spacer keeps the percentage column
        // close to where it sits on other rows (button 34 plus margin 10).
        if (!course.Completed)
        {
            var resume = new Button
            {
                Content = "▶",
                Width = 34, Height = 34, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(2, 0, 0, 1),
                FontSize = 11,
                Style = Arctic.Style("Kh.Button.Primary"),
                ToolTip = course.NextLesson == null ? "เริ่มเรียน" : "เรียนต่อ: " + course.NextLesson,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            resume.Click += delegate { Learn(course, course.ResumeUrl, corner: true); };
            DockPanel.SetDock(resume, Dock.Right);
            grid.Children.Add(resume);
        }
        else
        {
            var spacer = new Border { Width = 40 };
            DockPanel.SetDock(spacer, Dock.Right);
            grid.Children.Add(spacer);
        }

        var percent = new TextBlock
        {
            Text = course.Progress + "%", FontSize = 12, Width = 40,
            TextAlignment = TextAlignment.Center,
            Foreground = course.Completed ? Arctic.Brush("Success") : Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(percent, Dock.Right);
        grid.Children.Add(percent);

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        middle.Children.Add(Title(course, 13, wrap: false));
        middle.Children.Add(Sub(course));
        grid.Children.Add(middle);

        return new Border
        {
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
            Padding = new Thickness(0, 8, 0, 8),
            Child = grid,
        };
    }

    // ---- shared parts ------------------------------------------------------

    private TextBlock Title(EnrolledCourse course, double size, bool wrap)
    {
        var text = new TextBlock
        {
            Text = course.Title,
            FontSize = size,
            FontWeight = FontWeights.Medium,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "เปิดหน้าคอร์ส",
        };
        text.MouseLeftButtonUp += delegate { Learn(course, course.CourseUrl, corner: false); };
        return text;
    }

    /// <summary>
    /// Subtitle cases: completed → finished text; no NextLesson → "no lessons yet"; no LastActivity
    /// → "start at: " plus lesson; otherwise "continue: " plus lesson.
    /// </summary>
    private static TextBlock Sub(EnrolledCourse course) => new()
    {
        Text = course.Completed
            ? "เรียนจบแล้ว"
            : course.NextLesson == null ? "ยังไม่มีบทเรียน" : (course.LastActivity == null ? "เริ่มที่: " : "ต่อ: ") + course.NextLesson,
        FontSize = 11.5,
        Foreground = course.Completed ? Arctic.Brush("Success") : Arctic.Brush("Muted"),
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, 2, 0, 0),
    };

    /// <summary>แถบความคืบหน้าแบบ ratio columns (ครบ + เหลือ) บนพื้นแถบเต็มความกว้าง.</summary>
    private static Grid Bar(EnrolledCourse course)
    {
        var bar = new Grid { Height = 5 };
        // Progress and its remainder become star weights, so Progress 30 gives 30* and 70* and the
        // fill covers 30% of the width. The 0.001 floor keeps each weight positive, so 0% or 100%
        // still gives a valid column, just a negligible one.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(course.Progress, 0.001), GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - course.Progress, 0.001), GridUnitType.Star) });

        var track = new Border { Background = Arctic.Brush("Hairline"), CornerRadius = new CornerRadius(3) };
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track);

        // No column is set, so the fill lands in column 0 only, while the track above spans both
        // columns.
        bar.Children.Add(new Border
        {
            Background = Arctic.Brush(course.Completed ? "Success" : "Accent"),
            CornerRadius = new CornerRadius(3),
        });
        return bar;
    }

    /// <summary>
    /// Thumbnail ของคอร์ส — รูปจาก URL ของเว็บ (ดู <see cref="RemoteImage"/>) หรือไอคอนแทนเมื่อไม่มีรูป
    /// ขนาดคงที่เสมอ มุมโค้งตัดขอบ กดแล้วเปิดหน้าคอร์ส
    /// </summary>
    private Border Picture(EnrolledCourse course, double width, double height, double radius)
    {
        // Fixed size regardless of content. Rows pass 64×36 and the hero passes 176×99.
        var picture = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Background = Arctic.Brush("SoftStrong"),
            ClipToBounds = true,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "เปิดหน้าคอร์ส",
            Child = RemoteImage(course.ThumbnailUrl, (int)(width * 2))
                ?? Icons.Shape("M3 5h18v14H3z M10 9l5 3-5 3z", Math.Min(height * 0.6, 28), Arctic.Brush("Accent"))
        }; // 2× = คมบนหน้าจอ DPI สูง
        picture.Loaded += delegate
        {
            // ClipToBounds clips only to the rectangle, so the rounded clip is needed to cut the
            // image corners to the border's radius.
            picture.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
        };
        picture.MouseLeftButtonUp += delegate { Learn(course, course.CourseUrl, corner: false); };
        return picture;
    }

    /// <summary>รูปจาก URL ของเว็บ (http/https เท่านั้น) ถอดรหัสตามความกว้างที่กำหนด; ใช้ไม่ได้ = null.</summary>
    internal static UIElement? RemoteImage(string? url, int decodeWidth)
    {
        // Only absolute http or https URLs are accepted; a null, relative or other-scheme value
        // returns null so the caller shows the icon.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // Setting DecodePixelWidth alone makes WPF scale the height to keep the aspect ratio.
            // UniformToFill then crops the image to the fixed frame.
            image.DecodePixelWidth = decodeWidth;
            image.EndInit();
            return new Image { Source = image, Stretch = Stretch.UniformToFill };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// เล่น/เรียนต่อคอร์ส — ถ้ามีหน้าต่างวิดีโอของ OBTALIX (C#) ในโปรเซส เล่นในนั้น
    /// ไม่งั้นเปิด URL ของคอร์ส
    /// </summary>
    private void Learn(EnrolledCourse course, string? url, bool corner)
    {
        // With a player present, url and corner are ignored and the course is identified only by
        // its Id.
        if (_player != null)
        {
            _player.PlayCourse(course.Id, false);
            return;
        }

        Open(url, corner);
    }

    private void Open(string? url, bool corner = false)
    {
        // Every outgoing course URL passes through the session; if it cannot resolve one, the
        // click does nothing.
        var target = _session.Link(url);
        if (target == null)
            return;

        if (_openInRevit != null)
        {
            _openInRevit(target, corner);
            return;
        }

        _openInBrowser(target);
    }

    private static UIElement Label(string text, int? count)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        line.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
        // A null count, as used for the hero heading, omits the badge entirely.
        if (count != null)
            line.Children.Add(new Border
            {
                Background = Arctic.Brush("Soft"), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 0, 8, 1),
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock { Text = count.ToString()!, FontSize = 12, Foreground = Arctic.Brush("Accent") },
            });
        return line;
    }

    /// <summary>
    /// Used for the signed-out state. MaxWidth 460 keeps the wrapped explanation to a readable
    /// width.
    /// </summary>
    private static UIElement Centered(string title, string text, string button, Action click)
    {
        var page = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
            MaxWidth = 460,
        };
        page.Children.Add(Icons.Shape("M3 5h18v14H3z M10 9l5 3-5 3z", 40, Arctic.Brush("Accent")));
        page.Children.Add(Gap(10));
        page.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center });
        page.Children.Add(Gap(6));
        page.Children.Add(new TextBlock { Text = text, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        page.Children.Add(Gap(16));

        var action = GlassWindow.PrimaryButton(button);
        action.HorizontalAlignment = HorizontalAlignment.Center;
        action.Click += delegate { click(); };
        page.Children.Add(action);
        return page;
    }
}
