using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;
using Brushes = System.Windows.Media.Brushes;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.Kit;
using WinBrush = System.Windows.Media.Brush;

namespace Obtalix.Ui;

/// <summary>The floating command bar for Copy Grid&amp;Level: choose a source link file from the dropdown,
/// then <see cref="Pick"/> grid lines or levels on screen; <see cref="Finish"/> copies them into the open file,
/// <see cref="Cancel"/> gives up without copying.</summary>
public sealed class CopyGridLevelBar
{
    private readonly Window _window;
    private readonly ComboBox _link;                       // source link file
    private readonly Border _badgeBox;
    private readonly ToolButton _pick = new(MapToolIcons.Get("Select"),
        "คลิกเลือก", "คลิกกริด (ในผัง) หรือระดับ (ในรูปด้าน/รูปตัด) ของลิงก์ทีละเส้น · คลิกเส้นที่เลือกแล้ว = เอาออก · กดปุ่มนี้อีกครั้ง หรือ Esc = หยุดเลือก");
    private readonly ToolButton _clear = new(ClearIcon(), "ล้างที่เลือก", "ล้างกริดและระดับที่เลือกทั้งหมด");
    private readonly Button _finish, _cancel;
    private readonly TextBlock _badge = new() { FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brushes.White },
        _status = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 6, 0, 0) };
    private bool _closed;                                  // flips on Closed — so the owner can tell this bar is gone

    /// <summary>A source file was chosen — re-list its lines.</summary>
    public event Action<int>? LinkChanged;
    public event Action? Pick, Clear, Finish, Cancel;
    /// <summary>The bar is closing, however — user X, Finish, Cancel, or the owner's script.</summary>
    public event Action? Closed;

    public CopyGridLevelBar(IReadOnlyList<string> links, IntPtr owner)
    {
        _window = BarKit.Floating("Copy Grid&Level", 780, 132, owner);
        BarKit.BottomCentre(_window);

        // An empty links list gives a null default, which leaves nothing selected.
        _link = Kit.Dropdown(links.ToList(), links.FirstOrDefault(), width: 220);    // wide enough for a Thai project name
        // SelectedIndex becomes -1 when the selection is cleared, and that is not passed on. The
        // event carries the index into the links list the bar was built with.
        _link.SelectionChanged += (_, _) => { if (_link.SelectedIndex >= 0) LinkChanged?.Invoke(_link.SelectedIndex); };

        _badgeBox = new Border                                                  // the picked count, pinned to the corner
        {
            Background = Kit.Brush("Main"), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 2, 0), Child = _badge, IsHitTestVisible = false,
        };
        // the pick glyph with a corner count-bubble
        var pickGlyph = (UIElement)_pick.Button.Content;
        // Content must be cleared first, because a visual can have only one logical parent and
        // adding it to the Grid while the button still holds it throws.
        _pick.Button.Content = null;                                            // re-parent the vector into the stacked layout
        _pick.Button.Content = new Grid { Width = 58, Height = 56, Children = { pickGlyph, _badgeBox } };
        _pick.Button.Click += (_, _) => Pick?.Invoke();
        _clear.Button.Click += (_, _) => Clear?.Invoke();

        // Each end button draws only its glyph in this colour. The pill behind it stays neutral.
        _finish = EndButton("M5 12.5l4.5 4.5L19 7.5", "Finish (คัดลอก)", Color.FromRgb(0x2e, 0x9e, 0x5b),
            "คัดลอกที่เลือกเข้าไฟล์นี้ แล้วปิดแถบ — Ctrl+Z ย้อนได้ทั้งชุด");
        _cancel = EndButton("M6 6l12 12 M18 6L6 18", "Cancel (ยกเลิก)", Color.FromRgb(0xd6, 0x45, 0x45), "ยกเลิก ไม่คัดลอก แล้วปิดแถบ");
        _finish.Click += (_, _) => Finish?.Invoke();
        _cancel.Click += (_, _) => Cancel?.Invoke();

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(BarKit.Labelled("ไฟล์ลิงก์", _link));
        row.Children.Add(BarKit.Divider());
        row.Children.Add(_pick.Button);
        row.Children.Add(_clear.Button);
        row.Children.Add(BarKit.Divider());
        row.Children.Add(_finish);
        row.Children.Add(_cancel);

        var content = new StackPanel();
        content.Children.Add(row);
        content.Children.Add(_status);
        _window.Content = BarKit.Panel(content, _window);

        // Window.Closing can fire more than once when a close is cancelled and retried, so this
        // flag makes Closed reach listeners at most once. Raising it on Closing means owners hear
        // of it before the window is torn down.
        var closing = false;                                                    // onto Closed once, whichever way it went
        _window.Closing += (_, _) => { if (!closing) { closing = true; Closed?.Invoke(); } };
        // This is set on the real Closed event, not Closing, so Show, Activate and Close stay
        // usable until the window is actually gone. Calling them on a closed WPF window throws.
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // Starting at 0 hides the badge and disables Clear until something is picked.
        SetCount(0);
    }

    public bool IsClosed => _closed;

    public void Show() { if (!_closed) _window.Show(); }
    public void Activate() { if (!_closed) _window.Activate(); }
    public void Close() { if (!_closed) _window.Close(); }

    /// <summary>Lights <see cref="_pick"/> when on.</summary>
    public void SetPicking(bool picking) => _pick.SetOn(picking);

    /// <summary>Locks the source-file and pick/clear controls while a run is in flight — no re-list (it would wipe the picks), no change.</summary>
    public void SetBusy(bool busy)
    {
        // Finish and Cancel stay enabled, so a run in flight can still be ended or abandoned.
        foreach (var c in new Control[] { _link, _pick.Button, _clear.Button }) c.IsEnabled = !busy;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // The ellipsis can cut a long status short, so the tooltip carries the whole line.
        _status.ToolTip = text;                             // the full line when it's cut off
        _status.Foreground = Theme.Arctic.Brush(problem ? "Danger" : "Muted");
    }

    /// <summary>Shows how many lines are picked — 0 hides the badge and disables Clear.</summary>
    public void SetCount(int picked)
    {
        // The invariant culture keeps the digits in the badge the same whatever the user's locale
        // is.
        _badge.Text = picked.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _badgeBox.Visibility = picked > 0 ? Visibility.Visible : Visibility.Collapsed;
        _clear.Button.IsEnabled = picked > 0;
    }

    /// <summary>A real button — hover/press, keyboard, Enter — carrying its own icon colour on its own text colour.</summary>
    private static Button EndButton(string icon, string text, Color color, string tip)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Icons.Shape(icon, size: 16, new SolidColorBrush(color), thickness: 1.6));
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

        var button = Theme.GlassWindow.SecondaryButton("");   // the soft neutral pill; the glyph carries the colour
        button.Content = content;
        button.MinWidth = 0;
        button.Height = 40;
        button.Padding = new Thickness(10, 0, 12, 0);
        button.Margin = new Thickness(4, 0, 0, 0);
        // IsDefault stays off so that pressing Enter in the dropdown never triggers Finish or
        // Cancel on its own.
        button.IsDefault = false;
        button.ToolTip = tip;
        // The automation name is the label text alone, because the content is a composite panel
        // that screen readers can't name.
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        return button;
    }
    /// <summary>The clear button's picture: a red cross on the same 32-unit pad as the map tools.</summary>
    private static ImageSource ClearIcon()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xC8, 0x32, 0x1F)), 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var scene = new DrawingGroup();
        scene.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 32, 32))));
        scene.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M9,9 L23,23 M23,9 L9,23")));
        scene.Freeze();
        var image = new DrawingImage(scene);
        image.Freeze();
        return image;
    }
}
