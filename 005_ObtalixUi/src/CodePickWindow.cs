/*
 * Shows a modal dialog that lists an assembly's recipe items, each with a check box to use or skip
 * it in this project, and returns an Outcome. Show first builds a lookup of cost items by code,
 * the starting set of used item ids, and a per-item preview of product lines, all computed once.
 * The local Render rebuilds every row and the footer total from the shared used set whenever a box
 * is clicked or the back button resets it. Save returns picks built from that set, and the library
 * button returns with OpenLibrary set and no picks.
 */
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Library;
using Bm = System.Windows.Media.Brushes;
using Obtalix.Ui.Theme;
using Sw = System.Windows;
using Swc = System.Windows.Controls;
using Swm = System.Windows.Media;

namespace Obtalix.Ui;

/// <summary>รายการประกอบของรหัส — ติ๊ก ใช้ / ไม่ใช้ ได้ในโครงการนี้ ไม่แตะคลัง พิมพ์สูตรไม่ได้ (สูตรกลางแก้ผ่านคลัง)</summary>
public static class CodePickWindow
{
    /// <summary>
    /// Saved stays null unless the save button closed the dialog, and OpenLibrary is true only when
    /// the library button closed it.
    /// </summary>
    public sealed record Outcome(IReadOnlyList<CodePick>? Saved, bool OpenLibrary);

    /// <summary>
    /// Seven column widths in pixels, shared by the header and every row; a negative entry becomes
    /// a star column that takes the remaining width, here the name column.
    /// </summary>
    private static readonly double[] Widths = { 52, 150, -1, 190, 60, 140, 120 };

