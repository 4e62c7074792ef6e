/*
 * Builds a dialog that sets, for each known category, which quantity rule it is billed by, and
 * lets the extra quantities shown with it be switched off or added. Every edit goes to a local
 * draft list of rules, never to the library directly, and each change is followed by a full
 * rebuild of the table through render. The discipline chips, the model-only chip and the search
 * box only narrow which categories are drawn; they never alter the draft. commit validates the
 * whole draft and writes it to the library only when no rule fails, and sets the flag that Edit
 * returns after the dialog closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The primary quantity for each category: a table with one row per
/// category, choosing what the category is billed by from what Revit
/// measured. The extra quantities the category shares are listed with it,
/// where they can be switched off or added.
/// </summary>
public static class QuantityPrimaryWindow
{
    /// <summary>
    /// Opens the mapping and reports whether the rules were saved. The row
    /// of <paramref name="sampleCategory"/> is highlighted.
    /// </summary>
    public static bool Edit(Window owner, LibraryStore library, ModelScan scan,
        ScanCategory? sampleCategory = null, string? sampleTypeKey = null)
    {
        // Build gets only the owner's native handle, so the WPF Owner is also set here before
        // ShowDialog blocks until the dialog closes.
        var window = Build(new System.Windows.Interop.WindowInteropHelper(owner).Handle, library, scan,
            sampleCategory, sampleTypeKey, out var saved);
        window.Owner = owner;
        window.ShowDialog();
        // Read only after the dialog has closed. It is true once any commit succeeded, through
        // Save or through the advanced editor, even if the user pressed Cancel afterwards.
        return saved();
    }

    internal static Window Build(nint owner, LibraryStore library, ModelScan scan,
        ScanCategory? sampleCategory, string? sampleTypeKey, out Func<bool> saved)
    {
        var glass = new Theme.GlassWindow(
            "Mapping Primary",
            "แต่ละหมวดคิดราคาจากค่าไหนของ Revit · ค่าที่ใช้ร่วมด้วยแสดงในตารางปริมาณ"
            + "และให้รายการประกอบเลือกเป็นฐาน · คลังกลางในเครื่อง",
            "M4 9l8-4 8 4v8l-8 4-8-4z M4 9l8 4 8-4 M12 13v8 M3 19l7 3.5 M21 11v6", 1100, 720, owner);
        glass.Window.MinWidth = 900;
        glass.Window.MinHeight = 480;

        // A copy of the library's rules. Handlers replace it with new lists or append to it, and
        // the library is written only in commit.
        var draft = library.QuantityRules().ToList();
        var done = false;
        // An out parameter cannot be captured by the event handlers, so the caller gets a closure
        // that reads the latest value of done.
        saved = () => done;
        var table = new StackPanel();
        var status = Theme.GlassWindow.Note(string.Empty);

        // The set of category keys that occur among the scanned elements. It drives the model-only
        // filter and the count on its chip.
        var inModel = scan.Elements.Select(e => e.Category).ToHashSet();
        ScanDiscipline? discipline = null;
        // The model-only filter starts on only when the scan found at least one element, so an
        // empty scan still shows every category.
        var onlyInModel = inModel.Count > 0;
        var search = new TextBox { Width = 220, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, "ค้นหาหมวด");
        var searchHint = new TextBlock
        {
            Text = "ค้นหาหมวด (ไทย / English)",
            Foreground = Arctic.Brush("Muted"),
            IsHitTestVisible = false,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var searchBox = new Grid { Margin = new Thickness(0, 0, 12, 0) };
        searchBox.Children.Add(search);
        searchBox.Children.Add(searchHint);
        var filters = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var modelOnly = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var advanced = Theme.GlassWindow.SecondaryButton("สูตรขั้นสูง…");
        advanced.ToolTip = "แก้สูตร · เพิ่มปริมาณใหม่ · ชื่อตัวแปร · รวม/เฉลี่ย · Excel เข้า-ออก — บันทึกตารางนี้ก่อนเปิด";
        var reset = Theme.GlassWindow.SecondaryButton("คืนค่าตั้งต้นทั้งหมด");
        var cancel = Theme.GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        var save = Theme.GlassWindow.PrimaryButton("บันทึก");

        search.TextChanged += (_, _) =>
        {
            // The hint shares the grid cell with the box and ignores hit tests, so clicks reach
            // the box. It is hidden as soon as any text is typed.
            searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            render();
        };

        // The chips are rebuilt rather than updated in place, so their highlighted state always
        // matches the current discipline and model-only flag.
        void refreshFilters()
        {
            filters.Children.Clear();
            filters.Children.Add(chip("ทั้งหมด", discipline is null, () => discipline = null));
            foreach (var item in Enum.GetValues<ScanDiscipline>())
            {
                // Each iteration captures its own item, so every chip sets its own discipline.
                filters.Children.Add(chip(ScanCategories.DisciplineLabel(item), discipline == item,
                    () => discipline = item));
            }

            modelOnly.Children.Clear();
            modelOnly.Children.Add(chip($"เฉพาะที่มีในโมเดล ({inModel.Count:N0})", onlyInModel,
                () => onlyInModel = !onlyInModel));
        }

        // Clicking a chip runs its action first and then redraws both the chips and the table, so
        // both show the new state.
        Border chip(string text, bool on, Action choose)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 3, 10, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
                Background = on ? Arctic.Brush("Soft") : System.Windows.Media.Brushes.Transparent,
                BorderBrush = Arctic.Brush(on ? "Accent" : "Hairline"),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12.5,
                    Foreground = Arctic.Brush(on ? "Accent" : "Text"),
                },
            };
            AutomationProperties.SetName(chip, text);
            chip.MouseLeftButtonUp += (_, _) =>
            {
                choose();
                refreshFilters();
                render();
            };
            return chip;
        }

        void render()
        {
            // The whole table is rebuilt from the draft on every call. The status line at the end
            // is recomputed at the same time.
            table.Children.Clear();
            var head = Row();
            head.Children.Add(At(0, Muted("หมวด")));
            head.Children.Add(At(1, Muted("คิดราคาจาก")));
            head.Children.Add(At(2, Muted("ใช้ร่วมด้วย")));
            table.Children.Add(new Border
            {
                Background = Arctic.Brush("Header"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(0, 6, 0, 6),
                Child = head,
            });

            var query = search.Text.Trim();
            var shown = 0;
            // Groups every known category, not only those in the scan. The model-only flag and the
            // search trim each group afterwards.
            foreach (var group in ScanCategories.All.GroupBy(c => c.Discipline))
            {
                // With a discipline chosen, other groups are skipped and no group heading is
                // drawn, because the heading below only appears when no discipline is chosen.
                if (discipline is { } focus && group.Key != focus) continue;
                // An empty trimmed query matches every category. Otherwise the query must occur in
                // the label, ignoring case under the current culture.
                var rows = group.Where(c => (!onlyInModel || inModel.Contains(c.Key))
                    && (query.Length == 0 || c.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                    .ToList();
                if (rows.Count == 0) continue;
                if (discipline is null)
                {
                    table.Children.Add(new TextBlock
                    {
                        Text = $"{ScanCategories.DisciplineLabel(group.Key)} ({rows.Count:N0})",
                        FontWeight = FontWeights.Medium,
                        Foreground = Arctic.Brush("Accent"),
                        Margin = new Thickness(8, 12, 8, 4),
                    });
                }

                foreach (var category in rows)
                {
                    var myRules = draft.Where(r => r.Category == category.Key).ToList();
                    // main may be null when the category has no main rule yet. Every comparison
                    // below uses main?.Code for that reason.
                    var main = QuantityRules.MainOf(draft, category.Key);

                    var row = Row();
                    row.Children.Add(At(0, new TextBlock
                    {
                        Text = category.Label,
                        FontWeight = FontWeights.Medium,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                    }));

                    // Rules of kind Other are offered only when one is already the main rule. For
                    // example, a category with one area rule and one Other rule that is not main
                    // lists only the area rule.
                    var choices = myRules.Where(r => r.Kind != QuantityKind.Other || r.Code == main?.Code)
                        .Select(r => new Choice(r)).ToList();
                    var pick = Kit.Dropdown(choices, choices.FirstOrDefault(c => c.Rule.Code == main?.Code), 214);
                    // Forces an empty selection when there is no main rule, whatever the dropdown
                    // picked on its own.
                    if (main is null) pick.SelectedItem = null;
                    pick.VerticalAlignment = VerticalAlignment.Center;
                    pick.ToolTip = main is null ? "ยังไม่ได้เลือก" : $"{main.Name} = {main.Formula}";
                    AutomationProperties.SetName(pick, $"{category.Label} คิดราคาจาก");
                    pick.SelectionChanged += (_, _) =>
                    {
                        // Ignores a cleared selection and a reselection of the current main, so no
                        // redundant rebuild happens.
                        if (pick.SelectedItem is not Choice chosen || chosen.Rule.Code == main?.Code) return;
                        // The new main is identified by its code alone. The list WithMain returns
                        // replaces the draft.
                        draft = QuantityRules.WithMain(draft, chosen.Rule.Code).ToList();
                        render();
                    };
                    row.Children.Add(At(1, pick));

                    var extras = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                    foreach (var extra in QuantityRules.Extras(draft, category.Key))
                    {
                        // Copied into a local so that each chip's handler captures the code of its
                        // own extra.
                        var code = extra.Code;
                        var token = Kit.Chip(extra.Label, () =>
                        {
                            // Removing a chip calls WithActive with false on the rule, which stays
                            // in the draft.
                            draft = QuantityRules.WithActive(draft, code, false).ToList();
                            render();
                        });
                        token.Margin = new Thickness(0, 2, 6, 2);
                        token.ToolTip = $"{extra.Name} = {extra.Formula}"
                            + (extra.Kind == QuantityKind.Other ? " · ค่าช่วย" : string.Empty);
                        extras.Children.Add(token);
                    }

                    var more = Kit.Link("+ เพิ่ม");
                    more.VerticalAlignment = VerticalAlignment.Center;
                    AutomationProperties.SetName(more, $"เพิ่มค่าคำนวณใน {category.Label}");
                    more.Click += (_, _) =>
                    {
                        // Adding a new value and switching an existing one on
                        // come back as one outcome.
                        var outcome = CalculatedValueWindow.Ask(glass.Window, category, draft);
                        // A null outcome means the dialog was dismissed, and nothing changes.
                        if (outcome is null) return;
                        // A newly made rule is appended to the draft list itself. If the outcome
                        // carries neither an added rule nor a code to switch on, the handler
                        // returns without a redraw.
                        if (outcome.Added is { } made) draft.Add(made);
                        else if (outcome.SwitchOn is not { } switchOn) return;
                        else draft = QuantityRules.WithActive(draft, switchOn, true).ToList();
                        render();
                    };
                    extras.Children.Add(more);
                    row.Children.Add(At(2, extras));

                    // Only the row of sampleCategory gets the soft background. sampleTypeKey is
                    // not used here and is only passed on to the advanced editor.
                    table.Children.Add(new Border
                    {
                        BorderBrush = Arctic.Brush("Hairline"),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Padding = new Thickness(0, 6, 0, 6),
                        Background = category.Key == sampleCategory
                            ? Arctic.Brush("Soft") : System.Windows.Media.Brushes.Transparent,
                        Child = row,
                    });
                }
                shown += rows.Count;
            }

            // shown counts the drawn rows across all groups. When it is zero, the message differs
            // according to whether the model-only filter is on.
            if (shown == 0)
            {
                table.Children.Add(new TextBlock
                {
                    Text = onlyInModel
                        ? "ไม่มีหมวดตามตัวกรองนี้ในโมเดล — กด \"เฉพาะที่มีในโมเดล\" เพื่อดูทุกหมวด"
                        : "ไม่มีหมวดตามตัวกรองนี้",
                    Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(8, 12, 8, 12),
                });
            }

            // Report the invalid rules, not the categories with one.
            var invalid = draft.Count(r => QuantityRules.Validate(r, draft) is not null);
            // The count covers every draft rule, including those of categories the filters hide.
            // For example, two failing rules in one category give 2, not 1.
            status.Foreground = Arctic.Brush(invalid > 0 ? "Danger" : "Muted");
            status.Text = invalid > 0
                ? $"สูตรผิด {invalid:N0} รายการ — แก้ที่ สูตรขั้นสูง…"
                : $"แสดง {shown:N0} จาก {ScanCategories.All.Count:N0} หมวด";
        }

        // Saves all or nothing. The first rule for which Validate returns a problem blocks the
        // save, and its category, name and problem are shown in the status.
        bool commit()
        {
            var bad = draft.Select(r => (Rule: r, Problem: QuantityRules.Validate(r, draft)))
                .FirstOrDefault(x => x.Problem is not null);
            // When no rule fails, FirstOrDefault returns the default tuple, whose Problem is null,
            // so the save goes ahead.
            if (bad.Problem is not null)
            {
                Parts.Problem(status, $"บันทึกไม่ได้ — {ScanCategories.Of(bad.Rule.Category).Label} · "
                    + $"{bad.Rule.Name}: {bad.Problem} (แก้ที่ สูตรขั้นสูง…)");
                return false;
            }

            library.SaveQuantityRules(draft);
            // Set only after the library write, so a failed validation never reports the rules as
            // saved.
            done = true;
            return true;
        }

        // The draft is committed first because the advanced editor is handed the library rather
        // than this draft. If the commit fails, the editor does not open.
        advanced.Click += (_, _) =>
        {
            if (!commit()) return;
            if (QuantityRulesWindow.Edit(glass.Window, library, scan, sampleCategory, sampleTypeKey))
                done = true;
            // The draft is reloaded from the library whether or not the editor saved, so the table
            // follows the latest stored rules.
            draft = library.QuantityRules().ToList();
            render();
            // Set after render because render overwrites the status text.
            status.Foreground = Arctic.Brush("Muted");
            status.Text = "บันทึกแล้ว — ตารางตามสูตรล่าสุด";
        };
        reset.Click += (_, _) =>
        {
            // Only the draft's changes that are not built in are kept and merged back. Nothing is
            // written to the library until Save.
            draft = QuantityRules.Merge(QuantityRules.Changes(draft).Where(r => !r.BuiltIn).ToList()).ToList();
            render();
            status.Foreground = Arctic.Brush("Muted");
            status.Text = "คืนค่าตั้งต้นในร่างแล้ว (ปริมาณที่เพิ่มเองยังอยู่) — กดบันทึกเพื่อใช้";
        };
        // Closes without writing. An earlier commit made through the advanced button still counts
        // as saved.
        cancel.Click += (_, _) => glass.Close();
        // When commit fails, the dialog stays open and the problem remains in the status.
        save.Click += (_, _) => { if (commit()) glass.Close(); };

        // Search docks left and the model-only chip docks right. The discipline chips, added last,
        // fill the space in between.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(searchBox, Dock.Left);
        header.Children.Add(searchBox);
        DockPanel.SetDock(modelOnly, Dock.Right);
        header.Children.Add(modelOnly);
        header.Children.Add(filters);

        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        // The scroll viewer is the last child and fills the remaining space. Horizontal scrolling
        // is off, so the star column, rather than the page, takes the width of the extras.
        layout.Children.Add(new ScrollViewer
        {
            Content = table,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        glass.Body = layout;
        glass.SetFooter(status, reset, advanced, cancel, save);
        // The first fill, done once the footer and body are in place. After this, only handlers
        // refresh the view.
        refreshFilters();
        render();
        return glass.Window;
    }

    /// <summary>
    /// Fixed widths of the category and billing columns. Column 2 takes the remaining width.
    /// </summary>
    private const double CategoryWidth = 260;
    private const double MainWidth = 230;

    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Arctic.Brush("Muted"),
    };

    private static Grid Row()
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CategoryWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(MainWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return row;
    }

    private static FrameworkElement At(int column, FrameworkElement element)
    {
        // Overrides the left and right margins for column spacing but keeps each element's own top
        // and bottom margins.
        element.Margin = new Thickness(8, element.Margin.Top, 4, element.Margin.Bottom);
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>What a category measure offers in its price dropdown.</summary>
    private sealed record Choice(QuantityRule Rule)
    {
        /// <summary>
        /// Supplies the label text for a choice wherever the dropdown shows its items as plain
        /// text.
        /// </summary>
        public override string ToString() => Rule.Label;
    }
}
