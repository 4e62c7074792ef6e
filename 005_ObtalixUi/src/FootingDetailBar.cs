/*
 * Builds and runs the footing detail panel, which lists the footing types picked in the view and
 * collects the settings used to generate one detail sheet set per type. SetTypes and SetLayouts
 * supply the data, and every change of state ends in Fill, which clears and rebuilds the whole
 * card list from the current fields. PaintChip redraws the summary chip separately. Per-type state
 * lives in instance fields: the unticked partitions, the expanded card and the edited layout
 * lists. The paper, numbering, part and scale settings are static, so each bar created later in
 * the process starts with the values left by the previous one. Callers read the results back
 * through Chosen, SetOf and the setting properties, and are told of changes through
 * SettingsChanged and OpenSheet.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แถบ “Footing Detail” — เลือกฐานรากที่วาดแล้วจากท้องฟ้า แล้วสร้างแบบขยายแผ่นเดียว
/// </summary>
public sealed class FootingDetailBar
{
    /// <summary>
    /// Eight-entry palette indexed by a type's position in the sorted type list, wrapping with
    /// modulo so a ninth type reuses the first colour.
    /// </summary>
    public static readonly Color[] TypeColours =
    {
        Color.FromRgb(91, 141, 239), Color.FromRgb(224, 123, 57), Color.FromRgb(46, 163, 122), Color.FromRgb(160, 108, 213),
        Color.FromRgb(217, 79, 122), Color.FromRgb(59, 167, 196), Color.FromRgb(184, 155, 46), Color.FromRgb(107, 122, 140),
    };

    readonly BarWorkbench _wb;
    readonly Button _chip;
    /// <summary>
    /// Partition of the single card whose body is expanded, or null when all cards are folded;
    /// opening one card therefore folds any other.
    /// </summary>
    string? _open;
    /// <summary>
    /// Partitions the user has unticked; a type is generated only when it can be made and its
    /// partition is absent from this set.
    /// </summary>
    readonly HashSet<string> Off = new();
    static readonly Color Line = Color.FromRgb(215, 224, 234);
    static readonly Color Brand = Color.FromRgb(43, 92, 158);
    /// <summary>
    /// These settings are static, so they are shared by every instance and outlive a closed bar for
    /// the rest of the process.
    /// </summary>
    static FrPaper _paper = FdQuick.DefaultPaper;
    static string _prefix = "F-";
    static int _start = 1;
    static IReadOnlySet<FrSheetPart> _parts = FdQuick.AllParts;
    static bool _rescale;
    /// <summary>
    /// Auto-scale starts on; rescale of existing sheets starts off, so scales the user set on a
    /// sheet are kept unless asked otherwise.
    /// </summary>
    static bool _auto = true;
    /// <summary>
    /// Instance text boxes seeded from the static values, so a newly built bar shows the prefix and
    /// start number last typed; start is shown with at least two digits, e.g. 1 becomes 01.
    /// </summary>
    readonly TextBox _prefixBox = Kit.Field(_prefix, 80);
    readonly TextBox _startBox = Kit.Field(_start.ToString("00", CultureInfo.InvariantCulture), 44);

    public FootingDetailBar(nint owner)
    {
        // Window title, names, pick hint, empty-state text and owner handle go to the shared
        // workbench, which hosts the chip, the gear panel and the card list built here.
        _wb = new BarWorkbench("Footing Detail", "แบบขยายฐานราก", "FootingDetail", "เลือกฐาน", "คลิกฐานรากในวิวทีละฐาน · ลากกรอบ = ทุกฐานในกรอบ · คลิกฐานที่เลือกแล้ว = เอาออก · ฐาน Type เดียวกันได้แผ่นเดียว · Finish = จบการเลือก", "ยังไม่ได้เลือกฐาน", owner, 1180)
        {
            CreateTip = "สร้าง Sheet แบบขยายต่อ Type ที่ติ๊ก (แปลน · รูปตัด · Rebar Shape · 3D · Rebar Schedule) — แผ่นเดิมของ Type วาดใหม่ในที่เดิม · Ctrl+Z ย้อนได้ทั้งชุด",
        };
        // The workbench's own section area is hidden because this bar supplies its own card list
        // through Sets.
        _wb.HideSection();

        _chip = new Button
        {
            Height = 44, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 8, 0),
            Background = Brushes.White, Cursor = Cursors.Hand, BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Left,
            ToolTip = "ฐานรากที่เลือก — คลิกเพื่อเปิดแผงตั้งค่า",
        };
        AutomationProperties.SetName(_chip, "ฐานราก");
        // Clicking the chip only unfolds the workbench; the chip content itself is rebuilt by
        // PaintChip.
        _chip.Click += (_, _) => _wb.Unfold();
        _wb.Chips.Children.Add(_chip);
        // The gear panel is built once here, and its controls write straight to the static
        // settings through their own handlers.
        _wb.SetGear(Gear());

        // Both run before any types arrive, so the chip shows the dash placeholder and the list
        // shows only the empty-state note.
        PaintChip();
        Fill();
    }

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();

    public event Action? SettingsChanged;
    public event Action<string>? OpenSheet;

    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);

    public string NumberPrefix => _prefix;
    public int NumberStart => _start;
    public IReadOnlySet<FrSheetPart> Parts => _parts;
    public FrPaper Paper => _paper;
    public bool AutoScale => _auto;
    public bool Rescale => _rescale;
    /// <summary>
    /// Recomputed on every read as a new list, in the sorted order of _types, holding only types
    /// that have rebar to draw and have not been unticked.
    /// </summary>
    public IReadOnlyList<FdType> Chosen => _types.Where(t => FdQuick.CanMake(t) && !Off.Contains(t.Partition)).ToList();

    public void Untick(IEnumerable<string> partitions)
    {
        // Adding to the HashSet ignores partitions already unticked, and partitions unknown to
        // _types are still stored until the next SetTypes prunes them.
        foreach (var p in partitions) Off.Add(p);
        _wb.SetCount(Chosen.Count);
        PaintChip();
        Fill();
    }

    IReadOnlyList<FdType> _types = Array.Empty<FdType>();
    IReadOnlyList<DlLayout> _layouts = Array.Empty<DlLayout>();
    string? _defaultLayout;
    /// <summary>
    /// Layout name lists the user has edited, keyed by partition; a partition appears here only
    /// after its first edit in SheetSet.
    /// </summary>
    readonly Dictionary<string, List<string>> _sets = new();

    /// <summary>ตั้ง Layout Set — ว่าง = ยังไม่แยกแผ่น (วาดรวมแผ่นเดียว)</summary>
    public void SetLayouts(IReadOnlyList<DlLayout> layouts, string? defaultLayout)
    {
        _layouts = layouts;
        // Keeps the requested default only if a layout of that name exists, otherwise falls back
        // to the first layout; with an empty list the default becomes null, and SetNames then
        // yields no names.
        _defaultLayout = layouts.Any(l => l.Name == defaultLayout) ? defaultLayout : layouts.FirstOrDefault()?.Name;
        Fill();
    }

    /// <summary>Layout Set ของ Type นั้น (หลายแผ่น) — ไม่ใช้แยกแผ่น = null</summary>
    public IReadOnlyList<DlLayout>? SetOf(string partition)
    {
        var type = _types.FirstOrDefault(t => t.Partition == partition);
        // Names that no longer match a layout are dropped silently, so a stored set that lost
        // every layout still reports null.
        var list = SetNames(partition, type).Select(n => _layouts.FirstOrDefault(l => l.Name == n)).OfType<DlLayout>().ToList();
        // Null tells the caller to draw without splitting into a layout set; an unknown partition
        // still resolves through the default layout.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Layout ของแต่ละแผ่น — ชุดของตัวเอง (แผ่นเดิมจำไว้ในเหล็ก) ไม่งั้นของแผ่นเดิมที่ Layout
    /// นั้นยังมีอยู่จริง (ไม่งั้นเพิ่งใช้ไป 50 แผ่น แผ่นใหม่ก็ตอบ Layout หลักแทน)
    /// ไม่มีอะไรเลย = Layout หลักของชุด
    /// </summary>
    List<string> SetNames(string partition, FdType? type)
    {
        // An edited set wins outright and is returned by reference, so SheetSet's Own and this
        // method see the same list.
        if (_sets.TryGetValue(partition, out var set)) return set;
        // Without an edit, the layouts recorded on sheets already made for the type are reused,
        // keeping only names whose layout still exists; a null type yields no names here.
        var fromType = type?.Made.Select(m => m.Layout).OfType<string>().Where(n => _layouts.Any(l => l.Name == n)).ToList();
        var names = fromType ?? new List<string>();
        // Falls back to a one-item list holding the default layout, or an empty list when there is
        // no default. For example, if the made sheets recorded layouts X and Y and only Y still
        // exists, the result is just Y.
        return names.Count > 0 ? names : _defaultLayout == null ? new() : new List<string> { _defaultLayout };
    }

    public Color ColourOf(string partition)
    {
        // The index comes from the sorted list, so colours follow the sort order of SetTypes and
        // can move when a type is added or removed.
        var i = _types.ToList().FindIndex(t => t.Partition == partition);
        // A partition not in the list gets one fixed fallback colour; otherwise, for example,
        // index 9 maps to 9 % 8 = 1, the palette's second entry.
        return i < 0 ? Color.FromRgb(240, 154, 94) : TypeColours[i % TypeColours.Length];
    }

    public void SetTypes(IReadOnlyList<FdType> types)
    {
        // ปิด Type ที่ Type ชุดใหม่ไม่มีแล้ว — ฐานโผล่ใน pick ต่อ ไม่โผล่กลับเอง
        Off.RemoveWhere(p => types.All(t => t.Partition != p));
        _types = FdQuick.Sorted(types);
        // The expanded card survives a refresh if its type is still present; otherwise the first
        // makeable type opens, or the first type of any kind, or none when the list is empty.
        if (_open == null || _types.All(t => t.Partition != _open))
            _open = (_types.FirstOrDefault(FdQuick.CanMake) ?? _types.FirstOrDefault())?.Partition;
        _wb.SetSampleName(_types.Count == 0 ? "" : FdQuick.Summary(_types));
        _wb.SetCount(Chosen.Count);
        PaintChip();
        Fill();
    }

    void PaintChip()
    {
        // The total sums the footing counts of every type, and the label reads like "12 · 3 Type";
        // with no footings it shows a dash even if types exist.
        var total = _types.Sum(t => t.Footings);
        var summary = total == 0 ? "–" : $"{total} · {_types.Count} Type";

        var colours = new Grid { Width = 22, Height = 22, Margin = new Thickness(0, 0, 7, 0) };
        if (_types.Count == 0) colours.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(227, 232, 238)) });
        else
        {
            // At most four colour stripes are shown, one per type in sorted order, with the column
            // count shrinking when there are fewer types.
            var stack = new UniformGrid { Columns = Math.Min(_types.Count, 4), Rows = 1 };
            foreach (var t in _types.Take(4)) stack.Children.Add(new Border { Background = new SolidColorBrush(ColourOf(t.Partition)) });
            colours.Children.Add(new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = stack });
        }

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = "ฐานราก", FontSize = 11, Foreground = Arctic.Brush("Muted") });
        labels.Children.Add(new TextBlock { Text = summary, FontFamily = new FontFamily("Consolas"), FontSize = 12.5 });

        _chip.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { colours, labels, new TextBlock { Text = "▾", Margin = new Thickness(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center } },
        };
    }

    void Fill()
    {
        // Each call clears and recreates every card, so closures built in earlier calls, which
        // captured values such as the expanded state, are thrown away rather than updated.
        _wb.Sets.Children.Clear();
        // With no types, only the pick hint is shown and none of the scale options appear.
        if (_types.Count == 0)
        {
            _wb.Sets.Children.Add(Note("คลิกหรือลากกรอบเลือกฐานรากในวิว — ฐาน Type เดียวกันได้ Sheet เดียว (วาดจากฐานแรกที่มีเหล็ก)"));
            return;
        }
        _wb.Sets.Children.Add(ScaleTick("สเกลอัตโนมัติให้พอดีช่อง", "คำนวณจากขนาดจริงของวิว รวม Dimension · ป้าย · เส้นชี้ · เผื่อ 5 มม.",
            _auto, on => _auto = on));
        foreach (var t in _types) _wb.Sets.Children.Add(Card(t));
        // The rescale option only matters when at least one type already has a sheet, so it is
        // hidden otherwise.
        if (_types.Any(t => t.Sheet != null))
            _wb.Sets.Children.Add(ScaleTick("จัดสเกลใหม่ (แผ่นที่มีอยู่แล้ว)", "ไม่ติ๊ก = คงสเกลที่ผู้ใช้ปรับไว้ในแผ่น",
                _rescale, on => _rescale = on));
        _wb.Sets.Children.Add(Note("แปลน · A-A · B-B ใช้สเกลเดียวกัน · ดินเหนือฐาน = ระดับ ±0.000 อัตโนมัติ · เลขที่แผ่นและส่วนในแผ่นอยู่ใน ⚙ บนแถบ"));
        if (_types.Any(t => !FdQuick.CanMake(t)))
            _wb.Sets.Children.Add(Note("Type ที่ไม่มีเหล็ก: สร้างเหล็กด้วย เหล็กเสริม › ฐานราก(Footing) ก่อน จึงทำแบบขยายได้"));
    }

    FrameworkElement ScaleTick(string words, string under, bool on, Action<bool> set)
    {
        var box = Kit.Check(words, on);
        AutomationProperties.SetName(box, words);
        // Fill runs after each toggle because the scale text in the open card depends on both
        // flags.
        box.Click += (_, _) => { set(box.IsChecked == true); Fill(); };
        var panel = new StackPanel { Margin = new Thickness(2, 0, 2, 8) };
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock { Text = under, FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 1, 0, 0) });
        return panel;
    }

    static TextBlock Note(string text)
        => new() { Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 0) };

    static internal TextBlock Remark(string text, bool muted = false)
        => new() { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2), Foreground = muted ? Arctic.Brush("Muted") : Arctic.Brush("Text") };

    // ── การ์ด Type — ติ๊ก · แถบสี · พับกาง ·
    FrameworkElement Card(FdType type)
    {
        var colour = ColourOf(type.Partition);
        var can = FdQuick.CanMake(type);
        var open = _open == type.Partition;
        var on = can && !Off.Contains(type.Partition);

        var tick = Kit.Check("", on);
        tick.IsEnabled = can;
        tick.Margin = new Thickness(0, 0, 6, 0);
        tick.ToolTip = can ? "ติ๊ก = สร้าง/วาดใหม่ Sheet ของ Type นี้" : "ยังไม่มีเหล็กจากคำสั่ง ฐานราก(Footing) ในฐาน Type นี้";
        AutomationProperties.SetName(tick, "สร้างแบบ " + type.Partition);
        // The tick updates the count and notifies listeners but does not rebuild the list, so the
        // checkbox keeps its own visual state.
        tick.Click += (_, _) =>
        {
            if (tick.IsChecked == true) Off.Remove(type.Partition); else Off.Add(type.Partition);
            _wb.SetCount(Chosen.Count);
            SettingsChanged?.Invoke();
        };

        var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The partition is shown alone when it equals the type name, otherwise as "partition ·
        // type name".
        head.Children.Add(new TextBlock { Text = type.Partition == type.TypeName ? type.TypeName : type.Partition + " · " + type.TypeName, FontSize = 12.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
        head.Children.Add(new TextBlock { Text = FdQuick.Card(type), FontSize = 11, Foreground = Arctic.Brush("Muted") });

        // แผ่นที่มีอยู่ = ลิงก์ไปเปิด (ค้น Sheet ทั้งแบบทุกชนิด)
        FrameworkElement tag;
        // An existing sheet becomes a link that raises OpenSheet with the partition; otherwise a
        // plain tag is shown, styled as information only when the type can be made.
        if (type.Sheet is { } sheet)
        {
            var link = Kit.Link(sheet + " ↗");
            link.ToolTip = "เปิด Sheet " + sheet + " (ปิดแถบนี้)";
            link.Click += (_, _) => OpenSheet?.Invoke(type.Partition);
            tag = link;
        }
        else tag = Kit.Tag(FdQuick.SheetTag(type), can ? TagKind.Info : TagKind.Plain);
        tag.VerticalAlignment = VerticalAlignment.Center;

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(tag, Dock.Right);
        row.Children.Add(tag);
        var stripe = new Border { Width = 4, Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(colour) };
        DockPanel.SetDock(stripe, Dock.Left);
        row.Children.Add(stripe);
        DockPanel.SetDock(tick, Dock.Left);
        row.Children.Add(tick);
        row.Children.Add(head);

        // The header colour and tooltip are fixed from the expanded state at build time; this
        // holds because every toggle calls Fill and rebuilds the card.
        var header = new Border { Padding = new Thickness(8, 6, 8, 6), Cursor = Cursors.Hand, Background = new SolidColorBrush(open ? Color.FromRgb(238, 244, 252) : Color.FromRgb(247, 249, 252)), ToolTip = open ? null : "คลิกเพื่อดูตัวอย่างแผ่นและตั้งสเกล", Child = row };
        // แตะที่หัว = กางตัวอย่าง (คลิกที่ติ๊ก/หมายเลขแผ่น = การกระทำปกติ)
        header.MouseLeftButtonUp += (_, e) =>
        {
            // Clicks that start inside the tick or the sheet link or tag are left to those
            // controls, so ticking or opening a sheet does not also fold or unfold the card.
            if (e.OriginalSource is DependencyObject src && (IsInside(src, tick) || IsInside(src, tag))) return;
            // Clicking an open card folds it; clicking a closed one makes it the only open card.
            _open = open ? null : type.Partition;
            Fill();
        };

        var panel = new StackPanel();
        panel.Children.Add(header);
        // The body is built only for the open card, so the thumbnails and scale estimates of
        // folded cards are never computed.
        if (open) panel.Children.Add(Body(type, colour, can));

        return new Border { BorderBrush = new SolidColorBrush(open ? Brand : Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 8), ClipToBounds = true, Child = panel, Opacity = can ? 1 : 0.65 };
    }

    static bool IsInside(DependencyObject d, DependencyObject outer)
    {
        while (d != null)
        {
            if (d == outer) return true;
            // Visuals and 3D visuals are walked through the visual tree and other elements, such
            // as text runs inside a TextBlock, through the logical tree; the walk returns false
            // once it reaches the root without meeting the target.
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    FrameworkElement Body(FdType type, Color colour, bool can)
    {
        // มี Layout Set → ตัวอย่างทุกแผ่น + สเกลต่อแผ่น · ไม่มี → แผ่นเดียวตามกระดาษ (เดิม)
        if (_layouts.Count > 0) return SheetSet(type, colour);

        var body = new DockPanel { Margin = new Thickness(10, 8, 10, 10) };

        // Without a layout set, a 210 px thumbnail of the chosen paper sits on the left, with the
        // scale estimate and fixed notes beside it.
        var thumb = Thumbnail(type, colour, 210);
        DockPanel.SetDock(thumb, Dock.Left);
        body.Children.Add(thumb);

        var side = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        side.Children.Add(Kit.Label("สเกล"));
        side.Children.Add(Scales(type));
        side.Children.Add(Kit.Label("ดินเหนือผิวบนฐาน"));
        side.Children.Add(new TextBlock { Text = "ถึงระดับ ±0.000 (อัตโนมัติ)", FontSize = 12, Margin = new Thickness(0, 2, 0, 8) });
        side.Children.Add(Kit.Label("ตอเสา"));
        side.Children.Add(new TextBlock { Text = "เสาที่ต่อจากฐานในโมเดล (ไม่วาดเหล็ก)", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        body.Children.Add(side);

        return body;
    }

    // ── ตัวอย่างแผ่น (หลายแผ่น) + สเกลต่อแผ่น ──────────────────────────
    FrameworkElement SheetSet(FdType type, Color colour)
    {
        // The same name resolution that SetOf uses gives the sheet list, so the preview and the
        // generated sheets agree on which layouts apply.
        var names = SetNames(type.Partition, type);
        var layouts = names.Select(n => _layouts.FirstOrDefault(l => l.Name == n)).OfType<DlLayout>().ToList();
        // Assign maps each part to the index of the sheet in this list that receives it; the
        // thumbnails use it to highlight the parts each sheet holds.
        var at = FrSheet.Assign(layouts);

        // ชุดของ Type นี้ที่แก้ได้ — แก้ครั้งแรกจึงจำไว้
        List<string> Own()
        {
            // Copy on first edit: until the user changes something, the type follows its derived
            // names; the first edit stores a copy that from then on overrides the made sheets and
            // the default.
            if (!_sets.TryGetValue(type.Partition, out var own)) own = _sets[type.Partition] = names.ToList();
            return own;
        }

        var wrap = new WrapPanel { Margin = new Thickness(10, 8, 10, 4) };
        for (var i = 0; i < layouts.Count; i++)
        {
            var index = i;
            var layout = layouts[i];

            var card = new StackPanel { Width = 150, Margin = new Thickness(0, 0, 10, 8) };
            var head = new DockPanel { Height = 24, Margin = new Thickness(0, 0, 0, 3) };
            // Sheet positions are matched to made sheets by index, so the first made sheet's
            // number labels the first card, and cards beyond the made count read as new sheets.
            var number = new TextBlock { Text = i < type.Made.Count ? type.Made[i].Number : "แผ่นใหม่", FontSize = 11.5, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Brand), VerticalAlignment = VerticalAlignment.Center };
            // The first sheet has no remove button, so this view can never empty a set that has at
            // least one sheet.
            if (i > 0)
            {
                var remove = Kit.Delete("เอาแผ่นนี้ออกจากชุด (แผ่นที่สร้างแล้วถูกลบตอนกดสร้าง)", 18);
                AutomationProperties.SetName(remove, $"ลบแผ่น {i + 1}");
                // The index is captured per card; after removal Fill rebuilds every card, so the
                // remaining indices stay in step with the stored list.
                remove.Click += (_, _) => { Own().RemoveAt(index); Fill(); SettingsChanged?.Invoke(); };
                DockPanel.SetDock(remove, Dock.Right);
                head.Children.Add(remove);
            }
            head.Children.Add(number);
            card.Children.Add(head);

            // Layout = สิ่งแรกที่ดู (ชื่อแผ่น + ผัง) — คลิกแล้วเปิดชุดจัดให้เลือก
            var pick = new Button { Padding = new Thickness(0), Background = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = "คลิกเพื่อเลือก Layout ของแผ่นนี้" };
            var pickStack = new StackPanel();
            pickStack.Children.Add(LayoutThumb(layout, index, at, colour, 150));
            pickStack.Children.Add(PickLine(layout.Name));
            pick.Content = pickStack;
            AutomationProperties.SetName(pick, $"Layout แผ่น {i + 1}");
            // The palette highlights the layout currently on this card.
            pick.Click += (_, _) => Palette(pick, layout.Name, colour, chosen =>
            {
                // Picking the same layout does nothing; a different pick replaces this position
                // and rebuilds.
                if (chosen != Own()[index]) { Own()[index] = chosen; Fill(); SettingsChanged?.Invoke(); }
            });
            card.Children.Add(pick);

            wrap.Children.Add(card);
        }

        // แผ่นเพิ่ม — จิ๋ว เป็น ghost button (อ่านเป็น “เพิ่มแผ่น” ทันที)
        var add = new Button
        {
            Width = 44, Height = 44, Margin = new Thickness(0, 22, 0, 0), Content = "+", FontSize = 20,
            Cursor = Cursors.Hand, Background = Brushes.White, BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1), ToolTip = "เพิ่มแผ่น (Layout Sheet) — เลือก Layout ของแผ่นใหม่",
        };
        AutomationProperties.SetName(add, "เพิ่มแผ่น");
        // Adding appends a sheet at the end of the set; the palette opens with nothing
        // highlighted.
        add.Click += (_, _) => Palette(add, null, colour, chosen => { Own().Add(chosen); Fill(); SettingsChanged?.Invoke(); });
        wrap.Children.Add(add);
        var all = new StackPanel();
        all.Children.Add(wrap);

        // ชิ้นส่วนที่เหลือที่ Layout ไม่มีช่องให้ — “ไม่ลงแผ่น” คือคำตอบที่ถูก แต่เงียบไม่ได้ (ผัง บท 11.6)
        var left = Enum.GetValues<FrSheetPart>().Where(p => !at.ContainsKey(p)).Select(PartWord).ToList();
        all.Children.Add(Note(left.Count == 0
            ? "ชิ้นส่วนอยู่บนแผ่นแรกที่ Layout มีช่องของมัน (เส้นประ = อยู่บนแผ่นก่อนหน้าแล้ว) · สเกลตามขั้นของแต่ละช่อง"
            : "ไม่มีช่องใน Layout ของชุดนี้: " + string.Join(" · ", left) + " (ไม่ลงแผ่น)"));
        all.Margin = new Thickness(0, 0, 0, 6);
        return all;
    }

    /// <summary>แถววิธีเลือก Layout — ชื่อแผ่น · ลูกศร เป็นรูปเดียวกับ Group Layout ⋮ ของหัวพอเลต (ให้รู้ว่าเป็นตัวเลือก ไม่ใช่ป้าย)</summary>
    static FrameworkElement PickLine(string name)
    {
        var line = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var arrow = new TextBlock { Text = "▾", Foreground = Arctic.Brush("Muted"), Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(arrow, Dock.Right);
        line.Children.Add(arrow);
        line.Children.Add(new TextBlock { Text = name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        return new Border { Child = line, Padding = new Thickness(8, 4, 4, 4), BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };
    }

    /// <summary>Dropdown เลือก Layout — แผ่นถูกทำ/แก้แล้ว (มีใน Save) และของ LORRIVAN ทั้งหมด (wiki: ตั้ง Layout เพิ่ม/แก้เองได้)</summary>
    void Palette(FrameworkElement target, string? current, Color colour, Action<string> pick)
    {
        var panel = new WrapPanel { Width = 396 };
        // StaysOpen false closes the popup on an outside click, and a tile click closes it
        // explicitly before reporting the choice.
        var popup = new Popup { PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        foreach (var l in _layouts)
        {
            var isCurrent = l.Name == current;
            var tile = new Button
            {
                Width = 124, Margin = new Thickness(4), Padding = new Thickness(4), Cursor = Cursors.Hand,
                Background = Brushes.White, BorderBrush = new SolidColorBrush(isCurrent ? Brand : Line),
                BorderThickness = new Thickness(isCurrent ? 2 : 1), ToolTip = l.Name,
            };
            var stack = new StackPanel();
            // Each tile previews its layout alone, as sheet index 0 with its own assignment, so
            // every slot that layout offers is shown highlighted.
            stack.Children.Add(LayoutThumb(l, 0, FrSheet.Assign(new[] { l }), colour, 112));
            stack.Children.Add(new TextBlock { Text = l.Name, FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            tile.Content = stack;
            AutomationProperties.SetName(tile, "Layout " + l.Name);
            var name = l.Name;
            // The name is copied into a local inside the loop so each tile reports its own layout.
            tile.Click += (_, _) => { popup.IsOpen = false; pick(name); };
            panel.Children.Add(tile);
        }
        var hint = new TextBlock { Text = "เลือก Layout (ตั้งค่า Layout เพิ่ม/แก้ได้ที่ แบบขยาย ▾ › ตั้งค่า Layout)", FontSize = 11, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(6, 2, 6, 4), TextWrapping = TextWrapping.Wrap, Width = 384 };

        popup.Child = new Border
        {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(17, 17, 17)), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(6), Padding = new Thickness(6),
            Child = new StackPanel { Children = { hint, new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel } } },
        };
        popup.IsOpen = true;
    }

    /// <summary>
    /// Short labels for the thumbnails; any value not listed, including Shape, falls to the default
    /// label.
    /// </summary>
    static string PartWord(FrSheetPart part) => part switch
    {
        FrSheetPart.Plan => "แปลน", FrSheetPart.LongSection => "A-A", FrSheetPart.Section => "B-B",
        FrSheetPart.Iso => "3D", FrSheetPart.CutList => "ตาราง", _ => "Bending",
    };

    static Canvas LayoutThumb(DlLayout layout, int index, IReadOnlyDictionary<FrSheetPart, int> at, Color colour, double width)
    {
        // A missing or zero sheet size falls back to a fixed size so the scale factor below never
        // divides by zero.
        var sw = layout.SheetW > 0 ? layout.SheetW : 420;
        var sh = layout.SheetH > 0 ? layout.SheetH : 297;
        // Millimetres to pixels: for example, a width of 150 px on a 420 mm sheet gives k ≈ 0.357,
        // so a 297 mm height draws about 106 px tall.
        var k = width / sw;
        var canvas = new Canvas { Width = width, Height = sh * k, ClipToBounds = true };
        void Box(double x, double y, double w, double h, Brush fill, Brush stroke, double thick = 1, bool dashed = false)
        {
            var r = new Rectangle { Width = Math.Max(0, w * k), Height = Math.Max(0, h * k), Fill = fill, Stroke = stroke, StrokeThickness = thick };
            if (dashed) r.StrokeDashArray = new DoubleCollection { 3, 2 };
            // Layout coordinates run upward from the bottom edge, so the top is taken as the sheet
            // height minus the box's top edge, flipping the y axis.
            Canvas.SetLeft(r, x * k); Canvas.SetTop(r, (sh - y - h) * k);
            canvas.Children.Add(r);
        }
        Box(0, 0, sw, sh, Brushes.White, new SolidColorBrush(Color.FromRgb(140, 153, 168)));
        foreach (var part in Enum.GetValues<FrSheetPart>())
        {
            var block = layout.Of(FrSheet.KindOf(part));
            if (block == null) continue;
            // A slot is solid and tinted only when this sheet index is the one the part is
            // assigned to; slots whose part is placed on another sheet, or on none, are dashed and
            // grey.
            var here = at.TryGetValue(part, out var i) && i == index;
            Box(block.X + 1.5, block.Y + 1.5, block.W - 3, block.H - 3,
                new SolidColorBrush(here ? Color.FromArgb(48, colour.R, colour.G, colour.B) : Colors.White),
                new SolidColorBrush(here ? Color.FromRgb(154, 168, 184) : Color.FromRgb(208, 216, 226)),
                0.8, dashed: !here);
            var tag = new TextBlock { Text = PartWord(part), FontSize = 9.5, Width = block.W * k, TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(here ? Color.FromRgb(51, 68, 88) : Color.FromRgb(176, 186, 198)) };
            // The label spans the slot width and is centred on the slot's vertical middle, moved
            // up 7 px to allow for its height.
            Canvas.SetLeft(tag, block.X * k); Canvas.SetTop(tag, (sh - block.Y - block.H / 2) * k - 7);
            canvas.Children.Add(tag);
        }
        return canvas;
    }

    FrameworkElement Scales(FdType type)
    {
        var box = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
        // An existing sheet with rescale off keeps its own scales, so no estimate is shown.
        if (type.Sheet != null && !_rescale)
        {
            box.Children.Add(Remark("สเกลคงตามแผ่น (ติ๊ก ‘จัดสเกลใหม่’ ถ้าต้องการจัดใหม่)"));
            box.Children.Add(Remark("ไม่แก้ตัวเลขในโน้ต ‘จาก =สเกล’", muted: true));
            return box;
        }
        // A new sheet with auto-scale off starts from a fixed scale; an existing sheet with
        // rescale on still gets the estimate below.
        if (type.Sheet == null && !_auto)
        {
            box.Children.Add(Remark("เริ่มที่ 1:25 — ปรับในแผ่นเองได้"));
            return box;
        }
        // The slots come from the chosen paper, with each reduced to its usable area, so changing
        // the paper changes the estimate.
        var slots = FrSheet.Layout(_paper.WidthMm, _paper.HeightMm, 0).ToDictionary(s => s.Key, s => FdFit.Usable(s.Value));
        // A guess from the footing's width, length, thickness and soil depth is fitted to the
        // slots, giving one scale per part; the plan's scale is reported for the plan and both
        // sections.
        var s = FdFit.Choose(FdFit.Guess(type.WidthMm, type.LengthMm, type.ThicknessMm, type.GroundMm), slots);
        box.Children.Add(Remark($"แปลน · A-A · B-B ≈ 1:{s[FrSheetPart.Plan]}"));
        // The 3D estimate is shown only when the 3D part is enabled in the gear settings.
        if (_parts.Contains(FrSheetPart.Iso)) box.Children.Add(Remark($"3D ≈ 1:{s[FrSheetPart.Iso]}"));
        if (_parts.Contains(FrSheetPart.Shape)) box.Children.Add(Remark("ตาราง Kgm/ภาพแผ่น คงเดิม (รายการ) · Bending = ว่าง สร้างครั้งแรก"));
        box.Children.Add(Remark("แผ่น ≈ 1:40 เกิน 5 มม./เมตร ภายหลังตรวจซ้ำด้วย UR-Print", muted: true));
        return box;
    }

    // ── ภาพราง — ตำแหน่งจริงของแต่ละส่วนในกระดาษที่เลือก (sheet.md บท 11.2/11.4) ──
    Canvas Thumbnail(FdType type, Color colour, double width)
    {
        // Unlike LayoutThumb, this sketches the fixed paper layout rather than a layout set, with
        // no fallback for a zero paper size.
        var sw = _paper.WidthMm; var sh = _paper.HeightMm;
        var k = width / sw;
        var canvas = new Canvas { Width = width, Height = sh * k, ClipToBounds = true };
        void Box(double x, double y, double w, double h, Brush fill, Brush stroke, double thick = 1, bool dashed = false)
        {
            var r = new Rectangle { Width = w * k, Height = h * k, Fill = fill, Stroke = stroke, StrokeThickness = thick };
            if (dashed) r.StrokeDashArray = new DoubleCollection { 3, 2 };
            Canvas.SetLeft(r, x * k); Canvas.SetTop(r, (sh - y - h) * k);
            canvas.Children.Add(r);
        }
        var faint = new SolidColorBrush(Color.FromRgb(140, 153, 168));
        Box(0, 0, sw, sh, Brushes.White, faint);                                  // กระดาษ
        Box(15, 15, sw - 30, sh - 30, Brushes.Transparent, faint, 0.6);           // ขอบใน 15 มม.

        // Slot positions are in millimetres on the paper, laid out by the same call Scales uses,
        // so the sketch matches the fitted slots.
        var slots = FrSheet.Layout(sw, sh, 0);
        var names = new Dictionary<FrSheetPart, string>
        {
            [FrSheetPart.Plan] = "แปลน", [FrSheetPart.LongSection] = "A-A", [FrSheetPart.Section] = "B-B",
            [FrSheetPart.Iso] = "3D", [FrSheetPart.CutList] = "ตาราง", [FrSheetPart.Shape] = "Bending",
        };
        foreach (var (part, s) in slots)
        {
            // Parts switched off in the gear still show their slot, dashed and empty, so the
            // sheet's arrangement stays visible.
            var have = _parts.Contains(part);
            Box(s.X + 2, s.Y + 2, s.W - 4, s.H - 4,
                new SolidColorBrush(have ? Color.FromRgb(247, 249, 252) : Colors.White),
                new SolidColorBrush(have ? Color.FromRgb(185, 195, 207) : Color.FromRgb(215, 224, 234)),
                0.8, dashed: !have);
            if (have) Sketch(canvas, part, s, sh, k, colour);
            // The names lookup throws if the layout returns a part missing from this dictionary.
            var tag = new TextBlock { Text = names[part], FontSize = 8.5,
                Foreground = new SolidColorBrush(have ? Color.FromRgb(85, 101, 122) : Color.FromRgb(176, 186, 198)) };
            Canvas.SetLeft(tag, (s.X + 5) * k); Canvas.SetTop(tag, (sh - s.Y - 4) * k - 12);
            canvas.Children.Add(tag);
        }

        // เลขที่มี/แผ่นใหม่ + กระดาษ — มุมขวาล่าง
        var title = new TextBlock { Text = (type.Sheet ?? "แผ่นใหม่") + " · " + _paper.Size, FontSize = 8.5, Foreground = new SolidColorBrush(Brand), FontWeight = FontWeights.Medium };
        // Anchored 62 px left of the inner frame's right edge and just below its bottom, so the
        // label sits in the bottom-right margin.
        Canvas.SetLeft(title, (sw - 15) * k - 62);
        Canvas.SetTop(title, (sh - 15) * k + 1);
        canvas.Children.Add(title);
        return canvas;
    }

    // ลายเส้นพอรู้ว่าเป็นรูปอะไร — เส้น 0.8px คงที่ (sketch.§5)
    static void Sketch(Canvas canvas, FrSheetPart part, FrSlot slot, double sheetHeight, double k, Color colour)
    {
        // Converts sheet millimetres with y running up into canvas pixels with y running down.
        Point P(double x, double y) => new(x * k, (sheetHeight - y) * k);      // มม. บน → px ของภาพราง
        void Ln(double x1, double y1, double x2, double y2, Color c, double t = 0.8)
        {
            var a = P(x1, y1); var b = P(x2, y2);
            canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = new SolidColorBrush(c), StrokeThickness = t });
        }
        void Rect(double x, double y, double w, double h, Color stroke, Color? fill = null)
        {
            var r = new Rectangle { Width = w * k, Height = h * k, Stroke = new SolidColorBrush(stroke), StrokeThickness = 0.8, Fill = fill is { } f ? new SolidColorBrush(f) : Brushes.Transparent };
            // A rectangle's top-left corner on the canvas is its upper edge, y + h, in sheet
            // coordinates.
            var p = P(x, y + h);
            Canvas.SetLeft(r, p.X); Canvas.SetTop(r, p.Y);
            canvas.Children.Add(r);
        }
        // The centre is moved 4 mm down from the slot's middle.
        var cx = slot.X + slot.W / 2; var cy = slot.Y + slot.H / 2 - 4;   // ที่ว่างใต้ c/m
        var dark = Color.FromRgb(85, 101, 122);
        var red = Color.FromRgb(226, 75, 74);

        switch (part)
        {
            case FrSheetPart.Plan:
                // The footing square's half-size is 28% of the slot's smaller side; for example, a
                // 100 × 80 mm slot gives s = 22.4 mm.
                var s = Math.Min(slot.W, slot.H) * 0.28;
                Rect(cx - s, cy - s, 2 * s, 2 * s, dark, Color.FromArgb(48, colour.R, colour.G, colour.B));
                for (var i = 0; i < 5; i++)
                {
                    // Five bars each way are spread evenly from 6 mm inside one edge to 6 mm
                    // inside the other: i = 0 gives -s + 6 and i = 4 gives s - 6.
                    var off = -s + 6 + i * (2 * s - 12) / 4;
                    Ln(cx + off, cy - s + 4, cx + off, cy + s - 4, red, 0.6);
                    Ln(cx - s + 4, cy + off, cx + s - 4, cy + off, red, 0.6);
                }
                Rect(cx - s * 0.18, cy - s * 0.18, s * 0.36, s * 0.36, dark, Color.FromRgb(201, 208, 216));
                break;

            case FrSheetPart.LongSection:
            case FrSheetPart.Section:
                // The footing is half the slot width and 16% of its height, starting 22% up the
                // slot, and the stem rises from its top for a further 32% plus 8% of the slot
                // height.
                var w = slot.W * 0.5; var fh = slot.H * 0.16;
                var gy = slot.Y + slot.H * 0.22; var stemTop = gy + fh; var bottom = stemTop + slot.H * 0.32;
                Ln(slot.X + 8, bottom, slot.X + slot.W - 8, bottom, Color.FromRgb(140, 107, 62));   // ดิน
                Rect(cx - w / 2, gy, w, fh, dark, Color.FromArgb(48, colour.R, colour.G, colour.B));
                Rect(cx - slot.W * 0.06, stemTop, slot.W * 0.12, bottom - stemTop + slot.H * 0.08, dark, Color.FromRgb(230, 234, 240));
                Ln(cx - w / 2 + 4, gy + 4, cx + w / 2 - 4, gy + 4, red, 0.9);                        // เหล็ก
                Rect(cx - w / 2 - 3, gy - slot.H * 0.05, w + 6, slot.H * 0.05, Color.FromRgb(140, 153, 168), Color.FromRgb(217, 207, 184)); // ดิน
                break;

            case FrSheetPart.Shape:
                // Three hooked bars are drawn side by side, each an upturned U across a third of
                // the width minus 20 mm of margin and with 10 mm gaps.
                for (var i = 0; i < 3; i++)
                {
                    var x = slot.X + 10 + i * (slot.W - 20) / 3; var y = cy - 2;
                    Ln(x, y + 8, x, y, red, 0.8); Ln(x, y, x + (slot.W - 20) / 3 - 10, y, red, 0.8); Ln(x + (slot.W - 20) / 3 - 10, y, x + (slot.W - 20) / 3 - 10, y + 8, red, 0.8);
                }
                break;

            case FrSheetPart.Iso:
                // The 3D mark is a diamond twice as wide as it is tall, with a half-width of 30%
                // of the smaller side.
                var r = Math.Min(slot.W, slot.H) * 0.30;
                Ln(cx - r, cy, cx, cy + r * 0.5, dark); Ln(cx, cy + r * 0.5, cx + r, cy, dark);   // ไอโซ
                Ln(cx + r, cy, cx, cy - r * 0.5, dark); Ln(cx, cy - r * 0.5, cx - r, cy, dark);
                break;

            case FrSheetPart.CutList:
                // Six evenly spaced rows stand in for the schedule, starting 22 mm below the
                // slot's top.
                for (var i = 0; i < 6; i++) Ln(slot.X + 8, slot.Y + slot.H - 22 - i * (slot.H - 30) / 6, slot.X + slot.W - 8, slot.Y + slot.H - 22 - i * (slot.H - 30) / 6, Color.FromRgb(185, 195, 207), 0.6);
                break;
        }
    }

    /// <summary>
    /// The settings here are shared by every type and sheet, and they write to the static fields;
    /// only the paper and part controls rebuild the card list, and none of them raise
    /// SettingsChanged.
    /// </summary>
    FrameworkElement Gear()
    {
        var box = new StackPanel { Width = 330 };

        // ค่าร่วม “แบบขยายร่าง” — ทุก Type ใช้ตัวเดียวกัน
        box.Children.Add(new TextBlock { Text = "ค่าร่วมทุกแผ่น", FontWeight = FontWeights.Medium, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) });
        var numbers = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        _startBox.Margin = new Thickness(6, 0, 0, 0);
        numbers.Children.Add(_prefixBox);
        numbers.Children.Add(_startBox);
        box.Children.Add(Kit.Inline("เลขที่แผ่น", numbers, 96));
        box.Children.Add(new TextBlock { Text = "แผ่นใหม่ใช้เลขแรกที่ว่าง เช่น F-01 · แผ่นเดิมของ Type คงเลขเดิม", FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        // The prefix is trimmed on every keystroke, so leading and trailing spaces never reach the
        // sheet numbers.
        _prefixBox.TextChanged += (_, _) => _prefix = _prefixBox.Text.Trim();
        // Text that is not a non-negative integer leaves the previous start number in place, so
        // the box can show text that differs from the value used.
        _startBox.TextChanged += (_, _) => { if (int.TryParse(_startBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0) _start = n; };
        AutomationProperties.SetName(_prefixBox, "คำนำหน้าเลขที่แผ่น");
        AutomationProperties.SetName(_startBox, "เลขเริ่ม");

        var paper = Kit.Dropdown(FrSheet.Papers.Select(p => p.Size).ToArray(), _paper.Size, 90);
        AutomationProperties.SetName(paper, "ขนาดกระดาษ");
        // A paper change rebuilds the cards because the thumbnails and the fitted scales both
        // depend on the paper size.
        paper.SelectionChanged += (_, _) => { if (paper.SelectedItem is string s) { _paper = FdQuick.Paper(s); Fill(); } };
        box.Children.Add(Kit.Inline("กระดาษแผ่นใหม่", paper, 96));
        box.Children.Add(new TextBlock { Text = "กระดาษเปล่าของ LORRIVAN กรอบด้านละ 15 มม. · แผ่นเดิมคงกระดาษเดิม", FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

        box.Children.Add(Kit.Label("ส่วนในแผ่น"));
        var parts = new Dictionary<FrSheetPart, string>
        {
            [FrSheetPart.Plan] = "แปลน", [FrSheetPart.LongSection] = "รูปตัดตามยาว A-A", [FrSheetPart.Section] = "รูปตัดตามขวาง B-B",
            [FrSheetPart.Iso] = "ภาพสามมิติ", [FrSheetPart.CutList] = "ตารางปริมาณเหล็ก", [FrSheetPart.Shape] = "รายละเอียดตัดเหล็ก",
        };
        foreach (var (part, label) in parts)
        {
            var tick = Kit.Check(label, _parts.Contains(part));
            tick.Margin = new Thickness(0, 4, 0, 0);
            // The plan and both sections cannot be switched off here, but their ticks still show
            // whatever the current part set holds.
            if (part is FrSheetPart.Plan or FrSheetPart.LongSection or FrSheetPart.Section) { tick.IsEnabled = false; tick.ToolTip = "มีในทุกแผ่น"; }
            var which = part;
            // Toggle returns a new set that replaces the shared one; Fill then redraws the
            // thumbnails and scale lines that depend on it.
            tick.Click += (_, _) => { _parts = FdQuick.Toggle(_parts, which); Fill(); };
            box.Children.Add(tick);
        }

        return box;
    }
}
