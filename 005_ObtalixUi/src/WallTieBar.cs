/*
 * Builds two floating windows over the owner: a horizontal bar, and a wall list window tied to it.
 * The bar only reports: its controls raise events or send a freshly read Profile, and the host
 * answers through the Set methods. Closing the bar also closes the list, once, and raises Closed;
 * closing the list on its own only hides it. SetWalls rebuilds the list from its rows, each line
 * carrying an eye that isolates its walls, and at most one eye is on at a time.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.WallTies;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Wall Tie (เอ็นผนัง): a floating, non-modal toolbar at the bottom with the tie pattern and the
/// actions, and beside the view a list of the model's walls by Type — which are picked, which have
/// ties already, what is planned on each — where the eye shows one wall or one Type alone.
/// </summary>
public sealed class WallTieBar
{
    private readonly Window _window, _listWindow;
    private readonly nint _owner;
    private readonly ToolButton _pick = new(
        MapToolIcons.Get("Select"), "เลือกผนัง",
        "เลือกผนังแบบปกติของ Revit: คลิก · Ctrl+คลิก = เพิ่ม · Shift+คลิก = เอาออก · ลากเมาส์คลุม = หลายผนัง · Finish หรือ Enter = จบ",
        compact: true);
    private readonly TextBlock _count = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    /// <summary>
    /// Assigned in the constructor from the profile passed in.
    /// </summary>
    private readonly CheckBox _use, _midColumns;
    private readonly TextBox _depth, _solidLintel;
    private readonly Button _create = Kit.Primary("สร้างเอ็น");
    private readonly PickButtons _pickButtons = new();
    private readonly TextBlock _status = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 5, 0, 0) };
    private readonly StackPanel _list = new();
    /// <summary>
    /// Every control SetBusy turns off while the host works. The pick Finish and Cancel buttons and
    /// the close button are not in it.
    /// </summary>
    private readonly List<UIElement> _actions = new();
    /// <summary>
    /// Every eye in the current list, so turning one on can turn the others off, and ClearIsolate
    /// can reach all of them.
    /// </summary>
    private readonly List<ToggleButtonLike> _eyes = new();
    /// <summary>
    /// _closing is set when the bar starts closing, so the list's own Closing handler then lets the
    /// list really close. _closed is set once the bar has closed, after which Show, Activate and
    /// Close do nothing.
    /// </summary>
    private bool _closing, _closed;

    public WallTieBar(TieProfile profile, nint owner)
    {
        _owner = owner;
        _window = BarKit.Floating("Wall Tie", 1320, 96, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        _pick.Button.Click += (_, _) => PickWalls?.Invoke();
        bar.Children.Add(_pick.Button);
        bar.Children.Add(_count);
        _actions.Add(_pick.Button);
        bar.Children.Add(BarKit.Divider());

        // The pattern: every change is told at once, so the next start opens on it.
        _use = Kit.Check("เอ็น", profile.Use);
        _use.ToolTip = "สร้างคานทับหลัง คานใต้หน้าต่าง และเสาเอ็นตามรูปแบบนี้";
        _use.VerticalAlignment = VerticalAlignment.Center;
        // Each click sends the whole Profile, read again from the bar.
        _use.Click += (_, _) => ProfileChanged?.Invoke(Profile);
        bar.Children.Add(_use);
        var depth = Kit.Number(profile.DepthMm, "มม.");
        _depth = depth.Field;
        _depth.ToolTip = "ความลึกของเอ็น";
        // Number fields report only when focus leaves them; typing alone raises nothing.
        _depth.LostFocus += (_, _) => ProfileChanged?.Invoke(Profile);
        bar.Children.Add(BarKit.Inline("ลึก", depth.Host));
        var solid = Kit.Number(profile.SolidLintelMm, "มม.", 96);
        _solidLintel = solid.Field;
        _solidLintel.ToolTip = "ช่องเปิดกว้างไม่เกินนี้ ใช้ทับหลังตัน";
        _solidLintel.LostFocus += (_, _) => ProfileChanged?.Invoke(Profile);
        bar.Children.Add(BarKit.Inline("ทับหลังตัน ≤", solid.Host));
        _midColumns = Kit.Check("เสาเอ็นกลางผนัง", profile.MidColumns);
        _midColumns.VerticalAlignment = VerticalAlignment.Center;
        _midColumns.Margin = new Thickness(8, 0, 0, 0);
        _midColumns.Click += (_, _) => ProfileChanged?.Invoke(Profile);
        bar.Children.Add(_midColumns);
        // The pattern controls join _actions, so SetBusy disables them too.
        _actions.AddRange([_use, depth.Host, solid.Host, _midColumns]);
        bar.Children.Add(BarKit.Divider());

        // Three small buttons built from a table of text, tooltip and action; each one raises its
        // event and joins _actions.
        foreach (var (text, tip, act) in new (string, string, Action)[]
                 {
                     ("ใช้กับที่เลือก", "ใช้รูปแบบบนแถบกับผนังที่เลือกทั้งหมด", () => ApplyToPicked?.Invoke()),
                     ("ล้าง", "ล้างผนังที่เลือก", () => ClearAll?.Invoke()),
                     ("↶", "ย้อนการเลือกครั้งล่าสุด", () => Undo?.Invoke()),
                 })
        {
            var button = BarKit.Small(text, act);
            button.ToolTip = tip;
            bar.Children.Add(button);
            _actions.Add(button);
        }
        bar.Children.Add(BarKit.Divider());

        // Finish and Cancel are passed through unchanged; they are not in _actions, so they stay
        // usable while busy.
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        bar.Children.Add(_pickButtons.Element);

        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        bar.Children.Add(_create);
        _actions.Add(_create);

        var close = GlassWindow.CloseButton("ปิด", 30);
        // Closes the bar window, which runs the bar's Closing handler below.
        close.Click += (_, _) => _window.Close();
        var shell = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        shell.Children.Add(close);
        shell.Children.Add(bar);
        var stack = new StackPanel();
        stack.Children.Add(shell);
        stack.Children.Add(_status);
        _window.Content = BarKit.Panel(stack, _window);

        // The wall list rides along with the bar: it opens, hides and closes with it.
        _listWindow = BarKit.Floating("ผนัง", 340, 560, owner);
        _listWindow.Content = BarKit.Panel(new ScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 520,
        }, _listWindow);
        // Unless the bar is closing, closing the list is cancelled and the list is hidden, so Show
        // can bring the same window back.
        _listWindow.Closing += (_, e) =>
        {
            if (_closing) return;
            e.Cancel = true;
            _listWindow.Hide();
        };

        // _closing stops a second entry and lets the list's Closing handler close the list for
        // real. Closed is raised while the bar is still closing.
        _window.Closing += (_, _) =>
        {
            if (_closing) return;
            _closing = true;
            _listWindow.Close();
            Closed?.Invoke();
        };
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // Starts with no walls, so Create starts disabled.
        SetCount(0);
    }

    public Window Window => _window;
    public bool IsClosed => _closed;

    /// <summary>The pattern on the bar; a number that does not read keeps the default's.</summary>
    public TieProfile Profile => new(
        _use.IsChecked == true,
        Number(_depth, TieProfile.Default.DepthMm),
        Number(_solidLintel, TieProfile.Default.SolidLintelMm),
        _midColumns.IsChecked == true);

    public event Action? PickWalls, ClearAll, Create, Undo, ApplyToPicked, FinishPick, CancelPick, Closed;
    public event Action<TieProfile>? ProfileChanged;

    /// <summary>The walls to show alone in the view, by id.</summary>
    public event Action<IReadOnlyList<string>>? Isolate;

    public void Show()
    {
        // A closed WPF window cannot be shown again, so after close this returns.
        if (_closed) return;
        _window.Show();
        _listWindow.Show();
    }

    public void Activate()
    {
        if (_closed) return;
        // Shows both windows first, then brings the bar to the front.
        Show();
        _window.Activate();
    }

    public void Close()
    {
        if (!_closed) _window.Close();
    }

    /// <summary>Places the wall list at the top right of the view.</summary>
    public void PlaceListAt(Rect workspacePixels) => BarKit.TopRightOf(_listWindow, workspacePixels, _owner);

    public void SetPicking(bool picking)
    {
        _pick.SetOn(picking);
        _pickButtons.Show(picking, true);
    }

    public void SetBusy(bool busy)
    {
        // The list is disabled along with the actions, so its eyes cannot be clicked while busy.
        foreach (var action in _actions) action.IsEnabled = !busy;
        _list.IsEnabled = !busy;
    }

    public void SetStatus(string text, bool problem)
    {
        _status.Text = text;
        _status.ToolTip = text;
        // The tooltip repeats the text, because the status can be trimmed with an ellipsis.
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    public void SetCount(int walls)
    {
        // Create is enabled only with at least one wall; zero or a negative count shows the
        // not-picked text.
        _count.Text = walls > 0 ? $"{walls} ผนัง" : "ยังไม่ได้เลือก";
        _count.Foreground = Kit.Brush(walls > 0 ? "Ink" : "Mute");
        _create.IsEnabled = walls > 0;
    }

    /// <summary>Puts every eye back to off: the view shows the whole model again.</summary>
    public void ClearIsolate()
    {
        // Only the buttons change; Isolate is not raised here.
        foreach (var eye in _eyes) eye.On = false;
    }

    /// <summary>The model's walls, grouped by Type, each with what it has and what is planned on it.</summary>
    public void SetWalls(IReadOnlyList<TieWallRow> rows)
    {
        // The old eyes go with their lines, so a later ClearIsolate reaches only the new ones; an
        // isolation already in the view is not reset here.
        _list.Children.Clear();
        _eyes.Clear();
        // Types are sorted in current-culture order; the rows within a type keep the order they
        // came in.
        foreach (var type in rows.GroupBy(row => row.Wall.TypeName).OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            // A row counts as picked when it has a profile.
            var picked = type.Count(row => row.Profile is not null);
            // The header's eye isolates every wall of its Type at once.
            _list.Children.Add(Line(
                $"{type.Key} · {type.Count()} ผนัง" + (picked > 0 ? $" · เลือก {picked}" : string.Empty),
                header: true, type.Select(row => row.Wall.Id).ToList()));
            foreach (var row in type)
            {
                // The state is chosen by priority: planned pieces first, then picked, then
                // existing ties. A wall that is picked and has 3 planned pieces shows only the
                // planned count; a wall with none of these shows no state.
                var state = row.Planned is { Count: > 0 } planned ? $"จะสร้าง {planned.Count} ชิ้น"
                    : row.Profile is not null ? "เลือกแล้ว"
                    : row.HasTies ? "มีเอ็นแล้ว" : string.Empty;
                _list.Children.Add(Line(
                    $"{row.Wall.Level} · ยาว {(row.Wall.LengthMm / 1000).ToString("0.00", CultureInfo.InvariantCulture)} ม."
                    + (state.Length > 0 ? " · " + state : string.Empty),
                    header: false, [row.Wall.Id]));
            }
        }
    }

    /// <summary>One line of the list: its words and an eye that shows its walls alone, or everything again.</summary>
    private FrameworkElement Line(string text, bool header, IReadOnlyList<string> walls)
    {
        // The button is built with an empty action; the toggle work is done by the Click handler
        // added below.
        var eye = new ToggleButtonLike(BarKit.Small("👁", () => { }));
        eye.Button.ToolTip = "แสดงเฉพาะผนังนี้ในวิว (ชั่วคราว) · กดอีกครั้ง = แสดงทั้งหมด";
        eye.Button.Click += (_, _) =>
        {
            // The new state is read before ClearIsolate turns every eye off, this one included,
            // and then only this eye is set. Turning it off sends an empty list, which shows every
            // wall again.
            var on = !eye.On;
            ClearIsolate();
            eye.On = on;
            Isolate?.Invoke(on ? walls : []);
        };
        _eyes.Add(eye);
        // Header lines have no indent and 8 above them; wall lines are indented 12 with 2 above.
        var line = new DockPanel { Margin = new Thickness(header ? 0 : 12, header ? 8 : 2, 0, 0) };
        DockPanel.SetDock(eye.Button, Dock.Right);
        line.Children.Add(eye.Button);
        line.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = header ? 12.5 : 12,
            FontWeight = header ? FontWeights.Medium : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return line;
    }

    /// <summary>
    /// Parsed in invariant culture, so the decimal mark is a dot. Text that does not parse, or a
    /// value of zero or below such as "-5", gives the fallback.
    /// </summary>
    private static double Number(TextBox box, double fallback) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : fallback;

    /// <summary>A small button that stays pressed while its walls are shown alone.</summary>
    private sealed class ToggleButtonLike(Button button)
    {
        private bool _on;

        public Button Button { get; } = button;

        public bool On
        {
            get => _on;
            set
            {
                _on = value;
                // When the eye is off, the local background is cleared, so the button takes its
                // styled background again.
                if (value) Button.Background = Arctic.Brush("AccentSoft");
                else Button.ClearValue(Control.BackgroundProperty);
            }
        }
    }
}
