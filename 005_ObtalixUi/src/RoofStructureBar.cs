/*
 * Builds and drives a WPF side panel for planning roof framing on a BarWorkbench: two chips show
 * the chosen roof and supports, a table gives one row per framing role, and option check boxes and
 * a results list sit below. The constructor restores saved choices from RsMemory before BuildPanel
 * creates the rows, so each row can start from what was remembered. User edits call Changed, which
 * raises SettingsChanged unless SetTypes is refilling the lists. The host then reads Settings()
 * and calls ShowPlan or ShowResult. Settings are saved again when the workbench closes or when
 * Remember is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Naming;
using Obtalix.Core.RoofStructure;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.Kit;

namespace Obtalix.Ui;

/// <summary>
/// Every control is created once; later calls only refill lists, repaint the chips or replace the
/// notes, so the row objects in _rows stay valid for the bar's lifetime.
/// </summary>
public sealed class RoofStructureBar
{
    /// <summary>
    /// Hosts the chips, the settings area, the status line and the count; this class only fills its
    /// parts.
    /// </summary>
    private readonly BarWorkbench _wb;
    private readonly Button _roofChip = Chip();
    private readonly Button _supportChip = Chip();
    /// <summary>
    /// Null when nothing was saved, and then every control keeps its built-in default.
    /// </summary>
    private readonly RsMemory.Saved _memory;
    /// <summary>
    /// True while SetTypes swaps lists, so the selection changes it causes do not raise
    /// SettingsChanged.
    /// </summary>
    private bool _filling;

    /// <summary>The roles from the roof surface down to the wall plate (the bill's order, plates last).</summary>
    public static readonly RsRole[] TopDown =
    {
        RsRole.Purlin, RsRole.Rafter, RsRole.ValleyGutter, RsRole.ValleyRafter, RsRole.HipRafter,
        RsRole.RidgeBeam, RsRole.RafterSupport, RsRole.KingPost, RsRole.RingBeam, RsRole.Plate,
    };

    public RoofStructureBar(IReadOnlyList<RsSection> framing, IReadOnlyList<RsSection> plates, nint owner)
    {
        _wb = new BarWorkbench(
            "Roof Structure", "โครงหลังคา", "RoofStructure",
            "เลือก Roof / จุดรองรับ",
            "คลิก Roof แล้วคลิกเสา คาน หรือผนังที่รองรับ · ลากกรอบ = ทุกตัวในกรอบ · คลิกตัวที่เลือกแล้ว = เอาออก · ชี้ = เห็นโครงก่อน · Finish = จบการเลือก",
            "ยังไม่ได้เลือก Roof", owner, 1340)
        {
            CreateTip = "สร้างโครงหลังคาตามพรีวิว (ของเดิมไม่สร้างซ้ำ) แล้วยก Roof ขึ้นวางบนแป — Ctrl+Z ย้อนได้ทั้งชุด",
        };
        _wb.HideSection();
        // The text "–" means no roof is chosen; with none, the chip opens the panel, and with one,
        // it raises ClearRoof so the host can drop it.
        _roofChip.Click += (_, _) => { if (_roof.Text == "–") _wb.Unfold(); else ClearRoof?.Invoke(); };
        _supportChip.Click += (_, _) => _wb.Unfold();
        _wb.Chips.Children.Add(_roofChip);
        _wb.Chips.Children.Add(_supportChip);

        // Field initializers have already built the option boxes, so saved values can be applied
        // here; _memory must also be set before BuildPanel, because NewRow reads it for each row's
        // saved state.
        _memory = RsMemory.Load();
        if (_memory is not null)
        {
            _steel.IsChecked = _memory.SteelRing;
            _equal.IsChecked = _memory.Spacing == RsSpacing.EqualAtMost;
            _analytical.IsChecked = _memory.Analytical;
            _colorByRole.IsChecked = _memory.ColorByRole;
            _newTypes.IsChecked = _memory.NewTypes;
        }
        BuildPanel(framing, plates);
        // Saves on close as well as through Remember, so choices made since the last explicit save
        // are kept.
        _wb.Closed += () => RsMemory.Save(Settings());
        Paint();
    }

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;

    public event System.Action? SettingsChanged;
    public event System.Action? ClearRoof;

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();
    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);

    /// <summary>
    /// Orders by the part of Short before the "  ·  " separator, then by Name, both ignoring case;
    /// for example, "C-100  ·  C LIP" sorts under "C-100", and a Short without a separator sorts by
    /// the whole text.
    /// </summary>
    public static IReadOnlyList<RsSection> Sorted(IReadOnlyList<RsSection> types) =>
        types.OrderBy(t => t.Short.Split("  ·  ", System.StringSplitOptions.None)[0], System.StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(t => t.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// A role counts as on only when its box is both checked and enabled, so a disabled plate row
    /// is always off. Text that cannot be parsed with invariant-culture float rules, and an empty
    /// or missing field, gives 0. Choices follow _rows, which is plate first and purlin last.
    /// </summary>
    public RsSettings Settings() => new(
        _rows.Select(r => new RsChoice(r.Role, r.On.IsChecked == true && r.On.IsEnabled,
            r.Type.SelectedItem as RsSection, r.Pair?.IsChecked == true,
            double.TryParse(r.Value?.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0,
            r.Flipped)).ToList(),
        _steel.IsChecked == true,
        0,
        _equal.IsChecked == true ? RsSpacing.EqualAtMost : RsSpacing.FixedWithRest,
        _analytical.IsChecked == true,
        _colorByRole.IsChecked == true,
        _newTypes.IsChecked == true);

    public void Remember() => RsMemory.Save(Settings());

    /// <summary>
    /// Replaces each row's list and tries to keep the old choice by matching Family and Name. When
    /// nothing matches, it keeps whatever the combo box still holds after the new source is set.
    /// </summary>
    public void SetTypes(IReadOnlyList<RsSection> framing, IReadOnlyList<RsSection> plates)
    {
        _filling = true;
        foreach (var row in _rows)
        {
            var was = row.Type.SelectedItem as RsSection;
            var sizes = Sorted(row.Role == RsRole.Plate ? plates : framing);
            row.Type.ItemsSource = sizes;
            row.Type.SelectedItem = sizes.FirstOrDefault(t => was is not null && t.Family == was.Family &&
                t.Name == was.Name) ?? row.Type.SelectedItem;
        }
        _filling = false;
        // Runs after the refill because the plate list may now be empty or filled again, which
        // changes whether the plate row is usable.
        PlateRow();
    }

    /// <summary>
    /// "–" stands for nothing chosen; for example, a roof named R1 with supports "3" gives the
    /// sample name "R1 · 3", and with supports "–" gives just "R1".
    /// </summary>
    public void SetSource((bool Body, string Type, string Name) roof, string supports)
    {
        _roof = (roof.Type, roof.Body);
        _supports = supports;
        _wb.SetSampleName(roof.Type == "–" ? "" : roof.Name + (supports == "–" ? "" : " · " + supports));
        Paint();
    }

    /// <summary>
    /// A null plan, or one with no members and no notes, shows the start hint and a zero count.
    /// Otherwise it lists new members by role from plate up to purlin, then skipped existing
    /// members, then notes with blocking ones first, because OrderByDescending puts true before
    /// false.
    /// </summary>
    public void ShowPlan(RsPlan? plan, string? pointed)
    {
        _notes.Children.Clear();
        if (plan is null || plan.Members.Count == 0 && plan.Notes.Count == 0)
        {
            _wb.SetCount(0);
            _notes.Children.Add(Note("เริ่ม", Color.FromRgb(43, 92, 158),
                "คลิก Roof ในวิว แล้วคลิกหรือลากกรอบเสา คาน ผนังที่รองรับ — ไม่เลือกจุดรองรับ = วางโครงตามท้องหลังคา"));
            _wb.SetStatus(pointed ?? "ยังไม่ได้เลือก Roof — ชี้ Roof เพื่อดูโครงก่อน");
            return;
        }
        var made = plan.ToMake.Count();
        var skipped = plan.Members.Count(m => m.Skipped);
        // The count shows members to build only when the plan can be created; otherwise it reads
        // 0.
        _wb.SetCount(plan.CanCreate ? made : 0);
        if (made > 0)
        {
            _notes.Children.Add(Note("สร้าง", Color.FromRgb(46, 125, 58),
                $"ใหม่ {made} ชิ้น · Node ร่วม {plan.Nodes.Count} — " +
                string.Join(" · ", Enumerable.Reverse(TopDown).Where(r => plan.Count(r, false) > 0)
                    .Select(r => $"{Thai(r)} {plan.Count(r, false)}"))));
        }
        if (skipped > 0)
            _notes.Children.Add(Note("ข้าม", Color.FromRgb(154, 91, 0), $"มีอยู่แล้ว {skipped} ชิ้น — ไม่สร้างซ้ำ"));
        foreach (var n in plan.Notes.OrderByDescending(n => n.Blocking))
            _notes.Children.Add(Note(n.Blocking ? "แก้ก่อน" : "เตือน",
                n.Blocking ? Color.FromRgb(180, 35, 24) : Color.FromRgb(154, 91, 0), n.Text));
        // The status is marked as a problem only when creation is blocked and it is not the case
        // where all members already exist. For example, made 0 and skipped 4 gives "มีครบแล้ว"
        // with no problem flag, while made 3 and blocked is flagged.
        _wb.SetStatus((pointed is null ? "" : pointed + " · ") + (plan.CanCreate
            ? $"สร้างได้ {made} ชิ้น" + (skipped > 0 ? $" · ข้ามของเดิม {skipped}" : "")
            : made == 0 && skipped > 0 ? "มีครบแล้ว" : "ยังสร้างไม่ได้ — ดูผลตรวจในแผง"),
            !plan.CanCreate && (made > 0 || skipped <= 0));
    }

    /// <summary>
    /// Replaces the notes with one tagged line per result. The status is flagged only when the
    /// first line is not done, so an empty list is never flagged.
    /// </summary>
    public void ShowResult(string said, IReadOnlyList<(bool Done, string Text)> lines)
    {
        _notes.Children.Clear();
        foreach (var (done, text) in lines)
            _notes.Children.Add(Note(done ? "ผ่าน" : "ยังไม่ทำ", done ? Color.FromRgb(46, 125, 58) : Color.FromRgb(154, 91, 0), text));
        _wb.SetStatus(said, lines.Count > 0 && !lines[0].Done);
    }

    /// <summary>
    /// Takes the text inside the first parenthesis of the planner's role name, dropping the closing
    /// ")". For example, "Abc(Xyz)" gives "Xyz"; a name with no "(" is returned whole.
    /// </summary>
    public static string Thai(RsRole role)
    {
        var name = RsPlanner.Name(role);
        var open = name.IndexOf('(');
        return open >= 0 ? name.Substring(open + 1).TrimEnd(')') : name;
    }

    /// <summary>
    /// Returns the text before the first "(", including any trailing space, or an empty string when
    /// there is none, so a name with no parenthesis shows only once, through Thai.
    /// </summary>
    private static string English(RsRole role)
    {
        var name = RsPlanner.Name(role);
        var open = name.IndexOf('(');
        return open >= 0 ? name.Substring(0, open) : "";
    }

    // ---------- Build ----------

    private static readonly Color Line = Color.FromRgb(214, 221, 231);
    private readonly List<Row> _rows = new();
    private readonly CheckBox _steel = Check("อะเสเหล็ก (ไม่ติ๊ก = อะเสคอนกรีต ไม่มีเพลท)", true);
    private readonly CheckBox _equal = Check("ระยะแป/จันทันเท่ากัน ไม่เกินค่าที่ตั้ง (ไม่ติ๊ก = ระยะคงที่ เศษไว้ท้าย)", true);
    private readonly CheckBox _analytical = Check("Node ร่วม + Analytical", true);
    private readonly CheckBox _colorByRole = Check("Override Graphic — ระบายสีโมเดลตามสีในตาราง", true);
    private readonly CheckBox _newTypes = Check("สร้าง Type ใหม่ ชื่อ ชิ้นส่วน_Section (ไม่ติ๊ก = ใช้ Type ที่เลือก)", true);
    private readonly StackPanel _notes = new();
    /// <summary>
    /// Paint treats the text "–" as nothing chosen; Body sets whether the roof chip's swatch is
    /// coloured.
    /// </summary>
    private (string Text, bool Body) _roof = ("–", false);
    private string _supports = "–";

    private static Button Chip()
    {
        var b = new Button
        {
            Height = 44, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 8, 0),
            Background = Brushes.White, Cursor = Cursors.Hand, BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Left
        };
        return b;
    }

    /// <summary>
    /// Builds a chip face of a colour swatch, a small label, a value and a drop-down arrow. When
    /// off, the swatch turns grey and the value is muted.
    /// </summary>
    private static FrameworkElement ChipFace(Color colour, string name, string value, bool on)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(on ? colour : Color.FromRgb(227, 232, 238)), Margin = new Thickness(0, 0, 7, 0) });
        sp.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = name, FontSize = 11, Foreground = Arctic.Brush("Muted") },
                new TextBlock { Text = value, FontFamily = new FontFamily("Consolas"), FontSize = 12.5,
                    Foreground = on ? Arctic.Brush("Text") : Arctic.Brush("Muted") },
            },
        });
        sp.Children.Add(new TextBlock { Text = "▾", Margin = new Thickness(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    private void Paint()
    {
        // The roof swatch follows _roof.Body, while the support swatch is lit whenever supports is
        // anything other than "–".
        _roofChip.Content = ChipFace(Color.FromRgb(207, 216, 227), "Roof", _roof.Text, _roof.Body);
        _roofChip.ToolTip = _roof.Text == "–" ? "ยังไม่ได้เลือก Roof — คลิก Roof ในวิว"
            : "Roof ที่เลือก — คลิกป้ายนี้หรือคลิก Roof เดิมในวิว = เอาออก · คลิก Roof อื่นในวิว = เปลี่ยน";
        _supportChip.Content = ChipFace(Color.FromRgb(201, 218, 240), "จุดรองรับ", _supports, _supports != "–");
        _supportChip.ToolTip = "เสา คาน ผนังที่รองรับโครง — ไม่เลือก = วางโครงตามท้องหลังคา";
    }

    /// <summary>
    /// Rows are built in reverse TopDown order, so the table, _rows and the settings all run from
    /// plate at the top to purlin at the bottom.
    /// </summary>
    private void BuildPanel(IReadOnlyList<RsSection> framing, IReadOnlyList<RsSection> plates)
    {
        var body = new StackPanel();
        var head = Grid();
        void HeadCell(Grid grid, string text, int column, HorizontalAlignment align = HorizontalAlignment.Left)
        {
            var cell = new TextBlock { Text = text, FontSize = 11, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = align };
            System.Windows.Controls.Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
        HeadCell(head, "ชิ้นส่วน", 2);
        HeadCell(head, "Type", 3);
        HeadCell(head, "คู่", 4, HorizontalAlignment.Center);
        HeadCell(head, "ระยะ (มม.)", 5);
        body.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)), Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(8, 8, 0, 0), Child = head,
        });
        foreach (var role in Enumerable.Reverse(TopDown))
            body.Children.Add(NewRow(role, role == RsRole.Plate ? plates : framing).Line);
        // Called once all rows exist, because it looks up the plate row in _rows.
        PlateRow();
        _wb.Sets.Children.Add(Card(body, new Thickness(0)));

        var opts = new StackPanel { Children = { new TextBlock { Text = "ตัวเลือก", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 4) } } };
        foreach (var c in new[] { _steel, _equal, _analytical, _newTypes, _colorByRole })
        {
            c.Margin = new Thickness(0, 2, 0, 2);
            // Toggling the steel ring option also enables or disables the plate row before the
            // change is reported.
            c.Click += (_, _) => { if (c == _steel) PlateRow(); Changed(); };
            opts.Children.Add(c);
        }
        _wb.Sets.Children.Add(Card(opts, new Thickness(10, 8, 10, 8)));
        _wb.Sets.Children.Add(Card(new StackPanel
        {
            Children = { new TextBlock { Text = "ผลตรวจ", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 4) }, _notes },
        }, new Thickness(10, 8, 10, 8)));
    }

    private static Border Card(UIElement child, Thickness padding) => new()
    {
        BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8), Padding = padding, Margin = new Thickness(0, 0, 0, 8), Child = child,
    };

    /// <summary>
    /// Every row and the header share this column layout: check box, swatch, name, type (the -1
    /// entry becomes the one star-sized column), pair, unit, value and flip button.
    /// </summary>
    private static Grid Grid()
    {
        var g = new Grid();
        foreach (var w in new[] { 22.0, 16, 88, -1, 28, 42, 56, 24 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
        return g;
    }

    /// <summary>
    /// The row's on box defaults to checked, except for the valley gutter, which starts checked
    /// only when some family name contains "Gutter".
    /// </summary>
    private Row NewRow(RsRole role, IReadOnlyList<RsSection> types)
    {
        var on = Check("", role != RsRole.ValleyGutter || types.Any(t => t.Family.Contains("Gutter", System.StringComparison.OrdinalIgnoreCase)));
        var type = Dropdown(types, null, 120);
        type.ItemsSource = Sorted(types);
        type.DisplayMemberPath = "Short";
        type.ToolTip = "ขนาด · แฟมิลี่ (พิมพ์ค้นหาได้)";
        Searchable(type);
        type.SelectedItem = Default(role, types);

        // Plate and valley gutter rows get no pair box. The pair box starts checked for every
        // other role except king post, rafter and purlin.
        CheckBox? pair = role is not (RsRole.Plate or RsRole.ValleyGutter)
            ? Check("", role is not (RsRole.KingPost or RsRole.Rafter or RsRole.Purlin))
            : null;
        if (pair is not null) pair.ToolTip = "คู่ = C ประกบคู่เป็นกล่อง [ ] — วางสองตัวหันปีกเข้าหากัน";

        // Only purlin, rafter, king post, rafter support and valley gutter get a value field; for
        // the rest, word is null and no field is made.
        var (unit, word, tip) = role switch
        {
            RsRole.Purlin => ("≤", "1200", "ระยะแปสูงสุด วัดบนผิวลาด (มม.)"),
            RsRole.Rafter => ("≤", "1000", "ระยะจันทันสูงสุด ตามแนวชายคา (มม.)"),
            RsRole.KingPost => ("≤", "4000", "ระยะดั้งสูงสุด ตามแนวสัน (มม.) — ปลายสันและจุดที่สันพาดผ่านอะเสมีดั้งเสมอ"),
            RsRole.RafterSupport => ("ช่วง ≤", "4000", "ช่วงจันทันยาวสุด จากจุดรองรับถึงจุดรองรับ วัดบนผิวลาด (มม.) — ยาวกว่านี้มีเหล็กรับจันทันแบ่งช่วงเท่ากัน"),
            RsRole.ValleyGutter => ("ร่อง", "150", "ร่องรางน้ำตรงตะเข้ราง (มม.) — แปสองฝั่งถอยจากแนวกึ่งกลางตะเข้รางคนละครึ่ง"),
            _ => ("", (string?)null, ""),
        };
        TextBox? value = null;
        if (word is not null)
        {
            value = Field(word, 54);
            value.HorizontalContentAlignment = HorizontalAlignment.Right;
            value.ToolTip = tip;
            value.TextChanged += (_, _) => Changed();
        }

        var grid = Grid();
        void Put(UIElement e, int c) { System.Windows.Controls.Grid.SetColumn(e, c); grid.Children.Add(e); }
        on.VerticalAlignment = VerticalAlignment.Center;
        Put(on, 0);
        Put(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(StructureColors.ColorOf(role)), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left }, 1);
        Put(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Thai(role), FontWeight = FontWeights.Medium, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = English(role), FontSize = 10, Foreground = Arctic.Brush("Muted"), TextTrimming = TextTrimming.CharacterEllipsis },
            },
        }, 2);
        // NaN clears the width set by Dropdown, so the combo box stretches over the star column.
        type.Width = double.NaN;
        type.HorizontalAlignment = HorizontalAlignment.Stretch;
        Put(type, 3);
        if (pair is not null) { pair.HorizontalAlignment = HorizontalAlignment.Center; pair.VerticalAlignment = VerticalAlignment.Center; pair.Margin = new Thickness(6, 0, 0, 0); Put(pair, 4); }
        Put(new TextBlock { Text = unit, FontSize = 11, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 4, 0) }, 5);
        if (value is not null) { value.VerticalAlignment = VerticalAlignment.Center; Put(value, 6); }
        var line = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(238, 242, 246)), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 3, 8, 3), Child = grid };
        var row = new Row { Role = role, On = on, Type = type, Pair = pair, Value = value, Line = line };
        // Saved values override the defaults above. A saved value of 0 or less leaves the default
        // text in place, and a saved type not found in the current list leaves the default
        // selection.
        var saved = _memory?.Rows.FirstOrDefault(x => x.Role == role);
        if (saved is not null)
        {
            on.IsChecked = saved.On;
            var t = RsMemory.TypeIn(saved, types);
            if (t is not null) type.SelectedItem = t;
            if (pair is not null) pair.IsChecked = saved.Paired;
            if (value is not null && saved.Value > 0) value.Text = saved.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            row.Flipped = saved.Flipped;
        }
        // Only rafter and purlin rows get a flip button; Flipped is still read from memory for
        // every role and passed on in Settings.
        if (role is RsRole.Rafter or RsRole.Purlin)
        {
            var flip = Icon("⇄", "");
            void PaintFlip() { flip.Foreground = row.Flipped ? Kit.Brush("ChosenText") : Kit.Brush("Mute"); flip.ToolTip = role == RsRole.Purlin
                ? (row.Flipped ? "ปาก C หันลงชายคา — คลิกเพื่อกลับเป็นหันขึ้นสัน" : "ปาก C หันขึ้นสัน — คลิกเพื่อกลับด้าน (หันลงชายคา)")
                : (row.Flipped ? "ปาก C หันออกจากตะเข้ — คลิกเพื่อกลับเป็นหันเข้าตะเข้" : "ปาก C หันเข้าตะเข้ — คลิกเพื่อกลับด้าน"); }
            PaintFlip();
            flip.Click += (_, _) => { row.Flipped = !row.Flipped; PaintFlip(); Changed(); };
            flip.Margin = new Thickness(2, 0, 0, 0); flip.VerticalAlignment = VerticalAlignment.Center;
            Put(flip, 7);
        }
        on.Click += (_, _) => Changed();
        // Attached after the saved type is restored, so restoring the selection does not raise
        // Changed.
        type.SelectionChanged += (_, _) => Changed();
        if (pair is not null) pair.Click += (_, _) => Changed();
        _rows.Add(row);
        return row;
    }

    /// <summary>
    /// The plate row is usable only when the steel ring option is checked and plate types exist.
    /// Otherwise it fades to half opacity, and its tooltip gives the reason, with no tooltip when
    /// it is usable.
    /// </summary>
    private void PlateRow()
    {
        var row = _rows.FirstOrDefault(r => r.Role == RsRole.Plate);
        if (row is null) return;
        var steel = _steel.IsChecked == true;
        var has = steel && row.Type.Items.Count > 0;
        row.On.IsEnabled = row.Type.IsEnabled = has;
        row.Line.Opacity = has ? 1 : 0.5;
        row.Line.ToolTip = steel ? row.Type.Items.Count == 0 ? "ไม่มีแฟมิลี่เพลทในไฟล์ (Generic Model ชื่อมีคำว่า Plate)" : null : "อะเสคอนกรีต — ไม่มีเพลท";
    }

    /// <summary>
    /// Every control edit passes through here, so one flag silences all of them during a refill.
    /// </summary>
    private void Changed()
    {
        if (_filling) return;
        SettingsChanged?.Invoke();
    }

    private static Border Note(string tag, Color colour, string text) => new()
    {
        Margin = new Thickness(0, 2, 0, 2),
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new Border
                {
                    // The tag background is the tag colour at alpha 34 of 255, a faint tint behind
                    // text in the full colour.
                    CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromArgb(34, colour.R, colour.G, colour.B)),
                    Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = tag, FontSize = 11.5, Foreground = new SolidColorBrush(colour) },
                },
                new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 },
            },
        },
    };

    /// <summary>
    /// Picks a starting type per role. Plate prefers the type with id "plate:9", then the first
    /// type. Valley gutter prefers a family starting with "Gutter" as judged by
    /// LorrivanNames.StartsWith, then any family containing it, and otherwise stays empty. Every
    /// other role falls back to the first type, so only an empty list gives null.
    /// </summary>
    public static RsSection? Default(RsRole role, IReadOnlyList<RsSection> types) =>
        role switch
        {
            RsRole.Plate => types.FirstOrDefault(t => t.Id == "plate:9") ?? types.FirstOrDefault(),
            RsRole.ValleyGutter => types.FirstOrDefault(t => LorrivanNames.StartsWith(t.Family, "Gutter", System.StringComparison.Ordinal)) ?? types.FirstOrDefault(t => t.Family.Contains("Gutter", System.StringComparison.OrdinalIgnoreCase)),
            RsRole.Purlin => Size(types, "C LIP", "C-100x50x20x2.3"),
            RsRole.KingPost => Size(types, "SQUARE", "S-100x100x3.2"),
            _ => Size(types, "C LIP", "C-150x50x20x3.2"),
        } ?? (role == RsRole.ValleyGutter ? null : types.FirstOrDefault());

    /// <summary>
    /// Family is matched by containment and the name by prefix, both ignoring case; for example,
    /// "C-100x50x20x2.3 (x)" matches the name "C-100x50x20x2.3".
    /// </summary>
    private static RsSection? Size(IReadOnlyList<RsSection> types, string family, string name) =>
        types.FirstOrDefault(t => t.Family.Contains(family, System.StringComparison.OrdinalIgnoreCase) &&
            t.Name.StartsWith(name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Holds one table row's controls. Pair and Value are null for roles that lack them, and
    /// Flipped is the only value that changes after the row is built.
    /// </summary>
    private sealed class Row
    {
        public required RsRole Role { get; init; }
        public required CheckBox On { get; init; }
        public required ComboBox Type { get; init; }
        public CheckBox? Pair { get; init; }
        public TextBox? Value { get; init; }
        public bool Flipped { get; set; }
        public required FrameworkElement Line { get; init; }
    }
}
