using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Shell;
using Path = System.Windows.Shapes.Path;

namespace Obtalix.Ui.Theme;

/// <summary>
/// The shell every OBTALIX window wears: a header with the icon, title, subtitle and one tool, a
/// body, and a footer with a note on the left and the buttons on the right.
/// </summary>
/// <remarks>
/// The window is handed out through <see cref="Window"/>; callers show it themselves, modal or not.
/// </remarks>
public sealed class GlassWindow
{
    private const double HeaderHeight = 64;

    private readonly ContentControl _icon = new() { Focusable = false, Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _subtitle = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _foldNote = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), MaxWidth = 360 };
    private readonly ContentControl _tool = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly ContentControl _body = new() { Focusable = false };
    private readonly ContentControl _footerLeft = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    /// <param name="iconData">Path data on the 24×24 icon grid, drawn in the <c>Kh.HeaderIcon</c> brush.</param>
    /// <param name="owner">Native handle of the owning window (Revit's), or zero for none.</param>
    /// <param name="drawsBackdrop">False keeps the window opaque instead of asking DWM for acrylic.</param>
    public GlassWindow(string title, string subtitle, string iconData, double width = 720, double height = 520,
        nint owner = 0, bool drawsBackdrop = true)
    {
        Window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            ShowInTaskbar = owner == 0,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = owner == 0 ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        Arctic.Apply(Window);
        // The header icon reads this resource, so a window may recolour it after construction.
        Window.Resources["Kh.HeaderIcon"] = Arctic.Brush("Accent");
        if (owner != 0) new WindowInteropHelper(Window).Owner = owner;
        Window.Background = Arctic.Brush(drawsBackdrop && Backdrop.MayWork ? "Glass" : "Ground");
        if (drawsBackdrop)
        {
            // Without the system backdrop the glass brush would show the desktop through, so a
            // refusal falls back to the opaque ground.
            Window.SourceInitialized += (_, _) =>
            {
                if (Backdrop.TryApply(Window) is not null) Window.Background = Arctic.Brush("Ground");
            };
        }
        // The header doubles as the caption, so dragging and the resize edges stay native.
        WindowChrome.SetWindowChrome(Window, new WindowChrome
        {
            CaptionHeight = HeaderHeight,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        _icon.Content = HeaderIcon(iconData);
        var name = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _subtitle.Foreground = Arctic.Brush("Muted");
        _foldNote.Foreground = Arctic.Brush("Muted");
        SetSubtitle(subtitle);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        titles.Children.Add(name);
        titles.Children.Add(_subtitle);

        var close = CloseButton("ปิด", 30);
        close.Click += (_, _) => Window.Close();
        WindowChrome.SetIsHitTestVisibleInChrome(_tool, true);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_foldNote);
        right.Children.Add(_tool);
        right.Children.Add(close);

        var header = new DockPanel { Height = HeaderHeight, Margin = new Thickness(20, 0, 12, 0) };
        DockPanel.SetDock(_icon, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        header.Children.Add(_icon);
        header.Children.Add(right);
        header.Children.Add(titles);

        var footer = new DockPanel { Margin = new Thickness(20, 12, 20, 16), LastChildFill = true };
        DockPanel.SetDock(_buttons, Dock.Right);
        footer.Children.Add(_buttons);
        footer.Children.Add(_footerLeft);

        var shell = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(header);
        shell.Children.Add(footer);
        _body.Margin = new Thickness(20, 4, 20, 0);
        shell.Children.Add(_body);
        Window.Content = shell;
    }

    /// <summary>The WPF window behind the shell.</summary>
    public Window Window { get; }

    /// <summary>What fills the space between header and footer.</summary>
    public UIElement? Body
    {
        get => _body.Content as UIElement;
        set => _body.Content = value;
    }

    public void Show() => Window.Show();

    public void Close() => Window.Close();

    public void SetSubtitle(string text)
    {
        _subtitle.Text = text;
        // An empty subtitle takes no line, so the title centres on the icon.
        _subtitle.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Replaces the path icon with a drawing (a ribbon icon).</summary>
    public void SetHeaderIcon(Drawing drawing) => _icon.Content = new Image { Source = new DrawingImage(drawing), Width = 22, Height = 22 };

    /// <summary>One control at the header's right, before the close button.</summary>
    public void SetHeaderTool(UIElement tool) => _tool.Content = tool;

    /// <summary>A one-line note in the header, so a status stays in sight above a long body.</summary>
    public void SetFoldNote(string text) => _foldNote.Text = text;

    /// <summary>
    /// The footer: <paramref name="left"/> (a note, or null) and the buttons in order, the last
    /// one at the right edge. Each call replaces the previous footer.
    /// </summary>
    public void SetFooter(UIElement? left, params UIElement[] buttons)
    {
        _footerLeft.Content = left;
        _buttons.Children.Clear();
        foreach (var button in buttons)
        {
            if (button is FrameworkElement element && element.Margin == default) element.Margin = new Thickness(8, 0, 0, 0);
            _buttons.Children.Add(button);
        }
    }

    /// <summary>Writes the footer note when it is a text block: muted when good, danger otherwise.</summary>
    public void SetStatus(string text, bool good = true)
    {
        if (_footerLeft.Content is not TextBlock note) return;
        note.Text = text;
        note.Foreground = Arctic.Brush(good ? "Muted" : "Danger");
    }

    public static Button PrimaryButton(string text) => new()
    {
        Content = text,
        Style = Arctic.Style("Kh.Button.Primary"),
        IsDefault = true,
    };

    /// <param name="isCancel">True for the button Esc presses.</param>
    public static Button SecondaryButton(string text, bool isCancel = false) => new()
    {
        Content = text,
        Style = Arctic.Style("Kh.Button.Secondary"),
        IsCancel = isCancel,
    };

    /// <summary>A small muted line of text that wraps — the footer's usual left side.</summary>
    public static TextBlock Note(string text = "") => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Arctic.Brush("Muted"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A field caption above its control.</summary>
    public static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Arctic.Brush("Muted"),
        Margin = new Thickness(0, 10, 0, 4),
    };

    /// <summary>A square × button; <paramref name="text"/> is its tooltip and accessible name.</summary>
    public static Button CloseButton(string text = "ปิด", double height = 30)
    {
        var button = new Button
        {
            Style = Arctic.Style("Kh.Button.Icon"),
            Width = height,
            Height = height,
            Content = Icons.Shape("M6 6l12 12 M18 6L6 18", height / 2, Arctic.Brush("Muted"), 1.8),
            ToolTip = text,
        };
        AutomationProperties.SetName(button, text);
        // The button sits inside the caption area, where clicks would otherwise drag the window.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        return button;
    }

    private static Path HeaderIcon(string data)
    {
        var icon = Icons.Shape(data, 22, Arctic.Brush("Accent"));
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Kh.HeaderIcon");
        return icon;
    }
}
