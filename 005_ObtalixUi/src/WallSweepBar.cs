/*
 * Builds a frameless floating WPF bar for the Wall Sweep tool and turns its controls into events;
 * the bar does no picking or creating itself. The caller listens to Pick, FinishPick, CancelPick,
 * ModeChanged, Changed, Create and Closed, and pushes results back through SetPicking, SetFound,
 * SetStatus and SetBusy. State is shared across these calls: SetFound stores the piece count and
 * whether anything is picked, and SetBusy and SetStatus read them later to decide whether Create
 * is enabled and whether the status line shows. Mode, level, type and height are read from
 * properties rather than passed with the events.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obtalix.Ui.Theme;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;

namespace Obtalix.Ui;

/// <summary>Floating bar for Wall Sweep — a coved skirting strip. The pick mode is switchable
/// BEFORE the pick: horizontal (scrape faces, profile follows the wall) or
/// vertical (click points, each its own strip straight up). Everything else is mode-independent.</summary>
public sealed class WallSweepBar
{
    const string FacesTip = "แนวนอน: คลิกผิวผนังด้านที่จะติดบัว (หลายผนัง · Ctrl+คลิก เพิ่ม) · Finish หรือ Enter = จบ";
    const string PointsTip = "แนวตั้ง: คลิกจุดบนผิวผนังด้านที่จะติดบัว (ทีละผนัง คลิกได้หลายจุด) · Esc หรือ ✓ Finish = จบ";

    readonly Window _window;
    readonly ToolButton _pick = new(MapToolIcons.Get("Select"), "เลือกผิวผนัง", FacesTip, compact: true);
    readonly TextBlock _found = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    readonly ComboBox _levels, _types;
    readonly Button _create = Kit.Primary("สร้างบัว");
    readonly PickButtons _pickButtons = new();
    readonly TextBlock _status = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 5, 0, 0) };
    /// <summary>
    /// SetBusy disables every control listed here, but the Finish/Cancel pair is never added, so it
    /// stays usable while busy.
    /// </summary>
    readonly List<UIElement> _actions = [];
    /// <summary>
    /// Piece count from the last SetFound call; Create stays disabled while it is zero.
    /// </summary>
    int _pieces;
    bool _picked;
    /// <summary>
    /// Set once the window has closed; after that, Show, Activate and Close do nothing.
    /// </summary>
    bool _closed;

    public WallSweepBar(IReadOnlyList<string> levels, string level, double heightMm,
        IReadOnlyList<string> types, string type, bool vertical, nint owner)
    {
        HeightMm = heightMm;
        Vertical = vertical;
        _window = BarKit.Floating("Wall Sweep", 1400, 96, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        var row = new StackPanel { Orientation = Orientation.Horizontal };

        // Pick mode — a two-state pill
        var mode = new KitSwitch([("h", Kit.Words("แนวนอน")), ("v", Kit.Words("แนวตั้ง"))],
            vertical ? "v" : "h", key =>
        {
            // Vertical is updated first so that ShowMode and ModeChanged handlers both see the new
            // mode.
            Vertical = key == "v";
            ShowMode();
            ModeChanged?.Invoke();
        }, tiles: false);
        mode.Element.ToolTip = "แนวนอน = บัวคาดตามผนังที่เลือก (หลายผนัง) · แนวตั้ง = บัวตั้งที่จุดที่คลิก จากระดับถึงยอดผนัง";
        row.Children.Add(mode.Element);
        _actions.Add(mode.Element);
        row.Children.Add(BarKit.Divider());

        _pick.Button.Click += (_, _) => Pick?.Invoke();
        row.Children.Add(_pick.Button);
        row.Children.Add(_found);
        _actions.Add(_pick.Button);
        row.Children.Add(BarKit.Divider());

        // The requested level is preselected only if it is in the list; otherwise the first entry
        // is used, or nothing when the list is empty, leaving LevelName null.
        _levels = Kit.Dropdown(levels, level != null && levels.Contains(level) ? level : levels.FirstOrDefault(), 130);
        _levels.ToolTip = "ระดับอ้างอิง — ขอบล่างบัวแนวนอน / โคนบัวแนวตั้ง = ระดับนี้ + สูง";
        _levels.SelectionChanged += (_, _) => Changed?.Invoke();
        row.Children.Add(BarKit.Inline("ระดับ", _levels));
        _actions.Add(_levels);

        var (numBox, box) = Kit.Number(heightMm, "mm", 92);
        numBox.ToolTip = "ระยะสูงจากระดับอ้างอิง (มม.) · ติดลบได้ · จำค่าล่าสุด";
        void CommitHeight()
        {
            // Text that fails an invariant-culture float parse, or whose magnitude exceeds
            // 100,000, is replaced by the stored height. NumberStyles.Float allows no thousands
            // separator, so "1,5" is rejected. Changes under 0.01 are ignored, so leaving the box
            // unedited raises nothing: with 150 stored, "150.004" is ignored, while "-20" stores
            // -20 and raises Changed.
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || Math.Abs(v) > 100_000)
                box.Text = HeightMm.ToString(CultureInfo.InvariantCulture); // make the state visible
            else if (Math.Abs(v - HeightMm) >= 0.01)
            {
                HeightMm = v;
                Changed?.Invoke();
            }
        }
        box.LostFocus += (_, _) => CommitHeight();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                CommitHeight();
        };
        row.Children.Add(BarKit.Inline("สูง", numBox));
        _actions.Add(numBox);
        row.Children.Add(BarKit.Divider());

        _types = Kit.Dropdown(types, type != null && types.Contains(type) ? type : types.FirstOrDefault(), 240);
        _types.ToolTip = "ขนาดบัว = Type ของ Structural Framing ในไฟล์ — ความลึก (h) เป็นแถบบนผิวผนัง ความกว้าง (b) ยื่นออกจากผิว";
        _types.SelectionChanged += (_, _) => Changed?.Invoke();
        row.Children.Add(BarKit.Inline("ขนาดบัว", _types));
        _actions.Add(_types);
        row.Children.Add(BarKit.Divider());

        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        row.Children.Add(_pickButtons.Element);

        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        row.Children.Add(_create);
        _actions.Add(_create);

        // Close button — the bar is frameless, so the user can't close it otherwise.
        var closeButton = GlassWindow.CloseButton("ปิด", 30);
        // Without this button the frameless bar has no other way to be closed.
        closeButton.Click += (_, _) => _window.Close();
        var topRow = new DockPanel();
        DockPanel.SetDock(closeButton, Dock.Right);
        topRow.Children.Add(closeButton);
        topRow.Children.Add(row);

        var stack = new StackPanel();
        stack.Children.Add(topRow);
        stack.Children.Add(_status);
        _window.Content = BarKit.Panel(stack, _window);

        // Closed is raised from Closing, before the window has finished closing, so _closed is
        // still false inside those handlers.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        ShowMode();
        // Starts in the nothing-picked state: placeholder text, hidden status line, Create
        // disabled.
        SetFound("", 0);
    }

    public Window Window => _window;
    public bool IsClosed => _closed;
    public bool Vertical { get; private set; }
    public double HeightMm { get; private set; }

    public string? LevelName => _levels.SelectedItem as string;
    public string? TypeName => _types.SelectedItem as string;

    public event Action? Pick, FinishPick, CancelPick, ModeChanged, Changed, Create, Closed;

    public void Show()
    {
        if (!_closed) _window.Show();
    }

    public void Activate()
    {
        if (_closed)
            return;
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        if (!_closed) _window.Close();
    }

    void ShowMode() => _pick.SetText(Vertical ? "คลิกจุดบนผิว" : "เลือกผิวผนัง", Vertical ? PointsTip : FacesTip);

    /// Toggles the pick button and the ✓ Finish / ✕ Cancel pair while picking.
    public void SetPicking(bool picking)
    {
        _pick.SetOn(picking);
        _pickButtons.Show(picking, true);
    }

    public void SetBusy(bool busy)
    {
        foreach (var action in _actions)
            action.IsEnabled = !busy;
        // Create needs all three: not busy, at least one piece, and a selected type.
        _create.IsEnabled = !busy && _pieces > 0 && TypeName != null;
    }

    public void SetStatus(string text, bool problem = false, bool show = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
        // The status line shows when something is picked, when the text is a problem, or when the
        // caller forces it.
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetFound(string picked, int pieces)
    {
        _pieces = pieces;
        _picked = picked.Length > 0;
        // This resets the status line from the picked flag alone, so an earlier problem message is
        // hidden again when nothing is picked.
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        _found.Text = _picked ? picked : "ยังไม่ได้เลือก";
        _found.Foreground = Kit.Brush(_picked ? "Ink" : "Mute");
        _create.Content = pieces > 0 ? $"สร้างบัว {pieces} ชิ้น" : "สร้างบัว";
        // Changing the type dropdown only raises Changed; Create's enabled state is recomputed
        // only here and in SetBusy.
        _create.IsEnabled = pieces > 0 && TypeName != null;
    }
}
