/*
 * Builds a floating toolbar that gathers wall-cornice settings (cornice size type, offset and
 * sides) and hands each user action to its owner through events; it holds no geometry itself. The
 * owner drives it back through SetPicking, SetBusy, SetStatus and SetFound. SetFound stores the
 * opening count that both it and SetBusy use to decide whether the create button may be enabled.
 * Offset and side changes update the public properties first and then raise Changed, so a handler
 * reading OffsetMm or Sides sees the new value. Once the window has closed, Show, Activate and
 * Close do nothing.
 */
namespace Obtalix.Ui;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.WallCornice;
using Obtalix.Ui.Theme;
using Arctic = Obtalix.Ui.Theme.Arctic;

/// <summary>แถบ Wall Cornice — ล่างกลาง ลอย ย้ายได้ มีว่างให้ Revit จิ้มผนัง (pattern เดียวกับ Wall Join)</summary>
public sealed class WallCorniceBar
{
    private readonly Window _window;
    private readonly ToolButton _pick = new(
        MapToolIcons.Get("Select"), "เลือกผิวผนัง",
        "คลิกผิวผนังด้านที่จะติดบัว (หลายผิวได้ · ผิวปูนฉาบที่ประกบก็ได้ ช่องเปิดอ่านจากผนังด้านหลัง) · Finish หรือ Enter = จบ", compact: true);
    private readonly TextBlock _found = new()
    {
        FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
    };

