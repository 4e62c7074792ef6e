/*
 * Builds a floating bar, placed at the bottom centre, for laying cast-in-place slabs. Its top row
 * holds the title, the level, the floor type, and the pick, create, settings and close buttons; a
 * second row holds the top source, drop, edge, tag and analytical options. The bar does no work
 * itself: it raises events such as Pick, Create, LevelChanged and SettingsChanged. The host reads
 * Settings and answers through SetPicking, SetBusy, SetCount, SetStatus and SetFloorTypes. Control
 * changes pass through Changed, which stays silent while _setting is true, so a dropdown refill
 * done in code raises no SettingsChanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtalix.Core.FloorSlab;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แถบลอย «พื้นหล่อในที่» — เลือกช่องคาน แล้วเทพื้นเต็มช่อง; แถบคู่ของ <see cref="PrecastSlabBar"/>.
/// </summary>
public sealed class FloorSlabBar
{
    private readonly Window _window;
    private readonly ComboBox _type;
    private readonly TextBox _drop;
    /// <summary>
    /// The reach in millimetres, edited in the gear popup; it is created here because SettingsPopup
    /// adds it to its panel.
    /// </summary>
    private readonly TextBox _reach = BarKit.Field("600", 70);
    private readonly CheckBox _tag, _analytical;
    private readonly ComboBox _tagFamily, _tagType;
    /// <summary>
    /// Tag family and type pairs; ChosenTag reports an index into this list, not the names.
    /// </summary>
    private readonly IReadOnlyList<(string Family, string Type)> _tags;
    private readonly TextBlock _status = new()
    {
        FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 8, 0),
    };
    private readonly Button _pick, _create;
    private readonly PickButtons _pickButtons = new();
    /// <summary>
    /// Set by the switch callbacks; until a switch is clicked, each holds its enum's default value.
    /// </summary>
    private SlabTopFrom _topFrom;
    private SlabEdge _edge;
    /// <summary>
    /// _setting mutes Changed during fills made in code; _closing lets the Closed event fire once;
    /// _closed turns Show, Activate and Close into no-ops once the window has closed.
    /// </summary>
    private bool _setting, _closing, _closed;
    /// <summary>
    /// The buildable count from the last SetCount, so that SetBusy(false) re-enables create only
    /// when there is something to build.
    /// </summary>
    private int _ready;

    public FloorSlabBar(IReadOnlyList<string> levels, int chosenLevel, bool inPlan,
        IReadOnlyList<string> floorTypes, IReadOnlyList<(string Family, string Type)> tags, nint owner)
    {
        _window = BarKit.Floating("Floor Slab", width: 1440, height: 150, owner: owner);
        BarKit.BottomCentre(_window);

        StackPanel titleStack = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        titleStack.Children.Add(new TextBlock { Text = "Floor Slab", FontSize = 13.5, FontWeight = FontWeights.Medium });
        titleStack.Children.Add(new TextBlock { Text = "พื้นหล่อในที่", FontSize = 11, Foreground = Arctic.Brush("Muted") });

        // A plan carries its own level and only names it; from 3D the level is chosen here.
        FrameworkElement level;
        if (inPlan)
        {
            // The label shows the level at chosenLevel; a negative index reads the first level,
            // and an index past the end shows an empty label.
            level = new Border
            {
                CornerRadius = new CornerRadius(4), Background = Arctic.Brush("Soft"),
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "พื้นวางบนชั้นของวิวนี้ — เปลี่ยนชั้น = เปิดแปลนของชั้นนั้นแล้วสั่งใหม่",
                Child = new TextBlock
                {
                    Text = levels.ElementAtOrDefault(Math.Max(0, chosenLevel)) ?? "",
                    FontSize = 12, Foreground = Arctic.Brush("Accent"), FontWeight = FontWeights.Medium,
                },
            };
        }
        else
        {
            ComboBox levelChoice = Kit.Dropdown(new List<string>(levels), null, width: 150);
            // The initial selection is set before the handler is attached, so it raises no
            // LevelChanged.
            levelChoice.SelectedIndex = chosenLevel;
            levelChoice.Margin = new Thickness(8, 0, 0, 0);
            levelChoice.ToolTip = "ชั้นที่จะเทพื้น — ตั้งเป็น Work Plane ของวิว 3D แล้วคลิกในช่องคานบนภาพ · เปลี่ยนชั้น = ล้างช่องที่เลือก";
            levelChoice.SelectionChanged += (_, _) =>
            {
                // A cleared selection (index -1) is not reported.
                if (!_setting && levelChoice.SelectedIndex >= 0) LevelChanged?.Invoke(levelChoice.SelectedIndex);
            };
            level = levelChoice;
        }

        _type = Kit.Dropdown(new List<string>(floorTypes), null, width: 260);
        // An empty type list leaves nothing selected, and Settings then carries index -1.
        _type.SelectedIndex = floorTypes.Count > 0 ? 0 : -1;
        _type.ToolTip = "Floor Type ของพื้น";
        _type.SelectionChanged += (_, _) => Changed();

        // The switch key is mapped to the enum; any key other than level means Beams.
        KitSwitch top = new([("beams", Text("เสมอผิวบนคาน")), ("level", Text("จาก Level"))], "beams",
            key => { _topFrom = key == "level" ? SlabTopFrom.Level : SlabTopFrom.Beams; Changed(); }, tiles: false);
        top.Element.ToolTip = "ผิวบนพื้น: เสมอผิวบนคานรอบช่อง หรือที่ระดับ Level — ลดลงตามค่า ลด";
        (FrameworkElement drop, _drop) = Kit.Number(0, "มม.", 76);
        _drop.ToolTip = "ลดผิวบนพื้นลงจากผิวที่เลือก (เช่น พื้นห้องน้ำ)";
        _drop.LostFocus += (_, _) => Changed();

        KitSwitch edge = new([("inside", Text("ในคาน")), ("outside", Text("ถึงหน้าคาน"))], "inside",
            key => { _edge = key == "outside" ? SlabEdge.Outside : SlabEdge.Inside; Changed(); }, tiles: false);
        edge.Element.ToolTip = "ขอบพื้น: ชนหน้าคานด้านใน หรือคลุมถึงหน้าคานด้านนอก";

        _tag = Kit.Check("Tag", false);
        _tag.VerticalAlignment = VerticalAlignment.Center;
        _tag.ToolTip = "ใส่ Floor Tag ทีละช่อง ในวิวนี้";
        // Tags are kept only when the bar is opened from a plan; from 3D the list is empty, so
        // ChosenTag always returns -1.
        _tags = inPlan ? tags : Array.Empty<(string Family, string Type)>();
        List<string> tagFamilies = _tags.Select(t => t.Family).Distinct().ToList();
        // A placeholder family fills the empty dropdown; it matches no tag, so FillTagTypes leaves
        // the type list empty.
        if (tagFamilies.Count <= 0) tagFamilies = new List<string> { "ไม่มี Floor Tag ในไฟล์" };
        _tagFamily = Kit.Dropdown(tagFamilies, null, width: 170);
        _tagFamily.SelectedIndex = 0;
        _tagFamily.Margin = new Thickness(6, 0, 0, 0);
        _tagType = Kit.Dropdown(new List<string>(), null, width: 100);
        _tagType.Margin = new Thickness(4, 0, 0, 0);
        // Changing the family refills the type list first, so Changed reports the new pair; the
        // refill itself is muted by _setting.
        _tagFamily.SelectionChanged += (_, _) => { FillTagTypes(); Changed(); };
        _tagType.SelectionChanged += (_, _) => Changed();
        _tag.Click += (_, _) => { PaintTag(); Changed(); };
        // The checkbox is disabled, and its tooltip names which of the two reasons applies.
        if (!inPlan || _tags.Count == 0)
        {
            _tag.IsEnabled = false;
            _tag.ToolTip = inPlan ? "ไม่มี Floor Tag ในไฟล์ — โหลดแฟมิลี่ Tag พื้นก่อน" : "Tag ใส่ได้เฉพาะเมื่อสั่งจากแปลน";
        }
        // Fills the types for the first family and sets the dropdowns' enabled state before the
        // bar is shown.
        FillTagTypes();
        PaintTag();

        _analytical = Kit.Check("Analytical", true);
        _analytical.VerticalAlignment = VerticalAlignment.Center;
        _analytical.Margin = new Thickness(8, 0, 0, 0);
        _analytical.ToolTip = "สร้าง Analytical Panel คู่กับพื้น ผูกกับคานรอบช่อง";
        _analytical.Click += (_, _) => Changed();

        StackPanel mid = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        mid.Children.Add(Muted("ผิวบน"));
        mid.Children.Add(top.Element);
        mid.Children.Add(Muted("  ลด"));
        mid.Children.Add(drop);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(Muted("ขอบ"));
        mid.Children.Add(edge.Element);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(_tag);
        mid.Children.Add(_tagFamily);
        mid.Children.Add(_tagType);
        mid.Children.Add(_analytical);

        // The pick buttons forward finish and cancel to the bar's own events.
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pick = GlassWindow.SecondaryButton("เลือกพื้นที่", isCancel: false);
        _pick.MinWidth = 0;
        _pick.Padding = new Thickness(12, 0, 12, 0);
        _pick.Margin = new Thickness(0, 0, 8, 0);
        _pick.ToolTip = "คลิกในช่องที่มีคานล้อมรอบทีละช่อง · ลากกรอบบนแปลน = ทุกช่องในกรอบ · คลิกช่องที่เลือกแล้ว = เอาออก · Esc = หยุดเลือก";
        _pick.Click += (_, _) => Pick?.Invoke();
        _create = GlassWindow.PrimaryButton("สร้าง");
        // Not the default button, so pressing Enter in a text box does not fire create.
        _create.IsDefault = false;
        _create.Margin = new Thickness(0, 0, 8, 0);
        _create.ToolTip = "เทพื้นทุกช่องที่เป็นสีฟ้า — Ctrl+Z ย้อนได้ทั้งชุด";
        _create.Click += (_, _) => Create?.Invoke();

        Button gear = GlassWindow.SecondaryButton("⚙", isCancel: false);
        gear.MinWidth = 0;
        gear.Width = 38;
        gear.Padding = new Thickness(0);
        gear.ToolTip = "ระยะต่อปลายคานที่ไม่ชนกัน";
        Popup popup = SettingsPopup(gear);
        gear.Click += (_, _) => popup.IsOpen = true;

        Button close = GlassWindow.CloseButton("ปิด", height: 30);
        close.Margin = new Thickness(8, 0, 0, 0);
        close.Click += (_, _) => _window.Close();

        DockPanel grid = new();
        StackPanel right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _pickButtons.Element.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(_pickButtons.Element);
        right.Children.Add(_pick);
        right.Children.Add(_create);
        right.Children.Add(gear);
        right.Children.Add(close);
        DockPanel.SetDock(right, Dock.Right);
        grid.Children.Add(right);
        StackPanel left = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(titleStack);
        left.Children.Add(level);
        left.Children.Add(BarKit.Divider());
        left.Children.Add(Muted("พื้น"));
        left.Children.Add(_type);
        left.Children.Add(BarKit.Divider());
        DockPanel.SetDock(left, Dock.Left);
        grid.Children.Add(left);
        grid.Children.Add(_status);

        StackPanel bar = new();
        bar.Children.Add(grid);
        bar.Children.Add(mid);
        _window.Content = BarKit.Panel(bar, _window);
        // Closing raises Closed before the window is gone; the _closing guard stops a second close
        // attempt from raising it again.
        _window.Closing += (_, _) => { if (_closing) return; _closing = true; Closed?.Invoke(); };
        // _closed is set only once the window has actually closed.
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // The bar starts with no bays, so create shows no count and is disabled.
        SetCount(0, 0);
    }

    public bool IsClosed => _closed;

    public event Action? Pick, FinishPick, CancelPick, Create, SettingsChanged, Closed;

    /// <summary>ผู้ใช้เลือกชั้นเอง — ส่งดัชนีชั้นที่เลือก.</summary>
    public event Action<int>? LevelChanged;

    /// <summary>
    /// Each read builds a fresh snapshot from the controls. Text that fails to parse falls back:
    /// drop to 0 and reach to 600. Reach is then kept at zero or above, so "-50" gives 0 and "abc"
    /// gives 600.
    /// </summary>
    public FloorSlabSettings Settings => new(
        _type.SelectedIndex,
        _topFrom,
        Number(_drop.Text, 0),
        _edge,
        ChosenTag(),
        _analytical.IsChecked == true,
        Math.Max(0, Number(_reach.Text, 600)));

    public void Show() { if (!_closed) _window.Show(); }
    public void Activate() { if (!_closed) _window.Activate(); }
    public void Close() { if (!_closed) _window.Close(); }

    /// <summary>โหมดเลือก: ปุ่มเลือกพื้นที่หาย กลายเป็น เสร็จ/ยกเลิก.</summary>
    public void SetPicking(bool picking)
    {
        _pickButtons.Show(picking);
        _pick.Visibility = picking ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetBusy(bool busy)
    {
        // Leaving busy re-enables create only if the last SetCount reported buildable bays.
        _create.IsEnabled = !busy && _ready > 0;
        _pick.IsEnabled = !busy;
    }

    /// <summary>กี่ช่องพร้อมสร้าง — ปุ่มบอกจำนวน.</summary>
    public void SetCount(int bays, int buildable)
    {
        _ready = buildable;
        // For example, buildable 4 puts (4) after the label; 0 leaves the plain label and disables
        // the button.
        _create.Content = buildable > 0 ? $"สร้าง ({buildable})" : "สร้าง";
        _create.IsEnabled = buildable > 0;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        // The text also goes into the tooltip because the block trims it with an ellipsis; a
        // problem is drawn with the Danger brush.
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Text");
    }

    /// <summary>รายการ Floor Type ใหม่ แล้วเลือกตัวที่ <paramref name="chosen"/> ชี้.</summary>
    public void SetFloorTypes(IReadOnlyList<string> types, int chosen)
    {
        _setting = true;
        _type.ItemsSource = new List<string>(types);
        // A chosen index out of range falls back to the first type, or to -1 when the list is
        // empty; for example, chosen 5 with 3 types selects 0.
        _type.SelectedIndex = chosen >= 0 && chosen < types.Count ? chosen : types.Count > 0 ? 0 : -1;
        _setting = false;
        // Raises one SettingsChanged for the whole swap, after _setting is cleared.
        Changed();
    }

    private void Changed() { if (!_setting) SettingsChanged?.Invoke(); }

    private int ChosenTag()
    {
        // Returns -1 (no tag) when the box is unchecked or there are no tags.
        if (_tag.IsChecked != true || _tags.Count == 0) return -1;
        string? family = _tagFamily.SelectedItem as string;
        string? type = _tagType.SelectedItem as string;
        // The first pair matching both names wins; a selection that matches no pair also gives -1.
        for (int were = 0; were < _tags.Count; were++)
            if (_tags[were].Family == family && _tags[were].Type == type) return were;
        return -1;
    }

    private void FillTagTypes()
    {
        string? family = _tagFamily.SelectedItem as string;
        List<string> types = _tags.Where(t => t.Family == family).Select(t => t.Type).ToList();
        // The refill is muted so it raises no SettingsChanged; the family handler calls Changed
        // itself afterwards.
        _setting = true;
        _tagType.ItemsSource = types;
        _tagType.SelectedIndex = types.Count > 0 ? 0 : -1;
        _setting = false;
    }

    private void PaintTag()
    {
        // The dropdowns follow the checkbox but stay disabled whenever there are no tags.
        bool on = _tag.IsChecked == true && _tags.Count > 0;
        _tagFamily.IsEnabled = on;
        _tagType.IsEnabled = on;
    }

    private Popup SettingsPopup(Button target)
    {
        StackPanel panel = new() { Margin = new Thickness(14), Width = 260 };
        panel.Children.Add(GlassWindow.Label("ระยะต่อปลายคานที่ไม่ชนกัน (มม.)"));
        panel.Children.Add(_reach);
        // Reach edits raise SettingsChanged when the box loses focus, the same as drop.
        _reach.LostFocus += (_, _) => Changed();
        panel.Children.Add(new TextBlock
        {
            Text = "ปลายคานที่หยุดก่อนถึงคานอีกเส้น (เช่นหยุดที่ผิวเสา) ไม่เกินระยะนี้ นับว่าต่อกัน",
            FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        });
        // Opens above the gear button and closes on a click elsewhere, because StaysOpen is false.
        Popup popup = new() { PlacementTarget = target, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
        popup.Child = new Border
        {
            Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = panel,
        };
        return popup;
    }

    private static TextBlock Text(string text) => new() { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock Muted(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Arctic.Brush("Muted"),
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
    };

    /// <summary>
    /// Parses with invariant culture, so only a dot works as the decimal point; "1,5" fails and
    /// returns the fallback.
    /// </summary>
    private static double Number(string text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
}
