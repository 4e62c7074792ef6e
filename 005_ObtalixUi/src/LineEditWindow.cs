/*
 * Builds and runs a modal dialog that edits one product line of an assembly: its name, unit,
 * material and labour rates and, only when both a project and a library recipe item exist, its
 * formula, waste percentage, rounding step and split-by-length flag. When the dialog opens it
 * takes two drafts, one from the library values and one from the project values. The boxes start
 * from the project draft, and every edit calls Refresh, which marks each box against the library
 * draft and recomputes quantity and total through Preview. Save checks the draft with
 * LineEdits.Problem and, only if it passes, stores it with the chosen scope and closes the window.
 * Show returns that result, or null when the window closes any other way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

// แก้รายการประกอบ 1 บรรทัด — ราคา + สูตร
//
// ช่องไหนไม่ตรงคลัง → ขอบช่องเปลี่ยนสี และใต้ช่องบอกค่าในคลัง; ปริมาณ/ราคารวมคำนวณสดจากค่าในช่อง
// ก่อนคลิก บันทึก (ราคาเดิมแสดงขีดฆ่าเมื่อยอดเปลี่ยน)
//
// "กลับไปตามคลัง" = ใส่ค่าคลังลงช่อง แต่ยังไม่บันทึก — จะแก้ต่อได้
//
// เลือกบันทึกให้มีผลกับ: เฉพาะใบรายการนี้ (โปรเจกต์) หรือ ชุดฐานข้อมูล (คลัง)
public static class LineEditWindow
{
    /// <summary>
    /// Everything the dialog needs about the line: the library and project versions of the cost and
    /// recipe item, the code the recipe comes from, and the code counts shown on the scope cards.
    /// Either recipe item may be null.
    /// </summary>
    public sealed record Subject(
        BoqAssembly Assembly, BoqProductLine Line,
        CostItem LibraryCost, CostItem ProjectCost,
        RecipeItem? LibraryItem, RecipeItem? ProjectItem,
        string RecipeFrom, int ProjectCodes, int LibraryCodes);

    /// <summary>
    /// What Show returns; Scope records which scope card's radio was checked when Save ran.
    /// </summary>
    public sealed record Outcome(LineDraft Draft, LineEditScope Scope);

    /// <summary>
    /// All number parsing and formatting uses the invariant culture, so "." is always the decimal
    /// point whatever the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Blocks until the dialog closes. The local functions capture the boxes and both drafts, so
    /// every handler is attached before the first Refresh near the end of the layout code.
    /// </summary>
    public static Outcome? Show(
        Window owner, Subject s,
        IReadOnlyList<QuantityRule> rules,
        IReadOnlyList<CostItem> projectCosts, IReadOnlyList<TypeOverride> overrides,
        QuantityKind? primary)
    {
        // Caption placed under each input; Mark later fills it with either the matching note or
        // the library value.
        TextBlock Under() => new() { FontSize = 11.5, Margin = new Thickness(1, 3, 0, 0) };

        // The first type's category drives formula checking, the variable menu and both drafts; an
        // assembly with no types falls back to the enum's default value.
        var category = s.Assembly.Types.Count > 0 ? s.Assembly.Types[0].Category : default;
        // Without both items the formula, waste, rounding and split controls are disabled, and
        // Draft keeps start's values for them.
        var formulaEditable = s.ProjectItem != null && s.LibraryItem != null;
        var code = Recipes.LineCode(s.Assembly.Code, s.Line.CostCode);

        var glass = new GlassWindow("แก้รายการประกอบ  " + code,
            $"ใต้ {s.Assembly.Code} {s.Assembly.Name} · Product {s.Line.CostCode}",
            "M4 20h4L19 9l-4-4L4 16z M14 6l4 4", 900, 940, IntPtr.Zero, false);
        glass.Window.Owner = owner;
        // Stays null unless Save succeeds; Show returns it after ShowDialog ends.
        var outcome = default(Outcome?);

        // ค่าตามคลัง — ยึดตอนเปิดหน้า ใช้เทียบทุกช่อง
        LineDraft libraryDraft = LineEdits.DraftOf(s.LibraryCost,
            s.LibraryItem ?? s.ProjectItem ?? EmptyItem(s.Line), category, rules);
        // EmptyItem stands in when the project has no recipe item, so DraftOf always receives an
        // item.
        var start = LineEdits.DraftOf(s.ProjectCost, s.ProjectItem ?? EmptyItem(s.Line), category, rules);

        var name = Box(start.Name, "ชื่อ");
        var unit = Box(start.Unit, "หน่วย");
        var formula = Box(start.Formula, "สูตร");
        ((Control)formula).FontFamily = new FontFamily("Consolas");
        ((UIElement)formula).IsEnabled = formulaEditable;
        var mat = Box(Num(start.MatRate), "ราคาวัสดุ / หน่วย");
        var lab = Box(Num(start.LabRate), "ค่าแรง / หน่วย");
        foreach (var price in new[] { mat, lab }) price.HorizontalContentAlignment = HorizontalAlignment.Right;
        var waste = Box(Num(start.WastePct), "ค่าเผื่อ (%)"); ((Control)waste).HorizontalContentAlignment = HorizontalAlignment.Right;
        ((UIElement)waste).IsEnabled = formulaEditable;
        // The rounding combo box starts at start.RoundUp; AssemblyLinesPanel.StepOf reads back the
        // selected step.
        var round = AssemblyLinesPanel.RoundBox(start.RoundUp); ((UIElement)round).IsEnabled = formulaEditable;
        var byLength = Kit.Check("แยกรายการตามความยาว", start.ByLength); ((UIElement)byLength).IsEnabled = formulaEditable;
        ((FrameworkElement)byLength).VerticalAlignment = VerticalAlignment.Center;
        ((FrameworkElement)byLength).ToolTip = "BOQ แตกเป็นแถว ยาว … ม. · จำนวนชิ้น (Product · Assembly Code เดิม) · ราคาต่อชิ้น = ราคาต่อเมตร × ความยาวของแต่ละแถว · ใช้กับของที่สั่งตามความยาวจริง เช่น แผ่นพื้นสำเร็จ เหล็กรูปพรรณ";
        var priceTitle = SectionTitle("");
        var matLabel = GlassWindow.Label("");
        var labLabel = GlassWindow.Label("");
        // Switches the price captions between per metre and per unit to follow the checkbox. It
        // runs once here so the labels have text before layout, and again on each click and in
        // FillFromLibrary.
        void ByLengthChanged()
        {
            var per = byLength.IsChecked.GetValueOrDefault() ? "ม." : "หน่วย";
            matLabel.Text = "ค่าวัสดุ / " + per + " (บาท)";
            labLabel.Text = "ค่าแรง / " + per + " (บาท)";
            priceTitle.Text = byLength.IsChecked.GetValueOrDefault() ? "ราคา (คิดตามความยาว)" : "ราคา";
        }
        ByLengthChanged();

        var nameLib = Under(); var unitLib = Under(); var matLib = Under(); var labLib = Under();
        var formulaLib = Under(); var wasteLib = Under(); var roundLib = Under(); var byLengthLib = Under();

        var check = new TextBlock { FontSize = 12, Margin = new Thickness(1, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
        var qtyText = new TextBlock { FontSize = 22, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right };
        var totalText = new TextBlock { FontSize = 32, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right };
        var beforeText = new TextBlock { FontSize = 13, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Right, TextDecorations = TextDecorations.Strikethrough };
        var problem = GlassWindow.Note("");

        // Returns null when any of the three numeric boxes fails to parse, even the disabled waste
        // box, which still holds start's value. For a line whose formula can't be edited, the
        // formula, split flag and waste come from start, while the rounding step is read from the
        // combo box in both cases.
        LineDraft? Draft()
        {
            if (Decimal(mat) is not { } matRate || Decimal(lab) is not { } labRate || Decimal(waste) is not { } wastePct) return null;
            return new LineDraft(name.Text, unit.Text, formulaEditable ? formula.Text : start.Formula,
                matRate, labRate, AssemblyLinesPanel.StepOf(round),
                formulaEditable ? byLength.IsChecked.GetValueOrDefault() : start.ByLength,
                formulaEditable ? wastePct : start.WastePct);
        }

        // ปริมาณ/ราคา ที่จะออกถ้าใส่ draft นี้ — คำนวณจากสูตรของโปรเจกต์ + ค่าในช่องที่ยังไม่บันทึก
        (decimal qty, decimal amount, int pieces) Preview(LineDraft draft)
        {
            var item = s.ProjectItem;
            if (item == null) return (s.Line.ShownQty, s.Line.Money.Total, s.Line.PieceCount);
            // The formula is replaced only when the trimmed text differs from what
            // Recipes.FormulaOf gives for the item, so an untouched box leaves the item's own
            // Formula field as it was.
            if (formulaEditable && draft.Formula.Trim() != Recipes.FormulaOf(item, category, rules))
                item = item with { Formula = draft.Formula.Trim() };
            if (formulaEditable)
                item = item with { RoundUp = draft.RoundUp, ByLength = draft.ByLength, WastePct = draft.WastePct };

            var drafted = s.ProjectCost with { Name = draft.Name.Trim(), Unit = draft.Unit.Trim(), MatRate = draft.MatRate, LabRate = draft.LabRate };
            // Every cost with the drafted code is removed, then exactly one drafted entry is
            // appended, so the calculation uses the unsaved rates.
            var costs = projectCosts.Where(c => c.Code != drafted.Code).Append(drafted).ToList();
            var lines = ModelBoq.LinesOf(s.Assembly.Types!, item, rules, costs, overrides, primary);
            return (lines.Sum(l => l.ShownQty), lines.Sum(l => l.Money.Total), lines.Sum(l => l.PieceCount));
        }

        void Refresh()
        {
            // Name and unit are compared trimmed, so trailing spaces alone do not mark a box as
            // different from the library.
            Mark(name, nameLib, name.Text.Trim() == libraryDraft.Name, libraryDraft.Name);
            Mark(unit, unitLib, unit.Text.Trim() == libraryDraft.Unit, libraryDraft.Unit);
            // An unreadable number gives null, which never equals the library rate, so bad text is
            // marked as differing. For example, "1,200" parses to 1200 and matches a library rate
            // of 1200.
            Mark(mat, matLib, Decimal(mat) == libraryDraft.MatRate, Money(libraryDraft.MatRate));
            Mark(lab, labLib, Decimal(lab) == libraryDraft.LabRate, Money(libraryDraft.LabRate));
            if (formulaEditable)
            {
                Mark(formula, formulaLib, formula.Text.Trim() == libraryDraft.Formula, libraryDraft.Formula);
                Mark(waste, wasteLib, Decimal(waste) == libraryDraft.WastePct, Num(libraryDraft.WastePct) + "%");
                Mark(round, roundLib, AssemblyLinesPanel.StepOf(round) == libraryDraft.RoundUp, Recipes.RoundLabel(libraryDraft.RoundUp));
                Mark(byLength, byLengthLib, byLength.IsChecked.GetValueOrDefault() == libraryDraft.ByLength, libraryDraft.ByLength ? "แยกตามความยาว" : "ไม่แยก");
                // An empty formula shows a hint. Otherwise Recipes.CheckFormula returns an error
                // message, or null when the formula is valid; null turns the line green.
                var msg = formula.Text.Trim().Length == 0 ? "ใส่สูตร เช่น PRIMARY * 4 · กด … เพื่อเลือกค่า"
                    : Recipes.CheckFormula(formula.Text, category, rules);
                check.Text = msg ?? "✓ สูตรใช้ได้ · ใช้ + − * / ( ) MIN MAX ROUND IF ได้";
                check.Foreground = Arctic.Brush(msg == null ? "Success" : "Danger");
            }
            else { formulaLib.Text = "รายการนี้รวมจากหลายบรรทัดสูตร (Product เดียวกัน) — แก้สูตรในคลัง Assembly Code"; formulaLib.Foreground = Arctic.Brush("Muted"); }

            // The line's saved total, kept as the comparison figure for the strikethrough text.
            var before = s.Line.Money.Total;
            beforeText.Text = "เดิม " + Money(before) + " บาท";

            var draft = Draft();
            // Both failure cases show a placeholder instead of a quantity and total, and always
            // show the old total.
            if (draft == null || LineEdits.Problem(draft, category, rules, formulaEditable) != null)
            {
                qtyText.Text = "—";
                totalText.Inlines.Clear();
                totalText.Inlines.Add(new Run("ยังคำนวณไม่ได้") { FontSize = 18, Foreground = Arctic.Brush("Muted") });
                beforeText.Visibility = Visibility.Visible;
                return;
            }

            // คิดจากแบบร่างนี้ — ไม่ใช่จากรายการเดิม
            var (qty, amount, pieces) = Preview(draft);
            // The quantity shows at most two decimals with grouping; for example, 1234.567 becomes
            // "1,234.57" followed by the draft unit.
            qtyText.Inlines.Clear(); qtyText.Inlines.Add(new Run($"{qty:#,##0.##} {draft.Unit.Trim()}"));
            if (pieces > 0) qtyText.Inlines.Add(new Run($"  ({pieces:N0} ชิ้น)") { FontSize = 14, Foreground = Arctic.Brush("Muted") });
            totalText.Inlines.Clear(); totalText.Inlines.Add(new Run(Money(amount)) { Foreground = Arctic.Brush("Accent") });
            totalText.Inlines.Add(new Run(" บาท") { FontSize = 16, FontWeight = FontWeights.Normal, Foreground = Arctic.Brush("Accent") });
            // The struck-out old total stays visible only when the previewed amount differs from
            // it.
            beforeText.Visibility = amount != before ? Visibility.Visible : Visibility.Collapsed;
        }

        // Builds a menu entry that inserts the variable at the caret, adding a space first when
        // the preceding character is not a space. For example, "A*" with the caret at 2 becomes
        // "A* PRIMARY", with the caret placed after the inserted text.
        MenuItem PickItem(string variable, string header)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) =>
            {
                var at = formula.CaretIndex;
                var insert = (at > 0 && formula.Text[at - 1] != ' ' ? " " : "") + variable;
                formula.Text = formula.Text.Insert(at, insert);
                formula.CaretIndex = at + insert.Length;
                formula.Focus();
            };
            return item;
        }

        // Every text box, enabled or not, re-runs Refresh, so changes made by FillFromLibrary are
        // reflected too.
        foreach (var box in new TextBox[] { name, unit, formula, waste, mat, lab })
            box.TextChanged += (_, _) => Refresh();
        ((Selector)round).SelectionChanged += (_, _) => Refresh();
        ((ButtonBase)byLength).Click += (_, _) => { ByLengthChanged(); Refresh(); };

        // ปุ่มเลือกค่าแทรกในสูตร — หน่วยหลัก + ค่าจากโมเดล + ปริมาณในหมวด
        var pick = GlassWindow.SecondaryButton("…", false); pick.MinWidth = 0; pick.Padding = new Thickness(12, 0, 12, 0);
        pick.Margin = new Thickness(6, 0, 0, 0); ((UIElement)pick).IsEnabled = formulaEditable;
        pick.ToolTip = "เลือกค่าใส่ในสูตร";
        AutomationProperties.SetName(pick, "เลือกค่าใส่ในสูตร");
        // Disabled items act as group headings inside this menu; PlacementTarget anchors it to the
        // button.
        var menu = new ContextMenu { PlacementTarget = pick };

        menu.Items.Add(new MenuItem { Header = "หน่วยหลัก", IsEnabled = false });
        menu.Items.Add(PickItem("PRIMARY", "PRIMARY — หน่วยหลักตามแม่"
            + (primary is { } kind ? " (" + QuantityRules.KindLabel(kind) + ")" : "")));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "ค่าจากโมเดล · " + ScanCategories.Of(category).Label, IsEnabled = false });
        foreach (var v in QuantityRules.RawVariables(category))
            menu.Items.Add(PickItem(v.Name, $"{v.Name} — {v.Meaning} ({v.Unit})"));
        // Raw model variable names are compared case-insensitively. Rules for this category whose
        // variable isn't raw form a third group, which is added only when at least one such rule
        // exists.
        var raw = QuantityRules.RawVariables(category).Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var infos = rules.Where(r => r.Category == category && !raw.Contains(r.Variable)).ToList();
        if (infos.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "ปริมาณในหมวดนี้", IsEnabled = false });
            foreach (var r in infos) menu.Items.Add(PickItem(r.Variable, r.Variable + " — " + r.Label));
        }
        ((ButtonBase)pick).Click += (_, _) => menu.IsOpen = true;

        // The button is docked right and added first, so the formula box, as the last child, fills
        // the remaining width.
        var formulaRow = new DockPanel(); DockPanel.SetDock(pick, Dock.Right);
        formulaRow.Children.Add(pick); formulaRow.Children.Add(formula);

        // ขอบเขตการบันทึก
        var reused = s.RecipeFrom == s.Assembly.Code ? s.Assembly.Code : $"{s.RecipeFrom} (ใช้ร่วมกับรหัสใต้ {s.RecipeFrom})";
        // The project scope starts checked; the library scope is chosen only by explicit user
        // action.
        var project = Scope("เฉพาะใบรายการนี้",
            $"ชื่อ · หน่วย · ราคา → Product นี้ทุกรหัสในโปรเจกต์ ({s.ProjectCodes:N0} รหัส)"
            + " · สูตร → " + s.Assembly.Code + " ในโปรเจกต์นี้ · คลังไม่เปลี่ยน", true);
        var library = Scope("ชุดฐานข้อมูล (คลัง)",
            $"ชื่อ · หน่วย · ราคา → Product ในคลัง (ใช้อยู่ {s.LibraryCodes:N0} รหัส) · สูตร → สูตร "
            + reused + " ในคลัง · ราคาเดิมเก็บในประวัติ", false);

        // การ์ดที่เลือกอยู่ = ขอบสีเน้น + พื้นอ่อน
        void Highlight()
        {
            foreach (var (radio, card) in new[] { project, library })
            {
                var on = radio.IsChecked.GetValueOrDefault();
                card.BorderBrush = Arctic.Brush(on ? "Accent" : "Hairline");
                card.BorderThickness = new Thickness(on ? 2 : 1);
                card.Background = on ? Arctic.Brush("Soft") : Brushes.Transparent;
            }
        }
        project.radio.Checked += (_, _) => Highlight();
        library.radio.Checked += (_, _) => Highlight();
        // Paints the initial selection, because setting IsChecked inside Scope ran before these
        // handlers were attached.
        Highlight();

        var body = new StackPanel { Margin = new Thickness(4, 0, 4, 0) };
        var head = new Grid();
        // Name and unit share the row in a 3:1 width ratio.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var nameField = Field("ชื่อ", name, nameLib); nameField.Margin = new Thickness(0, 0, 12, 0);
        var unitField = Field("หน่วย", unit, unitLib); unitField.Margin = new Thickness(0);
        Grid.SetColumn(unitField, 1);
        head.Children.Add(nameField); head.Children.Add(unitField);
        body.Children.Add(Section(SectionTitle("รายการ"), head));

        var options = new Grid();
        // Waste and rounding get fixed widths of 120 and 220; the split option takes the rest.
        options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        options.ColumnDefinitions.Add(new ColumnDefinition());
        var wasteField = Field("ค่าเผื่อ (%)", waste, wasteLib); wasteField.Margin = new Thickness(0, 0, 12, 0);
        var roundField = Field("ปัดเศษ (รวมเผื่อในปริมาณ)", round, roundLib); roundField.Margin = new Thickness(0, 0, 12, 0);
        var splitField = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        splitField.Children.Add(GlassWindow.Label("แยกรายการใน BOQ"));
        splitField.Children.Add(new Border { MinHeight = 32, Child = byLength });
        splitField.Children.Add(byLengthLib);
        byLengthLib.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(roundField, 1);
        Grid.SetColumn(splitField, 2);
        options.Children.Add(wasteField); options.Children.Add(roundField); options.Children.Add(splitField);
        var quantity = new StackPanel();
        // The formula check message and the library caption are stacked under the formula row.
        quantity.Children.Add(Field(FormulaLabel(s.ProjectItem, s.ProjectCost), formulaRow, check, formulaLib));
        quantity.Children.Add(options);
        body.Children.Add(Section(SectionTitle("ปริมาณ"), quantity));

        var prices = Columns(Priced(matLabel, mat, matLib), Priced(labLabel, lab, labLib));
        // Clears the vertical margins of the price cells but keeps the side gaps that Columns set.
        foreach (FrameworkElement cell in prices.Children)
            cell.Margin = new Thickness(cell.Margin.Left, 0, cell.Margin.Right, 0);
        body.Children.Add(Section(priceTitle, prices));

        var sum = new Grid();
        sum.ColumnDefinitions.Add(new ColumnDefinition());
        sum.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Three auto-height rows: quantity, total, and the struck-out old total.
        for (var row = 0; row < 3; row++) sum.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var qtyCaption = new TextBlock { Text = "ปริมาณ", FontSize = 14, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
        var totalCaption = new TextBlock { Text = "ราคารวม", FontSize = 15, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(qtyText, 1);
        Grid.SetRow(totalCaption, 1);
        Grid.SetRow(totalText, 1); Grid.SetColumn(totalText, 1);
        Grid.SetRow(beforeText, 2); Grid.SetColumn(beforeText, 1);
        foreach (var cell in new UIElement[] { qtyCaption, qtyText, totalCaption, totalText, beforeText })
            sum.Children.Add(cell);
        body.Children.Add(new Border
        {
            BorderBrush = Arctic.Brush("Text"), BorderThickness = new Thickness(0, 2, 0, 0),
            Padding = new Thickness(2, 10, 2, 0), Margin = new Thickness(0, 2, 0, 0), Child = sum
        });

        body.Children.Add(new TextBlock { Text = "บันทึกให้มีผลกับ", FontSize = 13, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 18, 0, 6) });
        body.Children.Add(Columns(project.card, library.card));
        problem.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(problem);
        glass.Body = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // First Refresh after every control exists, so the marks and preview show before the user
        // edits anything.
        Refresh();

        // กลับไปตามคลัง — ใส่ค่าคลังลงช่อง ยังไม่บันทึก (จะแก้ต่อได้)
        void FillFromLibrary()
        {
            name.Text = libraryDraft.Name; unit.Text = libraryDraft.Unit;
            mat.Text = Num(libraryDraft.MatRate); lab.Text = Num(libraryDraft.LabRate);
            if (formulaEditable)
            {
                formula.Text = libraryDraft.Formula; waste.Text = Num(libraryDraft.WastePct);
                // The steps come from the combo box's Tag; a library step that isn't in the list
                // gives -1, which Math.Max turns into the first entry.
                round.SelectedIndex = round.Tag is IReadOnlyList<decimal> steps
                    ? Math.Max(0, steps.ToList().IndexOf(libraryDraft.RoundUp)) : 0;
                byLength.IsChecked = libraryDraft.ByLength; ByLengthChanged();
            }
            // Selecting the project scope makes a later save store the library values for this
            // sheet only.
            project.radio.IsChecked = true;
            Refresh();
        }

        // Repeats Refresh's two checks; on failure it writes the message into the problem note and
        // leaves the window open.
        void Save()
        {
            var draft = Draft();
            if (draft == null) { Parts.Problem(problem, "ราคาและค่าเผื่อต้องเป็นตัวเลข"); return; }
            var msg = LineEdits.Problem(draft, category, rules, formulaEditable);
            if (msg != null) { Parts.Problem(problem, msg); return; }
            // The library scope applies only when its radio is checked; otherwise the project
            // scope is used.
            outcome = new Outcome(draft, library.radio.IsChecked.GetValueOrDefault() ? LineEditScope.Library : LineEditScope.Project);
            glass.Close();
        }

        var back = GlassWindow.SecondaryButton("กลับไปตามคลัง", false);
        back.ToolTip = "ใส่ค่าตามคลังทุกช่อง (ยังไม่บันทึกจนกด บันทึก) — บันทึกเฉพาะใบนี้แล้วรายการกลับไปตามคลัง";
        ((ButtonBase)back).Click += (_, _) => FillFromLibrary();
        var save = GlassWindow.PrimaryButton("บันทึก");
        ((ButtonBase)save).Click += (_, _) => Save();
        // The footer holds the back-to-library button and the Save button in that order.
        glass.SetFooter(null, new[] { back, save });

        ((UIElement)name).Focus();
        // ShowDialog blocks until Save closes the window or the user dismisses it.
        glass.Window.ShowDialog();
        return outcome;
    }

    /// <summary>
    /// Builds the caption above the formula, stating which unit the formula yields and how it
    /// converts to the product's selling unit.
    /// </summary>
    static string FormulaLabel(RecipeItem? item, CostItem cost)
    {
        // When the item is missing, has no unit, or its normalized unit equals the cost's, the
        // formula is taken to yield the cost unit directly.
        if (item == null || item.Unit.Trim().Length == 0 || Units.Normalize(item.Unit) == Units.Normalize(cost.Unit))
            return "สูตร (ผลเป็น " + cost.Unit + ")";
        // A positive Per on the item wins; otherwise UnitFactor.Guess tries to infer a factor from
        // the units and the cost name.
        decimal? per = item.Per > 0 ? item.Per : UnitFactor.Guess(Units.Normalize(item.Unit), cost.Unit, cost.Name);
        // With no factor, or a factor of 1, the caption only states the unit mismatch and shows no
        // division.
        if (per is not { } factor || factor == 1)
            return $"สูตร (ผลเป็น {Units.Thai(item.Unit)} · Product ขายเป็น {cost.Unit})";
        // The factor is shown with at most four decimals; for example, 6 prints as "6" and 2.54321
        // as "2.5432".
        return $"สูตร (ผลเป็น {Units.Thai(item.Unit)} → ÷ {factor.ToString("0.####", Inv)} {Units.Thai(item.Unit)}/{cost.Unit} = {cost.Unit})";
    }

    /// <summary>
    /// Placeholder recipe item built from the line's name, unit and cost code, used when a real
    /// item is missing so the drafts can still be built.
    /// </summary>
    static RecipeItem EmptyItem(BoqProductLine line) =>
        new("", line.Name, "", RecipeBase.Count, 1, line.Unit,
              line.CostCode, 0, false, true, "", "", 0, 0, false);

    /// <summary>
    /// A differing value gets an accent border and a warning caption showing the library value; a
    /// match gets a hairline border and a muted note.
    /// </summary>
    static void Mark(Control box, TextBlock under, bool same, string libraryValue)
    {
        box.BorderBrush = same ? Arctic.Brush("Hairline") : Arctic.Brush("Accent");
        under.Text = same ? "ตามคลัง" : "คลัง: " + libraryValue;
        under.Foreground = Arctic.Brush(same ? "Muted" : "Warning");
    }

    /// <summary>
    /// The whole card is clickable and checks its radio; the fixed GroupName keeps the two scope
    /// radios mutually exclusive.
    /// </summary>
    static (RadioButton radio, Border card) Scope(string title, string detail, bool chosen)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.Medium });
        text.Children.Add(new TextBlock { Text = detail, FontSize = 12.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        var radio = new RadioButton { GroupName = "line-edit-scope", Margin = new Thickness(0, 3, 8, 0), VerticalAlignment = VerticalAlignment.Top, IsChecked = chosen };
        AutomationProperties.SetName(radio, title);
        var dock = new DockPanel(); DockPanel.SetDock(radio, Dock.Left); dock.Children.Add(radio); dock.Children.Add(text);
        var card = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10), Child = dock, Cursor = Cursors.Hand };
        card.MouseLeftButtonUp += (_, _) => radio.IsChecked = true;
        return (radio, card);
    }

    static TextBlock SectionTitle(string text) => new()
    {
        Text = text, FontSize = 13.5, FontWeight = FontWeights.Medium,
        Foreground = Arctic.Brush("Accent"), Margin = new Thickness(0, 0, 0, 8)
    };

    static Border Section(TextBlock title, FrameworkElement content)
    {
        var stack = new StackPanel(); stack.Children.Add(title); stack.Children.Add(content);
        return new Border
        {
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 0),
            Margin = new Thickness(0, 0, 0, 12), Child = stack
        };
    }

    /// <summary>
    /// Any number of captions can follow the input; the formula field passes two of them.
    /// </summary>
    static StackPanel Field(string label, FrameworkElement input, params TextBlock[] under)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        field.Children.Add(GlassWindow.Label(label));
        field.Children.Add(input);
        foreach (var u in under) field.Children.Add(u);
        return field;
    }

    static StackPanel Priced(TextBlock label, FrameworkElement input, TextBlock under)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        field.Children.Add(label);
        field.Children.Add(input);
        field.Children.Add(under);
        return field;
    }

    /// <summary>
    /// Two equal star columns with a 9-unit inner margin on each side, so the gap between them is
    /// 18. The children's top and bottom margins are kept.
    /// </summary>
    static Grid Columns(FrameworkElement left, FrameworkElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        left.Margin = new Thickness(0, left.Margin.Top, 9, left.Margin.Bottom);
        right.Margin = new Thickness(9, right.Margin.Top, 0, right.Margin.Bottom);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);
        return grid;
    }

    // TextBox ที่มี Label อยู่แล้ว ใส่ AutomationProperties.Name ให้ตรง Label เสมอ
    static TextBox Box(string text, string label)
    {
        var box = new TextBox { Text = text }; AutomationProperties.SetName(box, label); return box;
    }

    // ตัวเลขอ่านไม่ได้ = null (ไม่ตกเป็น 0 เงียบ ๆ)
    static decimal? Decimal(TextBox box)
    {
        // Commas are removed before parsing, so " 1,250.5 " gives 1250.5. NumberStyles.Float also
        // accepts a sign and an exponent, and text such as "abc" gives null.
        return decimal.TryParse(box.Text.Replace(",", "", StringComparison.Ordinal).Trim(), NumberStyles.Float, Inv, out var value)
            ? value : null;
    }

    /// <summary>
    /// Num prints up to six decimals with no grouping, so 12.50 becomes "12.5"; Money always prints
    /// two decimals with grouping, so 1234.5 becomes "1,234.50".
    /// </summary>
    static string Num(decimal v) => v.ToString("0.######", Inv);
    static string Money(decimal v) => v.ToString("#,##0.00", Inv);
}
