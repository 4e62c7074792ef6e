/*
 * Builds a floating two-row WPF toolbar for laying precast slab planks across beam bays and turns
 * its control state into a PrecastSlabSettings snapshot for a host. The constructor wires each
 * control to events the host listens to (Pick, Create, LevelChanged, SettingsChanged and the
 * rest), so the bar itself only reports what the user chose and does no geometry. The host reads
 * Settings whenever it needs values and pushes results back through SetPicking, SetBusy, SetCount,
 * SetStatus and SetTypes. A shared _setting flag is raised while dropdowns are refilled in code so
 * those refills stay silent. The _closing and _closed flags keep close handling to one pass and
 * stop later calls from touching a closed window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtalix.Core.FloorSlab;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แถบลอย «แผ่นพื้นสำเร็จ» — เลือกช่องคาน แล้ววางแผ่นตามทิศพาด.
/// </summary>
public sealed class PrecastSlabBar
{
    /// <summary>
    /// Created once in the constructor; after it closes, the Show, Activate and Close wrappers
    /// leave it alone.
    /// </summary>
    private readonly Window _window;
    /// <summary>คู่ Type ที่พบ (family, type, กว้าง, หนา).</summary>
    private IReadOnlyList<(string Family, string Type, double Width, double Thickness)> _types;

    private readonly ComboBox _family;
    private readonly ComboBox _type;
    private readonly TextBlock _size = new()
    {
        FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
        VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
    };
    private readonly Button _load;
    private readonly Button _again;            // "จิ้มใหม่"
    private readonly TextBox _bearing;         // วาง
    private readonly TextBox _gap;             // รอยต่อ
    private readonly TextBox _offset;          // Offset
    /// <summary>
    /// Not placed in either bar row; SettingsPopup puts it inside the gear popup, and its default
    /// text matches the fallback of 600 used in Settings.
    /// </summary>
    private readonly TextBox _reach = BarKit.Field("600", 70);
    private readonly CheckBox _tag;
    private readonly ComboBox _tagFamily;
    private readonly ComboBox _tagType;
    /// <summary>
    /// Empty when the bar is opened outside a plan, so every tag lookup then yields -1.
    /// </summary>
    private readonly IReadOnlyList<(string Family, string Type)> _tags;
    private readonly TextBlock _status = new()
    {
        FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 8, 0),
    };
    private readonly Button _pick;
    private readonly Button _create;
    /// <summary>
    /// These three hold the switch selections; the KitSwitch callbacks write them and only Settings
    /// reads them.
    /// </summary>
    private PlankSpan _span;
    private PlankAlign _align;
    private bool _fromLevel;
    /// <summary>
    /// _setting mutes SettingsChanged during code-driven refills, _closing makes the Closing
    /// handler raise Closed once, and _closed marks that the window has really closed.
    /// </summary>
    private bool _setting, _closing, _closed;
    /// <summary>
    /// Plank count last passed to SetCount; SetBusy uses it so leaving a busy state never enables
    /// Create with nothing to build.
    /// </summary>
    private int _ready;
    private readonly PickButtons _pickButtons = new();

    public PrecastSlabBar(IReadOnlyList<string> levels, int chosenLevel, bool inPlan,
        IReadOnlyList<(string Family, string Type, double Width, double Thickness)> types,
        bool hasLorrivan, IReadOnlyList<(string Family, string Type)> tags, nint owner)
    {
        _types = types;
        _window = BarKit.Floating("Precast Slab", width: 1540, height: 150, owner: owner);
        BarKit.BottomCentre(_window);

        // ---- ซ้าย: ไอคอน + ชื่อ ----
        Image icon = new()
        {
            Source = RibbonIcons.Bitmap("PrecastSlab", 32), Width = 30, Height = 30,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel titleStack = new()
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
        };
        titleStack.Children.Add(new TextBlock { Text = "Precast Slab", FontSize = 13.5, FontWeight = System.Windows.FontWeights.Medium });
        titleStack.Children.Add(new TextBlock { Text = "แผ่นพื้นสำเร็จ", FontSize = 11, Foreground = Arctic.Brush("Muted") });

        // ชั้น — เลือกได้เมื่อสั่งจากวิว 3D.
        ComboBox levelChoice = Kit.Dropdown(new List<string>(levels), null, width: 150);
        // Set before the SelectionChanged handler below is attached, so the starting selection
        // does not raise LevelChanged.
        levelChoice.SelectedIndex = chosenLevel;
        levelChoice.Margin = new Thickness(8, 0, 0, 0);
        levelChoice.ToolTip = "ชั้นที่จะวางแผ่น — ตั้งเป็น Work Plane ของวิว 3D แล้วคลิกในช่องคานบนภาพ · เปลี่ยนชั้น = ล้างช่องที่เลือก";
        levelChoice.SelectionChanged += (_, _) =>
        {
            // A cleared selection (index -1) is ignored, so LevelChanged only ever carries a real
            // level index.
            if (!_setting && levelChoice.SelectedIndex >= 0) LevelChanged?.Invoke(levelChoice.SelectedIndex);
        };

        // แปลนมีระดับของตัวเอง — แสดงชื่อชั้นอย่างเดียว.
        Border levelLabel = new()
        {
            CornerRadius = new CornerRadius(4), Background = Arctic.Brush("Soft"),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "แผ่นวางบนชั้นของวิวนี้ — เปลี่ยนชั้น = เปิดแปลนของชั้นนั้นแล้วสั่งใหม่",
            Child = new TextBlock
            {
                Text = levels.ElementAtOrDefault(Math.Max(0, chosenLevel)) ?? "",
                FontSize = 12, Foreground = Arctic.Brush("Accent"),
                FontWeight = System.Windows.FontWeights.Medium, MaxWidth = 140,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };

        // ---- แฟมิลี่/Type ของแผ่น ----
        List<string> families = types.Select(t => t.Family).Distinct().ToList();
        // The placeholder entry matches no tuple in _types, so ChosenType returns -1 and Settings
        // reports width and thickness 0.
        if (families.Count <= 0) families = new List<string> { "ไม่มี Structural Framing ในไฟล์" };
        _family = Kit.Dropdown(families, null, width: 230);
        // The family handler is attached only afterwards, so this does not run FillTypes before
        // _type exists; FillTypes is called directly once the rows are built.
        _family.SelectedIndex = 0;
        _family.ToolTip = "Family ของแผ่น (Structural Framing) — PrecastPlank(แผ่นพื้นสำเร็จ) โหลดจากคลัง Addins Family ได้";
        _type = Kit.Dropdown(new List<string>(), null, width: 110);
        _type.Margin = new Thickness(4, 0, 0, 0);
        _type.ToolTip = "Type ของแผ่น — กว้าง × หนา อ่านจาก Type (b × h)";
        _family.SelectionChanged += (_, _) => { FillTypes(); Changed(); };
        _type.SelectionChanged += (_, _) => { PaintSize(); Changed(); };

        _load = GlassWindow.SecondaryButton("โหลด PrecastPlank", isCancel: false);
        _load.MinWidth = 0;
        _load.Padding = new Thickness(10, 0, 10, 0);
        _load.Margin = new Thickness(6, 0, 0, 0);
        _load.ToolTip = "โหลดแฟมิลี่ PrecastPlank(แผ่นพื้นสำเร็จ) จากคลัง Addins Family เข้าไฟล์นี้ (350/400 × 50/60 มม.)";
        // Shown only when hasLorrivan is false; SetTypes hides it later once the requested family
        // turns up in the loaded list.
        _load.Visibility = hasLorrivan ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _load.Click += (_, _) => LoadFamily?.Invoke();

        // ---- ทิศพาด + วาง/รอยต่อ ----
        KitSwitch span = new([
            ("auto", Text("อัตโนมัติ")),
            ("x", Text("X")),
            ("y", Text("Y")),
            ("two", Text("สองจุด")),
        ], "auto", key =>
        {
            // Any key other than x, y or two falls back to Auto.
            _span = key switch { "x" => PlankSpan.X, "y" => PlankSpan.Y, "two" => PlankSpan.TwoPoints, _ => PlankSpan.Auto };
            _again.Visibility = _span == PlankSpan.TwoPoints ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Choosing two points hands control to the host through PickTwoPoints instead of
            // raising SettingsChanged; the re-pick button is visible only in this mode.
            if (_span == PlankSpan.TwoPoints) PickTwoPoints?.Invoke();
            else Changed();
        }, tiles: false);
        span.Element.ToolTip = "ทิศพาดแผ่น: อัตโนมัติ = ตามช่วงสั้นของแต่ละช่อง · X / Y = แกนของไฟล์ · สองจุด = จิ้มจุดต้นแล้วจุดปลาย · ⇄ บนป้ายช่อง = สลับเฉพาะช่องนั้น";

        _again = GlassWindow.SecondaryButton("จิ้มใหม่", isCancel: false);
        _again.MinWidth = 0;
        _again.Padding = new Thickness(8, 0, 8, 0);
        _again.Margin = new Thickness(4, 0, 0, 0);
        _again.Visibility = System.Windows.Visibility.Collapsed;
        _again.ToolTip = "จิ้มจุดต้นและจุดปลายของแนวพาดใหม่";
        _again.Click += (_, _) => PickTwoPoints?.Invoke();

        _pick = GlassWindow.SecondaryButton("เลือกพื้นที่", isCancel: false);
        _pick.MinWidth = 0;
        _pick.Padding = new Thickness(12, 0, 12, 0);
        _pick.Margin = new Thickness(0, 0, 8, 0);
        _pick.IsDefault = false;
        _pick.ToolTip = "คลิกในช่องที่มีคานล้อมรอบทีละช่อง · ลากกรอบบนแปลน = ทุกช่องในกรอบ · คลิกช่องที่เลือกแล้ว = เอาออก · Esc = หยุดเลือก";
        _pick.Click += (_, _) => Pick?.Invoke();

        (FrameworkElement bearing, _bearing) = Kit.Number(50, "มม.", 76);
        _bearing.ToolTip = "ระยะวางบนคาน — จากหน้าคานด้านในเข้าไปบนคาน เท่ากันทั้งต้นและปลาย";
        (FrameworkElement gap, _gap) = Kit.Number(0, "มม.", 70);
        _gap.ToolTip = "รอยต่อระหว่างแผ่น (ตามแนวกว้าง)";
        (FrameworkElement offset, _offset) = Kit.Number(0, "มม.", 76);
        _offset.ToolTip = "Offset จากผิวบนคาน (+ ยกขึ้น · − ลดลง) — รุ่นแรกใช้ 0 เท่านั้น ค่าอื่นระงับการสร้าง";
        // ออกจากช่องตัวเลข = แจ้งว่าค่าเปลี่ยน
        TextBox[] numbers = [_bearing, _gap, _offset];
        // Changes are reported when the field loses focus, not per keystroke, so the host hears
        // once per edit.
        foreach (TextBox number in numbers) number.LostFocus += (_, _) => Changed();

        KitSwitch align = new([("centre", Text("กึ่งกลาง")), ("start", Text("ชิดด้านเริ่ม"))], "centre",
            key => { _align = key == "start" ? PlankAlign.Start : PlankAlign.Centre; Changed(); }, tiles: false);
        align.Element.ToolTip = "จัดแผ่นในช่อง: กึ่งกลาง = เหลือริมสองข้างเท่ากัน · ชิดด้านเริ่ม = เริ่มเรียงจากด้านล่าง/ซ้ายของช่อง เหลือริมอีกด้าน (ไม่ย่อแผ่น)";

        KitSwitch bottom = new([("beam", Text("เสมอผิวบนคาน")), ("level", Text("จาก Level"))], "beam",
            key => { _fromLevel = key == "level"; Changed(); }, tiles: false);
        bottom.Element.ToolTip = "ท้องแผ่น: เสมอผิวบนคานรองรับ (+ Offset) · จาก Level = ระงับไว้ก่อนในรุ่นแรก";

        // ---- Tag ของแผ่น ----
        _tag = Kit.Check("Tag", false);
        _tag.VerticalAlignment = VerticalAlignment.Center;
        _tag.ToolTip = "ใส่ Structural Framing Tag ทีละแผ่น ในวิวนี้";
        // Tags are offered only from a plan; in any other view the host's list is replaced with an
        // empty one.
        _tags = inPlan ? tags : Array.Empty<(string Family, string Type)>();
        List<string> tagFamilies = _tags.Select(t => t.Family).Distinct().ToList();
        if (tagFamilies.Count <= 0) tagFamilies = new List<string> { "ไม่มี Structural Framing Tag ในไฟล์" };
        _tagFamily = Kit.Dropdown(tagFamilies, null, width: 170);
        _tagFamily.Margin = new Thickness(6, 0, 0, 0);
        _tagType = Kit.Dropdown(new List<string>(), null, width: 100);
        _tagType.Margin = new Thickness(4, 0, 0, 0);
        _tagFamily.SelectionChanged += (_, _) => { FillTagTypes(); Changed(); };
        _tagType.SelectionChanged += (_, _) => Changed();
        _tag.Click += (_, _) => { PaintTag(); Changed(); };
        // In both disabled cases the tooltip is replaced to say which condition blocks tagging.
        if (!inPlan)
        {
            _tag.IsEnabled = false;
            _tag.ToolTip = "Tag ใส่ได้เฉพาะเมื่อสั่งจากแปลน";
        }
        else if (_tags.Count == 0)
        {
            _tag.IsEnabled = false;
            _tag.ToolTip = "ไม่มี Structural Framing Tag ในไฟล์ — โหลดแฟมิลี่ Tag คานก่อน";
        }
        // Initial fill and enable state, done directly because the dropdown handlers were attached
        // after the dropdowns received their items.
        FillTagTypes();
        PaintTag();
        StackPanel mid = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        mid.Children.Add(Muted("ทิศพาด"));
        mid.Children.Add(span.Element);
        mid.Children.Add(_again);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(Muted("วางบนคาน"));
        mid.Children.Add(bearing);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(Muted("รอยต่อ"));
        mid.Children.Add(gap);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(Muted("จัดแผ่น"));
        mid.Children.Add(align.Element);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(Muted("ท้องแผ่น"));
        mid.Children.Add(bottom.Element);
        mid.Children.Add(Muted("  Offset"));
        mid.Children.Add(offset);
        mid.Children.Add(BarKit.Divider());
        mid.Children.Add(_tag);
        mid.Children.Add(_tagFamily);
        mid.Children.Add(_tagType);
        // Fills the type dropdown and size text now that _type and _size exist; FillTypes raises
        // no SettingsChanged.
        FillTypes();

        // ---- ปุ่มด้านขวา ----
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _create = GlassWindow.PrimaryButton("สร้าง");
        _create.IsDefault = false;
        _create.Margin = new Thickness(0, 0, 8, 0);
        _create.ToolTip = "สร้างแผ่นทุกช่องที่เป็นสีฟ้า — Ctrl+Z ย้อนได้ทั้งชุด";
        _create.Click += (_, _) => Create?.Invoke();

        // ค่าที่ไม่ค่อยใช้ — อยู่หลังปุ่มเฟือง.
        Button gear = GlassWindow.SecondaryButton("⚙", isCancel: false);
        gear.MinWidth = 0;
        gear.Width = 38;
        gear.Padding = new Thickness(0);
        gear.ToolTip = "ระยะต่อปลายคานที่ไม่ชนกัน";
        System.Windows.Automation.AutomationProperties.SetName(gear, "ตั้งค่า");
        // Built once and reused; StaysOpen false closes it when the user clicks elsewhere.
        Popup popup = SettingsPopup(gear);
        gear.Click += (_, _) => popup.IsOpen = true;

        Button close = GlassWindow.CloseButton("ปิด", height: 30);
        // Goes through the window's own Close, so the Closing handler below still raises Closed.
        close.Click += (_, _) => _window.Close();

        // The right block is docked first and the left block second; _status, added last, fills
        // the space left between them.
        DockPanel grid = new();
        StackPanel right = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _pickButtons.Element.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(_pickButtons.Element);
        right.Children.Add(_pick);
        right.Children.Add(_create);
        right.Children.Add(gear);
        close.Margin = new Thickness(8, 0, 0, 0);
        right.Children.Add(close);
        DockPanel.SetDock(right, Dock.Right);
        grid.Children.Add(right);

        StackPanel left = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(icon);
        left.Children.Add(titleStack);
        // A plan shows a fixed level label; any other view gets the dropdown that can raise
        // LevelChanged. The label clamps a negative chosenLevel to 0 and shows empty text past the
        // end, e.g. chosenLevel -1 with levels L1, L2 shows L1.
        left.Children.Add(inPlan ? levelLabel : levelChoice);
        left.Children.Add(BarKit.Divider());
        left.Children.Add(Muted("แผ่น"));
        left.Children.Add(_family);
        left.Children.Add(_type);
        left.Children.Add(_size);
        left.Children.Add(_load);
        left.Children.Add(BarKit.Divider());
        DockPanel.SetDock(left, Dock.Left);
        grid.Children.Add(left);
        grid.Children.Add(_status);

        StackPanel bar = new();
        bar.Children.Add(grid);
        bar.Children.Add(mid);
        _window.Content = BarKit.Panel(bar, _window);
        // Closed is raised from Closing, before the window is gone; the _closing guard keeps it
        // from being raised a second time if Closing fires again.
        _window.Closing += (_, _) => { if (_closing) return; _closing = true; Closed?.Invoke(); };
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // Starts with Create disabled and without a count until the host reports ready planks.
        SetCount(0, 0);
    }

    /// <summary>ถูกปิดแล้ว.</summary>
    public bool IsClosed => _closed;

    /// <summary>
    /// Parameterless notifications to the host; none of them carries data, so the host reads
    /// Settings or calls back as needed.
    /// </summary>
    public event Action? Pick, FinishPick, CancelPick, Create, SettingsChanged, Closed, PickTwoPoints, LoadFamily;
    /// <summary>ผู้ใช้เลือกชั้นเอง — ส่งดัชนีชั้นที่เลือก.</summary>
    public event Action<int>? LevelChanged;

    /// <summary>
    /// Built fresh on every read from the current control text, so bad input never throws and each
    /// number falls back instead.
    /// </summary>
    public PrecastSlabSettings Settings
    {
        get
        {
            int chosen = ChosenType();
            // With no matching type, width and thickness are 0, the same values PaintSize treats
            // as unreadable.
            double w = chosen >= 0 ? _types[chosen].Width : 0;
            double t = chosen >= 0 ? _types[chosen].Thickness : 0;
            // One bearing value is passed for both plank ends; text "abc" gives 50 and "75" gives
            // 75.
            double bear = Number(_bearing.Text, 50);
            PlankSettings plank = new(w, t, bear, bear, Number(_gap.Text, 0),
                _align, Number(_offset.Text, 0), _fromLevel);
            // Reach is clamped at 0, so "-100" becomes 0, while unparsable text becomes 600.
            return new PrecastSlabSettings(chosen, _span, plank, ChosenTag(), Math.Max(0, Number(_reach.Text, 600)));
        }
    }

    /// <summary>ถูกปิดแล้ว — ห้ามแตะหน้าต่าง.</summary>
    public void Show() { if (!_closed) _window.Show(); }
    /// <summary>
    /// Like Show, these do nothing once the window has closed, because a closed WPF window cannot
    /// be shown again.
    /// </summary>
    public void Activate() { if (!_closed) _window.Activate(); }
    public void Close() { if (!_closed) _window.Close(); }

    /// <summary>โหมดเลือก: ปุ่มเลือกพื้นที่หาย กลายเป็น เสร็จ/ยกเลิก.</summary>
    public void SetPicking(bool picking)
    {
        // While picking, Finish and Cancel replace the pick button; afterwards the pick button
        // returns.
        _pickButtons.Show(picking);
        _pick.Visibility = picking ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>กำลังทำงาน — ปิดปุ่มสร้างและปุ่มเลือก.</summary>
    public void SetBusy(bool busy)
    {
        // Create returns only if SetCount last reported at least one plank.
        _create.IsEnabled = !busy && _ready > 0;
        _pick.IsEnabled = !busy;
    }

    /// <summary>กี่แผ่นพร้อมสร้าง — ปุ่มบอกจำนวน.</summary>
    public void SetCount(int bays, int planks)
    {
        // Only the plank count drives the button: 12 shows "สร้าง (12)" and enables it, 0 shows
        // the plain label and disables it.
        _ready = planks;
        _create.Content = planks > 0 ? $"สร้าง ({planks})" : "สร้าง";
        _create.IsEnabled = planks > 0;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // The tooltip repeats the text because long messages are trimmed with an ellipsis.
        _status.ToolTip = text;     // ข้อความยาวถูก … — เม้าส์ชี้เพื่ออ่านเต็ม
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Text");
    }

    /// <summary>โหลดแฟมิลี่เสร็จ — ใส่คู่ใหม่แล้วเลือกให้ ซ่อนปุ่มโหลดเมื่อพบแฟมิลี่.</summary>
    public void SetTypes(IReadOnlyList<(string Family, string Type, double Width, double Thickness)> types, string chooseFamily)
    {
        // Replaces the list that ChosenType, FillTypes and PaintSize index into, so dropdown texts
        // and tuples stay in step.
        _types = types;
        List<string> families = types.Select(t => t.Family).Distinct().ToList();
        // Mutes the family SelectionChanged caused by the two assignments below; its FillTypes
        // still runs, and FillTypes is called again afterwards for the final selection.
        _setting = true;
        _family.ItemsSource = families.Count > 0 ? families : new List<string> { "ไม่มี Structural Framing ในไฟล์" };
        // Falls back to the first family, or to null when the list is empty, leaving the
        // placeholder shown and ChosenType at -1.
        _family.SelectedItem = families.Contains(chooseFamily) ? chooseFamily : families.FirstOrDefault();
        _setting = false;
        FillTypes();
        // The load button stays visible unless the requested family is in the new list.
        _load.Visibility = families.Contains(chooseFamily) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // One SettingsChanged is raised after all refills are done.
        Changed();
    }

    /// <summary>
    /// Handlers go through this, so selection changes made while _setting is raised stay silent.
    /// </summary>
    private void Changed() { if (!_setting) SettingsChanged?.Invoke(); }

    /// <summary>ดัชนีคู่ (family, type) ที่เลือก — อ่านจากค่า ไม่ใช่จากลำดับ (ลำดับ dropdown ไม่การันตี).</summary>
    private int ChosenType()
    {
        // A missing selection reads as null, which matches no tuple.
        string? family = _family.SelectedItem as string;
        string? type = _type.SelectedItem as string;
        // Returns the first tuple whose family and type both match, so duplicates resolve to the
        // earliest index; no match gives -1.
        for (int were = 0; were < _types.Count; were++)
            if (_types[were].Family == family && _types[were].Type == type) return were;
        return -1;
    }

    private void FillTypes()
    {
        string? family = _family.SelectedItem as string;
        // Types keep their order in _types; e.g. a family with 350x50 then 400x60 lists them in
        // that order and selects 350x50.
        List<string> types = _types.Where(t => t.Family == family).Select(t => t.Type).ToList();
        _setting = true;
        _type.ItemsSource = types;
        // An empty list leaves no selection, so ChosenType returns -1 and the size text goes
        // blank.
        _type.SelectedIndex = types.Count > 0 ? 0 : -1;
        _setting = false;
        // Refreshes the size text even if no SelectionChanged fired during the refill.
        PaintSize();
    }

    private void PaintSize()
    {
        int chosen = ChosenType();
        // Format "0" rounds to whole units: width 349.6 and thickness 50 show "กว้าง 350 · หนา
        // 50"; a width or thickness of 0 or below shows the unreadable-size message.
        _size.Text = chosen < 0 ? ""
            : _types[chosen].Width > 0 && _types[chosen].Thickness > 0
                ? $"กว้าง {_types[chosen].Width:0} · หนา {_types[chosen].Thickness:0}"
                : "อ่านขนาดจาก Type ไม่ได้";
    }

    private int ChosenTag()
    {
        // A tag index is sought only when the box is checked and tags exist; -1 tells the host to
        // place no tag.
        if (_tag.IsChecked != true || _tags.Count == 0) return -1;
        string? family = _tagFamily.SelectedItem as string;
        string? type = _tagType.SelectedItem as string;
        // Same value matching as ChosenType, against the tag list.
        for (int were = 0; were < _tags.Count; were++)
            if (_tags[were].Family == family && _tags[were].Type == type) return were;
        return -1;
    }

    private void FillTagTypes()
    {
        string? family = _tagFamily.SelectedItem as string;
        List<string> types = _tags.Where(t => t.Family == family).Select(t => t.Type).ToList();
        _setting = true;
        _tagType.ItemsSource = types;
        // An empty list leaves no selection, so ChosenTag returns -1.
        _tagType.SelectedIndex = types.Count > 0 ? 0 : -1;
        _setting = false;
    }

    private void PaintTag()
    {
        // Both tag dropdowns follow the checkbox and stay disabled whenever there are no tags.
        bool on = _tag.IsChecked == true && _tags.Count > 0;
        _tagFamily.IsEnabled = on;
        _tagType.IsEnabled = on;
    }

    private Popup SettingsPopup(Button target)
    {
        StackPanel panel = new() { Margin = new Thickness(14), Width = 260 };
        panel.Children.Add(GlassWindow.Label("ระยะต่อปลายคานที่ไม่ชนกัน (มม.)"));
        panel.Children.Add(_reach);
        // Like the number fields, reach is reported when it loses focus.
        _reach.LostFocus += (_, _) => Changed();
        panel.Children.Add(new TextBlock
        {
            Text = "ปลายคานที่หยุดก่อนถึงคานอีกเส้น (เช่นหยุดที่ผิวเสา) ไม่เกินระยะนี้ นับว่าต่อกัน",
            FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        });
        // Opens above the gear button; AllowsTransparency lets the rounded border corners show
        // without a square backing.
        Popup popup = new()
        {
            PlacementTarget = target,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            StaysOpen = false, AllowsTransparency = true,
        };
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
    /// Float style with invariant culture: "12.5" gives 12.5 and "-3" gives -3, while "1,200",
    /// "12,5" or empty text give the fallback because Float allows no thousands separator.
    /// </summary>
    private static double Number(string text, double fallback)
        => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? value : fallback;
}
