/*
 * Builds and runs a floating WPF bar that gathers topping settings and passes user actions to a
 * host through events. Buttons, checkboxes, the thickness switch and the level dropdown raise
 * Pick, PickAll, Create, LevelChanged or SettingsChanged. The host calls SetPicking, SetBusy,
 * SetCount and SetStatus to reflect its state, and reads the Settings property for a fresh
 * snapshot. A shared `_setting` flag silences change events while the code fills controls itself.
 * `_closing` and `_closed` make closing one-way: Closed is raised once, and later Show, Activate
 * or Close calls do nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obtalix.Core.FloorSlab;
using Obtalix.Ui.Theme;
using MediaBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace Obtalix.Ui;

/// <summary>
/// Floating bar that creates a concrete topping over precast floor planks on one level. It sets
/// the thickness, the slab edge, whether adjacent bays are joined into one slab, and an optional
/// Floor Tag. There are two steps: pick the bays, then create.
/// </summary>
public sealed class ToppingBar
{
    private readonly Window _window;
    private readonly CheckBox _edge;
    private readonly CheckBox _together;
    private readonly CheckBox _tag;
    private readonly ComboBox _tagFamily;
    private readonly ComboBox _tagType;
    private readonly WpfButton _pick;
    private readonly WpfButton _create;
    private readonly WpfButton _all;
    /// <summary>
    /// Holds the beam-end reach in millimetres. It sits in the gear popup, and Settings parses it
    /// with the same 600 fallback.
    /// </summary>
    private readonly WpfTextBox _reach = BarKit.Field("600", 70);
    private readonly TextBlock _status = new()
    {
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(4, 0, 8, 0)
    };
    /// <summary>
    /// The tag list is kept so that ChosenTag can return an index into it. It is empty when the bar
    /// was not opened from a plan.
    /// </summary>
    private readonly IReadOnlyList<(string Family, string Type)> _tags;
    private readonly PickButtons _pickButtons = new();
    /// <summary>
    /// Must match the initial key given to the thickness switch below, so that the shown choice and
    /// the stored value agree before any click.
    /// </summary>
    private double _thickness = ToppingPlanner.Thicknesses[0];
    /// <summary>
    /// Set while FillTagTypes fills controls itself, so that their SelectionChanged handlers do not
    /// report a user change.
    /// </summary>
    private bool _setting;
    private bool _closing;
    private bool _closed;
    /// <summary>
    /// The last ready count from SetCount. SetBusy(false) uses it to re-enable Create only when
    /// there is something to create.
    /// </summary>
    private int _ready;

    public ToppingBar(IReadOnlyList<string> levels, int chosenLevel, bool inPlan,
        IReadOnlyList<(string Family, string Type)> tags, nint owner)
    {
        // Tags are offered only from a plan. Elsewhere the list is empty, which also disables the
        // Tag checkbox further down.
        _tags = inPlan ? tags : [];
        _window = BarKit.Floating("Topping", 1440, 150, owner);
        BarKit.BottomCentre(_window);

        var icon = new Image
        {
            Source = RibbonIcons.Bitmap("Topping", 32),
            Width = 30,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        identity.Children.Add(new TextBlock { Text = "Topping", FontSize = 13.5, FontWeight = FontWeights.Medium });
        identity.Children.Add(new TextBlock { Text = "คอนกรีตทับหน้า", FontSize = 11, Foreground = Arctic.Brush("Muted") });

        var levelChoice = Kit.Dropdown(levels.ToList(), width: 180);
        levelChoice.SelectedIndex = chosenLevel;
        levelChoice.Margin = new Thickness(8, 0, 0, 0);
        levelChoice.ToolTip = "ชั้นที่จะเทคอนกรีตทับหน้า — ตั้งเป็น Work Plane ของวิว 3D · เปลี่ยนชั้น = ล้างช่องที่เลือก";
        levelChoice.SelectionChanged += (_, _) =>
        {
            // A negative index means the selection was cleared, so nothing is reported.
            if (!_setting && levelChoice.SelectedIndex >= 0) LevelChanged?.Invoke(levelChoice.SelectedIndex);
        };

        // started from a plan, the level is shown read-only in place of the dropdown
        var levelInPlan = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = Arctic.Brush("Soft"),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "ทับหน้าบนชั้นของวิวนี้ — เปลี่ยนชั้น = เปิดแปลนของชั้นนั้นแล้วสั่งใหม่",
            Child = new TextBlock
            {
                Text = levels.ElementAtOrDefault(Math.Max(0, chosenLevel)) ?? "",
                FontSize = 12,
                Foreground = Arctic.Brush("Accent"),
                FontWeight = FontWeights.Medium,
                MaxWidth = 160,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };

        // one segmented control for the thickness instead of a numeric field
        var thickness = new KitSwitch(ToppingPlanner.Thicknesses
            .Select(t => (t.ToString("0", CultureInfo.InvariantCulture), (UIElement)Text(t.ToString("0", CultureInfo.InvariantCulture)))).ToList(),
            _thickness.ToString("0", CultureInfo.InvariantCulture), key =>
            {
                // The key is the thickness written with the invariant "0" format, and it is parsed
                // back the same way. For example, the key "50" becomes 50.0, so whole-millimetre
                // values round-trip exactly.
                _thickness = double.Parse(key, CultureInfo.InvariantCulture);
                Changed();
            }, false);

        _pick = GlassWindow.SecondaryButton("เลือกพื้นที่");
        _pick.MinWidth = 0;
        _pick.Padding = new Thickness(12, 0, 12, 0);
        _pick.Margin = new Thickness(0, 0, 8, 0);
        // With IsDefault off, pressing Enter in the bar, for example in the reach field, does not
        // click this button.
        _pick.IsDefault = false;
        _pick.ToolTip = "คลิกในช่องที่มีแผ่นพื้นสำเร็จ · ลากกรอบ = ทุกช่องในกรอบ · คลิกซ้ำ = เอาออก · Esc = หยุด";
        _pick.Click += (_, _) => Pick?.Invoke();

        _create = GlassWindow.PrimaryButton("สร้าง");
        _create.IsDefault = false;
        _create.Margin = new Thickness(0, 0, 8, 0);
        _create.ToolTip = "สร้างคอนกรีตทับหน้าทุกช่องที่เป็นสีฟ้า (และขอบพื้น) — Ctrl+Z ย้อนได้ทั้งชุด";
        _create.Click += (_, _) => Create?.Invoke();

        var gear = GlassWindow.SecondaryButton("⚙");
        gear.MinWidth = 0;
        gear.Width = 38;
        gear.Padding = new Thickness(0);
        gear.ToolTip = "ระยะต่อปลายคานที่ไม่ชนกัน";
        // The gear's content is only a symbol, so an explicit automation name gives screen readers
        // something to announce.
        AutomationProperties.SetName(gear, "ตั้งค่า");
        var popup = SettingsPopup(gear);
        gear.Click += (_, _) => popup.IsOpen = true;

        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Click += (_, _) => _window.Close();

        // The finish and cancel buttons shown during picking only forward to this bar's own
        // events. The host decides what finishing or cancelling does.
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();

        var root = new DockPanel();
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _pickButtons.Element.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(_pickButtons.Element);
        right.Children.Add(_pick);
        right.Children.Add(_create);
        right.Children.Add(gear);
        close.Margin = new Thickness(8, 0, 0, 0);
        right.Children.Add(close);
        // Right is docked before left, and `_status` is added last. The DockPanel's last child
        // fills the remaining width, so the status text shrinks and trims first when space is
        // short.
        DockPanel.SetDock(right, Dock.Right);
        root.Children.Add(right);

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(icon);
        left.Children.Add(identity);
        left.Children.Add(inPlan ? levelInPlan : levelChoice);
        left.Children.Add(BarKit.Divider());
        left.Children.Add(Muted("ความหนา"));
        left.Children.Add(thickness.Element);
        left.Children.Add(new TextBlock { Text = "มม.", FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        left.Children.Add(BarKit.Divider());
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);

        root.Children.Add(_status);

        _all = GlassWindow.SecondaryButton("▦ ทุกช่องที่มีแผ่น");
        _all.MinWidth = 0;
        _all.Padding = new Thickness(12, 0, 12, 0);
        _all.IsDefault = false;
        _all.ToolTip = "เลือกทุกช่องในชั้นนี้ที่มีแผ่นพื้นสำเร็จวางอยู่ (ที่ยังไม่มีพื้น)";
        _all.Click += (_, _) => PickAll?.Invoke();

        _edge = Kit.Check("ขอบพื้น (Slab Edge) สูงเท่าแผ่น × 100 มม.", true);
        _edge.VerticalAlignment = VerticalAlignment.Center;
        _edge.ToolTip = "ขอบห้อยใต้คอนกรีตทับหน้าตามด้านนอกของพื้น ปิดช่องระหว่างผิวคานกับทับหน้า — ปริมาตรรวมในรหัสทับหน้า";
        _edge.Click += (_, _) => Changed();

        _together = Kit.Check("รวมช่องติดกันเป็นแผ่นเดียว", true);
        _together.VerticalAlignment = VerticalAlignment.Center;
        _together.ToolTip = "ช่องที่ติดกันและอยู่ระดับเดียวกัน = พื้นแผ่นเดียว ขอบพื้นวิ่งรอบนอกเป็นชุดเดียว · ไม่ติ๊ก = แผ่นละช่อง";
        _together.Click += (_, _) => Changed();

        _tag = Kit.Check("Tag", false);
        _tag.VerticalAlignment = VerticalAlignment.Center;
        _tag.ToolTip = "ใส่ Tag พื้นที่กึ่งกลางของแต่ละช่อง";
        var families = _tags.Select(t => t.Family).Distinct().ToList();
        // With no tags, a placeholder entry fills the family list. In that case `_tags` is empty,
        // so the checkbox is disabled and ChosenTag returns -1, and the placeholder never becomes
        // a real choice.
        _tagFamily = Kit.Dropdown(families.Count > 0 ? families : ["ไม่มี Tag พื้นในไฟล์"], width: 190);
        _tagFamily.Margin = new Thickness(6, 0, 0, 0);
        _tagType = Kit.Dropdown(Array.Empty<string>(), width: 130);
        _tagType.Margin = new Thickness(4, 0, 0, 0);
        // Refilling the types runs under the `_setting` guard, so this handler raises exactly one
        // SettingsChanged per family change.
        _tagFamily.SelectionChanged += (_, _) => { FillTagTypes(); Changed(); };
        _tagType.SelectionChanged += (_, _) => Changed();
        _tag.Click += (_, _) => { PaintTag(); Changed(); };
        if (!inPlan || _tags.Count == 0)
        {
            _tag.IsEnabled = false;
            _tag.ToolTip = inPlan ? "ไม่มี Floor Tag ในไฟล์ — โหลดแฟมิลี่ Tag พื้นก่อน" : "Tag ใส่ได้เฉพาะเมื่อสั่งจากแปลน";
        }

        // These calls set the type list and the enabled state of the pickers to match the initial
        // family selection and the unchecked Tag box.
        FillTagTypes();
        PaintTag();

        var second = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        second.Children.Add(Muted("เลือก"));
        second.Children.Add(_all);
        second.Children.Add(new TextBlock { Text = "หรือคลิก / ลากกรอบ", FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        second.Children.Add(BarKit.Divider());
        second.Children.Add(_together);
        second.Children.Add(BarKit.Divider());
        second.Children.Add(_edge);
        second.Children.Add(BarKit.Divider());
        second.Children.Add(_tag);
        second.Children.Add(_tagFamily);
        second.Children.Add(_tagType);

        var content = new StackPanel();
        content.Children.Add(root);
        content.Children.Add(second);
        _window.Content = BarKit.Panel(content, _window);

        // Closed is raised at the Closing stage, so the host hears about it before the window
        // goes. `_closing` ensures that a second Closing event does not raise it again.
        _window.Closing += (_, _) =>
        {
            if (_closing) return;
            _closing = true;
            Closed?.Invoke();
        };
        // `_closed` is set only once the window has really closed. From then on, Show, Activate
        // and Close leave the dead window alone.
        _window.Closed += (_, _) => _closed = true;

        Shown.Track(_window);
        // Starts with Create disabled and the plain labels, because nothing is ready yet.
        SetCount(0, 0, 0);
    }

    public event Action? Pick;
    public event Action? PickAll;
    public event Action? FinishPick;
    public event Action? CancelPick;
    public event Action? Create;
    public event Action? SettingsChanged;
    public event Action? Closed;
    public event Action<int>? LevelChanged;
    public bool IsClosed => _closed;

    /// <summary>
    /// Builds a new snapshot on each read. The reach falls back to 600 when the text does not parse
    /// and is clamped at zero. For example, "abc" gives 600, "-50" gives 0, and "1e3" gives 1000,
    /// since NumberStyles.Float accepts exponents.
    /// </summary>
    public ToppingSettings Settings => new(_thickness, _edge.IsChecked == true, ChosenTag(),
        Math.Max(0, Number(_reach.Text, 600)), _together.IsChecked == true);

    public void Show()
    {
        if (!_closed) _window.Show();
    }

    public void Activate()
    {
        if (!_closed) _window.Activate();
    }

    public void Close()
    {
        if (!_closed) _window.Close();
    }

    public void SetPicking(bool picking)
    {
        // While picking, the finish/cancel pair takes the place of the pick button, so only one of
        // the two is visible at a time.
        _pickButtons.Show(picking, true);
        _pick.Visibility = picking ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetBusy(bool busy)
    {
        // Create needs both an idle bar and a positive ready count. Pick and the all-bays button
        // depend only on the busy flag.
        _create.IsEnabled = !busy && _ready > 0;
        _pick.IsEnabled = !busy;
        _all.IsEnabled = !busy;
    }

    public void SetCount(int picked, int ready, int withPlanks)
    {
        _ready = ready;
        // The ready count is shown inside the Create label, for example "(3)". With a count of
        // zero the label stays plain and the button is disabled.
        _create.Content = ready > 0 ? $"สร้าง ({ready})" : "สร้าง";
        _create.IsEnabled = ready > 0;
        _all.Content = withPlanks > 0 ? $"▦ ทุกช่องที่มีแผ่น ({withPlanks})" : "▦ ทุกช่องที่มีแผ่น";
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // The text is repeated as a tooltip because the status trims with an ellipsis when the bar
        // is narrow.
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Text");
    }

    private void Changed()
    {
        if (!_setting) SettingsChanged?.Invoke();
    }

    private int ChosenTag()
    {
        // Returns -1 when no tag should be placed: the box is unchecked, or the list is empty.
        if (_tag.IsChecked != true || _tags.Count == 0) return -1;
        var family = _tagFamily.SelectedItem as string;
        var type = _tagType.SelectedItem as string;
        for (var i = 0; i < _tags.Count; i++)
            if (_tags[i].Family == family && _tags[i].Type == type) return i;
        return -1;
    }

    /// <summary>Changing the family changes the types you are choosing between — a stale
    /// selection would pin a tag that does not belong to the chosen family.</summary>
    private void FillTagTypes()
    {
        var family = _tagFamily.SelectedItem as string;
        var types = _tags.Where(t => t.Family == family).Select(t => t.Type).ToList();
        _setting = true;
        _tagType.ItemsSource = types;
        // The first type of the new family is selected at once. When a family has no types, the
        // index is -1 and ChosenTag finds no match.
        _tagType.SelectedIndex = types.Count > 0 ? 0 : -1;
        _setting = false;
    }

    /// <summary>The tag pickers are greyed out unless a tag will be placed.</summary>
    private void PaintTag()
    {
        // Checks the list as well as the checkbox, so the pickers stay disabled if the checkbox is
        // somehow on with no tags.
        var on = _tag.IsChecked == true && _tags.Count > 0;
        _tagFamily.IsEnabled = on;
        _tagType.IsEnabled = on;
    }

    /// <summary>Popup holding the reach at beam ends that do not meet, in millimetres.</summary>
    private Popup SettingsPopup(WpfButton target)
    {
        var stack = new StackPanel { Margin = new Thickness(14), Width = 260 };
        stack.Children.Add(GlassWindow.Label("ระยะต่อปลายคานที่ไม่ชนกัน (มม.)"));
        stack.Children.Add(_reach);
        // The reach is reported when the field loses focus, not on each keystroke, so partial
        // input such as "-" is not sent while typing.
        _reach.LostFocus += (_, _) => Changed();
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Top,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = Arctic.Brush("Glass"),
                BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = stack
            }
        };
        return popup;
    }

    private static TextBlock Text(string text) =>
        new() { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock Muted(string text) =>
        new() { Text = text, FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// Reads the number with the invariant culture, so "12.5" means twelve and a half in any
    /// locale. Text that does not parse returns the fallback.
    /// </summary>
    private static double Number(string text, double fallback) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
}