    public static Outcome Show(Sw.Window? owner, BoqAssembly assembly, string? recipeFrom, IReadOnlyList<RecipeItem> recipe,
        IReadOnlyList<CodePick> current, IReadOnlyList<QuantityRule> rules, IReadOnlyList<CostItem> costs,
        IReadOnlyList<TypeOverride> overrides, QuantityKind? primary)
    {
        // Total piece count across all types, shown in the subtitle next to the type count.
        int pieces = assembly.Types.Sum(t => t.Count);
        var glass = new GlassWindow($"{assembly.Code} {assembly.Name} — เลือกรายการประกอบ",
            $"เฉพาะโครงการนี้ (เก็บในไฟล์ .obtalix.db) · คลังกลางไม่เปลี่ยน · สูตร {recipeFrom ?? assembly.Code} · {pieces:N0} ชิ้น ({assembly.Types.Count:N0} Type)",
            "M6 3h9l4 4v14H6z M14 3v5h5 M9 12h2 M13 12h3 M9 16h2 M13 16h3", 1120, 640);
        glass.Window.Owner = owner;
        // Cost items keyed by code; if codes repeat, the first item wins, so duplicates don't make
        // ToDictionary throw.
        var byCode = costs.GroupBy(c => c.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Starting selection: the items that are on after the project's current picks are applied
        // to the recipe.
        var used = CodePick.Apply(recipe, current).Where(i => i.On).Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // Recipe ids must be unique or ToDictionary throws; percent-of-material items get an empty
        // preview because their value depends on other items' material cost.
        var preview = recipe.ToDictionary(i => i.Id, i => i.Base == RecipeBase.PercentOfMaterial
            ? (IReadOnlyList<BoqProductLine>)Array.Empty<BoqProductLine>()
            : ModelBoq.LinesOf(assembly.Types, i, rules, costs, overrides, primary));
        // Returned unchanged when the window is closed any other way than save or library.
        var outcome = new Outcome(null, false);

        var rows = new Swc.StackPanel();
        var summary = GlassWindow.Note(string.Empty);
        summary.VerticalAlignment = Sw.VerticalAlignment.Center;

        // Clears and recreates every row, so any element built in Item lives only until the next
        // click.
        void Render()
        {
            rows.Children.Clear();
            rows.Children.Add(Header());
            foreach (var item in recipe) rows.Children.Add(Item(item));
            if (recipe.Count == 0) rows.Children.Add(new Swc.TextBlock { Text = "รหัสนี้ยังไม่มีรายการประกอบ — กด แก้สูตรในคลัง",
                Foreground = Arctic.Brush("Muted"), Margin = new Sw.Thickness(12) });
            // Material base: the Mat money of every line of the checked items; percent items add
            // nothing because their preview is empty.
            decimal material = recipe.Where(i => used.Contains(i.Id)).SelectMany(i => preview[i.Id]).Sum(l => l.Money.Mat);
            // Example: checked items totalling 1,000 and 500 with 800 material, plus a checked 5%
            // item, give 1,500 + 800 × 5 / 100 = 1,540.
            decimal plus = recipe.Where(i => used.Contains(i.Id))
                .Sum(i => i.Base == RecipeBase.PercentOfMaterial ? material * i.Factor / 100 : preview[i.Id].Sum(l => l.Money.Total));
            summary.Text = $"ติ๊กแล้ว {used.Count:N0} จาก {recipe.Count:N0} · รวม {plus:#,##0.00} บาท";
        }
        Sw.FrameworkElement Item(RecipeItem item)
        {
            bool on = used.Contains(item.Id);
            // True when the project choice differs from the library default item.On; it drives the
            // warning tag and the row background.
            bool changed = on != item.On;
            var grid = Columns();
            var box = new Swc.CheckBox { IsChecked = on, HorizontalAlignment = Sw.HorizontalAlignment.Center };
            Sw.Automation.AutomationProperties.SetName(box, $"ใช้ {item.Name}");
            // Updates the shared set and then rerenders, which replaces this check box with a new
            // one.
            box.Click += (_, _) => { if (box.IsChecked == true) used.Add(item.Id); else used.Remove(item.Id); Render(); };
            Place(grid, 0, box);
            var fore = Arctic.Brush(on ? "Text" : "Muted");
            // Null when the cost code is not in costs; the name then falls back to the recipe
            // item's name.
            var code = byCode.GetValueOrDefault(item.CostCode);
            // An empty cost code leaves the code cell blank instead of building a line code.
            Place(grid, 1, new Swc.TextBlock { Text = item.CostCode.Length > 0 ? Recipes.LineCode(assembly.Code, item.CostCode) : string.Empty,
                FontFamily = new Swm.FontFamily("Consolas"), FontSize = 12, Foreground = Arctic.Brush(on ? "Accent" : "Muted"), Margin = new Sw.Thickness(4, 0, 4, 0) });
            var stack = new Swc.StackPanel();
            stack.Children.Add(new Swc.TextBlock { Text = code?.Name ?? item.Name, Foreground = fore, TextTrimming = Sw.TextTrimming.CharacterEllipsis });
            if (item.Remark.Length > 0)
                stack.Children.Add(new Swc.TextBlock { Text = item.Remark, FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
                    TextTrimming = Sw.TextTrimming.CharacterEllipsis });
            var nameCell = new Swc.WrapPanel { Margin = new Sw.Thickness(4, 0, 6, 0) };
            nameCell.Children.Add(stack);
            if (changed) nameCell.Children.Add(Tag(on ? "ต่างจากคลัง · เพิ่ม" : "ต่างจากคลัง · เอาออก"));
            nameCell.ToolTip = code?.Name ?? item.Name;
            Place(grid, 2, nameCell);
            // Percent items show their factor as a percentage; other items show the custom formula
            // text, or the base label times the factor.
            string formula = item.Base != RecipeBase.PercentOfMaterial
                ? (item.Custom ? item.Formula : $"{Recipes.Label(item.Base)} × {item.Factor:0.######}")
                : $"{item.Factor:0.##}% ของค่าวัสดุ";
            Place(grid, 3, new Swc.Border { Background = Arctic.Brush("Ground"), CornerRadius = new Sw.CornerRadius(4), Padding = new Sw.Thickness(6, 1, 6, 2),
                HorizontalAlignment = Sw.HorizontalAlignment.Left,
                Child = new Swc.TextBlock { Text = formula, FontFamily = new Swm.FontFamily("Consolas"), FontSize = 12, Foreground = fore, TextTrimming = Sw.TextTrimming.CharacterEllipsis } });
            Place(grid, 4, new Swc.TextBlock { Text = item.WastePct > 0 ? $"{item.WastePct:0.##}%" : "—",
                Foreground = fore, Margin = new Sw.Thickness(4, 0, 4, 0) });
            var lines = preview[item.Id];
            // One line shows its quantity and unit; the middle branch can only be reached with
            // zero lines, showing a dash for percent items and a no-quantity note for the rest;
            // more lines show a line count.
            string qtyText = lines.Count == 1 ? $"{lines[0].ShownQty:#,##0.##} {lines[0].Unit}"
                : lines.Count <= 1 ? (item.Base == RecipeBase.PercentOfMaterial ? "—" : "ไม่มีปริมาณ") : $"{lines.Count:N0} บรรทัด";
            Place(grid, 5, new Swc.TextBlock { Text = qtyText, Foreground = fore,
                HorizontalAlignment = Sw.HorizontalAlignment.Right, Margin = new Sw.Thickness(4, 0, 8, 0) });
            // Row money sums the preview lines whether or not the item is checked; a dash appears
            // when there are no lines, including for every percent item.
            string moneyText = lines.Count > 0 ? lines.Sum(l => l.Money.Total).ToString("#,##0.00") : "—";
            Place(grid, 6, new Swc.TextBlock { Text = moneyText, Foreground = fore,
                HorizontalAlignment = Sw.HorizontalAlignment.Right, Margin = new Sw.Thickness(4, 0, 10, 0) });
            return new Swc.Border
            {
                BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Sw.Thickness(0, 0, 0, 1), Padding = new Sw.Thickness(0, 6, 0, 6),
                Background = changed ? Arctic.Brush("WarningSoft") : Bm.Transparent, Child = grid,
            };
        }

        Render();
        glass.Body = new Swc.Border
        {
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Sw.Thickness(1), CornerRadius = new Sw.CornerRadius(10), Padding = new Sw.Thickness(6),
            Child = new Swc.ScrollViewer { Content = rows, VerticalScrollBarVisibility = Swc.ScrollBarVisibility.Auto },
        };
        var back = GlassWindow.SecondaryButton("กลับไปตามคลัง", false);
        back.ToolTip = "ติ๊กตามช่อง ใช้ ในคลัง Assembly Code (ยังไม่บันทึกจนกด บันทึก)";
        back.Click += (_, _) =>
        {
            // Resets to the library defaults by replacing the captured set, which the click
            // handlers, Render and save all read through the same variable.
            used = recipe.Where(i => i.On).Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
            Render();
        };
        var library = GlassWindow.SecondaryButton("แก้สูตรในคลัง", false);
        library.ToolTip = $"เปิดคลัง Assembly Code ที่ {assembly.Code} — แก้สูตรกลาง มีผลทุกโครงการ (ติ๊กที่ยังไม่บันทึกในหน้านี้จะไม่ถูกเก็บ)";
        // Closing here drops any unsaved ticks, as the tooltip warns.
        library.Click += (_, _) => { outcome = new Outcome(null, true); glass.Close(); };
        var save = GlassWindow.PrimaryButton("บันทึก");
        // Builds the project picks from the current set for this assembly code.
        save.Click += (_, _) => { outcome = new Outcome(CodePick.Of(assembly.Code, recipe, used), false); glass.Close(); };
        glass.SetFooter(summary, new[] { back, library, save });
        // Blocks until the window closes, so the outcome read below is whichever button handler
        // ran last.
        glass.Window.ShowDialog();
        return outcome;
    }

    /// <summary>
    /// A fresh grid per row with identical widths, so columns in separate grids still line up.
    /// </summary>
    private static Swc.Grid Columns()
    {
        var g = new Swc.Grid();
        foreach (double w in Widths) g.ColumnDefinitions.Add(new Swc.ColumnDefinition
            { Width = w < 0 ? new Sw.GridLength(1, Sw.GridUnitType.Star) : new Sw.GridLength(w) });
        return g;
    }

    /// <summary>
    /// Assigns the column and centres the element vertically before adding it to the grid.
    /// </summary>
    private static void Place(Swc.Grid grid, int column, Sw.FrameworkElement element)
    {
        Swc.Grid.SetColumn(element, column);
        element.VerticalAlignment = Sw.VerticalAlignment.Center;
        grid.Children.Add(element);
    }

    private static Sw.FrameworkElement Header()
    {
        var grid = Columns();
        string[] heads = { "ใช้", "รหัส", "Product", "สูตร", "เผื่อ", "ปริมาณ", "เงิน" };
        // The check column is centred and the quantity and money heads are right-aligned to match
        // the row cells beneath them.
        for (int i = 0; i < heads.Length; i++)
            Place(grid, i, new Swc.TextBlock { Text = heads[i], FontSize = 12, Foreground = Bm.White,
                Margin = new Sw.Thickness(6, 0, 10, 0),
                HorizontalAlignment = i switch { 0 => Sw.HorizontalAlignment.Center, >= 5 and <= 6 => Sw.HorizontalAlignment.Right, _ => Sw.HorizontalAlignment.Left } });
        return new Swc.Border { Background = Arctic.Brush("Accent"), CornerRadius = new Sw.CornerRadius(8), Padding = new Sw.Thickness(0, 7, 0, 7), Child = grid };
    }

    /// <summary>
    /// Warning-styled label placed after a name whose pick differs from the library.
    /// </summary>
    private static Swc.Border Tag(string text) => new()
    {
        Background = Arctic.Brush("WarningSoft"), BorderBrush = Arctic.Brush("Warning"), BorderThickness = new Sw.Thickness(1),
        CornerRadius = new Sw.CornerRadius(4), Padding = new Sw.Thickness(6, 1, 6, 2), Margin = new Sw.Thickness(8, 0, 0, 0),
        VerticalAlignment = Sw.VerticalAlignment.Center,
        Child = new Swc.TextBlock { Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Warning") },
    };
}