    /// <summary>
    /// Assigned in the constructor rather than inline, because its items and initial selection come
    /// from constructor arguments.
    /// </summary>
    private readonly ComboBox _types;
    private readonly Button _create = Kit.Primary("สร้างบัว");
    /// <summary>
    /// Controls that SetBusy disables. The finish and cancel pick buttons are not in this list, so
    /// they stay usable while busy.
    /// </summary>
    private readonly List<UIElement> _actions = new();
    private readonly PickButtons _pickButtons = new();
    private readonly TextBlock _status = new()
    {
        FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 5, 0, 0),
    };
    /// <summary>
    /// Opening count from the last SetFound call. SetBusy needs it so that ending a busy spell
    /// restores the create button correctly.
    /// </summary>
    private int _openings;
    /// <summary>
    /// True once SetFound reports at least one face. SetStatus shows the status line only then,
    /// unless the text is a problem or show is requested.
    /// </summary>
    private bool _picked;
    /// <summary>
    /// Set on the window's Closed event. The Show, Activate and Close wrappers check it because a
    /// closed WPF window cannot be shown again.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Lays out the bar left to right: pick, found label, type, offset, sides, finish/cancel and
    /// create. A close button is docked right and the status line sits below. The initial offset,
    /// sides and type come from the arguments, so the caller can restore the last used values.
    /// </summary>
    public WallCorniceBar(IReadOnlyList<string> types, string? type, double offsetMm, CorniceSides sides, IntPtr owner)
    {
        OffsetMm = offsetMm;
        Sides = sides;

        _window = BarKit.Floating("Wall Cornice", 1320, 96, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        var row = new StackPanel { Orientation = Orientation.Horizontal };

        _pick.Button.Click += (_, _) => PickFaces?.Invoke();
        row.Children.Add(_pick.Button);
        row.Children.Add(_found);
        _actions.Add(_pick.Button);
        row.Children.Add(BarKit.Divider());

        // Preselects the given type only if the list contains it, otherwise the first entry. With
        // an empty list nothing is selected, TypeName stays null and Create stays disabled.
        _types = Kit.Dropdown(types, type != null && types.Contains(type) ? type : types.FirstOrDefault(), 240);
        _types.ToolTip = "ขนาดบัว = Type ของ Structural Framing ในไฟล์ — ความลึก (h) เป็นแถบบนผิวผนัง ความกว้าง (b) ยื่นออกจากผิว";
        _types.SelectionChanged += (_, _) =>
        {
            // A type change raises TypeChanged with the chosen name, not Changed.
            if (_types.SelectedItem is string picked) TypeChanged?.Invoke(picked);
        };
        row.Children.Add(BarKit.Inline("ขนาดบัว", _types));
        _actions.Add(_types);
        row.Children.Add(BarKit.Divider());

        // Offset มม. — เร็ว 0/50/100 + กด "อื่นๆ…" ค่อยพิมพ์ เหมือนแถบ Wall Type
        var (field, box) = Kit.Number(offsetMm, "mm", width: 84);
        // An offset exactly equal to a preset starts on that key with the custom field hidden. For
        // example, 50 selects key "50" via ToString("0"), while 75 selects "own" and shows the
        // field holding 75.
        var presets = new[] { 0d, 50d, 100d };
        var isPreset = presets.Contains(offsetMm);
        field.Visibility = isPreset ? Visibility.Collapsed : Visibility.Visible;
        field.Margin = new Thickness(4, 0, 0, 0);
        void Commit()
        {
            // Accepts only invariant-culture numbers from 0 to 1000 mm. Anything else, such as
            // "1200" or "abc", puts the current OffsetMm back in the box.
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v is >= 0 and <= 1000)
            {
                // A value within 0.01 of the current offset, such as 50.005 against 50, is ignored
                // so no redundant Changed fires.
                if (Math.Abs(v - OffsetMm) > 0.01) ApplyOffset(v);
            }
            else box.Text = OffsetMm.ToString(CultureInfo.InvariantCulture);
        }
        // Both losing focus and pressing Enter commit, so a typed value is applied whether the
        // user tabs away or confirms.
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };

        var sw = new KitSwitch(
            [
                ("0", Kit.Words("ชิดกรอบ")),
                ("50", Kit.Words("50")),
                ("100", Kit.Words("100")),
                ("own", Kit.Words("อื่นๆ…")),
            ],
            isPreset ? offsetMm.ToString("0", CultureInfo.InvariantCulture) : "own",
            key =>
            {
                // The custom key only reveals and focuses the field with its text selected. The
                // offset changes later, when Commit accepts a typed value.
                if (key == "own")
                {
                    field.Visibility = Visibility.Visible;
                    box.Focus();
                    box.SelectAll();
                    return;
                }
                field.Visibility = Visibility.Collapsed;
                // Preset keys are the numeric strings themselves, so parsing the key gives the
                // offset in mm.
                ApplyOffset(double.Parse(key, CultureInfo.InvariantCulture));
            },
            tiles: false);
        sw.Element.ToolTip = "ระยะจากขอบช่องเปิดถึงขอบในของบัว · ชิดกรอบ = 0 · อื่นๆ = กำหนดเอง (มม.) · จำค่าล่าสุด";
        var offsetField = new StackPanel { Orientation = Orientation.Horizontal };
        offsetField.Children.Add(sw.Element);
        offsetField.Children.Add(field);
        row.Children.Add(BarKit.Inline("Offset", offsetField));
        _actions.Add(offsetField);
        row.Children.Add(BarKit.Divider());

        var side = new KitSwitch(
            [("around", Kit.Words("รอบด้าน")), ("top", Kit.Words("เฉพาะบน"))],
            sides == CorniceSides.TopOnly ? "top" : "around",
            key =>
            {
                // Any key other than "top" means all sides.
                Sides = key == "top" ? CorniceSides.TopOnly : CorniceSides.Around;
                Changed?.Invoke();
            }, tiles: false);
        side.Element.ToolTip = "รอบด้าน = หน้าต่าง 4 ด้าน · ประตู 3 ด้าน (ไม่มีด้านล่าง) · เฉพาะบน = ชิ้นบนชิ้นเดียว กว้างเท่ากรอบ";
        row.Children.Add(BarKit.Inline("ด้าน", side.Element));
        _actions.Add(side.Element);
        row.Children.Add(BarKit.Divider());

        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        row.Children.Add(_pickButtons.Element);

        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        row.Children.Add(_create);
        _actions.Add(_create);

        var close = GlassWindow.CloseButton();
        close.Click += (_, _) => _window.Close();
        var top = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        top.Children.Add(row);

        var stack = new StackPanel();
        stack.Children.Add(top);
        stack.Children.Add(_status);
        _window.Content = BarKit.Panel(stack, _window);

        // Closed is raised on Closing, before the window is gone, whereas _closed is only set once
        // the window has actually closed.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);

        // Runs last because SetFound reads TypeName from _types. Starting at zero faces shows the
        // not-picked label, hides the status line and disables Create.
        SetFound(0, 0);
    }

    public Window Window => _window;
    public bool IsClosed => _closed;
    public double OffsetMm { get; private set; }
    public CorniceSides Sides { get; private set; }
    public string? TypeName => _types.SelectedItem as string;

    /// <summary>user เลือก "ผิว" ของผนัง (PickObject/Surface) — ไม่ใช่ผนังทั้งแผง</summary>
    public event Action? PickFaces;
    public event Action? FinishPick;
    public event Action? CancelPick;
    /// <summary>Offset หรือ ด้าน เปลี่ยน — ให้คำนวณ preview ใหม่</summary>
    public event Action? Changed;
    public event Action<string>? TypeChanged;
    public event Action? Create;
    public event Action? Closed;

    public void Show()
    {
        if (!_closed) _window.Show();
    }

    public void Activate()
    {
        if (_closed) return;
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        if (!_closed) _window.Close();
    }

    public void SetPicking(bool picking)
    {
        _pick.SetOn(picking);
        _pickButtons.Show(picking);
    }

    public void SetBusy(bool busy)
    {
        foreach (var item in _actions) item.IsEnabled = !busy;
        // Recomputed after the loop so that ending a busy spell does not enable Create without
        // openings and a selected type.
        _create.IsEnabled = !busy && _openings > 0 && TypeName != null;
    }

    public void SetStatus(string text, bool problem = false, bool show = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
        // A problem or an explicit show request makes the line visible even before any face is
        // picked.
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetFound(int faces, int openings)
    {
        _openings = openings;
        _picked = faces > 0;
        // Visibility follows only the pick state here, so a status shown earlier is hidden again
        // when the face count drops to zero.
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        // For example, SetFound(2, 3) shows 2 faces and 3 openings in the label and puts the count
        // 3 into the create button text.
        _found.Text = faces == 0
            ? "ยังไม่ได้เลือก"
            : $"{faces} ผิว · ช่องเปิด {openings}";
        _found.Foreground = Kit.Brush(faces == 0 ? "Mute" : "Ink");
        _create.Content = openings > 0 ? $"สร้างบัว {openings} ช่อง" : "สร้างบัว";
        _create.IsEnabled = openings > 0 && TypeName != null;
    }

    private void ApplyOffset(double value)
    {
        // Sets the property before raising Changed so that handlers read the new offset.
        OffsetMm = value;
        Changed?.Invoke();
    }

}
