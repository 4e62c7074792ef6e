/*
 * Builds a floating Quick Annotate window and turns its buttons into events (Go, FinishPick,
 * CancelPick, Settings, Changed, Closed), leaving the work itself to whoever listens. The bar
 * keeps its own set of chosen items and a current mode. Ticks in the pop-up and the mode switch
 * change that state, then call Words to refresh the labels and raise Changed. Callers switch the
 * bar between idle and picking with SetPicking, and between idle and busy with SetBusy. Once the
 * window has closed, _closed makes Show, Activate and Close do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>The Quick Annotate bar — the three modes, the action that follows them, the
/// choice of what to add, the pick buttons and the gear. Nothing here draws. The action
/// button never becomes the window's default button.</summary>
public sealed class QuickAnnotateBar
{
    public QuickAnnotateBar(QuickMode mode, IReadOnlyCollection<QuickItem> chosen, nint owner)
    {
        Mode = mode;
        // The caller's collection is copied into a private HashSet, so later ticks never alter it
        // and duplicate items collapse into one.
        _chosen = [..chosen];
        _window = BarKit.Floating("Quick Annotate", 760, 60, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        var icon = new Image { Source = RibbonIcons.Bitmap("QuickAnnotate", 24), Width = 24, Height = 24,
                               Margin = new(2, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };

        // Key(mode) picks the segment that starts selected, and the callback maps it back, with
        // any unknown key becoming Room. The order matters: Mode is set first, then Words
        // refreshes the labels, then Changed fires, so listeners read the new mode.
        var modeSwitch = new KitSegmented([
            new("room", "คลิกห้อง", null, "คลิกในห้องทีละห้อง — ใส่ Tag และเส้นระยะของห้องนั้นทันที · Esc = จบ"),
            new("box",  "ลากครอบ", null, "ลากกรอบครอบส่วนอาคาร — ทุกห้องในกรอบ + เส้นระยะภายนอกของผนังในกรอบ"),
            new("view", "ทั้งวิว", null, "ทุกห้องในวิวนี้ + เส้นระยะภายนอกรอบอาคาร"),
        ], Key(mode), key => { Mode = key switch { "box" => QuickMode.Box, "view" => QuickMode.View, _ => QuickMode.Room }; Words(); Changed?.Invoke(); }, null, "อื่น");
        // Everything added to _actions is disabled together by SetBusy. The close button and the
        // pick buttons are never added, so they stay usable while busy.
        _actions.Add(modeSwitch.Element);

        _what.Margin = new(8, 0, 0, 0);
        _what.ToolTip = "เลือกสิ่งที่จะใส่ — Tag แต่ละหมวด และเส้นระยะภายใน ภายนอก ระดับพื้น";
        // The pop-up is built once and reused. Clicking the button only opens it, and StaysOpen =
        // false lets WPF close it on a click elsewhere.
        var popup = Choices(_what);
        _what.Click += (_, _) => popup.IsOpen = true;
        _actions.Add(_what);

        // A non-default button is not pressed by Enter, so pressing Enter in the window cannot
        // start Go by accident.
        _go.IsDefault = false;
        _go.Margin = new(8, 0, 0, 0);
        _go.Click += (_, _) => Go?.Invoke();
        _actions.Add(_go);

        var gear = GlassWindow.SecondaryButton("⚙", false);
        gear.MinWidth = 0; gear.Width = 38; gear.Padding = new(0);
        gear.Margin = new(8, 0, 0, 0);
        gear.ToolTip = "Tag Setting — Tag เริ่มต้นของไฟล์นี้ (Family : Type · Leader · แนว · ระยะ)";
        System.Windows.Automation.AutomationProperties.SetName(gear, "ตั้งค่า Tag");
        gear.Click += (_, _) => Settings?.Invoke();
        _actions.Add(gear);

        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Margin = new(8, 0, 0, 0);
        close.Click += (_, _) => _window.Close();

        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new(8, 0, 0, 0);

        // Children are laid out left to right in the order they are added here.
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(icon);
        row.Children.Add(modeSwitch.Element);
        row.Children.Add(_what);
        row.Children.Add(_go);
        row.Children.Add(_pickButtons.Element);
        row.Children.Add(gear);
        row.Children.Add(close);

        var panel = new StackPanel();
        panel.Children.Add(row);
        panel.Children.Add(_status);
        _window.Content = BarKit.Panel(panel, _window);
        // Listeners hear Closed at Closing, which comes before the window's Closed event sets
        // _closed.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // This first call sets the initial texts, and it leaves _go disabled if nothing was
        // chosen.
        Words();
    }

    public Window Window => _window;
    public bool IsClosed => _closed;
    public QuickMode Mode { get; private set; }
    public IReadOnlyCollection<QuickItem> Chosen => _chosen;

    public event Action? Go;
    /// <summary>Finish and Cancel of the pick buttons.</summary>
    public event Action? FinishPick, CancelPick;
    /// <summary>The mode or what to add changed.</summary>
    public event Action? Changed;
    public event Action? Settings;
    public event Action? Closed;

    /// <summary>
    /// WPF throws if a closed window is shown again, and the _closed check keeps that call from
    /// happening.
    /// </summary>
    public void Show() { if (!_closed) _window.Show(); }

    /// <summary>Brings the bar to the front, showing it first if it is hidden.</summary>
    public void Activate()
    {
        if (_closed) return;
        _window.Show();
        _window.Activate();
    }

    public void Close() { if (!_closed) _window.Close(); }

    /// <summary>
    /// While picking, _go is collapsed so the pick buttons take its place in the row.
    /// </summary>
    public void SetPicking(bool picking)
    {
        _pickButtons.Show(picking, true);
        _go.Visibility = picking ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetBusy(bool busy)
    {
        foreach (var element in _actions) element.IsEnabled = !busy;
        // The loop also enables _go, because it is in _actions. This line then narrows that: with
        // busy false and no items chosen, _go stays disabled.
        _go.IsEnabled = !busy && _chosen.Count > 0;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
        // Null or empty text collapses the status line, so the bar's height shrinks back to the
        // single row.
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Any mode other than Box or View maps to "room", which matches the fallback in the
    /// mode-switch callback.
    /// </summary>
    private static string Key(QuickMode mode) => mode switch
    {
        QuickMode.Box => "box",
        QuickMode.View => "view",
        _ => "room",
    };

    private void Words()
    {
        // The total is the count of Tags plus Dims, 5 + 3 = 8. With three ticks set, the button
        // reads 3/8.
        _what.Content = $"สิ่งที่ใส่ {_chosen.Count}/{Tags.Length + Dims.Length} ▾";
        _go.Content = Mode switch
        {
            QuickMode.Box => "ลากครอบ",
            QuickMode.View => "ใส่ทั้งวิว",
            _ => "เลือกห้อง",
        };
        _go.ToolTip = Mode switch
        {
            QuickMode.Box => "ลากกรอบในวิว — ทุกห้องในกรอบได้ Tag และเส้นระยะภายใน · ผนังภายนอกในกรอบได้เส้นระยะภายนอก",
            QuickMode.View => "ใส่ทุกห้องในวิวนี้ และเส้นระยะภายนอกรอบอาคาร · ที่มีแล้วข้ามไป",
            _ => "คลิกในห้องทีละห้อง — ใส่ทันที · Esc หรือ Finish = จบ",
        };
        // The action stays disabled whenever the chosen set is empty, in every mode.
        _go.IsEnabled = _chosen.Count > 0;
    }

    /// <summary>What gets added — the tag categories, then the two dimensions and the spot
    /// height.</summary>
    private static readonly (QuickItem Item, string Label)[] Tags =
    [ (QuickItem.TagRoom, "ห้อง"), (QuickItem.TagWall, "ผนัง"), (QuickItem.TagDoor, "ประตู"),
      (QuickItem.TagWindow, "หน้าต่าง"), (QuickItem.TagFloor, "พื้น")];
    /// <summary>
    /// Dims is listed second, so its ticks appear under the Dimension heading, after the tag ticks.
    /// </summary>
    private static readonly (QuickItem Item, string Label)[] Dims =
    [ (QuickItem.DimInside, "ภายใน (ผนังถึงผนัง + ช่องเปิด)"), (QuickItem.DimOutside, "ภายนอก 3 ชั้น"),
      (QuickItem.Spot, "ระดับพื้น") ];

    /// <summary>What to put on — ticks in a light panel above the button. Each change
    /// updates the chosen set and raises <see cref="Changed"/>.</summary>
    private Popup Choices(Button target)
    {
        var content = new StackPanel { Margin = new(14, 10, 14, 12), Width = 300 };
        Group("Tag", Tags, content);
        Group("Dimension", Dims, content);
        content.Children.Add(new TextBlock
        {
            Text = "Tag ที่ใช้ · Leader · ระยะ ตั้งที่ ⚙ Tag Setting · ที่มีแล้วในวิวไม่ใส่ซ้ำ",
            FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 8, 0, 0),
        });

        // PlacementMode.Top opens the panel above the button, since the bar itself sits at the
        // bottom centre.
        var popup = new Popup
        {
            PlacementTarget = target, Placement = PlacementMode.Top,
            StaysOpen = false, AllowsTransparency = true,
        };
        popup.Child = new Border
        {
            Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new(1), CornerRadius = new(10),
            Child = content,
        };
        return popup;

        // This local function adds a heading and a two-column grid of ticks for one list, using
        // the same _chosen set for every item.
        void Group(string title, (QuickItem Item, string Label)[] items, StackPanel into)
        {
            into.Children.Add(new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                                              Foreground = Arctic.Brush("Muted"), Margin = new(0, 6, 0, 4) });
            var grid = new UniformGrid { Columns = 2 };
            foreach (var (item, label) in items)
            {
                // Each tick starts in the state held in _chosen, so items the caller passed in
                // appear already ticked.
                var tick = Kit.Check(label, _chosen.Contains(item));
                tick.Margin = new(0, 2, 8, 2);
                tick.Click += (_, _) =>
                {
                    // Adding an item that is already present, or removing one that is absent,
                    // leaves the HashSet unchanged. The set therefore always matches the ticks.
                    if (tick.IsChecked == true) _chosen.Add(item);
                    else _chosen.Remove(item);
                    // Words recounts the items, so the "n/8" label and _go's enabled state follow
                    // every tick.
                    Words();
                    Changed?.Invoke();
                };
                grid.Children.Add(tick);
            }
            into.Children.Add(grid);
        }
    }

    private readonly Window _window;
    /// <summary>
    /// _chosen is the set the Chosen property exposes. Only the ticks in the pop-up change it after
    /// construction.
    /// </summary>
    private readonly HashSet<QuickItem> _chosen;
    /// <summary>
    /// _closed is set only by the window's Closed event and is never cleared, so a closed bar
    /// cannot be reused.
    /// </summary>
    private bool _closed;

    private readonly Button _what = GlassWindow.SecondaryButton("", false);
    private readonly Button _go = GlassWindow.PrimaryButton("");
    /// <summary>
    /// Its Finish and Cancel are forwarded as FinishPick and CancelPick, and SetPicking controls
    /// whether they are shown.
    /// </summary>
    private readonly PickButtons _pickButtons = new();
    private readonly TextBlock _status = new()
    {
        FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(4, 5, 0, 0),
        Visibility = Visibility.Collapsed,
    };
    private readonly List<UIElement> _actions = [];   // all disabled while busy
}
