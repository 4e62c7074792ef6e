/*
 * Builds a modal dialog that adds or edits one hand-entered estimate line under a WBS heading. The
 * line is either tied to a cost library item or typed with its own name, unit and rates. Show
 * wraps Build: it sets the owner, blocks on ShowDialog, then reads the result closure. Inside
 * Build, the event handlers share captured locals: the chosen WBS code, the selected cost item and
 * the saved line. Each change calls a refresh action that re-renders the labels and toggles which
 * fields are visible. Save validates the input, builds a ManualLine into the shared local and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.Arctic;

namespace Obtalix.Ui;

/// <summary>
/// หน้าต่างเพิ่ม / แก้รายการที่ "กรอกเอง": เลือกหัวข้อ WBS แล้วเลือก Product จากคลัง Cost — เลือกแล้ว
/// ชื่อ/หน่วย/ราคาล็อกจากคลัง Cost (กรอกเองแก้ไม่ได้) · ถ้าไม่เลือกจากคลัง → พิมพ์ชื่อ หน่วย และราคาเอง.
/// บันทึกเป็น ManualLine. สำเร็จ → คืนรายการแล้วปิด; ปิดโดยไม่บันทึก = ยกเลิก
/// </summary>
public static class ManualLineWindow
{
    /// <summary>
    /// Invariant culture makes formatting and parsing use '.' as the decimal separator whatever the
    /// user's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>แสดงหน้าต่างแล้วคืน ManualLine ที่กรอก; null = ยกเลิก</summary>
    public static ManualLine? Show(
        Window owner, ManualLine? line, string heading,
        IReadOnlyList<WbsCode> wbs, IReadOnlyList<CostItem> costs)
    {
        // The result closure is read only after ShowDialog returns, so it yields whatever the save
        // handler stored, or null.
        var window = Build(line, heading, wbs, costs, out var result);
        window.Owner = owner;
        window.ShowDialog();
        return result();
    }

    /// <summary>สร้างหน้าต่างขึ้น binding event แล้วส่ง result เพื่อทดสอบ UI โดยไม่รอ ShowDialog</summary>
    internal static Window Build(
        ManualLine? line, string heading,
        IReadOnlyList<WbsCode> wbs, IReadOnlyList<CostItem> costs,
        out Func<ManualLine?> result)
    {
        var glass = new GlassWindow(
            line == null ? "เพิ่มรายการเอง" : "แก้รายการที่กรอกเอง",
            "ไม่ผ่านสูตร · ปริมาณกรอกเอง · เก็บในไฟล์ .obtalix.db ข้างโมเดล",
            "M12 5v14 M5 12h14", 640, 640);
        // This stays null unless the save handler passes validation, so closing or cancelling
        // gives null.
        ManualLine? saved = null;

        // Grouping first means duplicate codes collapse to their first item instead of making
        // ToDictionary throw.
        var byCode = costs.GroupBy(c => c.Code, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        result = () => saved;
        // An edited line whose CostCode has no match leaves cost null, so the dialog opens in
        // typed-name mode.
        var cost = line == null ? null : byCode.GetValueOrDefault(line.CostCode);
        // An existing line keeps its own WBS code; a new line starts at the heading passed in by
        // the caller.
        string? chosen = line?.Wbs ?? heading;
        var chosenCode = new TextBlock { FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Brush("Accent"), VerticalAlignment = VerticalAlignment.Center };
        var chosenName = new TextBlock { Foreground = Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(10, 0, 0, 0) };
        Action refreshWbs = () =>
        {
            chosenCode.Text = chosen == null ? "— · — · — · —" : Wbs.Dotted(chosen);
            // The name lookup matches the exact code and shows empty text when the code is not in
            // the list.
            chosenName.Text = chosen == null ? "ยังไม่เลือกหัวข้อ" : wbs.FirstOrDefault(w => w.Code == chosen)?.Name ?? string.Empty;
        };
        refreshWbs();
        var browse = GlassWindow.SecondaryButton("เลือกจากต้นไม้ WBS…");
        browse.Margin = new Thickness(10, 0, 0, 0);
        // เลือกได้เฉพาะหัวข้อระดับ 3 ขึ้นไป ค้นได้ทุกระดับ
        browse.Click += (_, _) =>
        {
            // Only active codes are offered, plus the current choice even if it is inactive, so an
            // existing selection still appears in the tree. Search wraps each node in a throwaway
            // WbsCode to reuse Wbs.Matches. The last predicate allows only level 3 and deeper to
            // be picked.
            var pick = CodeTreePicker.Pick(glass.Window, "เลือกหัวข้อ WBS", "M12 5v14 M5 12h14",
                "ค้นหา: รหัส (01 02 02 / 010202 / 01.02.02) หรือชื่อหมวด",
                wbs.Where(w => w.Active || w.Code == chosen)
                    .Select(w => new TreeCode(w.Code, Wbs.Dotted(w.Code), w.Name, w.Level, Wbs.Parent(w.Code))).ToList(),
                chosen,
                (c, q) => Wbs.Matches(new WbsCode(c.Code, c.Name, "", "", true), q),
                c => c.Level >= 3);
            // A null pick means the picker was dismissed, so the previous choice is kept.
            if (pick != null)
            {
                chosen = pick;
                refreshWbs();
            }
        };
        var wbsRow = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        wbsRow.Children.Add(browse); // วาง Dock.Right ก่อน ให้รหัสและชื่อหัวข้อกินเศษที่เหลือ
        DockPanel.SetDock(chosenCode, Dock.Left);
        wbsRow.Children.Add(chosenCode);
        wbsRow.Children.Add(chosenName);

        // ตัวเลือก product จากคลัง Cost — แสดงชื่อ ราคา และหน่วยของรายการนั้น (อ่านอย่างเดียว);
        // รหัสเก็บใน ManualLine.CostCode ไม่ยัดลง Name. ไม่เลือกจากคลัง → "พิมพ์ชื่อเอง" และแก้ไขได้
        var productRow = new Button
        {
            Style = Arctic.Style("Kh.Button.Secondary"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
        };
        AutomationProperties.SetName(productRow, "Product จากคลัง Cost");
        var typed = GlassWindow.SecondaryButton("พิมพ์ชื่อเอง");
        typed.Margin = new Thickness(6, 0, 0, 0);
        // Name, unit and rates are prefilled only for a typed line (empty CostCode). For a library
        // line they start blank or "0", so switching to typed mode starts fresh.
        var name = Box(line is { CostCode.Length: 0 } ? line.Name : string.Empty, "ชื่อรายการ");
        var unit = Box(line is { CostCode.Length: 0 } ? line.Unit : string.Empty, "หน่วย");
        var mat = Box(line is { CostCode.Length: 0 } ? Num(line.MatRate) : "0", "วัสดุ/หน่วย");
        var lab = Box(line is { CostCode.Length: 0 } ? Num(line.LabRate) : "0", "แรง/หน่วย");
        // Quantity and waste apply in both modes, so any existing line prefills them.
        var qty = Box(line == null ? string.Empty : Num(line.Qty), "จำนวน");
        var waste = Box(line == null ? "0" : Num(line.WastePct), "เผื่อ %");
        var remark = Box(line?.Remark ?? string.Empty, "หมายเหตุ");
        var ownFields = new StackPanel(); // ชุดที่เจ้าของกรอก: แสดงเมื่อ cost == null เท่านั้น

        Action refreshProduct = () =>
        {
            productRow.Content = new TextBlock
            {
                Text = cost == null
                    ? "เลือกจากคลัง Cost…"
                    : $"{cost.Name}  ·  วัสดุ {cost.MatRate:#,##0.##} · แรง {cost.LabRate:#,##0.##} / {cost.Unit}",
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Exactly one of these is visible: the typed-name button while a library item is
            // selected, and the own-fields panel otherwise.
            typed.Visibility = cost == null ? Visibility.Collapsed : Visibility.Visible;
            ownFields.Visibility = cost == null ? Visibility.Visible : Visibility.Collapsed;
        };
        // The picker's callback sets the shared cost and re-renders, which swaps the visible
        // fields.
        productRow.Click += (_, _) =>
            CostPicker.Show(productRow, costs, string.Empty, null, c =>
            {
                cost = c;
                refreshProduct();
            });
        typed.Click += (_, _) => // เอาชื่อที่เลือกออก กลับมาพิมพ์เอง
        {
            cost = null;
            refreshProduct();
            // Focus moves to the name box, which the refresh just made visible.
            name.Focus();
        };

        var content = new StackPanel();
        content.Children.Add(GlassWindow.Label("หัวข้อ WBS"));
        content.Children.Add(wbsRow);

        content.Children.Add(GlassWindow.Label("Product"));
        var productPanel = new DockPanel();
        DockPanel.SetDock(typed, Dock.Right);
        productPanel.Children.Add(typed);
        productPanel.Children.Add(productRow);
        content.Children.Add(productPanel);

        ownFields.Children.Add(GlassWindow.Label("ชื่อรายการ (ไม่มีในคลัง Cost)"));
        ownFields.Children.Add(name);
        ownFields.Children.Add(Row(("หน่วย", unit), ("วัสดุ/หน่วย", mat), ("แรง/หน่วย", lab)));
        content.Children.Add(ownFields);
        content.Children.Add(Row(("จำนวน", qty), ("เผื่อ % (ค่าวัสดุ)", waste)));
        content.Children.Add(GlassWindow.Label("หมายเหตุใต้บรรทัด"));
        content.Children.Add(remark);
        var problem = GlassWindow.Note(string.Empty);
        problem.Margin = new Thickness(0, 10, 0, 0);
        content.Children.Add(problem);
        // This runs after ownFields is populated so the initial button text and visibility match
        // the starting cost.
        refreshProduct();
        glass.Body = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var ok = GlassWindow.PrimaryButton("บันทึก");
        ok.Click += (_, _) =>
        {
            // Index order is fixed: 0 quantity, 1 material rate, 2 labour rate, 3 waste percent;
            // later code relies on these positions.
            var parsed = new[] { qty, mat, lab, waste }.Select(b => Number(b.Text)).ToArray();
            // Checks run in order and the first failure wins. Rates are required only when no
            // library item is chosen. Example: with a cost selected and material "abc", validation
            // still passes because that field is hidden and ignored.
            string? error =
                chosen == null ? "เลือกหัวข้อ WBS"
                : cost == null && name.Text.Trim().Length == 0 ? "เลือก Product จากคลัง Cost หรือพิมพ์ชื่อรายการ"
                : parsed[0] == null ? "จำนวนต้องเป็นตัวเลข"
                : parsed[3] == null || cost == null && (parsed[1] == null || parsed[2] == null) ? "ราคาและเผื่อ % ต้องเป็นตัวเลข"
                : null;
            // The message is shown in the note and the dialog stays open for correction.
            if (error != null) { Parts.Problem(problem, error); return; }
            // เลือก product จากคลัง → ชื่อ/หน่วย/ราคาล็อกจาก cost
            saved = new ManualLine(
                line?.Id ?? Guid.NewGuid().ToString("N"), chosen!,
                cost?.Code ?? string.Empty, cost == null ? name.Text.Trim() : string.Empty, cost == null ? unit.Text.Trim() : string.Empty,
                parsed[0]!.Value, cost == null ? parsed[1]!.Value : 0, cost == null ? parsed[2]!.Value : 0, parsed[3]!.Value,
                remark.Text.Trim());
            // The window closes only after saved is set, so Show returns the new line.
            glass.Close();
        };
        glass.SetFooter(null, cancel, ok);
        return glass.Window;
    }

    /// <summary>
    /// Every input is created here so each one carries an automation name for screen readers and UI
    /// tests.
    /// </summary>
    private static TextBox Box(string text, string label)
    {
        var box = new TextBox { Text = text };
        AutomationProperties.SetName(box, label); // ตัวอ่านหน้าจอเห็น Name นี้
        return box;
    }

    /// <summary>แถวช่องกรอกหลายคอลัมน์กว้างเท่ากัน</summary>
    private static Grid Row(params (string Label, TextBox Box)[] fields)
    {
        var grid = new Grid();
        for (var i = 0; i < fields.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Inner edges get 6 and outer edges 0, so neighbours sit 12 apart and the row is
            // flush. Example with three fields: first (0,0,6,0), middle (6,0,6,0), last (6,0,0,0).
            var cell = new StackPanel
            {
                Margin = new Thickness(i == 0 ? 0 : 6, 0, i == fields.Length - 1 ? 0 : 6, 0),
            };
            cell.Children.Add(GlassWindow.Label(fields[i].Label));
            cell.Children.Add(fields[i].Box);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Up to six decimals with no trailing zeros or grouping: 12.50m gives "12.5" and 3m gives "3",
    /// and Number parses both back.
    /// </summary>
    private static string Num(decimal v) => v.ToString("0.######", Inv);

    /// <summary>ตัวเลขไม่ติดลบ (ทศนิยมหรือคอมม่าหลักพัน); กรอกผิด → null</summary>
    internal static decimal? Number(string text)
        => decimal.TryParse(text.Replace(",", string.Empty, StringComparison.Ordinal).Trim(),
            NumberStyles.Float, Inv, out var d) && d >= 0 ? d : null;
}
