/*
 * Builds a floating toolbar for joining walls. It lets the user start wall picking, set the
 * largest gap that counts as touching, and trigger the join, reporting each action to the owner
 * through events. The owner feeds results back through SetFound, whose count of not-yet-joined
 * pairs gates the join button both there and in SetBusy. Tolerance edits are validated in place
 * and passed on through ToleranceChanged, which carries the new value. After the window closes,
 * Show, Activate and Close do nothing.
 */
namespace Obtalix.Ui;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obtalix.Core.WallJoins;
using Obtalix.Ui.Theme;
using Arctic = Obtalix.Ui.Theme.Arctic;

/// <summary>แถบ Wall Join — ล่างกลาง ลอย ย้ายได้ มีว่างให้ Revit จิ้ม/ลากคลุมผนัง (ignores-focus)</summary>
public sealed class WallJoinBar
{
    private readonly Window _window;
    private readonly ToolButton _pick;
    private readonly StackPanel _chips;
    private readonly Button _join;
    private readonly PickButtons _pickButtons;
    private readonly TextBlock _status;
    /// <summary>
    /// Controls that SetBusy disables. The finish and cancel pick buttons are excluded, so they
    /// stay usable while busy.
    /// </summary>
    private readonly List<UIElement> _actions;
    /// <summary>
    /// Current gap tolerance in mm. Commit changes it only to values from 0 to 500.
    /// </summary>
    private double _tolerance;
    /// <summary>
    /// Number of pairs from the last SetFound that are not yet joined. The join button needs at
    /// least one.
    /// </summary>
    private int _new;
    /// <summary>
    /// True once SetFound reports at least one picked wall. It decides whether SetStatus shows the
    /// status line without a problem or show flag.
    /// </summary>
    private bool _picked;
    /// <summary>
    /// Set on the window's Closed event. The Show, Activate and Close wrappers check it because a
    /// closed WPF window cannot be shown again.
    /// </summary>
    private bool _closed;

    public WallJoinBar(double toleranceMm, IntPtr owner)
    {
        _tolerance = toleranceMm;
        _pick = new ToolButton(
            MapToolIcons.Get("Select"), "เลือกผนัง",
            "เลือกผนังแบบปกติของ Revit: คลิก · Ctrl+คลิก = เพิ่ม · Shift+คลิก = เอาออก · " +
            "ลากเมาส์คลุม = หลายผนัง · Finish หรือ Enter = จบ · " +
            "เลือกผนังที่มีช่องเปิดผนังเดียวก็ได้ ผนังที่ประกบมันมาด้วยเอง",
            compact: true);
        _chips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _join = Kit.Primary("Join");
        _pickButtons = new PickButtons();
        _status = new TextBlock
        {
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 5, 0, 0),
        };
        _actions = new List<UIElement>();

        _window = BarKit.Floating("Wall Join", 1000, 96, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        _pick.Button.Click += (_, _) => PickWalls?.Invoke();
        row.Children.Add(_pick.Button);
        _actions.Add(_pick.Button);
        row.Children.Add(BarKit.Divider());

        var (field, box) = Kit.Number(toleranceMm, "mm", width: 84);
        field.ToolTip = "ระยะห่างสูงสุดระหว่างผิวผนังที่ถือว่าประกบกัน · เริ่มต้น 15 mm · จำค่าล่าสุดไว้";
        void Commit()
        {
            // Accepts invariant-culture numbers from 0 to 500. Otherwise the box reverts to the
            // current tolerance, so typing "600" brings back the previous value.
            if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v is >= 0 and <= 500)
            {
                // Changes smaller than 0.01 mm are dropped, so no event fires for an effectively
                // unchanged value.
                if (Math.Abs(v - _tolerance) < 0.01) return;
                _tolerance = v;
                ToleranceChanged?.Invoke(v);
            }
            else box.Text = _tolerance.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        row.Children.Add(BarKit.Inline("ห่างไม่เกิน", field));
        _actions.Add(field);
        row.Children.Add(BarKit.Divider());

        row.Children.Add(_chips);
        row.Children.Add(BarKit.Divider());

        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        row.Children.Add(_pickButtons.Element);

        _join.Click += (_, _) => Join?.Invoke();
        _join.Margin = new Thickness(4, 0, 0, 0);
        row.Children.Add(_join);
        _actions.Add(_join);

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

        // Closed is raised on Closing, before the window is gone, whereas _closed is only set
        // after it has closed.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);

        // An empty pair list fills the chips with zero counts and leaves Join disabled from the
        // start.
        SetFound(0, Array.Empty<JoinPair>());
    }

    public Window Window => _window;
    public bool IsClosed => _closed;
    public double ToleranceMm => _tolerance;

    /// <summary>user กี่รอบก็ได้จนกว่า Finish/Cancel — ส่งต่อทุกช่อง สะสมกันเอง</summary>
    public event Action? PickWalls;
    public event Action? FinishPick;
    public event Action? CancelPick;
    public event Action<double>? ToleranceChanged;
    public event Action? Join;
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
        // Recomputed after the loop so that ending a busy spell does not enable Join when there is
        // nothing new to join.
        _join.IsEnabled = !busy && _new > 0;
    }

    public void SetStatus(string text, bool problem = false, bool show = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetFound(int picked, IReadOnlyList<JoinPair> pairs)
    {
        // For example, five pairs with two already joined and host ids A, A, B, B, C give 3 new, 2
        // already joined and 3 hosts. The button then reads Join 3 and is enabled.
        _new = pairs.Count(p => !p.Joined);
        _picked = picked > 0;
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        var already = pairs.Count - _new;
        // Counts distinct HostId values among the pairs. Any count above zero colours that chip as
        // a warning.
        var hosts = pairs.Select(p => p.HostId).Distinct().Count();
        // The chips are rebuilt on every call, so repeated calls replace the previous counts
        // rather than adding to them.
        _chips.Children.Clear();
        _chips.Children.Add(BarKit.Chip(picked > 0 ? $"เลือก {picked} แผง" : "ยังไม่ได้เลือก", "Accent"));
        _chips.Children.Add(BarKit.Chip($"Join ใหม่ {_new} คู่", _new > 0 ? "Success" : "Accent"));
        _chips.Children.Add(BarKit.Chip($"Join แล้ว {already}", "Accent"));
        _chips.Children.Add(BarKit.Chip($"ผนังมีช่องเปิด {hosts}", hosts > 0 ? "Warning" : "Accent"));
        _join.Content = _new > 0 ? $"Join {_new} คู่" : "Join";
        _join.IsEnabled = _new > 0;
    }
}
