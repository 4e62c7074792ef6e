/*
 * Builds a modal dialog where the user either defines a new calculated quantity for one scan
 * category (name, unit and formula) or picks one of the category's existing addable rules. Ask
 * takes the owner's window handle, calls Build, shows the dialog modally, and then reads the
 * outcome through the delegate that Build hands back. That delegate reads the local `chosen`. The
 * existing-rule buttons and the OK button write to it, while Cancel and closing the window leave
 * it null. The formula is checked with QuantityRules.Calculated on every edit, and checked again
 * when OK is pressed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;
using Measure = Obtalix.Core.Estimate.Readiness.Measure;

namespace Obtalix.Ui;

/// <summary>
/// Code in this file sets exactly one of the two fields: Added for a new rule, SwitchOn for an
/// existing rule's code. A cancelled dialog yields null instead of a record.
/// </summary>
public sealed record CalculatedChoice(QuantityRule? Added, string? SwitchOn);

/// <summary>
/// หน้าต่างเพิ่มค่าคำนวณของหมวด — ตั้งชื่อ หน่วย และสูตร
/// หรือเปิดค่าที่มีอยู่แล้ว
/// </summary>
public static class CalculatedValueWindow
{
    /// <summary>
    /// This entry appears in the unit dropdown as a choice. Ask turns it into an empty string, so
    /// it must never be passed on as a real unit.
    /// </summary>
    const string NoUnit = "(ไม่มีหน่วย)";

    public static CalculatedChoice? Ask(Window owner, ScanCategoryInfo category, IReadOnlyList<QuantityRule> all)
    {
        var window = Build(new WindowInteropHelper(owner).Handle, category, all, out var result);
        window.Owner = owner;
        window.ShowDialog();
        return result();
    }

    /// <summary>
    /// Returns the window without showing it. The result delegate reads `chosen` at the moment it
    /// is called, so calling it before the dialog closes gives null.
    /// </summary>
    internal static Window Build(nint owner, ScanCategoryInfo category, IReadOnlyList<QuantityRule> all,
        out Func<CalculatedChoice?> result)
    {
        CalculatedChoice? chosen = null;
        var glass = new Theme.GlassWindow("เพิ่มค่าคำนวณ", category.Label + " · ตั้งชื่อ หน่วย และสูตร แบบ Calculated Value ของ Revit",
            "M4 9l8-4 8 4v8l-8 4-8-4z M4 9l8 4 8-4 M12 13v8 M3 19l7 3.5 M21 11v6", 600, 470, owner, false);
        glass.Window.ResizeMode = ResizeMode.NoResize;
        result = () => chosen;

        var name = Theme.Kit.Field("", 140);
        // A width of NaN lets the field stretch to the row instead of staying at the fixed width.
        name.Width = double.NaN;
        AutomationProperties.SetName(name, "ชื่อ");

        // หน่วยเลือกได้ ค่าเริ่มต้นตามชนิดการวัดของหมวด
        var unit = Theme.Kit.Dropdown(Units, category.Measure switch
        {
            Measure.Length => "m",
            Measure.Area => "m²",
            Measure.Volume => "m³",
            _ => "ชุด",
        }, 160);
        unit.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(unit, "หน่วย");

        var formula = Theme.Kit.Field("", 140);
        formula.Width = double.NaN;
        formula.FontFamily = new FontFamily("Consolas");
        AutomationProperties.SetName(formula, "สูตร");
        var check = new TextBlock
        {
            FontSize = 12,
            // เว้นซ้าย 90 ให้ตรงคอลัมน์เดียวกับช่องสูตร
            Margin = new Thickness(90, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };

        // ปุ่ม … เลือกค่าจากตัวแปรของโมเดลและปริมาณในหมวดนี้เอง — ไม่ผสมปริมาณข้ามหมวด
        var pick = Theme.Kit.Secondary("…", false);
        pick.ToolTip = "เลือกค่าใส่ในสูตร";
        pick.MinWidth = 0;
        pick.Padding = new Thickness(12, 0, 12, 0);
        AutomationProperties.SetName(pick, "เลือกค่าใส่ในสูตร");
        pick.Margin = new Thickness(6, 0, 0, 0);
        // The menu is anchored to the … button and opened from its Click handler below, rather
        // than by right-click.
        var menu = new ContextMenu { PlacementTarget = pick };
        menu.Items.Add(new MenuItem { Header = "ค่าจากโมเดล", IsEnabled = false });
        foreach (var variable in QuantityRules.RawVariables(category.Key))
            menu.Items.Add(Token(variable.Name, $"{variable.Name} — {variable.Meaning} ({variable.Unit})"));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "ปริมาณในหมวดนี้", IsEnabled = false });
        // The comparison ignores case, so a rule variable that differs from a model variable only
        // in case is treated as a duplicate and left out.
        var raw = QuantityRules.RawVariables(category.Key).Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ปริมาณของหมวดนี้ที่ไม่ซ้ำกับค่าจากโมเดล
        foreach (var rule in all.Where(r => r.Category == category.Key && !raw.Contains(r.Variable)))
            menu.Items.Add(Token(rule.Variable, rule.Variable + " — " + rule.Label));

        // เลือกแล้วแทรกตรงที่เคอร์เซอร์อยู่
        MenuItem Token(string variable, string header)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) =>
            {
                // Example: text "A" with the caret at 1 inserts " B", giving "A B" with the caret
                // at 3. No space is added at position 0 or after an existing space.
                var at = formula.CaretIndex;
                var piece = (at > 0 && formula.Text[at - 1] != ' ' ? " " : "") + variable;
                formula.Text = formula.Text.Insert(at, piece);
                formula.CaretIndex = at + piece.Length;
                formula.Focus();
            };
            return item;
        }
        pick.Click += (_, _) => menu.IsOpen = true;

        (QuantityRule? Rule, string? Problem) Ask() => QuantityRules.Calculated(
            category.Key, name.Text, unit.SelectedItem is string u && u != NoUnit ? u : string.Empty, formula.Text, all);

        // ตรวจสูตรทันทีที่พิมพ์
        formula.TextChanged += (_, _) => Observe();
        void Observe()
        {
            // An empty formula shows usage hints in the muted colour instead of a validation
            // result.
            if (formula.Text.Trim().Length == 0)
            {
                check.Text = "เช่น NET_AREA * 2 · กด … เพื่อเลือกค่า · ใช้ + − × ÷ ( ) MIN MAX ROUND IF ได้";
                check.Foreground = Theme.Arctic.Brush("Muted");
                return;
            }
            var (_, problem) = Ask();
            // The problem asking for a name counts as a pass here, so a formula typed before the
            // name shows as valid. The OK handler still needs a non-null rule before it closes.
            check.Text = problem is null or "ใส่ชื่อปริมาณ" ? "✓ สูตรใช้ได้" : problem;
            check.Foreground = Theme.Arctic.Brush(problem is null or "ใส่ชื่อปริมาณ" ? "Success" : "Danger");
        }

        // The DockPanel fills its last child, so `formula` takes the width that the right-docked
        // button leaves.
        DockPanel.SetDock(pick, Dock.Right);
        var editor = new StackPanel
        {
            Children =
            {
                Theme.Kit.Inline("ชื่อ", name, 90),
                Spaced(Theme.Kit.Inline("หน่วย", unit, 90)),
                Spaced(Theme.Kit.Inline("สูตร", new DockPanel
                {
                    Children = { pick, formula },
                }, 90)),
                check,
            },
        };

        // หรือเปิดค่าที่มีอยู่แล้วของหมวดนี้
        var addable = QuantityRules.Addable(all, category.Key);
        // The whole "open existing" section is added only when the category has addable rules.
        if (addable.Count > 0)
        {
            editor.Children.Add(new TextBlock
            {
                Text = "หรือเปิดค่าที่มีอยู่แล้ว", FontSize = 12, Foreground = Theme.Arctic.Brush("Muted"),
                Margin = new Thickness(0, 18, 0, 6),
            });
            var wrap = new WrapPanel();
            foreach (var rule in addable)
            {
                var code = rule.Code;
                // Rules of kind Other get an extra suffix on their button label.
                var button = Theme.Kit.Secondary(rule.Kind == QuantityKind.Other ? rule.Label + " · ค่าช่วย" : rule.Label, false);
                button.Margin = new Thickness(0, 0, 6, 6);
                button.ToolTip = "= " + rule.Formula;
                // Picking an existing rule closes the dialog at once, with only SwitchOn set.
                button.Click += (_, _) => { chosen = new CalculatedChoice(null, code); glass.Close(); };
                wrap.Children.Add(button);
            }
            editor.Children.Add(wrap);
        }

        glass.Body = editor;
        var status = Theme.GlassWindow.Note(string.Empty);
        var secondary = Theme.GlassWindow.SecondaryButton("ยกเลิก", true);
        secondary.Click += (_, _) => glass.Close();
        var primary = Theme.GlassWindow.PrimaryButton("ตกลง");
        // Marking the button as default lets Enter trigger OK.
        primary.IsDefault = true;
        primary.Click += (_, _) =>
        {
            var (rule, problem) = Ask();
            // The dialog stays open. The status line shows the problem, or a default message when
            // no problem text was returned.
            if (rule is null) { Theme.Parts.Problem(status, problem ?? "ใส่สูตร"); return; }
            chosen = new CalculatedChoice(rule, null);
            glass.Close();
        };
        glass.SetFooter(status, secondary, primary);
        // Run once so the empty-formula hint shows before any typing, since TextChanged has not
        // fired yet.
        Observe();
        glass.Window.Loaded += (_, _) => name.Focus();
        return glass.Window;
    }

    // เว้นระยะบนระหว่างแถว
    static FrameworkElement Spaced(FrameworkElement row)
    {
        // Any margin the row already had is replaced, not added to.
        row.Margin = new Thickness(0, 10, 0, 0);
        return row;
    }

    /// <summary>
    /// This is the dropdown order, with the no-unit entry last.
    /// </summary>
    static readonly string[] Units = ["m", "m²", "m³", "ชุด", "ชิ้น", "จุด", "ตัว", "เส้น", "แผ่น", "kg", NoUnit];
}
