/*
 * Builds a modal dialog for editing one BOQ type's recipe items: on/off, factor, custom formula
 * and cost product. Items whose base is a percentage of material are left out. The central recipe
 * items are the base, and existing overrides are layered on top to make an editable copy that
 * stays aligned with them by index. Every edit goes through Replace, which stores the new item and
 * rebuilds all rows through Fill. On save, each edited item is diffed against its central item and
 * only the non-empty differences are returned; cancelling leaves the result null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>หน้าแก้เฉพาะ Type — งานนี้: <c>.obtalix.db</c> ข้างไฟล์โมเดล · โมเดลอื่นไม่เห็น</summary>
public static class TypeEditWindow
{
    /// <returns>
    ///   ค่าที่เก็บ โดย<b>เป็น delta เทียบสูตร</b> — ตัดแถวที่เท่าเดิมหมดออก · กดยกเลิก = <see langword="null"/>
    ///   ค่ากลางจึงยังเดินตาม: สูตรเปลี่ยน Type ที่ไม่เคยแตะก็เปลี่ยนตาม
    /// </returns>
    public static IReadOnlyList<TypeOverride> Show(
        Window owner, BoqType type, string code, string? recipeFrom, IReadOnlyList<RecipeItem> recipe,
        IReadOnlyList<TypeOverride> current, IReadOnlyList<QuantityRule> rules, IReadOnlyList<CostItem> costs)
    {
        // Build hands back a delegate instead of a value, because the result only exists after the
        // modal ShowDialog returns.
        var window = Build(type, code, recipeFrom, recipe, current, rules, costs, out var result);
        window.Owner = owner;
        window.ShowDialog();
        return result();
    }

    internal static Window Build(
        BoqType type, string code, string? recipeFrom, IReadOnlyList<RecipeItem> recipe,
        IReadOnlyList<TypeOverride> current, IReadOnlyList<QuantityRule> rules, IReadOnlyList<CostItem> costs,
        out Func<IReadOnlyList<TypeOverride>> result)
    {
        // Costs may hold duplicate codes; the first entry for each code wins, and codes are
        // compared ordinally.
        var byCode = costs.GroupBy(c => c.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Percentage-of-material items are filtered out here. The save step iterates this same
        // list, so those items never produce overrides.
        var items = recipe.Where(i => i.Base != RecipeBase.PercentOfMaterial).ToList();
        // Each edited entry starts as the central item with its existing override applied. If the
        // override names a cost code found in byCode, that cost is also applied through WithCost.
        // An unknown code leaves the overridden item as is.
        var edited = items.Select(i =>
        {
            var o = current.FirstOrDefault(x => x.ItemId == i.Id);
            var overridden = TypeOverride.Apply(i, o);
            var cost = o?.CostCode is { } c ? byCode.GetValueOrDefault(c) : null;
            return cost is null ? overridden : Recipes.WithCost(overridden, cost);
        }).ToList();
        // Measures are computed once and reused by every row for its quantity preview.
        var measures = ModelBoq.MeasuresOf(type, rules);
        IReadOnlyList<TypeOverride>? saved = null;
        // The delegate reads saved only when it is called, so it returns null unless the save
        // button ran first.
        result = () => saved!;

        var rows = new StackPanel();
        // Rebuilds the whole list from edited: the header, then one row per item. If there are no
        // items, a hint replaces the rows.
        void Fill()
        {
            rows.Children.Clear();
            rows.Children.Add(Header());
            for (var index = 0; index < items.Count; index++) rows.Children.Add(Row(index));
            if (items.Count == 0)
                rows.Children.Add(new TextBlock { Text = "สูตรของรหัสนี้ยังไม่มีรายการ — ตั้งในหน้า สูตร ก่อน", Foreground = Arctic.Brush("Muted"), Margin = new Thickness(12) });
        }

        // The handlers in this row capture the item snapshot taken here. That works only because
        // every Replace rebuilds the rows, so each new row captures the latest state.
        FrameworkElement Row(int index)
        {
            var central = items[index];                              // สูตรส่วนกลางเป็นฐาน
            var item = edited[index];                                // แล้วซ้อนที่ตารางนี้
            // A row counts as type-specific when the diff against its central item is non-empty.
            // The result drives the tag, the revert button and the row background.
            bool own() => !TypeOverride.Of(type.TypeKey, central, item).IsEmpty;   // ต่างจากส่วนกลาง = แก้เฉพาะ Type
            var grid = Columns();

            var on = new CheckBox { IsChecked = item.On, HorizontalAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetName(on, "ใช้ " + central.Name);
            on.Click += (_, _) => Replace(index, item with { On = on.IsChecked == true });
            Place(grid, 0, on);

            var status = new WrapPanel { Margin = new Thickness(6, 0, 6, 0) };
            status.Children.Add(new TextBlock { Text = central.Name, VerticalAlignment = VerticalAlignment.Center, Foreground = Arctic.Brush(item.On ? "Text" : "Muted") });
            if (own()) status.Children.Add(Tag("แก้เฉพาะ Type"));
            Place(grid, 1, status);

            // The factor box is disabled for custom items.
            var factor = new TextBox
            {
                Text = item.Factor.ToString("0.######", Inv),
                IsEnabled = !item.Custom,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(4, 0, 4, 0),
            };
            AutomationProperties.SetName(factor, "ตัวคูณ " + central.Name);
            factor.ToolTip = Recipes.Label(item.Base) + " × ตัวคูณ";
            Commit(factor, () =>
            {
                // Commas are stripped before parsing, so "1,250.5" becomes 1250.5. Negative or
                // unparseable input rejects the edit and restores the current factor text.
                if (decimal.TryParse(factor.Text.Replace(",", string.Empty, StringComparison.Ordinal).Trim(), NumberStyles.Float, Inv, out var value) && value >= 0)
                    Replace(index, item with { Factor = value });
                else
                    factor.Text = item.Factor.ToString("0.######", Inv);
            });
            Place(grid, 2, factor);

            var formula = new TextBox { Text = item.Formula, Margin = new Thickness(4, 0, 4, 0), FontFamily = new FontFamily("Consolas") };
            AutomationProperties.SetName(formula, "สูตรเอง " + central.Name);
            formula.ToolTip = "ว่าง = ฐาน × ตัวคูณ · เขียนเองได้ เช่น VOLUME * 120 หรือ LENGTH / 0.15";
            // The formula is stored trimmed; per the tooltip, an empty formula falls back to base
            // × factor.
            Commit(formula, () => Replace(index, item with { Formula = formula.Text.Trim() }));
            Place(grid, 3, formula);

            // A null quantity means the formula could not be evaluated. It shows a warning only
            // while the item is on.
            var quantity = Recipes.QuantityOf(item, measures, type.Values);
            var used = new TextBlock
            {
                Text = item.On ? quantity is { } q ? q.ToString("#,##0.##") + " " + item.Unit : "สูตรใช้ไม่ได้" : "ไม่ใช้",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(4, 0, 8, 0),
                Foreground = Arctic.Brush(quantity is null && item.On ? "Warning" : "Muted"),
            };
            Place(grid, 4, used);

            var cost = byCode.GetValueOrDefault(item.CostCode);
            var product = new Button
            {
                Style = Arctic.Style("Kh.Button.Secondary"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(2, 0, 2, 0),
                Content = new TextBlock { Text = cost?.Name ?? "เลือกจากคลัง Cost…", TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 },
                ToolTip = cost is null ? "เปลี่ยน Product เฉพาะ Type นี้"
                    : cost.Name + "\nวัสดุ " + cost.MatRate.ToString("#,##0.##") + " · แรง " + cost.LabRate.ToString("#,##0.##") + " / " + cost.Unit,
            };
            AutomationProperties.SetName(product, "Product " + central.Name);
            // Picking the central product restores the central CostCode, Base and Unit, so those
            // fields drop out of the diff. Any other product goes through WithCost.
            product.Click += (_, _) => CostPicker.Show(product, costs, Recipes.SectionOf(item.CostCode), null, child => Replace(index, child.Code == central.CostCode
                ? item with { CostCode = central.CostCode, Base = central.Base, Unit = central.Unit }   // กลับหา Product เดิม → ตัดทิ้ง
                : Recipes.WithCost(item, child)));
            Place(grid, 5, product);

            // The per-row revert button exists only for rows that differ from the central recipe.
            if (own())
            {
                var provision = GlassWindow.SecondaryButton("คืนตามสูตร", false);
                provision.Padding = new Thickness(6, 2, 6, 2);
                provision.MinWidth = 0;
                provision.Margin = new Thickness(4, 0, 0, 0);
                // Reverting replaces the whole item with the central one, which clears every field
                // of this row's override at once.
                provision.Click += (_, _) => Replace(index, central);
                Place(grid, 6, provision);
            }

            return new Border
            {
                BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6),
                Background = own() ? Arctic.Brush("WarningSoft") : Brushes.Transparent,
                Child = grid,
            };
        }

        // Every change triggers a full rebuild, so the old text boxes and their handlers are
        // discarded each time.
        void Replace(int index, RecipeItem item) { edited[index] = item; Fill(); }

        var glass = new GlassWindow("แก้เฉพาะ Type — " + type.TypeName, type.FamilyName + " · " + type.Count.ToString("N0") + " ชิ้น · สูตร " + (recipeFrom ?? code) + " ไม่ถูกแก้ · เก็บในไฟล์ .obtalix.db ข้างโมเดล", "M6 3h9l4 4v14H6z M14 3v5h5 M9 12h2 M13 12h3 M9 16h2 M13 16h3", 1180, 620);
        glass.Body = new Border
        {
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Child = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        var note = GlassWindow.Note("ติ๊ก ใช้ · ตัวคูณ หรือเขียนสูตรเอง · เปลี่ยน Product — ใช้กับ Type นี้เท่านั้น");
        note.VerticalAlignment = VerticalAlignment.Center;
        var revert = GlassWindow.SecondaryButton("คืนตามสูตรทั้งหมด");
        // Resets every edited entry to its central item, then rebuilds once.
        revert.Click += (_, _) => { for (var index = 0; index < items.Count; index++) edited[index] = items[index]; Fill(); };
        var ok = GlassWindow.PrimaryButton("บันทึก");
        // ล้างโฟกัสก่อน → ช่องที่ยังแก้ค้างจะ commit ค่าก่อนเก็บผล
        ok.Click += (_, _) => { Keyboard.ClearFocus(); saved = items.Select((c, i) => TypeOverride.Of(type.TypeKey, c, edited[i])).Where(o => !o.IsEmpty).ToList(); glass.Close(); };
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", true);
        cancel.Click += (_, _) => glass.Close();
        glass.SetFooter(note, [revert, cancel, ok]);
        // The rows are filled before the window is returned, so they exist when it opens.
        Fill();
        return glass.Window;
    }

    /// <summary>
    /// There is one width per column, in header order. A negative width marks the star column,
    /// which takes the remaining space.
    /// </summary>
    private static readonly double[] Widths = [44, -1, 90, 170, 130, 250, 96];
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static Grid Columns()
    {
        var grid = new Grid();
        foreach (var width in Widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });
        return grid;
    }

    private static void Place(Grid grid, int column, FrameworkElement element)
    {
        Grid.SetColumn(element, column);
        element.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(element);
    }

    private static FrameworkElement Header()
    {
        var grid = Columns();
        // There are seven titles to match the seven widths. The last one is blank because that
        // column holds the revert button.
        var titles = new[] { "ใช้", "รายการ", "ตัวคูณ", "สูตรเอง", "ปริมาณของ Type", "Product (Cost)", "" };
        for (var i = 0; i < titles.Length; i++)
            Place(grid, i, new TextBlock
            {
                Text = titles[i],
                FontSize = 12,
                Foreground = Brushes.White,
                Margin = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = i == 0 ? HorizontalAlignment.Center : i == 4 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            });
        return new Border { Background = Arctic.Brush("Accent"), CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 7, 0, 7), Child = grid };
    }

    /// <summary>
    /// Draws the small warning-coloured badge used to mark a row as type-specific.
    /// </summary>
    private static Border Tag(string text) => new()
    {
        Background = Arctic.Brush("WarningSoft"),
        BorderBrush = Arctic.Brush("Warning"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 1, 6, 2),
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Warning") },
    };

    /// <summary>บันทึกเมื่อออกจากช่องหรือกด Enter — และเฉพาะเมื่อข้อความต่างจากครั้งก่อน</summary>
    private static void Commit(TextBox box, Action apply)
    {
        // last starts as the text at hookup time. Rows are rebuilt after each applied change, so
        // new boxes start from fresh text.
        var last = box.Text;
        void Apply()
        {
            if (box.Text == last) return;
            last = box.Text;
            apply();
        }

        box.LostKeyboardFocus += (_, _) => Apply();
        // Enter is marked handled so the key press goes no further before the edit is applied.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Apply(); } };
    }
}
