/*
 * Builds the Drawing Detail panel on a BarWorkbench. It lists drawable rows grouped by work in the
 * fixed Works order, and for each work it edits an ordered Layout set, a sheet-number prefix and a
 * start number. It also edits the paper size used for built-in sheets. Sets, Prefixes, Starts and
 * _paper are static, so they outlive any one bar, while picked rows, unticked rows and open groups
 * belong to each instance. The host feeds data through SetLayouts and SetItems, and each of these
 * ends in Fill, which rebuilds the whole list from state. The UI handlers change state first, then
 * call Fill and raise SettingsChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แถบ **แบบขยาย** — เลือกฐานราก/เสา/คาน/พื้น/บันไดในวิว · รายการแถวที่จะร่างเรียงตามงาน · ติ๊กรายแถวที่จะวาด ·
/// แต่ละงานมี **ชุด Layout ของตัวเอง** (ว่าง = แผ่นในตัวตามขนาดกระดาษ) กับคำนำหน้า + เลขเริ่มของเลขแผ่น.
/// ค่าตั้งเก็บไว้ตลอด process (เปิดใหม่หยิบค่าเก่าต่อ).
/// </summary>
public sealed class DrawingDetailBar
{
    /// <summary>
    /// Gives the per-sheet grouping unit shown after the work name in each group header. Any work
    /// other than the first four falls to the default arm.
    /// </summary>
    public static string UnitOf(DlWork work) => work switch
    {
        DlWork.Footing => "ต่อ Type",
        DlWork.Column => "ต่อ Type ในช่วงชั้นที่เลือก",
        DlWork.Beam => "ต่อแนว",
        DlWork.Slab => "ต่อ Mark",
        _ => "ต่อตัว",                                       // บันได
    };

    /// <summary>ค่าเริ่มต้นของคำนำหน้าเลขแผ่น — ฐานราก F- · เสา C- · คาน B- · พื้น S- · บันได ST- (แก้ได้ในแถบตั้งค่างาน).</summary>
    public static string PrefixOf(DlWork work) => work switch
    {
        DlWork.Footing => "F-",
        DlWork.Column => "C-",
        DlWork.Beam => "B-",
        DlWork.Slab => "S-",
        _ => "ST-",
    };
    /// <summary>
    /// Line colours the chip border, row separators and closed group borders. Brand colours the
    /// group titles and the border of an open group.
    /// </summary>
    static readonly System.Windows.Media.Color Line = System.Windows.Media.Color.FromRgb(0xD7, 0xE0, 0xEA);
    static readonly System.Windows.Media.Color Brand = System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0xA6);

    // งานเรียงตามขั้นตอนเขียนแบบ — ฐานราก → เสา → คาน → พื้น → บันได.
    public static readonly DlWork[] Works =
        { DlWork.Footing, DlWork.Column, DlWork.Beam, DlWork.Slab, DlWork.Stair };
    // งานละ **ชุด Layout** — ชื่อ Layout เรียงตามลำดับแผ่น. **ว่าง = แผ่นในตัว** (สร้างตามกระดาษอัตโนมัติ).
    static readonly Dictionary<DlWork, List<string>> Sets = new();
    /// <summary>
    /// An entry appears only once the prefix field has been edited. Until then NumberPrefix falls
    /// back to PrefixOf.
    /// </summary>
    static readonly Dictionary<DlWork, string> Prefixes = new();   // คำนำหน้าเลขแผ่น ต่อ งาน
    /// <summary>
    /// Only non-negative integers parsed from the start field are written here. Otherwise
    /// NumberStart keeps returning the stored value or 1.
    /// </summary>
    static readonly Dictionary<DlWork, int> Starts = new();        // เลขแผ่น **เริ่มที่** ต่อ งาน (ค่าเริ่ม 1)

    /// <summary>คำนำหน้าเลขแผ่นของงาน.</summary>
    public string NumberPrefix(DlWork work) => Prefixes.TryGetValue(work, out var p) ? p : PrefixOf(work);
    /// <summary>เลขแผ่น **เริ่มที่** ของงาน (ค่าเริ่ม 1).</summary>
    public int NumberStart(DlWork work) => Starts.TryGetValue(work, out var s) ? s : 1;
    // ขนาดกระดาษของแผ่นในตัว (per process).
    static FrPaper _paper = FdQuick.DefaultPaper;

    /// <summary>
    /// The workbench owns the window, so Show, Activate, Close, IsClosed and SetStatus all pass
    /// straight through to it.
    /// </summary>
    readonly BarWorkbench _wb;
    readonly System.Windows.Controls.Button _chip;
    /// <summary>
    /// Used only for the chip text. It is set by SetItems and is not derived from _items.
    /// </summary>
    int _picked;                                             // จำนวนชิ้นที่เลือกในวิว
    readonly HashSet<DlWork> _openWorks = new();             // หัวกลุ่มที่กำลังเปิดอยู่ (คลิกพับ/ขยาย)
    /// <summary>
    /// Holds Key values (work|partition), so an unticked row stays unticked when SetItems supplies
    /// the same row again. The set is per instance, so a new bar starts with every row ticked.
    /// </summary>
    readonly HashSet<string> Off = new();                    // แถวที่เอาติ๊กออก (ไม่วาด)
    /// <summary>
    /// Kept sorted by work in SetItems. ColourOf relies on this order, so a row's colour follows
    /// its position in the sorted list.
    /// </summary>
    IReadOnlyList<DwItem> _items = Array.Empty<DwItem>();
    /// <summary>
    /// Only Layouts of the matching work are offered in a group's dropdowns. LayoutsOf drops any
    /// set name that is not found here.
    /// </summary>
    IReadOnlyList<DlLayout> _layouts = Array.Empty<DlLayout>();   // Layout ที่ใช้ได้ (คลังในบ้าน resolve แล้ว)

    /// <summary>
    /// The order matters: _chip must be assigned before PaintChip writes its Content. Fill fills
    /// _wb.Sets, which exists once the workbench is built.
    /// </summary>
    public DrawingDetailBar(IntPtr owner)
    {
        _wb = new BarWorkbench("Drawing Detail", "แบบขยาย", "DrawingDetail", "เลือกโครงสร้าง",
            "คลิกฐานราก/เสา/คาน/พื้น/บันไดในวิวทีละตัว · ลากกรอบ = ทุกตัวในกรอบ · คลิกซ้ำ = เอาออก · ฐานรากได้แผ่นต่อ Type · เสาต่อ Type ในชั้นที่เลือก · คานต่อแนว · พื้นต่อ Mark · บันไดต่อตัว · Finish = จบการเลือก",
            "ยังไม่ได้เลือก", owner, 1180)
        {
            CreateTip = "สร้าง/วาดใหม่ Sheet แบบขยายของทุกแถวที่ติ๊ก ตาม Layout ของแต่ละงาน — แผ่นเดิมวาดใหม่ในที่เดิม · Ctrl+Z ย้อนได้ทั้งชุด",
            CreateWord = "สร้าง Sheet",
        };
        _wb.HideSection();

        var chip = new Button
        {
            Height = 44, Margin = new System.Windows.Thickness(0, 0, 6, 0), Padding = new System.Windows.Thickness(6, 0, 8, 0),
            Background = System.Windows.Media.Brushes.White, Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = new System.Windows.Media.SolidColorBrush(Line), BorderThickness = new System.Windows.Thickness(1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = "ที่เลือก — คลิกเพื่อเปิดแผง",
        };
        _chip = chip;
        System.Windows.Automation.AutomationProperties.SetName(_chip, "ที่เลือก");
        _chip.Click += (_, _) => _wb.Unfold();
        _wb.Chips.Children.Add(_chip);
        // The gear is built once. Its dropdown opens on whatever _paper holds at that moment,
        // which may be a size chosen in an earlier bar.
        _wb.SetGear(Gear());
        PaintChip();
        Fill();
    }

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;
    public FrPaper Paper => _paper;

    public event Action? SettingsChanged;
    public event Action<DlWork, string>? OpenSheet;          // หมวดโครงสร้างใด/partition ใด ค้นใน Drawing List

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();
    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);

    /// <summary>**แถวที่จะร่าง** = แถวที่มีเหล็กและยังติ๊กอยู่ ทุกงาน.</summary>
    public IReadOnlyList<DwItem> Chosen => _items.Where(i => i.Bars > 0 && !Off.Contains(Key(i))).ToList();

    /// <summary>ตั้งคลัง Layout ที่ใช้ได้ — ชุดของงานที่ยังไม่มี หรืออ้างถึง Layout ที่ไม่มีในคลังแล้ว กลับเป็นค่าเริ่มของงาน
    /// (ถ้ามีในคลัง) หรือแผ่นในตัว.</summary>
    public void SetLayouts(IReadOnlyList<DlLayout> layouts, IReadOnlyDictionary<DlWork, string> defaults)
    {
        _layouts = layouts;
        // A work's set is replaced when it is missing or when any name in it matches no library
        // Layout of that work. The whole set goes, not just the stale name. For example, ["A","B"]
        // with B gone becomes [default] if the default exists for that work, otherwise []
        // (built-in). Valid sets are kept untouched.
        foreach (var work in Works)
        {
            if (!Sets.TryGetValue(work, out var set) || set.Any(n => layouts.All(l => l.Work != work || l.Name != n)))
                Sets[work] = defaults.TryGetValue(work, out var d) && layouts.Any(l => l.Work == work && l.Name == d)
                    ? new List<string> { d }
                    : new List<string>();
        }
        Fill();
    }

    /// <summary>ชุด Layout ปัจจุบันของงาน — เรียงตามลำดับแผ่น (null = แผ่นในตัว).</summary>
    public IReadOnlyList<DlLayout>? LayoutsOf(DlWork work)
    {
        // Maps names to library entries in set order and silently drops names not found. An empty
        // result becomes null, which callers read as built-in. A name listed twice yields the
        // Layout twice.
        var list = (Sets.TryGetValue(work, out var s) ? s : new List<string>()).Select(n => _layouts.FirstOrDefault(l => l.Work == work && l.Name == n)).OfType<DlLayout>().ToList();
        return list.Count > 0 ? list : null;
    }
    /// <summary>เอาติ๊กของแถวที่ให้มาออก แล้ววาดรายการใหม่.</summary>
    public void Untick(IEnumerable<DwItem> items)
    {
        // Adding a key that is already present has no effect. The count and the list are
        // refreshed, but SettingsChanged is not raised.
        foreach (var i in items) Off.Add(Key(i));
        _wb.SetCount(Chosen.Count);
        Fill();
    }

    /// <summary>สีของแถว = สีตามลำดับแถว (วนชุดสีของแถบฐานราก) · ไม่พบแถว = สีส้ม.</summary>
    public System.Windows.Media.Color ColourOf(DlWork work, string partition)
    {
        // The index runs over all rows of every work in sorted order, and the palette is cycled by
        // modulo. Row i gets colour i mod palette length, so colours repeat once rows outnumber
        // the palette. The chip, row swatches and callers therefore all see the same colour for a
        // row.
        var list = _items.ToList();
        var i = list.FindIndex(l => l.Work == work && l.Partition == partition);
        return i >= 0 ? FootingDetailBar.TypeColours[i % FootingDetailBar.TypeColours.Length] : System.Windows.Media.Color.FromRgb(0xF0, 0x9A, 0x5E);
    }

    public void SetItems(IReadOnlyList<DwItem> items, int picked)
    {
        // รายการ**แถวที่จะร่าง** — เรียงตามงาน: ฐานราก → เสา → คาน → พื้น → บันได
        _items = items.OrderBy(i => Array.IndexOf(Works, i.Work)).ToList();
        _picked = picked;
        // An empty list clears the sample name rather than showing "0 rows".
        _wb.SetSampleName(_items.Count == 0 ? "" : $"{_items.Count} แถว");
        _wb.SetCount(Chosen.Count);
        PaintChip();
        Fill();
    }

    /// <summary>
    /// Joining work and partition keeps two rows with the same partition name under different works
    /// apart.
    /// </summary>
    static string Key(DwItem i) => $"{i.Work}|{i.Partition}";

    void PaintChip()
    {
        // With 5 picked pieces and 3 rows the text reads "selected 5 pieces · 3 rows". With no
        // rows it shows a dash and a plain grey square.
        var name = _items.Count == 0 ? "–" : $"เลือก {_picked} ชิ้น · {_items.Count} แถว";
        var content = new System.Windows.Controls.Grid { Width = 22, Height = 22, Margin = new System.Windows.Thickness(0, 0, 7, 0) };
        if (_items.Count == 0)
            content.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(4), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE3, 0xE8, 0xEE)) });
        else
        {
            // แต่ละช่อง = สีของแถว (สูงสุด 4 แถวแรก เรียงแถวเดียว)
            var fam = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Min(_items.Count, 4), Rows = 1 };
            foreach (var item in _items.Take(4))
                fam.Children.Add(new Border { Background = new SolidColorBrush(ColourOf(item.Work, item.Partition)) });
            content.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(4), ClipToBounds = true, Child = fam });
        }
        var stack = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "ฐานราก · เสา · คาน · พื้น · บันได", FontSize = 11, Foreground = Arctic.Brush("Muted") });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5 });
        _chip.Content = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                content,
                stack,
                new System.Windows.Controls.TextBlock { Text = "▾", Margin = new System.Windows.Thickness(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = System.Windows.VerticalAlignment.Center },
            },
        };
    }

    /// <summary>
    /// Throws away and recreates every control. Handlers therefore never need to patch the UI in
    /// place, and each rebuilt closure captures current state.
    /// </summary>
    void Fill()
    {
        _wb.Sets.Children.Clear();
        _wb.Sets.Children.Add(new TextBlock { Text = $"Drawing Detail — {_items.Count} แถว", FontWeight = System.Windows.FontWeights.Medium, FontSize = 13, Margin = new System.Windows.Thickness(2, 0, 0, 6) });
        if (_items.Count == 0)
        {
            _wb.Sets.Children.Add(Note("คลิกหรือลากกรอบเลือกฐานราก เสา คาน พื้น หรือบันไดในวิว — ฐานรากได้แผ่นต่อ Type · เสาต่อ Type ในช่วงชั้นที่เลือก · คานที่ต่อกันในแนวเดียวได้แผ่นเดียว · พื้นต่อ Mark · บันไดต่อตัว · แต่ละงานวางตาม Layout ของงานนั้น"));
            return;
        }
        // กลุ่ม **เรียงตามลำดับงาน** (ฐาน เสา คาน พื้น บันได) · งานใดไม่มีแถว = ข้าม
        foreach (var work in Works)
        {
            // Groups follow the Works order. A work with no rows gets no header, so its settings
            // cannot be opened until it has a row.
            var rows = _items.Where(i => i.Work == work).ToList();
            if (rows.Count > 0) _wb.Sets.Children.Add(Group(work, rows));
        }
        // หมายเหตุท้ายรายการ **เฉพาะเมื่อมีแถวที่ยังไม่มีเหล็ก** (Bars==0)
        if (_items.Any(i => i.Bars == 0))
            _wb.Sets.Children.Add(Note("แถวที่ไม่มีเหล็ก: สร้างเหล็กด้วยคำสั่งเหล็กเสริมของงานนั้นก่อน"));
    }

    /// <summary>
    /// Builds one collapsible group. Its header shows the work name, unit and current Layout label,
    /// the settings appear only when the group is open, and one Row is added per item.
    /// </summary>
    FrameworkElement Group(DlWork work, IReadOnlyList<DwItem> rows)
    {
        var open = _openWorks.Contains(work);                        // เปิดอยู่ ↔ พับ
        var col = new StackPanel();
        var layouts = LayoutsOf(work);
        // The built-in label includes the current paper size, while a library set shows its names
        // joined with " + ". For example, [P1, P2] reads "Layout: P1 + P2".
        var listLabel = layouts == null ? "Layout: ในตัว (" + _paper.Size + ")" : "Layout: " + string.Join(" + ", layouts.Select(l => l.Name));
        // หัวกลุ่ม = คลิกพับ/ขยาย · ชื่องาน · ขวา = ชื่อ Layout ปัจจุบัน
        var head = new DockPanel { LastChildFill = true };
        var listTag = new TextBlock { Text = listLabel + "  " + (open ? "▴" : "▾"), FontSize = 11, Foreground = Arctic.Brush("Muted"), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, MaxWidth = 200 };
        DockPanel.SetDock(listTag, System.Windows.Controls.Dock.Right);
        head.Children.Add(listTag);
        head.Children.Add(new TextBlock { Text = DetailLayout.WorkName(work) + " · " + UnitOf(work), FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = new SolidColorBrush(Brand), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var header = new Border { Padding = new System.Windows.Thickness(8, 6, 8, 6), Cursor = System.Windows.Input.Cursors.Hand, Background = new SolidColorBrush(open ? System.Windows.Media.Color.FromRgb(0xE8, 0xF0, 0xFA) : System.Windows.Media.Color.FromRgb(0xF4, 0xF7, 0xFB)), Child = head, ToolTip = open ? "คลิกเพื่อพับ" : "คลิกเพื่อเปลี่ยน Layout · เลขแผ่น" };
        System.Windows.Automation.AutomationProperties.SetName(header, "กลุ่ม " + DetailLayout.WorkName(work));
        header.MouseLeftButtonUp += (_, _) =>
        {
            // Remove returns false when the work was closed, so that branch adds it instead. This
            // toggles the open state in one step before the rebuild.
            if (!_openWorks.Remove(work)) _openWorks.Add(work);
            Fill();
        };
        col.Children.Add(header);
        // เปิดอยู่ = แสดงตั้งค่างาน (ชุด Layout/เลขแผ่น) ของงานนั้นใต้หัวกลุ่ม
        if (open) col.Children.Add(Settings(work));
        foreach (var item in rows) col.Children.Add(Row(item));

        return new Border { BorderBrush = new SolidColorBrush(open ? Brand : Line), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(6), Margin = new System.Windows.Thickness(0, 0, 0, 8), ClipToBounds = true, Child = col };
    }

    /// <summary>ชุด Layout ของงาน — หลายแผ่น เรียงตามลำดับ; [+ เพิ่มแผ่น] ต่อท้าย; แผ่นย่อตัวอย่างใต้แต่ละแถว.</summary>
    FrameworkElement Settings(DlWork work)
    {
        var col = new StackPanel { Margin = new System.Windows.Thickness(10, 8, 10, 6) };
        var mine = _layouts.Where(l => l.Work == work).ToList();
        // Creates an empty set when none exists, so the handlers below can index Sets[work]
        // without a missing-key exception.
        var list = Sets.TryGetValue(work, out var s) ? s : Sets[work] = new List<string>();
        // Option 0 is always the built-in sheet. The library names of this work follow, so
        // dropdown index k above 0 maps to mine[k-1].
        var options = new List<string> { "ในตัว (" + _paper.Size + ")" };
        options.AddRange(mine.Select(l => l.Name));
        var count = Math.Max(1, list.Count);
        for (var n = 0; n < count; n++)
        {
            // The loop variable is copied so that each handler captures its own sheet index.
            var n0 = n;
            var current = n0 < list.Count ? list[n0] : options[0];
            var row = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
            var pick = Theme.Kit.Dropdown(options.ToArray(), current, 220);
            // ชื่อต่อแผ่น (สำหรับโปรแกรมอ่านหน้าจอ)
            System.Windows.Automation.AutomationProperties.SetName(pick, $"Layout {DetailLayout.WorkName(work)} แผ่น {n0 + 1}");
            pick.SelectionChanged += (_, _) =>
            {
                // An index of -1 means nothing is selected, and it is ignored.
                if (pick.SelectedIndex < 0) return;                 // ไม่มีรายการที่เลือก
                var target = Sets[work];
                // Choosing built-in removes that sheet and shifts later sheets up. For example,
                // ["A","B"] with sheet 1 set to built-in becomes ["B"]. Choosing a name on the
                // placeholder row of an empty set appends it.
                if (pick.SelectedIndex == 0) { if (n0 < target.Count) target.RemoveAt(n0); }   // "ในตัว" = แผ่นนี้หาย
                else if (n0 < target.Count) target[n0] = options[pick.SelectedIndex];
                else target.Add(options[pick.SelectedIndex]);
                Fill();
                // Fill runs before SettingsChanged, so the host is notified after the panel
                // already shows the new set.
                SettingsChanged?.Invoke();
            };
            // ✕ appears only when there are at least two sheets, so it cannot empty the set.
            // Picking the built-in option still can.
            if (count > 1)
            {
                var removeOne = Theme.Kit.Link("✕");
                removeOne.ToolTip = "เอาแผ่นนี้ออกจากชุด";
                removeOne.Click += (_, _) => { Sets[work].RemoveAt(n0); Fill(); SettingsChanged?.Invoke(); };
                DockPanel.SetDock(removeOne, System.Windows.Controls.Dock.Right);
                row.Children.Add(removeOne);
            }
            row.Children.Add(new TextBlock { Text = count > 1 ? $"แผ่น {n0 + 1}" : "Layout", Width = 52, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 12 });
            row.Children.Add(pick);
            col.Children.Add(row);
            // แผ่นย่อตัวอย่างใต้แถวของแผ่นนั้น — เห็นว่าแผ่นไหนเป็นแผ่นในตัว
            var current2 = n0 < list.Count ? list[n0] : options[0];
            // The result is null for the built-in option or an unknown name, and then the built-in
            // preview is drawn instead.
            var layout = mine.FirstOrDefault(l => l.Name == current2);
            col.Children.Add(new Border { Margin = new System.Windows.Thickness(52, 0, 0, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = layout == null ? BuiltIn(work, 220) : Thumb(work, layout, 220) });
        }
        // Adding sheets is offered only for footings with at least one library Layout. The first
        // Layout not yet in the set is appended, or mine[0] again once all are used.
        if (work == DlWork.Footing && mine.Count > 0)
        {
            var add = Theme.Kit.Link("+ เพิ่มแผ่น (Layout)");
            add.Margin = new System.Windows.Thickness(52, 0, 0, 6);
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            add.Click += (_, _) => { var own = Sets[work]; own.Add(mine.FirstOrDefault(l => !own.Contains(l.Name))?.Name ?? mine[0].Name); Fill(); SettingsChanged?.Invoke(); };
            col.Children.Add(add);
        }
        // เลขแผ่น — คำนำหน้า + เลขเริ่ม ต่อ งาน
        var numbers = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        numbers.Children.Add(new TextBlock { Text = "เลขแผ่น", Width = 52, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 12 });
        var prefix = Theme.Kit.Field(NumberPrefix(work), 70);
        // Shown with at least two digits: 1 appears as "01", while 42 and 123 appear unchanged.
        var start = Theme.Kit.Field(NumberStart(work).ToString("00", System.Globalization.CultureInfo.InvariantCulture), 44);
        start.Margin = new System.Windows.Thickness(6, 0, 0, 0);
        System.Windows.Automation.AutomationProperties.SetName(prefix, "คำนำหน้าเลขแผ่น " + DetailLayout.WorkName(work));
        System.Windows.Automation.AutomationProperties.SetName(start, "เลขเริ่ม " + DetailLayout.WorkName(work));
        // Stored on every keystroke, trimmed. A cleared field stores an empty prefix instead of
        // returning to PrefixOf, and neither number handler rebuilds the panel or raises
        // SettingsChanged.
        prefix.TextChanged += (_, _) => Prefixes[work] = prefix.Text.Trim();
        // ค่าว่างขณะ**กำลังพิมพ์** (ลบ "42" เพื่อพิมพ์ใหม่) = คง **เลขเดิม** — กันตัวหลุดกลับ 01
        start.TextChanged += (_, _) => { if (int.TryParse(start.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0) Starts[work] = v; };
        numbers.Children.Add(prefix);
        numbers.Children.Add(start);
        col.Children.Add(numbers);
        col.Children.Add(new TextBlock { Text = "แผ่นใหม่ใช้เลขแรกที่ว่าง · แผ่นเดิมคงเลขเดิม · เพิ่ม/แก้ Layout ที่ แบบขยาย ▾ › Layout Settings", FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(52, 4, 0, 0) });
        return col;
    }

    /// <summary>
    /// Builds one row with a tick, a colour swatch, the name and title, a status tag and an
    /// optional Sheet link. Rows without bars are dimmed, and their tick is disabled and unticked.
    /// </summary>
    FrameworkElement Row(DwItem item)
    {
        var hasBars = item.Bars > 0;
        var tick = Theme.Kit.Check("", hasBars && !Off.Contains(Key(item)));   // ติ๊กแถว = จะสร้าง/วาดใหม่ Sheet
        tick.IsEnabled = hasBars;
        tick.Margin = new System.Windows.Thickness(0, 0, 6, 0);
        tick.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        tick.ToolTip = hasBars ? "ติ๊ก = สร้าง/วาดใหม่ Sheet ของแถวนี้" : "ยังไม่มีเหล็กจากคำสั่งเหล็กเสริม";
        System.Windows.Automation.AutomationProperties.SetName(tick, "สร้างแบบ " + item.Partition);
        tick.Click += (_, _) =>
        {
            // Only Off and the count change here. The checkbox already shows the new state, so
            // Fill is not called.
            if (tick.IsChecked == true) Off.Remove(Key(item)); else Off.Add(Key(item));
            _wb.SetCount(Chosen.Count);
            SettingsChanged?.Invoke();
        };
        var nameCol = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // สี = สีของแถว (ColourOf) — ตรงกับช่องสีบนชิป
        var swatch = new Border { Width = 4, Margin = new System.Windows.Thickness(0, 0, 8, 0), CornerRadius = new System.Windows.CornerRadius(2), Background = new SolidColorBrush(ColourOf(item.Work, item.Partition)) };
        nameCol.Children.Add(new TextBlock { Text = item.Partition, FontSize = 12.5, FontWeight = System.Windows.FontWeights.Medium, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        if (item.Title.Length > 0) nameCol.Children.Add(new TextBlock { Text = item.Title, FontSize = 11, Foreground = Arctic.Brush("Muted"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        // The tag follows Bars, then the three states of UpToDate: true is up to date, false needs
        // an update, and null is a new sheet.
        System.Windows.FrameworkElement tag = !hasBars
            ? Theme.Kit.Tag("ไม่มีเหล็ก", TagKind.Plain)
            : item.UpToDate is true ? Theme.Kit.Tag("ทันสมัย", TagKind.Done)
            : item.UpToDate is false ? Theme.Kit.Tag("อัปเดต", TagKind.Note)
            : Theme.Kit.Tag("ใหม่", TagKind.Info);
        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        right.Children.Add(tag);
        // Appears only when the row already has a sheet. It hands the work and partition to
        // OpenSheet so the host can locate that sheet.
        if (item.Sheet is { } sheetName)              // สร้างแล้ว = ลิงก์เปิด Sheet นี้ใน Drawing List
        {
            var open = Theme.Kit.Link(sheetName + " ↗");
            open.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            open.ToolTip = "เปิด Sheet " + sheetName + " (ปิดแถบนี้)";
            System.Windows.Automation.AutomationProperties.SetName(open, "เปิด Sheet " + item.Partition);
            open.Click += (_, _) => OpenSheet?.Invoke(item.Work, item.Partition);
            right.Children.Add(open);
        }
        // The docked children are added before nameCol so that, with LastChildFill, the name
        // column takes the remaining width between tick and tag.
        var body = new DockPanel { LastChildFill = true, Margin = new System.Windows.Thickness(8, 5, 8, 5), Opacity = hasBars ? 1 : 0.65 };
        DockPanel.SetDock(right, System.Windows.Controls.Dock.Right);
        body.Children.Add(right);
        DockPanel.SetDock(tick, System.Windows.Controls.Dock.Left);
        body.Children.Add(tick);
        DockPanel.SetDock(swatch, System.Windows.Controls.Dock.Left);
        body.Children.Add(swatch);
        body.Children.Add(nameCol);
        return new Border { BorderBrush = new SolidColorBrush(Line), BorderThickness = new System.Windows.Thickness(0, 1, 0, 0), Child = body };
    }

    /// <summary>ขนาดตัวอักษรชื่อช่องบนแผ่นย่อ.</summary>
    const double ThumbFont = 9;

    /// <summary>แผ่นย่อของ Layout จากคลัง — กรอบแผ่นขาว + ช่องของแต่ละชิ้นพร้อมชื่อ.</summary>
    static Canvas Thumb(DlWork work, DlLayout layout, double width)
    {
        // Missing or non-positive sheet sizes fall back to 420 by 297. With width 220, k = 220/420
        // ≈ 0.524, so the canvas is about 155.6 px tall.
        var sheetW = layout.SheetW > 0 ? layout.SheetW : 420d;
        var sheetH = layout.SheetH > 0 ? layout.SheetH : 297d;
        var k = width / sheetW;
        var canvas = new System.Windows.Controls.Canvas { Width = width, Height = sheetH * k, ClipToBounds = true };
        Box(canvas, k, sheetH, 0, 0, sheetW, sheetH, System.Windows.Media.Brushes.White, System.Windows.Media.Color.FromRgb(0x8C, 0x99, 0xA8));
        foreach (var block in layout.Blocks)     // ช่องของแต่ละชิ้นใน Layout
        {
            // Each block is inset 1.5 units on every side, so blocks that touch still show a gap
            // between them.
            Box(canvas, k, sheetH, block.X + 1.5, block.Y + 1.5, block.W - 3, block.H - 3, new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xF4, 0xFC)), System.Windows.Media.Color.FromRgb(0x9A, 0xA8, 0xB8));
            var nameLabel = new TextBlock { Text = DetailLayout.KindOf(work, block.Kind).Name, FontSize = ThumbFont, Width = Math.Max(0, block.W * k), TextAlignment = System.Windows.TextAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x44, 0x58)) };
            System.Windows.Controls.Canvas.SetLeft(nameLabel, block.X * k);
            // Sheet Y runs upward, so the block's vertical centre is flipped into canvas space,
            // then raised 7 px to centre the label text.
            System.Windows.Controls.Canvas.SetTop(nameLabel, (sheetH - block.Y - block.H / 2) * k - 7);
            canvas.Children.Add(nameLabel);
        }
        return canvas;
    }

    Canvas BuiltIn(DlWork work, double width)
    {
        // Uses the shared paper, so changing the size in the gear reshapes these previews on the
        // next Fill.
        var W = _paper.WidthMm;
        var H = _paper.HeightMm;
        var k = width / W;
        var canvas = new System.Windows.Controls.Canvas { Width = width, Height = H * k, ClipToBounds = true };
        Box(canvas, k, H, 0, 0, W, H, System.Windows.Media.Brushes.White, System.Windows.Media.Color.FromRgb(0x8C, 0x99, 0xA8));
        // แผ่นในตัว = ช่องตาม `FrSheet.Layout` (ฐานราก) / `BeamSheet.Layout` (คาน) · งานอื่นแสดงกระดาษเปล่า
        IEnumerable<(string Name, double X, double Y, double W, double H)> list = work switch
        {
            DlWork.Footing => FrSheet.Layout(W, H, 0).Select(s => (s.Key.ToString(), s.Value.X, s.Value.Y, s.Value.W, s.Value.H)),
            DlWork.Beam => BeamSheet.Layout(W, H, 0).Select(s => (s.Key.ToString(), s.Value.X, s.Value.Y, s.Value.W, s.Value.H)),
            _ => Array.Empty<(string, double, double, double, double)>(),
        };
        // Only footing and beam yield blocks, named from their layout keys. Other works draw a
        // blank sheet.
        foreach (var (name, sx, sy, sw, sh) in list)
        {
            Box(canvas, k, H, sx + 2, sy + 2, sw - 4, sh - 4, new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xF7, 0xFB)), System.Windows.Media.Color.FromRgb(0xB9, 0xC3, 0xCF));
            var nameLabel = new TextBlock { Text = name, FontSize = ThumbFont, Width = Math.Max(0, sw * k), TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x65, 0x7A)) };
            System.Windows.Controls.Canvas.SetLeft(nameLabel, sx * k);
            System.Windows.Controls.Canvas.SetTop(nameLabel, (H - sy - sh / 2) * k - 7);
            canvas.Children.Add(nameLabel);
        }
        return canvas;
    }

    /// <summary>
    /// Converts sheet rectangles, measured from the bottom-left, to Canvas positions measured from
    /// the top-left. With H=297, y=0 and h=297, the top is 0. Negative sizes are clamped to zero.
    /// </summary>
    static void Box(System.Windows.Controls.Canvas canvas, double k, double H, double x, double y, double w, double h, System.Windows.Media.Brush fill, System.Windows.Media.Color stroke)
    {
        var rect = new Rectangle { Width = Math.Max(0, w * k), Height = Math.Max(0, h * k), Fill = fill, Stroke = new SolidColorBrush(stroke), StrokeThickness = 0.8 };
        System.Windows.Controls.Canvas.SetLeft(rect, x * k);
        System.Windows.Controls.Canvas.SetTop(rect, (H - y - h) * k);
        canvas.Children.Add(rect);
    }

    static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap,
        Margin = new System.Windows.Thickness(2, 6, 2, 0),
    };

    // เกียร = ค่าร่วมทุกงาน (ขนาดกระดาษของแผ่นในตัว)
    System.Windows.FrameworkElement Gear()
    {
        // Builds the settings shared by all works. The paper dropdown lists FrSheet.Papers.
        var stack = new StackPanel { Width = 330 };
        stack.Children.Add(new TextBlock { Text = "ค่าร่วมทุกงาน", FontWeight = System.Windows.FontWeights.Medium, FontSize = 13, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
        var paper = Theme.Kit.Dropdown(FrSheet.Papers.Select(p => p.Size).ToArray(), _paper.Size, 90);
        System.Windows.Automation.AutomationProperties.SetName(paper, "ขนาดกระดาษ");
        paper.SelectionChanged += (_, _) =>
        {
            // Only a string selection is applied. Fill then refreshes the labels and built-in
            // previews, but SettingsChanged is not raised for a paper change.
            if (paper.SelectedItem is string size) { _paper = FdQuick.Paper(size); Fill(); }
        };
        stack.Children.Add(Theme.Kit.Inline("กระดาษ Layout ในตัว", paper, 120));
        stack.Children.Add(new TextBlock { Text = "ใช้เมื่อกลุ่มเลือก Layout ในตัว — กระดาษเปล่าของ LORRIVAN กรอบด้านละ 15 มม. · Layout จากคลังใช้ Title Block ของมันเอง · คำนำหน้าเลขแผ่นอยู่ที่หัวกลุ่มของแต่ละงาน", FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap });
        return stack;
    }
}
