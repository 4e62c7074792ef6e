/*
 * Builds the assembly-code rows of the estimate library and the dialog that adds, edits or
 * duplicates a code. AssemblyCodeLine lays out one tree row in a ResizableColumns grid: an expand
 * caret, the code, the name, a count of the code's own recipe lines or a marker that it follows
 * its category, and the unit. AssemblyCodeEditor builds a GlassWindow and hands its controls to a
 * CodeDialog object whose handlers do the work. It shows the window modally, then returns what
 * that object saved and passes out the chosen Primary. DuplicateAssemblyCode opens that editor as
 * an add prefilled from a source code, then stores the new code, its Primary and the source's
 * resolved recipe.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Ui.Theme;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using LineSegment = System.Windows.Media.LineSegment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace Obtalix.Ui;

public static partial class EstimateLibraryWindows
{
    // ------------------------------------------------------------------ assembly code

    private static FrameworkElement AssemblyCodeLine(UniFormatRow row, ResizableColumns cols, RecipeDraft? draft, Action toggle, Action? duplicate = null)
    {
        // Small builds the muted, trimmed text used for the secondary cells: the category-template
        // marker and the unit.
        TextBlock Small(string text) => new()
        {
            Text = text,
            Foreground = Arctic.Brush("Muted"),
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 0, 0),
        };

        var c = row.Item;
        var grid = cols.Grid();
        grid.Tag = c.Code;

        // Each tree level indents the code cell by 18 px, so a depth-2 row starts 36 px in.
        var code = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(row.Depth * 18, 0, 0, 0) };
        // Only rows with children get a caret. Its icon and automation name follow Expanded, and a
        // click only calls toggle; the row does not change its own state.
        if (row.HasChildren)
        {
            var caret = new Button
            {
                Style = Arctic.Style("Kh.Button.Icon"), Width = 24, Height = 24,
                Content = Icons.Shape(row.Expanded ? "M6 9l6 6 6-6" : "M9 6l6 6-6 6", 13, Arctic.Brush("Muted"), 1.6),
            };
            AutomationProperties.SetName(caret, row.Expanded ? "ยุบ" : "กาง");
            caret.Click += (_, _) => toggle();
            code.Children.Add(caret);
        }
        else
        {
            // A blank 24-wide element stands in for the caret, so leaf codes line up with their
            // siblings' code text.
            code.Children.Add(new FrameworkElement { Width = 24 });
        }
        // Inactive codes are drawn in the Disabled brush here, in the title and in the name suffix
        // below.
        code.Children.Add(new TextBlock
        {
            Text = c.Code, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
            Foreground = c.Active ? Arctic.Brush("Accent") : Arctic.Brush("Disabled"),
        });
        Cell(grid, 0, code);

        var title = new DockPanel();
        // The clone button is docked right and added before the title text, so the DockPanel's
        // last child, the text, fills the space that remains.
        if (duplicate != null)
        {
            var clone = new Button
            {
                Style = Arctic.Style("Kh.Button.Icon"), Width = 26, Height = 24, Margin = new Thickness(6, 0, 4, 0),
                // สองแผ่นซ้อนกัน ไม่ใช่สี่เหลี่ยมในลูกศร
                Content = Icons.Shape(
                    "M9 9h11v11H9z M5 15H4V4h11v1", 14,
                    Arctic.Brush("Accent"), 1.6),
                ToolTip = $"Duplicate {c.Code} เป็นรหัสใหม่ (หัวรหัส + รายการประกอบ)",
            };
            AutomationProperties.SetName(clone, $"Duplicate {c.Code}");
            // Without this the click would also select the row.
            clone.Click += (_, e) =>
            {
                e.Handled = true;
                duplicate();
            };
            DockPanel.SetDock(clone, Dock.Right);
            title.Children.Add(clone);
        }
        title.Children.Add(new TextBlock
        {
            Text = c.NameTh + (c.Active ? "" : "  (เลิกใช้)"),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = row.Depth == 0 ? FontWeights.Medium : FontWeights.Light,
            Foreground = c.Active ? Arctic.Brush("Text") : Arctic.Brush("Disabled"),
        });
        Cell(grid, 1, title);

        // say counts the lines the draft holds under this code itself; with no draft it is 0 and
        // no badge is shown. For example, 3 own lines give a badge reading "3".
        var say = draft?.Own(c.Code).Count ?? 0;
        if (say > 0)
        {
            Cell(grid, 2, new Border
            {
                Background = Arctic.Brush("Soft"), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(8, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = $"รายการประกอบของตัวเอง {say} รายการ",
                Child = new TextBlock { Text = say.ToString(CultureInfo.InvariantCulture), FontSize = 11.5, Foreground = Arctic.Brush("Accent") },
            });
        }
        else if (draft != null && c.Level >= 2 && Recipes.Resolve(c.Code, draft.All).Item1 != null)
        {
            // Reached only when the code has no own lines, sits at level 2 or deeper, and
            // Recipes.Resolve over the draft gives a non-null first result. Codes at levels 0–1,
            // or codes for which nothing resolves, leave column 2 empty.
            Cell(grid, 2, Small("ตามหมวด"));
        }
        Cell(grid, 3, Small(c.Unit));
        // The tooltip adds what the cells trim: the English name, the
        // specification and the kg/m the catalogue was loaded with.
        grid.ToolTip = c.Code + " · " + c.NameTh + (c.NameEn.Length > 0 ? "\n" + c.NameEn : "")
            + (c.Spec.Length > 0 ? "\nสเปก: " + c.Spec : "")
            + (c.Kg is decimal kg ? $"\n{kg:0.###} กก./ม." : "");
        // The returned grid carries the code in Tag and the full tooltip, as well as its four
        // cells.
        return grid;
    }

    /// <summary>
    /// There are three modes: a non-null item is edited in place, a null item with copyOf is a
    /// duplicate, and both null add a fresh code under parent.
    /// </summary>
    internal static UniFormatCode? AssemblyCodeEditor(UniFormatCode? item, string? parent, IReadOnlyList<UniFormatCode> all, Window owner, out QuantityKind? primary, UniFormatCode? copyOf = null, QuantityKind? currentPrimary = null, IReadOnlyDictionary<string, QuantityKind>? primaries = null, UnitWordHost? unitWords = null)
    {
        // The Primary is the quantity kind the code measures; leaving it empty
        // falls back to the parent's.
        string KindName(QuantityKind u) => QuantityRules.KindLabel(u) + " · " + UniFormat.PrimaryUnit(u);

        var adding = item is null;
        // from supplies the prefilled names and unit: the edited item, or else the code being
        // copied.
        var from = item ?? copyOf;
        // A duplicate always goes under the source's own parent, which overrides the parent
        // argument.
        if (adding && copyOf is not null) parent = copyOf.Parent;

        // The title and subtitle follow the mode. In edit mode the subtitle warns that the code
        // cannot change, because models and BOQ sheets refer to it.
        var w = new GlassWindow(
            adding ? copyOf is null ? "เพิ่ม Assembly Code" : $"Duplicate {copyOf.Code} เป็นรหัสใหม่"
                   : $"แก้รหัส {item!.Code}",
            adding ? copyOf is null ? (parent is null ? "หมวดหลัก (ตัวอักษร)" : "ใต้ " + parent + " · " + all.FirstOrDefault(c => c.Code == parent)?.NameTh)
                               : $"ใต้ {parent} · หัวรหัสและรายการประกอบของ {copyOf.Code} ไปด้วย · แก้ชื่อ/ขนาดก่อนบันทึก"
                   : "รหัสเปลี่ยนไม่ได้ (โมเดลและใบ BOQ อ้างอิงรหัสนี้)",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6", width: 560, height: 450);
        w.Window.Owner = owner;
        w.Window.ResizeMode = ResizeMode.NoResize;

        // When editing, the item's code is shown read-only. Otherwise UniFormat.NextChild proposes
        // the next code under parent from every existing code, or the box is left empty. MaxLength
        // 8 fits the deepest form in the tooltip, C1001001.
        var code = new TextBox { Text = item?.Code ?? UniFormat.NextChild(parent, all.Select(c => c.Code)) ?? "", IsReadOnly = !adding, MaxLength = 8 };
        var nameTh = new TextBox { Text = from?.NameTh ?? "" };
        var nameEn = new TextBox { Text = from?.NameEn ?? "" };
        var kinds = QuantityRules.Kinds;

        var shownUnit = from?.Unit.Trim() ?? "";
        // A stored Primary wins; otherwise the kind is read from the unit.
        var keep = currentPrimary ?? UniFormat.KindFromUnit(shownUnit);
        // The first option means no Primary of its own. The dropdown preselects keep's label only
        // when keep is one of the listed kinds, and otherwise preselects that first option.
        var options = new List<string> { "— ไม่ระบุ (ใช้ของหมวดแม่) —" };
        options.AddRange(kinds.Select(KindName));
        var unit = Kit.Dropdown(options,
            keep is { } k && kinds.Contains(k) ? KindName(k) : "— ไม่ระบุ (ใช้ของหมวดแม่) —", 170);
        AutomationProperties.SetName(unit, "หน่วย (Primary)");

        // The displayed unit is free text; a word that belongs to no quantity
        // kind is allowed.
        var shownText = new TextBox { Text = shownUnit };
        AutomationProperties.SetName(shownText, "หน่วยที่แสดง");
        var caret = new Button
        {
            Style = Arctic.Style("Kh.Button.Icon"), Width = 30, Height = 30, Margin = new Thickness(4, 0, 0, 0),
            Content = Icons.Shape("M6 9l6 6 6-6", 13, Arctic.Brush("Muted"), 1.6), ToolTip = "เลือกคำหน่วย",
        };
        AutomationProperties.SetName(caret, "เลือกหน่วยที่แสดง");
        var uniutControl = new DockPanel();
        DockPanel.SetDock(caret, Dock.Right);
        uniutControl.Children.Add(caret);
        uniutControl.Children.Add(shownText);
        var note = GlassWindow.Note(adding ? copyOf is null ? "รหัสถัดไปที่ว่างใส่ให้แล้ว แก้ได้" : "รหัสถัดไปที่ว่างใส่ให้แล้ว · แก้ชื่อให้ต่างจากต้นฉบับ" : "");
        // gone, codes and kept are the working state CodeDialog shares with its handlers. kept is
        // a fresh ordinal-keyed copy, so entries the dialog adds do not land in the caller's
        // primaries dictionary.
        HashSet<(QuantityKind, string)> gone = [];
        List<UniFormatCode> codes = [.. all];
        var kept = new Dictionary<string, QuantityKind>(primaries ?? new Dictionary<string, QuantityKind>(), StringComparer.Ordinal);

        // The word list opens under the displayed-unit box and closes itself on a click elsewhere,
        // because StaysOpen is false.
        var words = new Popup
        {
            PlacementTarget = shownText, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true,
        };
        // The dialog's state and its handlers.
        var d = new CodeDialog
        {
            parent = parent ?? "", unit = unit, kinds = kinds, codes = codes, kept = kept, unitWords = unitWords, gone = gone,
            shownText = shownText, words = words, glass = w, note = note, code = code, nameTh = nameTh, nameEn = nameEn,
            all = all, item = item, from = from, adding = adding, copyOf = copyOf,
        };
        caret.Click += (_, _) =>
        {
            // The caret toggles the list: it opens the words of the chosen kind, or closes them if
            // they are already open.
            if (words.IsOpen) { words.IsOpen = false; return; }
            d.ShowWords();
            words.IsOpen = true;
        };
        // Read on lost focus rather than on every keystroke.
        shownText.LostKeyboardFocus += d.UnitLeft;
        shownText.ToolTip = "พิมพ์คำใหม่ได้ · ▾ เลือกคำที่ใช้บ่อยหรือที่เคยพิมพ์ · "
            + "ลบจนว่าง = หน่วยของ Primary";

        // The dropdown fires SelectionChanged while its initial value is being set. Gating on
        // the window having rendered keeps that first change from overwriting the unit text.
        w.Window.ContentRendered += d.UnitLoaded;
        // Changes of Primary after the first render go to UnitChanged, which can refill the
        // displayed unit.
        unit.SelectionChanged += d.UnitChanged;

        var codeField = Parts.Field("รหัส", code, null);
        var unitField = Parts.Field("หน่วย (Primary)", unit, null);
        // Focusable=false alone leaves the wrapper in the tab order, so
        // IsTabStop is cleared as well.
        var shownField = Parts.Field("หน่วยที่แสดง", new ContentControl { Content = uniutControl, Focusable = false, IsTabStop = false }, null);
        // Three equal star columns separated by two 12 px gaps hold code, Primary and displayed
        // unit at columns 0, 2 and 4.
        var fields = new Grid();
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (field, column) in new[] { (codeField, 0), (unitField, 2), (shownField, 4) })
        {
            Grid.SetColumn(field, column);
            fields.Children.Add(field);
        }
        // This clears the fixed width the dropdown was created with, so it stretches to fill its
        // star column.
        unit.Width = double.NaN;
        code.ToolTip = "C · C10 · C1001 · C1001001";
        w.Body = new StackPanel { Children =
        { fields,
          Parts.Gap(6),
          Parts.Field("ชื่องาน (สเปกกลาง · มิติเป็น มม.)", nameTh, null), Parts.Gap(6),
          Parts.Field("ชื่ออังกฤษ (ว่างได้)", nameEn, null) } };

        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += d.Close;
        var save = GlassWindow.PrimaryButton("บันทึก");
        save.Click += d.Save;
        // The note sits in the footer beside the buttons, so hints set on it stay visible while
        // fields are edited.
        w.SetFooter(note, [cancel, save]);
        w.Window.Loaded += d.Opened;
        // ShowDialog blocks until the window closes. Only after that are the chosen kind and the
        // saved code read from the dialog state.
        w.Window.ShowDialog();
        primary = d.chosen;
        return d.saved;
    }

    // ------------------------------------------------------------------ Duplicate

    internal static string? DuplicateAssemblyCode(
        LibraryStore store, UniFormatCode source,
        IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> recipes,
        Window? owner, Action<string, IReadOnlyList<RecipeItem>>? kept = null)
    {
        // The source's stored Primary is passed only when one exists, so the editor otherwise
        // derives the kind from the source's unit.
        var primaries = store.UniFormatPrimaries();
        var parent = source.Parent;
        var tree = store.AllUniFormats();

        // The editor opens as an add under the same parent, prefilled from
        // the source, so the new code gets a free number.
        var clone = AssemblyCodeEditor(null, parent, tree, owner!, out var kind,
            copyOf: source, currentPrimary: primaries.TryGetValue(source.Code, out var current) ? current : null, primaries: primaries,
            unitWords: UnitWordHost.Of(store));
        // A null result means the editor was closed without saving; nothing is stored and the
        // caller gets null.
        if (clone is null) return null;
        // The code is saved first, because the Primary and the recipe below are keyed by
        // clone.Code.
        store.SaveUniFormat(clone);
        // A Primary is stored only when a kind was chosen; with none, the new code falls back to
        // its parent's.
        if (kind is { } k) store.SaveUniFormatPrimary(clone.Code, k);

        // Copies the recipe as resolved, so a code resting on its parent's
        // template takes that template along.
        IReadOnlyList<RecipeItem> lines = Recipes.Resolve(source.Code, recipes).Item2;
        // Only a non-empty resolved recipe is saved and reported through kept. A source with
        // nothing resolved yields a bare code, and kept is not called.
        if (lines.Count > 0)
        {
            store.SaveRecipe(clone.Code, lines);
            kept?.Invoke(clone.Code, lines);
        }
        // The new code is returned so the caller can select or refresh it.
        return clone.Code;
    }
}
