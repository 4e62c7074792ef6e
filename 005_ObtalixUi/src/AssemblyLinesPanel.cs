/*
 * Builds and redraws the editor for one construction code's recipe: a table of lines that turn a
 * sample piece's measures into quantities and material and labour money. Select stores the chosen
 * code and picks a sample category. Show then rebuilds the whole panel from the draft. Every edit
 * goes through Put or Set, which stores the new list in the shared RecipeDraft, redraws and raises
 * the change callback. Save later writes each changed code to the library. The sample controls and
 * the id of the open row (_open) live in fields and are reused across redraws, so an edit keeps
 * the same row open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แผง "รายการประกอบ" ของ tab ประกอบ — ตารางเดียว 10 คอลัมน์
/// (ใช้ · รหัส · Product · สูตร · เผื่อ · ปริมาณตัวอย่าง · ค่าวัสดุ · ค่าแรง ·
/// รวม · ปุ่มท้ายแถว) คลิกแถวเพื่อเปิดช่องแก้ใต้แถว สูตรเป็นช่องพิมพ์ตรง
/// (กด … เปิดเมนูเลือกตัวแปร แทรกที่ตำแหน่ง caret)
/// </summary>
internal sealed class AssemblyLinesPanel
{
    /// <summary>
    /// Used to format and parse every number, so commas and decimal points do not depend on the
    /// user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly LibraryStore _library;
    /// <summary>
    /// Not readonly: Catalog can replace it. Show and Head read it on each redraw to look up the
    /// primary unit.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<UniFormatCode> _catalog;
    /// <summary>
    /// Callback raised after every stored edit, once the panel has been redrawn.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Called only when a dialog opens, so the owner window can be set up after the panel is built.
    /// </summary>
    private readonly Func<System.Windows.Window?> _owner;
    private readonly IReadOnlyList<CostItem> _costs;
    /// <summary>
    /// Lookup by cost code for each recipe line. It keeps the first item of each code, so duplicate
    /// codes in the library don't make the dictionary fail.
    /// </summary>
    private readonly Dictionary<string, CostItem> _costByCode;
    private readonly IReadOnlyList<QuantityRule> _rules;
    private readonly Dictionary<string, MasterFormatCode> _formats;
    private readonly IReadOnlyDictionary<string, QuantityKind> _primaries;
    private readonly StackPanel _body;
    /// <summary>
    /// Sample-piece category selector. It and the three size boxes below are built once, then moved
    /// into each new SampleBar.
    /// </summary>
    private readonly ComboBox _sampleKind;
    private readonly TextBox _sa;
    private readonly TextBox _sb;
    private readonly TextBox _sc;
    private const double BoxHeight = 34;
    /// <summary>คอลัมน์ของตาราง — ลากปรับความกว้างได้</summary>
    private readonly ResizableColumns _cols;
    /// <summary>
    /// The code shown now; null shows a prompt instead of a table.
    /// </summary>
    private UniFormatCode? _code;
    /// <summary>
    /// Id of the row whose editor is open under it; null means none. It is cleared when Select
    /// switches to a different code.
    /// </summary>
    private string? _open;
    /// <summary>หน่วยหลัก (ปริมาณ, ป้าย) ของรหัสที่เลือก — ไว้เติมป้าย "หน่วยหลัก"
    /// ในเมนูตัวแปร; null = ยังไม่ได้ตั้ง</summary>
    private (QuantityKind Kind, string Label)? _primary;

    /// <param name="owner">เจ้าของหน้าต่างสำหรับ dialog เลือกรหัส —
    /// เรียกตอนเปิด dialog ไม่ใช่ตอนสร้างแผง</param>
    public AssemblyLinesPanel(LibraryStore library, IReadOnlyList<UniFormatCode> catalog,
        Func<System.Windows.Window?> owner, Action changed)
    {
        _library = library;
        _catalog = catalog;
        _owner = owner;
        _changed = changed;
        _costs = library.Costs();
        // GroupBy then First picks one CostItem per code before ToDictionary, which would
        // otherwise throw on a repeated code.
        _costByCode = _costs.GroupBy(c => c.Code).Select(g => g.First()).ToDictionary(c => c.Code);
        _rules = library.QuantityRules();
        _formats = library.MasterFormats().ToDictionary(m => m.Code);
        _primaries = library.UniFormatPrimaries();
        // The draft starts from the library's saved recipes. The panel edits only this draft until
        // Save.
        Draft = new RecipeDraft(catalog, library.Recipes());

        // ชิ้นตัวอย่าง — เปลี่ยนหมวดแล้วเติมขนาดตั้งต้นของหมวดนั้น
        _sampleKind = new ComboBox { Width = 250, Margin = new Thickness(4, 0, 4, 0) };
        // One item per scan category. The enum key goes in Tag so SampleCategory can read it back.
        foreach (var category in ScanCategories.All)
        {
            _sampleKind.Items.Add(new ComboBoxItem { Content = category.Label, Tag = category.Key });
        }
        AutomationProperties.SetName(_sampleKind, "หมวดของชิ้นตัวอย่าง");
        // A category change first resets A/B/C to that category's defaults, then redraws so all
        // formulas use the new sample.
        _sampleKind.SelectionChanged += (_, _) => { (_sa.Text, _sb.Text, _sc.Text) = SampleOf(SampleCategory()); Show(); };
        // Size boxes A, B, C. Their text is parsed on each redraw, and an empty or invalid entry
        // counts as 0.
        _sa = Num("0.25", 56);
        _sb = Num("0.25", 56);
        _sc = Num("3.00", 56);
        foreach (var box in new[] { _sa, _sb, _sc })
        {
            // Sizes apply when focus leaves a box, not on each keystroke, so the whole panel is
            // not rebuilt while typing.
            box.LostKeyboardFocus += (_, _) => Show();
        }

        // Widths follow the ten columns Row places, from the checkbox (0) to the action buttons
        // (9).
        _cols = new ResizableColumns("assembly-lines-money", [40, 120, -1, 160, 50, 110, 84, 84, 92, 78], false);

        // The StackPanel is kept in _body so Show can clear and refill it. Horizontal scrolling is
        // off so the columns shrink to fit.
        Element = new ScrollViewer
        {
            Content = _body = new StackPanel(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>
    /// Root element that the host places on screen.
    /// </summary>
    public FrameworkElement Element { get; }
    /// <summary>
    /// Holds unsaved recipe edits for all codes. It is shared by Show, Set and Save.
    /// </summary>
    public RecipeDraft Draft { get; }

    /// <summary>Replaces the catalog used to resolve primary units.</summary>
    public void Catalog(IReadOnlyList<UniFormatCode> catalog)
    {
        // Does not redraw. The new catalog takes effect at the next Show.
        _catalog = catalog;
    }

    /// <summary>Select — เปลี่ยนหมวดตัวอย่างตามกลุ่มของรหัสที่เลือกบน tree</summary>
    public void Select(UniFormatCode? code)
    {
        // Runs only when the code changes. Picking the same code again just redraws with the
        // current category and sizes.
        if (code?.Code != _code?.Code)
        {
            // A new code closes any open editor, because row ids from the old recipe mean nothing
            // here.
            _open = null;
            // หมวดตัวอย่างที่ตรงกับกลุ่มของรหัส (3 ตัวแรก) ก่อน แล้วหมวดที่ชื่อ
            // อยู่ในชื่อรหัส; ไม่พบ = Arbitrary
            var group = code is { Level: >= 2 } ? code.Code[..3] : null;
            // Among categories that list this group, the one listing it earliest wins, then one
            // whose Thai name appears in the code's name. Codes below level 2, or groups no
            // category lists, fall back to GenericModels.
            var category = ScanCategories.All
                .Where(c => group is not null && c.Groups.Contains(group))
                .OrderBy(c => c.Groups.ToList().IndexOf(group!))
                .ThenBy(c => code!.NameTh.Contains(c.NameTh) ? 0 : 1)
                .FirstOrDefault()?.Key ?? ScanCategory.GenericModels;
            // Changing SelectedItem raises SelectionChanged, which resets sizes and redraws. So
            // _code must be set first, and Show must not run again here. A category equal to the
            // current one would raise no event, so that case falls through.
            if (category != SampleCategory() || _sampleKind.SelectedItem is null)
            {
                _code = code;
                _sampleKind.SelectedItem = _sampleKind.Items.Cast<ComboBoxItem>()
                    .First(i => (ScanCategory)i.Tag == category);
                // SelectionChanged จะเรียก Show() เอง
                return;
            }
        }

        // Reached for the same code, or a new code whose category is already selected.
        _code = code;
        Show();
    }

    /// <summary>Writes each changed recipe to the library; returns how many
    /// codes were written.</summary>
    public int Save()
    {
        // Taken before Saved so the returned count is the number written.
        var changed = Draft.Changed;
        foreach (var code in changed)
        {
            // Own gives only the code's own lines. A code that now inherits stores an empty list.
            _library.SaveRecipe(code, Draft.Own(code));
        }

        // Tells the draft its changes are now stored, so the next Save writes only later edits.
        Draft.Saved();
        return changed.Count;
    }

    /// <summary>
    /// No selection, or a Tag that isn't a ScanCategory, is treated as GenericModels.
    /// </summary>
    private ScanCategory SampleCategory() =>
        (_sampleKind.SelectedItem as ComboBoxItem)?.Tag is ScanCategory category ? category : ScanCategory.GenericModels;

    /// <summary>
    /// Measures of the sample piece for the current category and sizes, using the library's
    /// quantity rules.
    /// </summary>
    private Measures Sample() => Recipes.Sample(
        SampleCategory(),
        Parse(_sa.Text) ?? 0, Parse(_sb.Text) ?? 0, Parse(_sc.Text) ?? 0, _rules);

    /// <summary>
    /// Named values that formulas can use, computed from the same category, sizes and rules as
    /// Sample.
    /// </summary>
    private IReadOnlyDictionary<string, double> SampleValues() => Recipes.SampleValues(
        SampleCategory(),
        Parse(_sa.Text) ?? 0, Parse(_sb.Text) ?? 0, Parse(_sc.Text) ?? 0, _rules);

    // -----------------------------------------------------------------------

    /// <summary>วาดแผงใหม่ทั้งหมดจากรหัสที่เลือก</summary>
    private void Show()
    {
        // Every redraw throws away all rows and editors and builds them again from the draft and
        // _open.
        _body.Children.Clear();
        // control ของชิ้นตัวอย่างใช้ซ้ำทุกครั้ง — ถอดออกจาก panel เดิมก่อน
        foreach (var box in new FrameworkElement[] { _sampleKind, _sa, _sb, _sc })
        {
            (box.Parent as Panel)?.Children.Remove(box);
        }

        var code = _code;
        if (code is null)
        {
            _body.Children.Add(Muted("เลือกรหัสทางซ้ายเพื่อดูรายการประกอบ", 14));
            return;
        }

        // Levels 0–1 get only the header, with zero money and no lines or actions.
        if (code.Level < 2)
        {
            // ชั้น 1 ไม่ตั้งรายการประกอบ; แม่แบบตั้งที่ระดับหมวดงาน (ชั้น 2)
            _body.Children.Add(Head(code, Array.Empty<RecipeItem>(), null, 0m));
            _body.Children.Add(Muted("รายการประกอบตั้งที่หมวดงาน (ชั้น 2) เป็นแม่แบบ และที่รายการ (ชั้น 3) — เลือกรหัสที่ลึกลงไป"));
            return;
        }

        // Own lines are edited when present. Otherwise the lines inherited from the ancestor that
        // Resolve found (from) are shown and used.
        var own = Draft.Own(code.Code);
        var (from, used) = Recipes.Resolve(code.Code, Draft.All);
        var items = own.Count > 0 ? own : used;
        var m = Sample();
        _primary = UniFormat.PrimaryOf(code.Code, _catalog, _primaries);
        // Adds PRIMARY to the sample values; with no primary unit set it has no kind to use.
        var values = Recipes.WithPrimary(SampleValues(), m, _primary?.Kind);
        // One LineCalc per item, in item order. Rows and editors take calcs[i], so the order must
        // match items.
        var calcs = items.Select(i => Recipes.Calc(i, _costByCode.GetValueOrDefault(i.CostCode), m, values,
            Recipes.FormulaOf(i, SampleCategory(), _rules))).ToList();
        // Total money for the sample = material + labour of each On line that isn't percent-based,
        // plus the On percent factors as a share of those lines' material. Example: lines of
        // 1000+200 and 500+100 with one 5% line give 1800 + 0.05 × 1500 = 1875.
        var cost = items.Zip(calcs).Where(p => p.First.On && p.First.Base != RecipeBase.PercentOfMaterial)
            .Sum(p => p.Second.Money.Mat + p.Second.Money.Lab)
            + items.Where(i => i.On && i.Base == RecipeBase.PercentOfMaterial).Sum(i => i.Factor) / 100m
                * items.Zip(calcs).Where(p => p.First.On && p.First.Base != RecipeBase.PercentOfMaterial)
                    .Sum(p => p.Second.Money.Mat);

        // Head receives the chosen list and its source, so it can say whether the lines are own or
        // inherited.
        _body.Children.Add(Head(code, items, from, cost));
        _body.Children.Add(SampleBar(m));

        var list = new StackPanel();
        // Header row. Labels 4–8 (allowance to total) are right-aligned to match the numbers in
        // Row. Show is passed in so a column resize redraws.
        list.Children.Add(new Border
        {
            Background = Arctic.Brush("Header"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 7, 0, 7),
            Child = _cols.Header(new[] { "ใช้", "รหัส", "Product · รายการ", "สูตร", "เผื่อ", "ปริมาณตัวอย่าง",
                "ค่าวัสดุ", "ค่าแรง", "รวม", "" }
                .Select((t, i) => (FrameworkElement)new TextBlock { Text = t, FontSize = 12, Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(6, 0, 6, 0),
                    HorizontalAlignment = i is >= 4 and <= 8 ? HorizontalAlignment.Right : HorizontalAlignment.Left })
                .ToList(), Show),
        });
        // An empty list still shows the header row and the action buttons, so + can add the first
        // line.
        if (items.Count == 0)
        {
            list.Children.Add(Muted("ยังไม่มีรายการประกอบ — กด + เพิ่ม Product"));
        }

        for (var i = 0; i < items.Count; i++)
        {
            // All rows are drawn editable, including inherited ones. An edit stores a full copy
            // under this code, which makes the lines its own.
            list.Children.Add(Row(code.Code, items, i, calcs[i], editable: true));
            // The editor goes straight under its row in the same list, so the grid columns stay
            // aligned.
            if (items[i].Id == _open)
            {
                list.Children.Add(Editor(code.Code, items, i, calcs[i], editable: true));
            }
        }

        _body.Children.Add(new Border
        {
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(4), Child = list,
        });

        // ปุ่มจัดการรายการอยู่ท้ายแผง
        _body.Children.Add(Actions(code, own, from, used));
    }

    /// <summary>หัวรายละเอียดรหัส — รหัส ชื่อ สเปก หน่วยหลัก ที่มาของรายการประกอบ
    /// และยอดเงินของชิ้นตัวอย่าง (ตั้งแต่ชั้น 2)</summary>
    private FrameworkElement Head(UniFormatCode code, IReadOnlyList<RecipeItem> items, string? from, decimal money)
    {
        // DockPanel lets its last child fill, so the right-docked money block must be added before
        // the title block.
        var dock = new DockPanel();
        if (code.Level >= 2)
        {
            dock.Children.Add(new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "ชิ้นตัวอย่าง (วัสดุ + แรง)", FontSize = 12, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Right },
                    new TextBlock
                    {
                        Text = $"{money:#,##0.00} บาท", FontSize = 19, FontWeight = System.Windows.FontWeights.Medium,
                        HorizontalAlignment = HorizontalAlignment.Right,
                    },
                },
            });
            // Docks the money block just added, always the last child at this point.
            DockPanel.SetDock(dock.Children[^1], Dock.Right);
        }

        var host = new StackPanel();
        var title = new TextBlock { FontSize = 17, FontWeight = System.Windows.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Inlines.Add(new System.Windows.Documents.Run(code.Code + "  ") { Foreground = Arctic.Brush("Accent") });
        title.Inlines.Add(new System.Windows.Documents.Run(code.NameTh));
        host.Children.Add(title);
        var facts = new List<string>();
        // Facts are joined with " · " and parts that are empty are left out. Example: a code with
        // a spec and no weight shows the spec, then the primary unit and recipe status.
        if (code.Spec.Length > 0)
        {
            facts.Add("สเปก " + code.Spec);
        }

        if (code.Kg is { } kg)
        {
            facts.Add($"{kg:0.###} กก./ม.");
        }

        // Recomputes the primary here, so the header is right even at levels below 2, where Show
        // returns before setting _primary.
        if (UniFormat.PrimaryOf(code.Code, _catalog, _primaries) is { } primary)
        {
            facts.Add($"Primary {QuantityRules.KindLabel(primary.Item1)} ({primary.Item2})");
        }

        if (code.Level >= 2)
        {
            // Own lines: count, plus "template for children without their own" below level 4, or
            // "own" from level 4 on. Inherited: names the source code. Neither: no recipe yet.
            facts.Add(Draft.Own(code.Code).Count > 0
                ? $"{items.Count} รายการประกอบ"
                + (code.Level < 4 ? " · แม่แบบของรายการข้างใต้ที่ไม่มีของตัวเอง" : " ของตัวเอง")
                : from is null ? "ยังไม่มีรายการประกอบ" : $"ใช้ของหมวด {from} ({items.Count} รายการ)");
        }

        host.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", facts), FontSize = 12.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
        });
        dock.Children.Add(host);
        return new Border
        {
            Background = Arctic.Brush("Field"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10),
            Child = dock,
        };
    }

    /// <summary>แถบชิ้นตัวอย่าง — หมวดและขนาด A/B/C ที่ใช้คำนวณทุกสูตร
    /// พร้อมปริมาตร ผิวไม้แบบ พื้นที่ และความยาวของชิ้นนั้น</summary>
    private FrameworkElement SampleBar(Measures m)
    {
        // Labels for A, B, C come from the category; a null third label means the category uses
        // only two sizes.
        var (a, b, c) = Recipes.SampleLabels(SampleCategory());
        var bar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(Word("ชิ้นตัวอย่าง"));
        // Re-adds the shared controls that Show just detached from the previous bar.
        bar.Children.Add(_sampleKind);
        bar.Children.Add(Word(a));
        bar.Children.Add(_sa);
        bar.Children.Add(Word(b));
        bar.Children.Add(_sb);
        // ช่องที่สามมีเฉพาะหมวดที่ใช้
        if (c is not null)
        {
            bar.Children.Add(Word(c));
            bar.Children.Add(_sc);
        }

        // Derived measures for the current sizes, so users see what each formula variable will
        // receive.
        bar.Children.Add(Word($"ม. → ปริมาตร {Q(m.Volume)} ลบ.ม. · ผิวไม้แบบ {Q(m.SideArea)} ตร.ม. · พื้นที่ {Q(m.Area)} ตร.ม. · ความยาว {Q(m.Length)} ม.", muted: true));
        return new Border
        {
            Background = Arctic.Brush("Soft"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 10),
            Child = bar,
        };
    }

    /// <summary>หนึ่งแถวของตารางรายการประกอบ — คลิกแถวเพื่อเปิด/ปิดช่องแก้</summary>
    private FrameworkElement Row(string code, IReadOnlyList<RecipeItem> items, int index,
                                 LineCalc calc, bool editable)
    {
        // A PercentOfMaterial line adds a share of the other lines' material. It has no code,
        // quantity basis or money of its own, so several cells show "—".
        var item = items[index];
        var main = item.Base == RecipeBase.PercentOfMaterial;
        // Null when the cost code is not in the library. The code then shows muted and the money
        // cells show "—".
        var product = _costByCode.GetValueOrDefault(item.CostCode);
        var grid = _cols.Grid();

        var on = Kit.Check(string.Empty, item.On);
        on.IsEnabled = editable;
        on.HorizontalAlignment = HorizontalAlignment.Center;
        // ติ๊กออก = คำนวณแต่ไม่ดึงเข้า BOQ
        on.ToolTip = "ติ๊ก = BOQ สร้างบรรทัดนี้ · ไม่ติ๊ก = เก็บไว้ในสูตรแต่ไม่ดึงเข้า BOQ";
        AutomationProperties.SetName(on, $"ใช้ {item.Name}");
        // Stores a copy with On flipped. Off lines stay in the recipe but are dimmed and left out
        // of the sample total.
        on.Click += (_, _) => Put(code, items, index, item with { On = on.IsChecked == true });
        Place(grid, 0, on);

        // Line code is built from the recipe code and the product's cost code by Recipes.LineCode.
        Place(grid, 1, new TextBlock
        {
            Text = main ? "—" : Recipes.LineCode(code, item.CostCode),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12,
            Foreground = Arctic.Brush(product is null ? "Muted" : "Accent"),
            Margin = new Thickness(6, 0, 4, 0),
        });

        // เซลล์ Product — ชื่อ (+ แท็ก "หลัก") และหมายเหตุ 1 บรรทัด
        var target = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
        var nameLine = new DockPanel();
        // The tag is docked right and added first, so the name fills the rest and trims with an
        // ellipsis before the tag.
        if (item.Main)
        {
            var tag = Tag("หลัก");
            DockPanel.SetDock(tag, Dock.Right);
            nameLine.Children.Add(tag);
        }

        nameLine.Children.Add(new TextBlock
        {
            Text = product?.Name ?? item.Name, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = product is null ? item.Name
                : $"{product.Name}\n{ProductCode.Display(product.Code)} · วัสดุ {product.MatRate:#,##0.##} · แรง {product.LabRate:#,##0.##} / {product.Unit}",
        });
        target.Children.Add(nameLine);
        if (item.Remark.Length > 0)
        {
            target.Children.Add(new TextBlock
            {
                Text = item.Remark, FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        Place(grid, 2, target);

        // The chip shows the effective formula with any ÷Per and round-up suffix. A percent line
        // shows its factor instead.
        Place(grid, 3, Chip(main ? "% ของค่าวัสดุ × " + Q(item.Factor) : FormulaText(item), open: item.Id == _open));
        Place(grid, 4, Right(main || item.WastePct == 0 ? "—" : Q(item.WastePct) + "%"));
        // A null Raw means the formula could not be evaluated for this sample. It shows as an
        // error in red, except on percent lines.
        Place(grid, 5, Right(main ? Q(item.Factor) + "%" : calc.Raw is null ? "สูตรผิด" : $"{Q(calc.Qty)} {calc.Unit}",
            calc.Raw is null && !main ? "Danger" : "Text"));
        Place(grid, 6, Right(main || product is null ? "—" : calc.Money.Mat.ToString("#,##0.00", Inv), "Muted"));
        Place(grid, 7, Right(main || product is null ? "—" : calc.Money.Lab.ToString("#,##0.00", Inv), "Muted"));
        Place(grid, 8, Right(main || product is null ? "—" : (calc.Money.Mat + calc.Money.Lab).ToString("#,##0.00", Inv)));

        // ปุ่มท้ายแถว: สำเนาแถว (วางไว้ใต้แถวนี้) และเอาออก
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (editable)
        {
            // Duplicate inserts a copy right after this row and opens the copy's editor. The icon
            // given here is swapped for an accent-coloured one on the next line.
            var up = IconAction("M9 9h11v11H9z M5 15H4V4h11v1", "Duplicate รายการนี้ (วางไว้ใต้แถวนี้)", editable,
                   () =>
                   {
                       var inserted = Recipes.Duplicate(items, index);
                       // The duplicate is read at index + 1, so Recipes.Duplicate is expected to
                       // insert right after the source.
                       _open = inserted[index + 1].Id;
                       Set(code, inserted);
                   });
            up.Content = Theme.Icons.Shape("M9 9h11v11H9z M5 15H4V4h11v1", 14, Arctic.Brush("Accent"), 1.6);
            actions.Children.Add(up);
            var delete = Kit.Delete("เอารายการนี้ออกจากรายการประกอบ (ไม่ลบ Product ในคลัง)", 18);
            delete.Click += (_, _) =>
            {
                // Removes by position from a copy, then stores it. This removes the line only, not
                // the product.
                var removed = items.ToList();
                removed.RemoveAt(index);
                Set(code, removed);
            };
            actions.Children.Add(delete);
        }

        Place(grid, 9, actions);

        // แถวที่เปิดแก้: แถบซ้ายสี Accent + พื้นอ่อน
        var open = item.Id == _open;
        // An open row gets a left accent bar on a soft background instead of the bottom hairline.
        // Off rows drop to 60% opacity.
        var rowBox = new Border
        {
            Background = open ? Arctic.Brush("Soft") : System.Windows.Media.Brushes.Transparent,
            BorderBrush = Arctic.Brush(open ? "Accent" : "Hairline"),
            BorderThickness = open ? new Thickness(3, 0, 0, 0) : new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 7, 0, 7), Opacity = item.On ? 1 : 0.6,
            Child = grid,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = open ? null : "คลิกเพื่อแก้สูตรของรายการนี้",
        };
        // Clicks that start inside a button, text box, combo box or checkbox are ignored, so using
        // a cell control doesn't also toggle the editor.
        rowBox.MouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && Inside<System.Windows.Controls.Primitives.ButtonBase>(source, rowBox))
            {
                return;
            }

            // Toggles: clicking the open row closes it, clicking another row moves the editor
            // there. Redraw is needed because editors are built only in Show.
            _open = open ? null : item.Id;
            Show();
        };
        if (editable)
        {
            // Drag to reorder within this code is added only to editable rows.
            Draggable(rowBox, code, items, index);
        }

        return rowBox;
    }

    /// <summary>ช่องแก้ของแถวที่เปิดอยู่ — วางใต้แถวในตารางเดียวกัน: สูตร
    /// (พิมพ์ตรง + สถานะ ✓ + ปุ่ม … เลือกตัวแปร) · หน่วยผลสูตร · Product,
    /// แล้วต่อหน่วยซื้อ/เผื่อ/ปัดขึ้น, แยกตามความยาว และหมายเหตุ</summary>
    private FrameworkElement Editor(string code, IReadOnlyList<RecipeItem> items, int index,
                                    LineCalc calc, bool editable)
    {
        var item = items[index];
        var stack = new StackPanel { Margin = new Thickness(44, 10, 16, 14) };

        // Only inherited lines get this note. Put copies the shown list and Set stores it under
        // this code, so the first edit gives the code its own copy.
        if (Draft.Own(code).Count == 0)
        {
            var (used, _) = Recipes.Resolve(code, Draft.All);
            if (used is not null)
            {
                // แก้บรรทัดที่ใช้ของหมวดอื่น จะคัดลอกรายการมาเป็นของรหัสนี้
                stack.Children.Add(Muted($"ใช้ของหมวด {used} อยู่ — แก้ช่องใดก็ได้ จะคัดลอกรายการประกอบมาเป็นของรหัสนี้ให้เอง ({used} และรหัสอื่นไม่เปลี่ยน)", 12.5));
            }
        }

        // Percent lines edit only their factor, name and remark, then return before the formula
        // editor is built.
        if (item.Base == RecipeBase.PercentOfMaterial)
        {
            TextBox factor = Num(item.Factor.ToString("0.####", Inv), 70);
            factor.IsEnabled = editable;
            factor.LostKeyboardFocus += (_, _) =>
            {
                // Empty, unparseable, negative or unchanged input is dropped, and the old factor
                // stays.
                if (Parse(factor.Text) is { } value && value != item.Factor)
                    Put(code, items, index, item with { Factor = value });
            };
            stack.Children.Add(Line(Word("% ของค่าวัสดุรายการอื่น"), factor, Word("%")));
            stack.Children.Add(Line(
                Field("ชื่อรายการ", Text(item.Name, 280, editable,
                    v => Put(code, items, index, item with { Name = v }))),
                Field("หมายเหตุ (พิมพ์ใต้บรรทัด BOQ)", Text(item.Remark, 280, editable,
                    v => Put(code, items, index, item with { Remark = v })))));
            return Wrap(stack);
        }

        // แถวแรก: สูตร · หน่วยผลสูตร · Product (สูง 34 ทุกช่อง)
        var formula = new TextBox
        {
            Text = Recipes.FormulaOf(item, SampleCategory(), _rules), FontFamily = new System.Windows.Media.FontFamily("Consolas"), IsEnabled = editable,
            MinWidth = 420, Height = BoxHeight, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(formula, "สูตร");
        var check = new TextBlock { FontSize = 12, Margin = new Thickness(1, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        // Live check on each keystroke, with nothing stored. Empty shows a muted hint, a valid
        // formula a success line, and CheckFormula's message shows as an error.
        void Status()
        {
            var raw = formula.Text.Trim().Length == 0
                ? "ใส่สูตร เช่น PRIMARY * 4 · กด … เพื่อเลือกค่า"
                : Recipes.CheckFormula(formula.Text, SampleCategory(), _rules);
            check.Text = raw ?? "✓ สูตรใช้ได้ · ใช้ + − * / ( ) MIN MAX ROUND IF ได้";
            check.Foreground = Arctic.Brush(raw is null ? "Success" : formula.Text.Trim().Length == 0 ? "Muted" : "Danger");
        }
        Status();
        formula.TextChanged += (_, _) => Status();
        // Commits on focus loss only when the trimmed text is not empty and differs from the
        // effective formula. Clearing the box never stores an empty formula.
        formula.LostKeyboardFocus += (_, _) =>
        {
            var raw = formula.Text.Trim();
            if (raw.Length > 0 && raw != Recipes.FormulaOf(item, SampleCategory(), _rules))
            {
                Put(code, items, index, item with { Formula = raw });
            }
        };

        var pick = GlassWindow.SecondaryButton("…", false);
        pick.MinWidth = 0;
        pick.Height = BoxHeight;
        pick.Padding = new Thickness(12, 0, 12, 0);
        pick.Margin = new Thickness(6, 0, 0, 0);
        pick.IsEnabled = editable;
        pick.ToolTip = "เลือกค่าใส่ในสูตร";
        AutomationProperties.SetName(pick, "เลือกค่าใส่ในสูตร");

        // เมนูตัวแปร: หน่วยหลัก → ค่าจากโมเดลของหมวด → ปริมาณในหมวดนี้
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = pick };

        menu.Items.Add(new MenuItem { Header = "หน่วยหลัก", IsEnabled = false });
        menu.Items.Add(Variable("PRIMARY", "PRIMARY — หน่วยหลักตามแม่"
            + (_primary is { } p ? $" ({QuantityRules.KindLabel(p.Kind)} {p.Label})" : " (ยังไม่ได้ตั้ง — ใช้ปริมาตร)")));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "ค่าจากโมเดล · " + ScanCategories.Of(SampleCategory()).Label, IsEnabled = false });

        foreach (var variable in QuantityRules.RawVariables(SampleCategory()))
        {
            menu.Items.Add(Variable(variable.Name, $"{variable.Name} — {variable.Meaning} ({variable.Unit})"));
        }

        // Case-insensitive, so a rule named like a raw variable in another letter case is still
        // left out of the last group.
        var rawNames = QuantityRules.RawVariables(SampleCategory()).Select(v => v.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var rules = _rules.Where(r => r.Category == SampleCategory()
            && !rawNames.Contains(r.Variable)).ToList();
        if (rules.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "ปริมาณในหมวดนี้", IsEnabled = false });
            foreach (var rule in rules)
            {
                menu.Items.Add(Variable(rule.Variable, rule.Variable + " — " + rule.Label));
            }
        }

        // Puts the name at the caret and adds a space first unless the caret is at the start or
        // after a space. Example: "A*" with the caret at 2 becomes "A* PRIMARY", with the caret
        // after it.
        void Insert(string variable)
        {
            var caret = formula.CaretIndex;
            var token = (caret > 0 && formula.Text[caret - 1] != ' ' ? " " : "") + variable;
            formula.Text = formula.Text.Insert(caret, token);
            formula.CaretIndex = caret + token.Length;
            // Focus returns to the box. Leaving it later commits the text through
            // LostKeyboardFocus.
            formula.Focus();
        }
        MenuItem Variable(string variable, string header)
        {
            var row = new MenuItem { Header = header };
            row.Click += (_, _) => Insert(variable);
            return row;
        }
        // The menu is opened in code on click, and PlacementTarget places it at the … button.
        pick.Click += (_, _) => menu.IsOpen = true;

        var formulaLine = new DockPanel();
        DockPanel.SetDock(pick, Dock.Right);
        formulaLine.Children.Add(pick);
        formulaLine.Children.Add(formula);
        var formulaColumn = new StackPanel
        {
            Margin = new Thickness(0, 0, 16, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "สูตร (Formula)", FontSize = 12,
                    Foreground = Arctic.Brush("Muted"), Margin = new Thickness(1, 0, 0, 3),
                },
                formulaLine, check,
            },
        };

        var unit = Field("ผลสูตรเป็นหน่วย", Text(item.Unit, 110, editable,
            v => Put(code, items, index, item with { Unit = v })));
        unit.VerticalAlignment = VerticalAlignment.Top;
        // WithCost applies the picked product to the line. The cost button's ToolTip says base and
        // unit follow the product's unit.
        var cost = CostButton(item, editable, v => Put(code, items, index, Recipes.WithCost(item, v)));
        cost.Height = BoxHeight;
        // A blank-label field, so the button lines up with the labelled boxes beside it.
        var rate = Field(" ", cost);
        rate.VerticalAlignment = VerticalAlignment.Top;
        formulaColumn.VerticalAlignment = VerticalAlignment.Top;
        var fieldLine = Line(formulaColumn, unit, rate);
        stack.Children.Add(fieldLine);

        // แถวถัดไป: ต่อหน่วยซื้อ (เมื่อหน่วยต่างกัน) · เผื่อ · ปัดขึ้น
        var current = _costByCode.GetValueOrDefault(item.CostCode);
        // Guessed count of formula units per purchase unit, read from the product's unit and name.
        // Null when there is no product.
        decimal? ratio = current is null ? null
            : UnitFactor.Guess(Units.Normalize(item.Unit), current.Unit, current.Name);

        TextBox per = Num(item.Per > 0 ? item.Per.ToString("0.####", Inv) : "", 90);
        per.IsEnabled = editable && current is not null;
        per.ToolTip = current is null ? "เลือก Product ก่อน" : $"{Units.Thai(item.Unit)} ต่อ 1 {current.Unit} · ว่าง = อ่านจากชื่อสินค้า ({(ratio is { } r ? r.ToString("0.####", Inv) : "ไม่พบ — ใช้ 1")})";
        AutomationProperties.SetName(per, "ต่อหน่วยซื้อ");
        per.LostKeyboardFocus += (_, _) =>
        {
            // Empty stores 0, which means use the ratio guessed from the product name. Unparseable
            // or negative text keeps the old value.
            var value = per.Text.Trim().Length == 0 ? 0m : Parse(per.Text) ?? item.Per;
            if (value != item.Per)
            {
                Put(code, items, index, item with { Per = value });
            }
        };
        var waste = Num(item.WastePct.ToString("0.##", Inv), 60);
        waste.IsEnabled = editable;
        AutomationProperties.SetName(waste, "เผื่อ %");

        waste.LostKeyboardFocus += (_, _) =>
        {
            // Like factor: only a parsed, non-negative and changed value is stored.
            if (Parse(waste.Text) is { } value && value != item.WastePct)
            {
                Put(code, items, index, item with { WastePct = value });
            }
        };

        var round = RoundBox(item.RoundUp);
        round.IsEnabled = editable;
        round.Height = BoxHeight;
        round.SelectionChanged += (_, _) =>
        {
            // StepOf maps the selected index back through the step list kept in Tag.
            var step = StepOf(round);
            if (step != item.RoundUp)
            {
                Put(code, items, index, item with { RoundUp = step });
            }
        };

        // Per is hidden only when a product exists, no Per is set, and both units normalise to the
        // same unit. Then no conversion is needed.
        var sameUnit = current is not null && item.Per == 0
            && Units.Normalize(item.Unit) == Units.Normalize(current.Unit);
        var pack = Line(Field("เผื่อ %", waste), Field("ปัดขึ้นเป็น (รวมเผื่อในปริมาณ)", round));
        if (!sameUnit)
        {
            pack.Children.Insert(0, Field(
                current is null ? "แปลงหน่วยซื้อ"
                    : Units.Thai(item.Unit) + " ต่อ 1 " + current.Unit
                        + (item.Per <= 0 && ratio is not null ? $" (จากชื่อ {ratio:0.####})" : ""), per));
        }
        stack.Children.Add(pack);

        // แยกตามความยาว — BOQ แตกเป็นหนึ่งแถวต่อกลุ่มความยาว
        var byLength = Kit.Check($"แยกตามความยาว (BOQ แตกเป็นแถว ยาว … ม. · จำนวนชิ้น · ราคาต่อเมตร × ความยาว)", item.ByLength);
        byLength.IsEnabled = editable;
        byLength.Margin = new Thickness(0, 6, 0, 0);
        byLength.ToolTip = "ใช้กับของที่สั่งตามความยาวจริงของแต่ละชิ้น เช่น แผ่นพื้นสำเร็จ เหล็กรูปพรรณ — Product คิดราคาต่อเมตร";
        // Stores the ByLength flag right away on click, like the On checkbox in Row.
        byLength.Click += (_, _) => Put(code, items, index, item with { ByLength = byLength.IsChecked == true });
        stack.Children.Add(byLength);

        // Local helper shared by the percent and normal editor paths. A local function can be
        // called above where it is written.
        FrameworkElement Wrap(StackPanel s)
        {
            return new Border
            {
                Background = Arctic.Brush("Soft"),
                BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = s,
            };
        }

        stack.Children.Add(Line(
            Field("หมายเหตุ (พิมพ์ใต้บรรทัด BOQ)", Text(item.Remark, 400, editable,
                v => Put(code, items, index, item with { Remark = v })))));

        // Preview of this line: the calculation steps for the sample and, when a product exists,
        // its money, with the allowance percent if any. A failed evaluation shows an error.
        stack.Children.Add(new TextBlock
        {
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            Foreground = Arctic.Brush(calc.Raw is null ? "Danger" : "Text"),
            Text = calc.Raw is null ? "สูตรใช้กับชิ้นตัวอย่างนี้ไม่ได้"
                : "ตัวอย่าง: " + string.Join("  →  ", calc.Steps) + (current is null ? ""
                    : $"  ·  {calc.Money.Mat + calc.Money.Lab:#,##0.00} บาท" + (calc.WastePct > 0 ? $" (วัสดุรวมเผื่อ {calc.WastePct:0.##}%)" : "")),
        });
        return Wrap(stack);
    }

    /// <summary>ปุ่มท้ายแผง: เพิ่ม Product · สร้างรายการของตัวเองจากของหมวดแม่ ·
    /// กลับไปใช้ของหมวดแม่ · คัดลอกจากรหัสอื่น</summary>
    private FrameworkElement Actions(UniFormatCode code, IReadOnlyList<RecipeItem> own,
                                     string? from, IReadOnlyList<RecipeItem> used)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The picker opens at the section of the first line's cost code, or at an empty section
        // when there are no lines.
        panel.Children.Add(Action("+ เพิ่ม Product", () => PickCost(null, Recipes.SectionOf((own.Count > 0 ? own : used).FirstOrDefault()?.CostCode ?? ""), c =>
        {
            // Adds to the shown list, own or inherited. Storing it under this code also turns
            // inherited lines into own ones.
            var target = (own.Count > 0 ? own : used).ToList();
            var added = Recipes.WithCost(
                new RecipeItem(NewId(target), c.Name, "", RecipeBase.Volume, 1, "m³", "", 0, target.Count == 0, true, "", "", 0m, 0m, false), c);
            target.Add(added);
            // Opens the new line's editor after the redraw Set triggers.
            _open = added.Id;
            Set(code.Code, target);
        })));
        // ยังไม่มีของตัวเอง → คัดลอกของหมวดแม่มาเริ่มแก้
        if (own.Count == 0 && from is not null)
        {
            // Copies the inherited lines as they are, so the code gets its own list that matches
            // what it showed before.
            panel.Children.Add(Action("สร้างรายการประกอบของตัวเอง (เริ่มจาก " + from + ")", () => Set(code.Code, used.ToList())));
        }

        // มีของตัวเองแล้ว (ชั้น 3 ขึ้นไป) → ล้างทิ้งเพื่อกลับไปใช้ของหมวดแม่
        if (own.Count > 0 && code.Level >= 3)
        {
            // Storing an empty list makes the code inherit again. Level 2 codes don't get this
            // button.
            panel.Children.Add(Action("ใช้ของหมวดแม่แทน", () => Set(code.Code, [])));
        }

        panel.Children.Add(Action("คัดลอกจากรหัสอื่น…", () =>
        {
            // A cancelled picker returns null and nothing changes.
            var source = AssemblyCodePicker.Pick(_owner(), "คัดลอกรายการประกอบจาก", _library, null, out _);
            if (source is null)
            {
                return;
            }

            // Resolve also follows inheritance, so copying from a code with no own lines takes the
            // lines it inherits. An empty result changes nothing.
            var (_, found) = Recipes.Resolve(source, Draft.All);
            if (found.Count > 0)
            {
                Set(code.Code, found.ToList());
            }
        }));
        return panel;
    }

    // -----------------------------------------------------------------------

    private void Put(string code, IReadOnlyList<RecipeItem> items, int index, RecipeItem changed)
    {
        // Replaces one line in a copy, so the list that Show and the event handlers still hold is
        // not modified.
        var copy = items.ToArray();
        copy[index] = changed;
        Set(code, copy);
    }

    /// <summary>ลากแถวขึ้น–ลงเพื่อจัดลำดับ (เฉพาะภายในรหัสเดียวกัน)</summary>
    private void Draggable(Border row, string code, IReadOnlyList<RecipeItem> items, int index)
    {
        // Press position that arms a drag; null means no drag can start.
        Point? from = null;
        row.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Presses on buttons or inputs don't arm a drag, so those controls keep working as
            // usual.
            from = e.OriginalSource is DependencyObject src && Inside<System.Windows.Controls.Primitives.ButtonBase>(src, row)
                ? null : e.GetPosition(row);
        };
        row.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || from is not { } start)
            {
                return;
            }

            // Needs vertical movement of at least twice the system minimum, so a plain click that
            // opens the editor doesn't start a drag.
            if (Math.Abs(e.GetPosition(row).Y - start.Y) < SystemParameters.MinimumVerticalDragDistance * 2)
            {
                return;
            }

            // Disarms before the drag loop so a single press starts at most one drag.
            from = null;
            row.Opacity = 0.5;
            // The payload is the (code, index) pair. DoDragDrop blocks until the drop ends, then
            // the row's opacity is reset from its On flag.
            DragDrop.DoDragDrop(row, new DataObject("kh-recipe-line", (code, index)), DragDropEffects.Move);
            row.Opacity = items[index].On ? 1 : 0.6;
        };
        row.AllowDrop = true;
        // ครึ่งบน/ล่างของแถว = วางก่อน/หลัง; เส้นบอกตำแหน่งวางแทนขอบเดิมชั่วคราว
        Thickness top = row.BorderThickness;
        System.Windows.Media.Brush bottom = row.BorderBrush!;
        void Indicator(bool after)
        {
            row.BorderBrush = Arctic.Brush("Accent");
            row.BorderThickness = after ? new Thickness(0, 0, 0, 3) : new Thickness(0, 3, 0, 0);
        }

        void Restore()
        {
            row.BorderThickness = top;
            row.BorderBrush = bottom;
        }

        row.DragOver += (_, e) =>
        {
            // รับเฉพาะแถวของรหัสเดียวกันที่ไม่ใช่ตัวเอง
            var ok = e.Data.GetData("kh-recipe-line") is System.Runtime.CompilerServices.ITuple { Length: 2 } t
                && t[0] is string fromCode && t[1] is int fromIndex && fromCode == code && fromIndex != index;
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (ok)
            {
                // Lower half shows a bar under the row (drop after), upper half a bar above (drop
                // before).
                Indicator(e.GetPosition(row).Y > row.ActualHeight / 2);
            }
        };
        row.DragLeave += (_, _) => Restore();
        row.Drop += (_, e) =>
        {
            Restore();
            // Drops from another code are ignored. A drop on the row itself reaches Recipes.Move,
            // and only a different returned list is stored.
            if (e.Data.GetData("kh-recipe-line") is not System.Runtime.CompilerServices.ITuple { Length: 2 } t
                || t[0] is not string fromCode || t[1] is not int fromIndex || fromCode != code)
            {
                return;
            }

            var moved = Recipes.Move(items, fromIndex, index, e.GetPosition(row).Y > row.ActualHeight / 2);
            if (!ReferenceEquals(moved, items))
            {
                Set(code, moved);
            }
        };
    }

    /// <summary>
    /// Every stored change goes through here: save to the draft, redraw from it, then raise the
    /// change callback.
    /// </summary>
    private void Set(string code, IReadOnlyList<RecipeItem> items)
    {
        Draft.Set(code, items);
        Show();
        _changed();
    }

    private Button CostButton(RecipeItem item, bool editable, Action<CostItem> chosen)
    {
        // Label and tooltip change depending on whether the line already has a product in the
        // library.
        var current = _costByCode.GetValueOrDefault(item.CostCode);
        var button = GlassWindow.SecondaryButton(current is null ? "เลือก Product…" : "เปลี่ยน Product…", false);
        button.IsEnabled = editable;
        button.Margin = new Thickness(16, 0, 0, 0);
        button.ToolTip = current is null ? "เลือกจากคลัง Cost — ฐานและหน่วยตั้งตามหน่วยของ Product"
            : current.Name + "\n" + ProductCode.Display(current.Code);
        // The picker opens at the section of the line's current cost code.
        button.Click += (_, _) => PickCost(button, Recipes.SectionOf(item.CostCode), chosen);
        return button;
    }

    /// <summary>dialog เลือก Product — anchor คือปุ่มเลือก/เปลี่ยน Product
    /// หรือ _body ตอนเพิ่มรายการใหม่</summary>
    private void PickCost(System.Windows.FrameworkElement? anchor, string masterFormat, Action<CostItem> chosen)
        => CostPicker.Show(anchor ?? _body, _costs, masterFormat, _formats.GetValueOrDefault(masterFormat)?.Name, chosen);

    /// <summary>ช่องเลือกสเต็ปปัดขึ้น — ค่าที่บันทึกไว้แต่ไม่อยู่ในรายการมาตรฐาน
    /// จะถูกแทรกเข้าไปด้วย; Tag เก็บรายการสเต็ป</summary>
    internal static ComboBox RoundBox(decimal step)
    {
        // A saved step outside the standard list is added in sorted order, so the dropdown can
        // still show and select it.
        IReadOnlyList<decimal> steps = Recipes.RoundSteps.Contains(step)
            ? Recipes.RoundSteps
            : Recipes.RoundSteps.Append(step).Order().ToList();
        // Steps of 0 or less show as "no rounding". Labels line up by position with steps, which
        // StepOf relies on.
        var labels = steps.Select(s => s <= 0 ? "ไม่ปัด" : s.ToString("#,##0.##", Inv)).ToList();
        var box = Kit.Dropdown(labels, labels[steps.ToList().IndexOf(step)], 170);
        // Tag keeps the list of steps so StepOf can turn the selected index back into a decimal.
        box.Tag = steps;
        AutomationProperties.SetName(box, "ปัดขึ้นเป็น");
        return box;
    }

    /// <summary>สเต็ปปัดขึ้นที่เลือกอยู่ใน <paramref name="box"/></summary>
    internal static decimal StepOf(ComboBox box) =>
        box.Tag is IReadOnlyList<decimal> steps && box.SelectedIndex >= 0 ? steps[box.SelectedIndex] : 0m;

    private string FormulaText(RecipeItem item)
    {
        // Text for the formula chip: the effective formula, then "÷ Per" when a ratio is set, then
        // the round-up label when a step is set.
        var text = Recipes.FormulaOf(item, SampleCategory(), _rules);
        if (item.Per > 0)
        {
            text += " ÷ " + Q(item.Per);
        }

        if (item.RoundUp > 0)
        {
            text += " · " + Recipes.RoundLabel(item.RoundUp);
        }

        return text;
    }

    /// <summary>ขนาดตั้งต้นของชิ้นตัวอย่าง (A, B, C) ตามรูปทรงหรือหมวด</summary>
    private static ValueTuple<string, string, string> SampleOf(ScanCategory category)
    {
        // Shape-based defaults win when the category has info. The switch below covers categories
        // that have none.
        var info = ScanCategories.Of(category);
        if (info is not null)
        {
            switch (info.Shape)
            {
                case ScanShape.Run:
                    return info.Area
                        ? ("6.00", "0.30", "1.60")
                        : ("6.00", "0.025", "0");
                case ScanShape.Line:
                    return ("6.00", "0.025", "0");
                case ScanShape.Surface:
                    return ("4.00", "5.00", "0");
                case ScanShape.Piece:
                    return ("0.60", "0.60", "0");
            }
        }

        return category switch
        {
            ScanCategory.Walls => ("4.00", "3.00", "0.10"),
            ScanCategory.Floors => ("4.00", "5.00", "0.10"),
            ScanCategory.StructuralColumns => ("0.20", "0.20", "3.00"),
            ScanCategory.StructuralFoundation => ("1.20", "1.20", "0.30"),
            ScanCategory.Doors => ("0.90", "2.00", "0"),
            ScanCategory.Windows => ("1.20", "1.10", "0"),
            _ => ("0.25", "0.50", "4.00"),
        };
    }

    /// <summary>
    /// Next id not used in the list, starting at count + 1. Example: ids i1 and i3 (count 2) try
    /// i3, which is taken, then give i4.
    /// </summary>
    private static string NewId(IReadOnlyList<RecipeItem> items)
    {
        var n = items.Count + 1;
        while (items.Any(i => i.Id == $"i{n}"))
        {
            n++;
        }

        return $"i{n}";
    }

    /// <summary>true ถ้าจากจุดที่กดขึ้นไปถึง <paramref name="stop"/> มี T
    /// ช่องพิมพ์ dropdown หรือ checkbox</summary>
    private static bool Inside<T>(DependencyObject d, DependencyObject stop) where T : DependencyObject
    {
        // Climbs the visual tree, or the logical tree when there is no visual parent, up to but
        // not including stop.
        for (var current = d; current is not null && !ReferenceEquals(current, stop);
             current = System.Windows.Media.VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            // Text boxes, combo boxes and checkboxes always count, whatever T is.
            if (current is T or System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox or System.Windows.Controls.CheckBox)
            {
                return true;
            }
        }

        return false;
    }

    private static void Place(Grid grid, int column, FrameworkElement element)
    {
        // Every cell is centred vertically, so rows with a two-line product cell stay aligned.
        Grid.SetColumn(element, column);
        element.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(element);
    }

    /// <summary>
    /// Formula chip. The background changes when its row is open, and the tooltip shows text cut
    /// off by the ellipsis.
    /// </summary>
    private static Border Chip(string text, bool open) => new()
    {
        Background = Arctic.Brush(open ? "Field" : "Ground"),
        CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 2, 8, 3),
        Margin = new Thickness(6, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = text },
    };

    /// <summary>แท็กเล็กข้างชื่อ Product (หลัก)</summary>
    private static Border Tag(string text) => new()
    {
        Background = Arctic.Brush("Soft"), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = Arctic.Brush("Accent") },
    };

    /// <summary>แถวแนวนอนของช่องแก้</summary>
    private static StackPanel Line(params FrameworkElement[] fields)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var field in fields)
        {
            stack.Children.Add(field);
        }

        return stack;
    }

    private static FrameworkElement Field(string label, FrameworkElement box)
    {
        var column = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
        column.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(1, 0, 0, 3) });
        column.Children.Add(box);
        return column;
    }

    /// <summary>ช่องข้อความ — แจ้งค่าใหม่ (ตัดช่องว่างหัวท้าย) ตอน focus ออก
    /// เมื่อค่าต่างจากเดิม</summary>
    private static TextBox Text(string text, double width, bool editable, Action<string> changed, bool mono = false)
    {
        // Box height matches the other editor fields (BoxHeight).
        TextBox box = new() { Text = text, Width = width,
                        IsEnabled = editable, Height = BoxHeight,
                    VerticalContentAlignment = VerticalAlignment.Center };

        if (mono)
        {
            box.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        }

        box.LostKeyboardFocus += (_, _) =>
        {
            // Compares the trimmed text with the original as given, and passes on the trimmed
            // value. Unchanged text raises nothing, so no redraw.
            if (box.Text.Trim() != text)
            {
                changed(box.Text.Trim());
            }
        };
        return box;
    }

    private static Button Action(string text, Action click)
    {
        var button = GlassWindow.SecondaryButton(text, false);
        button.Margin = new Thickness(0, 0, 8, 0);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>ปุ่มไอคอนเล็กท้ายแถว</summary>
    private static Button IconAction(string icon, string name, bool enabled, Action click, bool flip = false)
    {
        // Flipped icons are mirrored about the middle of the 15-pixel icon (7.5).
        var img = Theme.Icons.Shape(icon, 15, Arctic.Brush("Muted"), 1.6);
        if (flip)
        {
            // กลับหัวไอคอน
            img.RenderTransform = new System.Windows.Media.ScaleTransform(1, -1, 7.5, 7.5);
        }
        var button = new Button { Style = Arctic.Style("Kh.Button.Icon"),
                        Width = 28, Height = 28, Content = img,
                        IsEnabled = enabled, ToolTip = name };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    private static TextBlock Right(string text, string brush = "Text") => new()
    {
        Text = text, HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(4, 0, 8, 0), Foreground = Arctic.Brush(brush),
    };

    private static TextBlock Word(string text, bool muted = false) => new()
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0),
        Foreground = muted ? Arctic.Brush("Muted") : Arctic.Brush("Text"),
    };

    private static TextBlock Muted(string text, double size = 13) => new()
    {
        Text = text, FontSize = size, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(6, 8, 6, 8),
    };

    private static TextBox Num(string text, double width) => new()
    {
        Text = text, Width = width, HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 4, 0),
        Height = BoxHeight, VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Removes commas, then parses with the invariant culture. Negative or invalid input gives
    /// null. Example: "1,250.5" gives 1250.5 and "-3" gives null.
    /// </summary>
    private static decimal? Parse(string text) =>
        decimal.TryParse(text.Replace(",", "").Trim(), System.Globalization.NumberStyles.Float, Inv, out var value)
        && value >= 0 ? value : null;

    /// <summary>
    /// Values of 100 or more keep up to 2 decimals, smaller ones up to 4. Example: 1234.5678 gives
    /// "1,234.57" and 0.25 gives "0.25".
    /// </summary>
    private static string Q(decimal v) => v.ToString(v >= 100 ? "#,##0.##" : "#,##0.####", Inv);
}
