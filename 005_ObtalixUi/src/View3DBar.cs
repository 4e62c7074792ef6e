/*
 * Builds a floating toolbar, centred at the bottom of the screen, for making a 3-D view from a
 * region dragged on a plan. It turns user actions into the Drag, OffsetsChanged, Create and Closed
 * events and does no work itself. The host answers through SetReady, SetBusy, SetRange and
 * SetStatus. Offsets arrive as numbers that are multiplied by 1000 and rounded for the millimetre
 * boxes, and Below and Above divide the typed text by 1000 again. After the window has closed,
 * Show, Activate and Close do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Globalization;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

// Modeless bar carrying the "3-D view" command. It stays up while the
// user drags a region on the active plan, so the height span -- the
// question the whole command exists to answer -- is measured against
// real geometry instead of asked up front in a dialog.
public sealed class View3DBar
{
    private readonly Window _window;
    private readonly TextBox _below;
    private readonly TextBox _above;
    private readonly Button _drag;
    private readonly Button _create;
    private readonly ComboBox _template;
    private readonly TextBlock _range = new()
    {
        FontSize = 12, Foreground = Arctic.Brush("Muted"),
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
    };
    private readonly TextBlock _height = new()
    {
        FontSize = 12.5, FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock _status = new()
    {
        FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300, Margin = new Thickness(8, 0, 8, 0),
    };
    /// <summary>
    /// Remembers whether a region exists, so SetBusy(false) re-enables Create only after a drag has
    /// made the bar ready.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// _closing lets the Closing handler raise Closed at most once; _closed is set only once the
    /// window has really closed, and it gates the public calls.
    /// </summary>
    private bool _closing, _closed;

    /// <summary>
    /// Placeholder put first in the dropdown, and also the value Template falls back to when
    /// nothing is selected.
    /// </summary>
    public const string NoTemplate = "<ไม่ใช้>";
    public View3DBar(double below, double above, IReadOnlyList<string> templates,
        string template, nint owner)
    {
        _window = BarKit.Floating("3D View", 1340, 84, owner);
        BarKit.BottomCentre(_window);

        var icon = new Image
        {
            Source = RibbonIcons.Bitmap("View3D", 32),
            Width = 30, Height = 30, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
        };
        titles.Children.Add(new TextBlock
        {
            Text = "3D View", FontSize = 13.5, FontWeight = FontWeights.Medium,
        });
        titles.Children.Add(new TextBlock
        {
            Text = "ภาพ 3 มิติจากกรอบ", FontSize = 11,
            Foreground = Arctic.Brush("Muted"),
        });

        _drag = BarKit.Small("▭ ลากกรอบ", () => Drag?.Invoke(), primary: false);
        _drag.ToolTip = "ลากกรอบพื้นที่บนแปลน — กรอบสีน้ำเงินค้างไว้บนแปลน ลากใหม่ได้ · Esc = ยกเลิก";

        // A template name that is not in the list falls back to the placeholder; e.g. templates
        // ["A","B"] and "C" give items [placeholder,"A","B"] with the placeholder selected.
        _template = Kit.Dropdown(templates.Prepend(NoTemplate).ToList(),
            templates.Contains(template) ? template : NoTemplate, width: 190);
        _template.ToolTip = "View Template ของวิว 3D ใหม่ (เฉพาะ Template ของ 3D View)";

        _create = GlassWindow.PrimaryButton("สร้าง");
        _create.IsDefault = false; // Enter belongs to the offset boxes
        _create.IsEnabled = false; // nothing to build until a region is dragged
        _create.ToolTip = "สร้างวิว 3D ใหม่ตามกรอบที่ลากไว้ แล้วเปิดให้ทันที · Ctrl+Z ย้อนได้";
        _create.Click += (_, _) => Create?.Invoke();

        (var belowBox, _below) = Kit.Number(Math.Round(below * 1000.0), "มม.", 84);
        _below.ToolTip = "ขอบล่างจากระดับของแปลน (มม.) · ติดลบ = ต่ำลง เช่น -500 ให้เห็นคาน/ฐานรากใต้พื้น · บวก = สูงขึ้น";
        (var aboveBox, _above) = Kit.Number(Math.Round(above * 1000.0), "มม.", 84);
        _above.ToolTip = "ขอบบนจากระดับถัดไป (มม.) · บวก = สูงขึ้น · ติดลบ = ต่ำลง";
        // Fires on every keystroke, including partial text such as "-", which Below and Above read
        // as 0.
        _below.TextChanged += (_, _) => OffsetsChanged?.Invoke();
        _above.TextChanged += (_, _) => OffsetsChanged?.Invoke();

        var close = GlassWindow.CloseButton("ปิด");
        close.Margin = new Thickness(8, 0, 0, 0);
        close.Click += (_, _) => _window.Close();

        var dock = new DockPanel { LastChildFill = true };
        var slots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        slots.Children.Add(_create);
        slots.Children.Add(close);
        DockPanel.SetDock(slots, Dock.Right);
        dock.Children.Add(slots);

        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(icon);
        row.Children.Add(titles);
        row.Children.Add(BarKit.Divider());
        row.Children.Add(_drag);
        row.Children.Add(BarKit.Divider());
        row.Children.Add(_range);
        row.Children.Add(_height);
        row.Children.Add(BarKit.Divider());
        row.Children.Add(BarKit.Inline("เผื่อล่าง", belowBox));
        row.Children.Add(BarKit.Inline("  เผื่อบน", aboveBox));
        row.Children.Add(BarKit.Divider());
        row.Children.Add(BarKit.Inline("View Template", _template));

        DockPanel.SetDock(row, Dock.Left);
        dock.Children.Add(row);
        dock.Children.Add(_status);
        _window.Content = BarKit.Panel(dock, _window);
        // Whether the close button, Close() or the window frame closes the bar, the host hears
        // Closed here, before the window is gone.
        _window.Closing += (_, _) =>
        {
            if (_closing) return;
            _closing = true;
            Closed?.Invoke();
        };
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
    }

    public bool IsClosed => _closed;
    /// <summary>
    /// Any selected item that is not a string reads as the placeholder too.
    /// </summary>
    public string Template => _template.SelectedItem as string ?? NoTemplate;
    public event Action? Drag, OffsetsChanged, Create, Closed;

    /// <summary>
    /// Typed millimetres become the host's unit, so "-500" gives -0.5 and an unparseable box gives
    /// 0.
    /// </summary>
    public double Below => Number(_below.Text) / 1000.0;
    public double Above => Number(_above.Text) / 1000.0;

    public void Show() { if (!_closed) _window.Show(); }
    public void Activate() { if (!_closed) _window.Activate(); }
    public void Close() { if (!_closed) _window.Close(); }

    public void SetBusy(bool busy)
    {
        _drag.IsEnabled = !busy;
        // Busy always disables both buttons; clearing busy restores Create only if _ready is set.
        _create.IsEnabled = !busy && _ready;
    }

    // Nothing to build until a region has been dragged.
    public void SetReady(bool ready)
    {
        _ready = ready;
        // Sets Create straight from ready, without reading the busy state.
        _create.IsEnabled = ready;
    }

    // A null height means "open upward": the top level, where the
    // topmost object inside the region decides the top.
    public void SetRange(string label, double? height)
    {
        _range.Text = label;
        // Formats with two decimals in the invariant culture, so 3.456 shows as "3.46" followed by
        // the unit; a null height shows fixed text instead.
        _height.Text = height is { } h ? h.ToString("0.00", CultureInfo.InvariantCulture) + " ม." : "ตามกรอบ";
        // The explanatory tooltip appears only for the open-upward case and is removed when a real
        // height arrives.
        _height.ToolTip = height is null ? "ชั้นบนสุด — ด้านบนตัดที่ยอดสุดของชิ้นงานในกรอบ" : null;
    }

    // A status must never be the widest thing on a view bar.
    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // The full text also goes into the tooltip, because the label trims at 300 pixels with an
        // ellipsis.
        _status.ToolTip = text;
        // Problem messages use the Danger brush; others use the same Muted brush as the range
        // label.
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    /// <summary>
    /// Parses with Float styles in the invariant culture, so "1,5" and "1e400" (infinite) both fail
    /// and yield 0, while "1.5e3" yields 1500.
    /// </summary>
    private static double Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : 0;
}
