/*
 * Builds a borderless WPF lesson window whose custom top bar acts as the title bar, above a host
 * for caller-supplied content. The buttons do not handle their own logic: they either raise an
 * event (Back, Forward, Reload, OpenInBrowser, ToggleVideo, ToggleCorner, ShowLessons) or run a
 * window command. Callers push state back through SetTitles, SetNavigation, SetLoading, SetVideo
 * and SetCorner. The two flags, video on and corner on, are shared by those setters, and ShowSides
 * uses them to decide which of the tile, lesson button and video toggle appear. The constructor
 * ends by calling the setters once, so the bar starts in a defined state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using Obtalix.Core;
using Obtalix.Ui.Theme;
using Brush = System.Windows.Media.Brush;

namespace Obtalix.Ui;

public sealed class LessonFrame
{
    /// <summary>
    /// Caption height for the full bar. SetCorner swaps in SlimBarHeight and rebuilds the
    /// WindowChrome, so the drag area keeps matching the visible bar.
    /// </summary>
    const double BarHeight = 52;
    const double SlimBarHeight = 34;

    readonly Grid _bar;
    readonly TextBlock _main;
    readonly TextBlock _sub;
    readonly Border _tile;
    readonly Button _lessons;
    readonly Button _back;
    readonly Button _forward;
    readonly Button _video;
    readonly Button _corner;
    readonly Button _minimise;
    readonly Button _maximise;
    readonly Border _loading;
    readonly ContentControl _content;
    /// <summary>
    /// Only SetCorner writes _cornerOn and only SetVideo writes _videoOn. ShowSides, SetTitles and
    /// SetCorner read them.
    /// </summary>
    bool _cornerOn;
    bool _videoOn;

    const string BackIcon = "M15 5l-7 7 7 7";
    const string ForwardIcon = "M9 5l7 7-7 7";
    const string ReloadIcon = "M20 12a8 8 0 1 1-2.35-5.65 M20 4v5h-5";
    const string BrowserIcon = "M14 4h6v6 M20 4l-8.5 8.5 M18 14v6H4V6h6";
    const string VideoIcon = "M3 5h18v14H3z M10 9l5 3-5 3z";
    const string ListIcon = "M4 6h16 M4 12h16 M4 18h10";
    const string CornerIcon = "M3 4h18v16H3z M12 12h7v6h-7z";
    const string RestoreIcon = "M4 10V4h6 M20 14v6h-6 M4 4l6.5 6.5 M20 20l-6.5-6.5";

    /// <summary>
    /// owner is a native window handle, and 0 means the window is shown without an owner.
    /// </summary>
    public LessonFrame(nint owner)
    {
        _bar = new Grid();
        _main = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
        _sub = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        _content = new ContentControl { Focusable = false };

        Window = new Window
        {
            Title = "OBTALIX — บทเรียน",
            Width = 1100,
            Height = 700,
            MinWidth = 320,
            MinHeight = 200,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // The bar doubles as the caption: dragging and resize edges stay native.
        Arctic.Apply(Window);
        Window.Background = Arctic.Brush("Glass");
        // The chrome's caption height must equal _bar.Height, or the draggable strip would extend
        // past the bar or stop short of it.
        WindowChrome.SetWindowChrome(Window, Chrome(BarHeight));

        _tile = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Background = Arctic.Brush("Accent"), Margin = new Thickness(0, 0, 10, 0),
            Child = Icons.Shape(VideoIcon, 16, Arctic.Brush("OnAccent"), 1.6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _lessons = new Button
        {
            Style = Arctic.Style("Kh.Button.Primary"), MinWidth = 0, MinHeight = 0,
            Width = 32, Height = 30, Padding = new Thickness(0), Margin = new Thickness(0, 0, 10, 0),
            Content = Icons.Shape(ListIcon, 16, Arctic.Brush("OnAccent"), 1.9),
            ToolTip = "บทเรียน — รายการบทเรียนของคอร์สนี้",
            Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center,
        };
        // Every clickable control in the bar goes through Hit, because the whole bar lies inside
        // the chrome caption area.
        Hit(_lessons, "บทเรียน", () => ShowLessons?.Invoke());
        _sub.Foreground = Arctic.Brush("Muted");
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(_main);
        titles.Children.Add(_sub);
        // The null-conditional invokes make a click with no subscriber do nothing.
        _back = Tool(BackIcon, "ย้อนกลับ", () => Back?.Invoke());
        _forward = Tool(ForwardIcon, "ไปข้างหน้า", () => Forward?.Invoke());
        var back = new Border
        {
            Background = Arctic.Brush("Field"), BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(1),
            Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = Row(_back, _forward, Tool(ReloadIcon, "โหลดใหม่", () => Reload?.Invoke()),
                Tool(BrowserIcon, "เปิดในเบราว์เซอร์", () => OpenInBrowser?.Invoke())),
        };
        _video = Toggle("วิดีโอเต็ม", VideoIcon,
            "แสดงแต่วิดีโอเต็มหน้าต่าง — ซ่อนรายการบทเรียนและเอกสารประกอบ", () => ToggleVideo?.Invoke());
        _corner = Toggle("ย่อมุมจอ", CornerIcon,
            "ย่อเป็นจอวิดีโอเล็กที่มุม Revit — ทำงานตามได้เต็มจอ", () => ToggleCorner?.Invoke());
        // Set after Toggle because SetToggle never touches Margin, so this spacing survives the
        // later SetToggle calls from SetCorner.
        _corner.Margin = new Thickness(6, 0, 8, 0);
        _minimise = Caption("M6 12h12", "ย่อหน้าต่าง", () => SystemCommands.MinimizeWindow(Window));
        // Reads the current state on each click, so one button serves both maximise and restore.
        _maximise = Caption("M6 6h12v12H6z", "ขยาย / คืนขนาด", () =>
        {
            if (Window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(Window);
            else SystemCommands.MaximizeWindow(Window);
        });
        var close = GlassWindow.CloseButton("ปิดหน้าต่าง", 30);
        // The close button comes from GlassWindow, so its click wiring is added here rather than
        // through Caption.
        Hit(close, "ปิดหน้าต่าง", () => Window.Close());
        close.Margin = new Thickness(6, 0, 0, 0);

        _bar.Height = BarHeight;
        _bar.Background = Arctic.Brush("Header");
        // Auto, star, auto: the titles take whatever width is left and trim with an ellipsis as
        // the window narrows, while the brand and tools keep their full size.
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var brand = Row(_tile, _lessons);
        brand.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(titles, 1);
        var tools = Row(back, _video, _corner, _minimise, _maximise, close);
        tools.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(tools, 2);
        // brand gets no column call, so it stays in column 0.
        _bar.Children.Add(brand);
        _bar.Children.Add(titles);
        _bar.Children.Add(tools);

        // Hidden rather than Collapsed keeps its 2 px reserved, so the content below does not jump
        // when SetLoading toggles it.
        _loading = new Border
        {
            Height = 2, Background = Arctic.Brush("Accent"),
            Visibility = Visibility.Hidden,
        };

        var top = new StackPanel();
        top.Children.Add(_bar);
        top.Children.Add(new Border { Height = 1, Background = Arctic.Brush("Hairline") });
        top.Children.Add(_loading);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // Added last, so the DockPanel's default last-child fill gives the content all the space
        // under the top stack.
        root.Children.Add(_content);

        Window.Content = new Border { BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), Child = root };
        // Assigning a native owner ties this window to that window, which keeps it above the owner
        // even with ShowInTaskbar off.
        if (owner != 0)
            new System.Windows.Interop.WindowInteropHelper(Window) { Owner = owner };
        // These calls must come after every control exists, since each setter touches several of
        // them.
        SetTitles("บทเรียน", null);
        SetNavigation(canBack: false, canForward: false);
        SetVideo(available: false, on: false);
    }

    public Window Window { get; }

    public object? Content { get => _content.Content; set => _content.Content = value; }

    public event Action? Back;
    public event Action? Forward;
    public event Action? Reload;
    public event Action? OpenInBrowser;
    public event Action? ToggleVideo;
    public event Action? ToggleCorner;
    public event Action? ShowLessons;

    /// <summary>
    /// Reflects only the last SetCorner call, and does not track window size.
    /// </summary>
    public bool IsCorner => _cornerOn;

    public void SetTitles(string main, string? sub)
    {
        _main.Text = main;
        _main.ToolTip = main;
        _sub.Text = sub ?? string.Empty;
        // A null sub collapses the second line. In corner mode it stays collapsed whatever the
        // text.
        _sub.Visibility = sub == null || _cornerOn ? Visibility.Collapsed : Visibility.Visible;
        // The window title follows the main title, with a fixed prefix.
        Window.Title = "OBTALIX — " + main;
    }

    public void SetNavigation(bool canBack, bool canForward)
    {
        // Tool's IsEnabledChanged handler dims a disabled arrow to 0.35 opacity.
        _back.IsEnabled = canBack;
        _forward.IsEnabled = canForward;
    }

    public void SetLoading(bool loading) =>
        _loading.Visibility = loading ? Visibility.Visible : Visibility.Hidden;

    public void SetVideo(bool available, bool on)
    {
        // The flag is stored even when available is false, and ShowSides still uses it for
        // visibility.
        _videoOn = on;
        _video.IsEnabled = available;
        _video.ToolTip = available
            ? "แสดงแต่วิดีโอเต็มหน้าต่าง — ซ่อนรายการบทเรียนและเอกสารประกอบ"
            : "หน้านี้ไม่มีวิดีโอ";
        ShowSides();
    }

    // While scoped to video or the corner, the lesson list button takes the tile's place
    // and the video toggle is hidden.
    void ShowSides()
    {
        // Example: SetVideo(true, true) with the corner off gives scoped = true, so the lesson
        // button shows and the tile and video toggle collapse; SetVideo(true, false) restores the
        // tile and toggle.
        var scoped = _videoOn || _cornerOn;
        _lessons.Visibility = scoped ? Visibility.Visible : Visibility.Collapsed;
        _tile.Visibility = scoped ? Visibility.Collapsed : Visibility.Visible;
        _video.Visibility = scoped ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetCorner(bool on)
    {
        _cornerOn = on;
        // The height is set before the chrome is rebuilt, because Chrome reads _bar.Height. With
        // on = true both become 34.
        _bar.Height = on ? SlimBarHeight : BarHeight;
        WindowChrome.SetWindowChrome(Window, Chrome(_bar.Height));
        ShowSides();
        // In corner mode the lesson button shrinks to 28×26 and its negative left margin pulls it
        // 4 px toward the edge, to fit the slimmer bar.
        _lessons.Width = on ? 28 : 32;
        _lessons.Height = on ? 26 : 30;
        _lessons.Margin = new Thickness(on ? -4 : 0, 0, on ? 8 : 10, 0);
        _minimise.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        _maximise.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        _main.FontSize = on ? 12 : 13.5;
        // Uses the current text length, so a subtitle hidden by corner mode returns when the
        // corner is turned off, provided its text is not empty.
        _sub.Visibility = on || _sub.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _corner.ToolTip = on ? "กลับเป็นหน้าต่างบทเรียนขนาดเดิม"
            : "ย่อเป็นจอวิดีโอเล็กที่มุม Revit — ทำงานตามได้เต็มจอ";
        // Passing a null label in corner mode leaves the toggle as the RestoreIcon alone, with the
        // narrower 7 px padding.
        SetToggle(_corner, on ? null : "ย่อมุมจอ", on ? RestoreIcon : CornerIcon, on: false);
    }

    /// <summary>
    /// The zero glass frame and disabled Aero caption buttons leave no system title controls. The 6
    /// px resize border keeps native edge resizing.
    /// </summary>
    static WindowChrome Chrome(double caption) => new WindowChrome
    {
        CaptionHeight = caption,
        ResizeBorderThickness = new Thickness(6),
        GlassFrameThickness = new Thickness(0),
        CornerRadius = new CornerRadius(0),
        UseAeroCaptionButtons = false,
    };

    /// <summary>
    /// Children are added in argument order, which sets their left-to-right order in the bar.
    /// </summary>
    static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    static Button Tool(string icon, string label, Action act)
    {
        var button = new Button
        {
            Style = Arctic.Style("Kh.Button.Icon"),
            Content = Icons.Shape(icon, 16, Arctic.Brush("Text"), 1.8),
            ToolTip = label,
            Width = 30, Height = 28,
        };
        Hit(button, label, act);
        // The opacity follows IsEnabled, which is how SetNavigation's state becomes visible.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.35;
        return button;
    }

    /// <summary>
    /// Unlike Tool, it adds no dimming handler, since the minimise and maximise buttons are never
    /// disabled here.
    /// </summary>
    static Button Caption(string icon, string label, Action act)
    {
        var button = new Button
        {
            Style = Arctic.Style("Kh.Button.Icon"),
            Content = Icons.Shape(icon, 16, Arctic.Brush("Muted"), 1.8),
            ToolTip = label, Width = 32, Height = 30, Margin = new Thickness(2, 0, 0, 0),
        };
        Hit(button, label, act);
        return button;
    }

    // Video / Corner read as discrete buttons at rest and fill in when engaged — so the
    // two stay distinguishable, and the active one is unmistakable.
    static Button Toggle(string text, string icon, string tip, Action act)
    {
        var button = new Button
        {
            Style = Arctic.Style("Kh.Button.Secondary"),
            MinWidth = 0, MinHeight = 30,
            Padding = new Thickness(10, 0, 12, 1),
            ToolTip = tip,
        };
        // SetToggle builds the content and reapplies the style, sizes and padding. Later calls
        // repeat this, so the look can change without recreating the button.
        SetToggle(button, text, icon, on: false);
        Hit(button, text, act);
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.45;
        return button;
    }

    // A null label renders the icon alone — the collapsed-to-corner state.
    static void SetToggle(Button button, string? text, string icon, bool on)
    {
        // on picks the accent tone and the primary style together, so the icon and label stay
        // readable on the filled background.
        Brush tone = Arctic.Brush(on ? "OnAccent" : "Text");
        var row = Row(Icons.Shape(icon, 15, tone, 1.7));
        if (text != null)
        {
            row.Children.Add(new TextBlock
            {
                Text = text, FontSize = 12.5, Foreground = tone,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // The content is rebuilt on every call rather than edited, so the icon and label always
        // match the latest arguments.
        button.Content = row;
        button.Style = Arctic.Style(on ? "Kh.Button.Primary" : "Kh.Button.Secondary");
        button.MinWidth = 0;
        button.MinHeight = 30;
        button.Padding = text == null ? new Thickness(7, 0, 7, 0) : new Thickness(10, 0, 12, 1);
    }

    static void Hit(Button button, string label, Action act)
    {
        // The automation name gives icon-only buttons a label for accessibility tools.
        AutomationProperties.SetName(button, label);
        // Without this, clicks on a control inside the caption area would go to the chrome as
        // window drags instead of reaching the button.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => act();
    }
}
