/*
 * Builds a read-only WPF window that lists, for each scanned category, every counted Type with its
 * instance count and the values of that category's quantity rules. It also shows a detail column
 * that explains where the values of one picked Type come from. Build computes the takeoff from the
 * scan and the library's rules, then wires every control to closures over shared local state: the
 * current result, rules, categories, folded sections and the picked row. Any change (typing, the
 * category filter, folding a section, picking a row, saving formulas, rescanning) ends in Refresh,
 * which rebuilds the whole table and then the detail column. Calls back from the host are run
 * through the window's dispatcher before they touch controls, and the export buttons write the
 * full takeoff through QuantitySheet.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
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
/// ปริมาณ — every counted type's number of instances and its values under the formulas in the
/// Mapping Primary. Display-only: nothing here writes back to Revit.
/// </summary>
public static class QuantityWindow
{
    // Column widths are shared by every section so a type's values line up with its section's
    // totals. They are content-driven pixel widths: only the Type name stretches.
    private const double NameWidth = 240, CountWidth = 60, ValueWidth = 88, AimWidth = 40;

    /// <summary>
    /// Builds the window and shows it non-modally, then returns it so the caller can keep hold of
    /// it while the user works alongside.
    /// </summary>
    public static Window Show(QuantityHost host, ScanResult scan, LibraryStore library, IntPtr owner)
    {
        var window = Build(host, scan, library, owner);
        window.Show();
        return window;
    }

    // ---- composition: one GlassWindow, a toolbar over a two-column body ------------------------

    internal static Window Build(QuantityHost host, ScanResult first, LibraryStore library, IntPtr owner)
    {
        // The subtitle starts empty because UpdateDate fills it in once the body is composed and
        // again after every rescan.
        var glass = new GlassWindow("ปริมาณ", string.Empty,
            "M4 9l8-4 8 4v8l-8 4-8-4z M4 9l8 4 8-4 M12 13v8 M3 19l7 3.5 M21 11v6", 1380, 820, owner, false);
        // The body has a fixed side column, so the minimum has to cover the chrome as well
        // as the table or the detail column clips on a small monitor.
        glass.Window.MinWidth = 1080;
        glass.Window.MinHeight = 540;

        // Captured by every closure below and replaced on rescan, so export, the subtitle and the
        // takeoff all read whichever scan is current when they run.
        var result = first;
        // Rules and categories change together after a formula save, but after a rescan only
        // categories is recomputed, against the same rules.
        var rules = library.QuantityRules();
        var categories = QuantityTakeoff.Compute(result.Scan, rules);
        // Holds the keys of folded categories rather than section objects, so a fold survives
        // Refresh, formula saves and rescans.
        var collapsed = new HashSet<ScanCategory>();
        (ScanCategory, string)? chosen = null;
        var status = GlassWindow.Note(string.Empty);
        var sections = new StackPanel();
        var detail = new StackPanel();

        // Toolbar: a search field with its hint laid over it, a category filter, and the two tools.
        var search = new TextBox { Width = NameWidth, VerticalContentAlignment = VerticalAlignment.Center };
        // The overlaid hint is not a label, so the field gets its own automation name.
        AutomationProperties.SetName(search, "ค้นหา Type");
        // Sits in the same Grid cell as the TextBox; with hit testing off, clicks on the hint
        // still reach the field underneath.
        var hint = new TextBlock
        {
            Text = "ค้นหา Type",
            Foreground = Arctic.Brush("Muted"),
            IsHitTestVisible = false,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var searchBox = new Grid { Margin = new Thickness(0, 0, 10, 0) };
        searchBox.Children.Add(search);
        searchBox.Children.Add(hint);
        var only = new ComboBox { Width = 170, Margin = new Thickness(0, 0, 10, 0) };
        // Item 0 means every category; the rest follow ScanCategories.All in order, which is what
        // lets Refresh map SelectedIndex 3 back to ScanCategories.All[2].
        only.Items.Add("ทุกหมวด");
        foreach (var info in ScanCategories.All) only.Items.Add(info.Label);
        only.SelectedIndex = 0;
        var mapping = Tool("ƒx", "Mapping Primary · สูตร");
        var rescan = Tool(null, "สแกนใหม่", "M4 12a8 8 0 1 0 2.3-5.7 M4 4v4h4");
        rescan.Margin = new Thickness(8, 0, 0, 0);

        var toolbarStart = new StackPanel { Orientation = Orientation.Horizontal };
        toolbarStart.Children.Add(searchBox);
        toolbarStart.Children.Add(only);
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Right-docked children stack inward in the order they are added: rescan ends up at the
        // far right, mapping just left of it, and the search-and-filter panel, added last, fills
        // the remaining width.
        DockPanel.SetDock(rescan, Dock.Right);
        DockPanel.SetDock(mapping, Dock.Right);
        toolbar.Children.Add(rescan);
        toolbar.Children.Add(mapping);
        toolbar.Children.Add(toolbarStart);

        // The hint shows only while the field is empty; each keystroke rebuilds the table.
        search.TextChanged += (_, __) => { hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Refresh(); };
        only.SelectionChanged += (_, __) => Refresh();
        mapping.Click += (_, __) =>
        {
            // The current pick is handed to the formula editor so it can open on that category and
            // Type; with no pick both arguments are null.
            var selection = chosen;
            // Rules are reloaded and the takeoff recomputed only when the editor reports a save; a
            // cancel leaves the table untouched.
            if (QuantityPrimaryWindow.Edit(glass.Window, library, result.Scan,
                    selection is null ? null : selection.Value.Item1, selection?.Item2))
            {
                rules = library.QuantityRules();
                categories = QuantityTakeoff.Compute(result.Scan, rules);
                Refresh();
                // Refresh has just written the count summary, so the saved note is prefixed to it
                // rather than replacing it.
                status.Text = "บันทึกสูตรแล้ว — คำนวณใหม่ตามสูตรล่าสุด · " + status.Text;
            }
        };
        rescan.Click += (_, __) =>
        {
            // Disabled while the scan runs so a second click cannot start another rescan; it is
            // re-enabled in the callback whether or not a scan came back.
            rescan.IsEnabled = false;
            status.Foreground = Arctic.Brush("Muted");
            status.Text = "กำลังสแกนโมเดล…";
            // The callback touches controls and state shared with the UI, so everything inside it
            // runs through Dispatcher.Invoke.
            host.Rescan(fresh => glass.Window.Dispatcher.Invoke(() =>
            {
                rescan.IsEnabled = true;
                // No fresh result: the problem goes to the status line and the previous result,
                // table and subtitle stay as they were.
                if (fresh is null)
                {
                    Parts.Problem(status, "สแกนไม่ได้ — โมเดลนี้ปิดไปแล้ว");
                    return;
                }
                result = fresh;
                // The rules stand; only the count changes.
                categories = QuantityTakeoff.Compute(result.Scan, rules);
                // The scan number and time in the subtitle belong to the new result, so the
                // subtitle is rebuilt before the table.
                UpdateDate();
                Refresh();
            }));
        };

        var exportCsv = GlassWindow.SecondaryButton("ส่งออก CSV", false);
        var exportXlsx = GlassWindow.SecondaryButton("ส่งออก Excel", false);

        // Shared by both export buttons: it asks for a path, builds rows from the full categories
        // list (ignoring search, filter and folding) and hands path and rows to the given writer.
        void Save(string filter, string extension, Action<string, IReadOnlyList<IReadOnlyList<object>>> write)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                FileName = $"{host.ModelName} ปริมาณ {DateTime.Now:yyyy-MM-dd}{extension}",
                Title = "ส่งออกตารางปริมาณ",
            };
            // ShowDialog returns null or false on cancel; the method then returns without touching
            // the status line.
            if (dialog.ShowDialog(glass.Window) != true) return;
            try
            {
                // The first row counts as the header, so 1 header plus 42 Type rows reports 42
                // Types.
                var rows = QuantitySheet.Rows(categories);
                write(dialog.FileName, rows);
                status.Foreground = Arctic.Brush("Muted");
                status.Text = $"บันทึก {Path.GetFileName(dialog.FileName)} แล้ว ({rows.Count - 1:N0} Type)";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Parts.Problem(status, "บันทึกไฟล์ไม่ได้ — ไฟล์อาจเปิดอยู่ (" + ex.Message + ")");
            }
        }
        exportCsv.Click += (_, __) => Save("CSV (*.csv)|*.csv", ".csv", CsvWriter.Write);
        exportXlsx.Click += (_, __) => Save("Excel (*.xlsx)|*.xlsx", ".xlsx",
            (path, rows) => XlsxWriter.Write(path, "ปริมาณ", rows, QuantitySheet.Widths(rows[0].Count)));

        // Layout: table on the left, a persistent where-from-where detail column on the right.
        var detailColumn = new Border
        {
            Width = 300,
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(16, 4, 4, 0),
            Margin = new Thickness(14, 0, 0, 0),
            Child = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // The detail column is docked right before the table is added, so the table's scroll
        // viewer takes whatever width is left.
        var body = new DockPanel();
        DockPanel.SetDock(detailColumn, Dock.Right);
        body.Children.Add(detailColumn);
        // Both scroll bars are automatic because the fixed pixel columns, one per rule, can be
        // wider than the window in a category with many rules.
        body.Children.Add(new ScrollViewer
        {
            Content = sections,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        var layout = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        layout.Children.Add(toolbar);
        layout.Children.Add(body);

        glass.Body = layout;
        glass.SetFooter(status, exportCsv, exportXlsx);
        // Run once before returning so the window opens with its subtitle, table and status
        // already filled.
        UpdateDate();
        Refresh();
        return glass.Window;

        // ---------------------------------------------------------------- the subtitle

        void UpdateDate()
        {
            var scan = result.Scan;
            // An unkept result has no scan number to quote; a kept one quotes its number and its
            // local time, formatted with ScanDates.Thai.
            glass.SetSubtitle(!result.Kept
                ? host.ModelName + " · จากการสแกนตอนนี้ (ไฟล์ยังไม่ได้บันทึก จึงไม่เก็บผล) · อ่านอย่างเดียว"
                : $"{host.ModelName} · จากผลสแกนครั้งที่ {scan.Number:N0} ({scan.At.ToLocalTime().ToString("d MMM yyyy HH:mm", ScanDates.Thai)}) · อ่านอย่างเดียว");
        }

        // ---------------------------------------------------------------- the counts table

        void Refresh()
        {
            // Every control in the table is recreated on each call, so handlers on the old bands
            // go away with them and nothing needs unhooking.
            sections.Children.Clear();
            // Both the query and the names are squashed, so "basicw" matches a Type named "Basic
            // Wall": whitespace is dropped and case folded before an ordinal Contains.
            var text = Squash(search.Text);
            int shown = 0;
            foreach (var category in categories)
            {
                // Skipped when a single category is selected in the filter and this one is not it.
                if (only.SelectedIndex > 0 && ScanCategories.All[only.SelectedIndex - 1].Key != category.Category.Key)
                    continue;
                // A Type stays when its Type name or its Family name contains the query.
                var types = category.Types.Where(t => text.Length == 0
                    || Squash(t.TypeName).Contains(text, StringComparison.Ordinal)
                    || Squash(t.FamilyName).Contains(text, StringComparison.Ordinal)).ToList();
                // A category left with no matching Types gets no section at all, not even its
                // summary band.
                if (types.Count == 0) continue;
                shown += types.Count;

                // A folded section still shows its summary band; only the column heads and Type
                // rows under it are skipped.
                var open = !collapsed.Contains(category.Category.Key);
                sections.Children.Add(Section(category, types, open));
                if (!open) continue;
                sections.Children.Add(Header(category));
                foreach (var type in types) sections.Children.Add(Type(category, type));
            }
            // Two different empty messages: the scan found nothing at all, or the filters removed
            // everything.
            if (sections.Children.Count == 0)
                sections.Children.Add(new TextBlock
                {
                    Text = categories.Count == 0 ? "ไม่พบชิ้นงานในผลสแกน" : "ไม่มี Type ตามตัวกรองนี้",
                    Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(8, 12, 8, 12),
                });

            // The status summary counts every category, whatever the search or filter hides;
            // problems counts the non-null entries in each category's Problems list.
            var problems = categories.SelectMany(c => c.Problems).Count(p => p is not null);
            var hidden = categories.Sum(c => c.Demolished);
            status.Foreground = Arctic.Brush(problems > 0 ? "Warning" : "Muted");
            status.Text = $"{categories.Count:N0} หมวด · {categories.Sum(c => c.Types.Count):N0} Type · {categories.Sum(c => c.Types.Sum(t => t.Count)):N0} ชิ้น"
                + (hidden > 0 ? $" · ไม่นับชิ้นรื้อถอน {hidden:N0}" : string.Empty)
                + (problems > 0 ? $" · สูตรผิด {problems:N0} — แก้ที่ ƒx Mapping Primary" : " · สูตรผิด 0");
            // Rebuilt last so it reads the same categories and pick as the table just drawn.
            RenderDetail();
        }

        // A section collapses into one line of category totals — the counts table's rows are
        // per Type, so the section summary is what gives the eye something to hold while it
        // scans down a sorted column.
        FrameworkElement Section(QuantityCategory category, List<QuantityTypeRow> types, bool open)
        {
            // The summary band uses the same columns as the Type rows, so each total lands above
            // its own column.
            var grid = Row(category); // same columns as the Type rows under it
            var title = new TextBlock
            {
                Text = $"{(open ? "▾" : "▸")}  {category.Category.Label} · {types.Count:N0} Type",
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0),
            };
            Grid.SetColumn(title, 0);
            grid.Children.Add(title);
            // The count is summed over the visible Types only.
            Place(grid, 1, Right(types.Sum(t => t.Count).ToString("N0", CultureInfo.InvariantCulture), bold: true));
            for (int i = 0; i < category.Rules.Count; i++)
            {
                // With nothing filtered out, the category's precomputed total is used. Otherwise
                // an Average column is left blank, since it cannot be rebuilt from the visible
                // rows, and any other column sums the visible values, with a missing value treated
                // as 0. Example: 2 of 5 Types visible, holding 1.5 and none, shows 1.5.
                double? value = types.Count == category.Types.Count
                    ? category.Totals[i]
                    : category.Rules[i].Aggregate == QuantityAggregate.Average ? null
                    : types.Sum(t => t.Values[i] ?? 0);
                Place(grid, 2 + i, Right(value is { } v ? Number(v, category.Rules[i].Unit) : string.Empty, bold: true));
            }
            // The section's select button collects the element ids of the visible Types only.
            SelectButton(grid, category.Rules.Count, types.SelectMany(t => t.ElementIds).ToList(), category.Category.Label);
            var band = Band(grid, "Field", 7);
            band.Cursor = Cursors.Hand;
            // One handler both folds and unfolds: Remove returns false when the key was not there,
            // and the key is then added.
            band.MouseLeftButtonUp += (_, __) =>
            {
                if (!collapsed.Remove(category.Category.Key)) collapsed.Add(category.Category.Key);
                Refresh();
            };
            return band;
        }

        // Column heads for a section's Type rows: the Type name, the count and each rule's label.
        static FrameworkElement Header(QuantityCategory category)
        {
            // Static because the column heads depend only on the category's rules, not on any
            // window state.
            var grid = Row(category);
            Place(grid, 0, new TextBlock
            {
                Text = "Type",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(28, 0, 0, 0),
            });
            Place(grid, 1, Right("จำนวน", muted: true));
            for (int i = 0; i < category.Rules.Count; i++)
            {
                var column = category.Rules[i];
                var cell = Right(column.Label, muted: true);
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip carries the rule's code, name and formula, since the header cell
                // shows only the label and may be trimmed.
                cell.ToolTip = $"{column.Code}\n{column.Name} = {column.Formula}";
                // A column whose formula did not compile shows its label as a problem rather
                // than a blank line that looks like a zero.
                if (category.Problems[i] is { } problem)
                {
                    cell.Foreground = Arctic.Brush("Danger");
                    cell.Text = "! " + column.Label;
                    cell.ToolTip = column.Code + ": สูตรผิด — " + problem;
                }
                Place(grid, 2 + i, cell);
            }
            var card = new Border
            {
                Background = Arctic.Brush("Header"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0, 5, 0, 5),
                Margin = new Thickness(0, 2, 0, 2),
                Child = grid,
            };
            return card;
        }

        // One Type's row: name, count, one cell per rule, the select button, and a highlight when
        // it is the picked row.
        FrameworkElement Type(QuantityCategory category, QuantityTypeRow type)
        {
            var grid = Row(category);
            var name = new TextBlock
            {
                Text = type.TypeName,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(28, 0, 6, 0),
                ToolTip = type.FamilyName + ": " + type.TypeName,
            };
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            Place(grid, 1, Right(type.Count.ToString("N0", CultureInfo.InvariantCulture)));
            for (int i = 0; i < category.Rules.Count; i++)
            {
                var value = type.Values[i];
                // A missing value shows as a dash. It is coloured red only when that column's
                // formula has a problem, so a failed formula stands apart from a value that is
                // simply absent.
                var cell = Right(value is { } v ? Number(v, category.Rules[i].Unit) : "—");
                if (value is null && category.Problems[i] is not null) cell.Foreground = Arctic.Brush("Danger");
                else if (value is { } zero && zero == 0 && category.Rules[i].Unit.Contains('³', StringComparison.Ordinal))
                {
                    // Windows and curtain walls have no physical thickness, so Revit computes
                    // no volume at all — the cell reads 0 and its tooltip says why.
                    cell.Foreground = Arctic.Brush("Warning");
                    cell.ToolTip = "ปริมาตรเป็น 0 — Revit ไม่คำนวณให้ชิ้นแบบนี้ (เช่น ผนังกระจก) หรือยังไม่มีความหนา";
                }
                Place(grid, 2 + i, cell);
            }
            SelectButton(grid, category.Rules.Count, type.ElementIds, type.TypeName);

            // Highlighted only when both the category key and the type key match the pick.
            var selected = chosen is { } c && c.Item1 == category.Category.Key && c.Item2 == type.TypeKey;
            var band = Band(grid, selected ? "Soft" : null, 5);
            band.Cursor = Cursors.Hand;
            band.MouseLeftButtonUp += (_, __) =>
            {
                // A click records the pick and rebuilds the table, which moves the highlight, and
                // then the detail column.
                chosen = (category.Category.Key, type.TypeKey);
                Refresh();
            };
            return band;
        }

        // One button a section or a type carries: it selects that set in Revit and calls the
        // window back with how many of the counted pieces are still there. A scan taken before
        // the model changed names pieces that no longer exist — that count is what tells the
        // estimator to rescan.
        void SelectButton(Grid grid, int ruleCount, IReadOnlyList<string> ids, string what)
        {
            // Placed at index 2 + ruleCount, the aim column that Row adds after the rule columns.
            var button = new Button
            {
                Style = Arctic.Style("Kh.Button.Icon"),
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = $"เลือก {ids.Count:N0} ชิ้นใน Revit",
            };
            button.Content = Icons.Shape("M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4", 14, Arctic.Brush("Accent"), 1.6);
            AutomationProperties.SetName(button, "เลือก " + what + " ใน Revit");
            button.Click += (_, e) =>
            {
                e.Handled = true; // the band around it also carries the row's click handler
                status.Foreground = Arctic.Brush("Muted");
                status.Text = "กำลังเลือกใน Revit…";
                // The host reports how many of the ids it found. An equal count gives the plain
                // message; fewer gives the found-of-total message that points to rescanning.
                host.SelectInModel(ids, found => glass.Window.Dispatcher.Invoke(() =>
                    status.Text = found == ids.Count
                        ? $"เลือก {found:N0} ชิ้นใน Revit แล้ว"
                        : $"เลือกได้ {found:N0} จาก {ids.Count:N0} ชิ้น — ที่เหลือไม่อยู่ในโมเดลแล้ว (สแกนใหม่เพื่อดูล่าสุด)"));
            };
            Grid.SetColumn(button, 2 + ruleCount);
            grid.Children.Add(button);
        }

        // ---------------------------------------------------------------- one column, rebuilt per pick

        void RenderDetail()
        {
            // The pick is looked up by key in the current categories, never kept as an object, so
            // after a rescan or a formula save it shows the fresh values.
            detail.Children.Clear();
            QuantityCategory? category = null;
            QuantityTypeRow? type = null;
            if (chosen is { } c)
            {
                category = categories.FirstOrDefault(x => x.Category.Key == c.Item1);
                type = category?.Types.FirstOrDefault(t => t.TypeKey == chosen.Value.Item2);
            }
            // Shown when nothing is picked or the picked category or Type is no longer in the
            // takeoff.
            if (category is null || type is null)
            {
                detail.Children.Add(new TextBlock
                {
                    Text = "เลือกแถว Type เพื่อดูที่มาของทุกค่า",
                    Foreground = Arctic.Brush("Muted"),
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }

            detail.Children.Add(new TextBlock { Text = type.TypeName, FontWeight = FontWeights.Medium, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            detail.Children.Add(new TextBlock
            {
                Text = $"{category.Category.Label} · {type.Count:N0} ชิ้น · " + (type.Levels.Count == 1 ? type.Levels[0] : $"{type.Levels.Count} Level"),
                FontSize = 12.5,
                Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(0, 2, 0, 12),
                TextWrapping = TextWrapping.Wrap,
            });

            for (int i = 0; i < category.Rules.Count; i++)
            {
                var rule = category.Rules[i];
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 1) };
                // The pill names where the rule's value comes from; a column whose formula has a
                // problem gets the problem pill instead.
                var source = QuantityRules.SourceOf(rule);
                var origin = category.Problems[i] is not null ? Pill("สูตรผิด", "Danger", "DangerSoft") : SourcePill(source);
                DockPanel.SetDock(origin, Dock.Right);
                row.Children.Add(origin);
                // An Average rule's value is marked as an average; a missing value is a dash with
                // no unit.
                var value = new TextBlock
                {
                    Text = type.Values[i] is { } v ? Number(v, rule.Unit) + " " + rule.Unit + (rule.Aggregate == QuantityAggregate.Average ? " (เฉลี่ย)" : string.Empty) : "—",
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Right docking in add order puts the pill at the far edge and the value just left
                // of it; the rule name, added last, fills the rest.
                DockPanel.SetDock(value, Dock.Right);
                row.Children.Add(value);
                row.Children.Add(new TextBlock { Text = rule.Name, VerticalAlignment = VerticalAlignment.Center });
                detail.Children.Add(row);
                // Under each row goes one note: the problem text; for a Formula source, the code
                // and formula; otherwise the raw variable whose name matches the trimmed,
                // upper-cased formula, falling back to the formula text when none matches.
                if (category.Problems[i] is { } problem)
                    detail.Children.Add(Small(problem, "Danger"));
                else if (source == QuantitySource.Formula)
                    detail.Children.Add(Small(rule.Code + " = " + rule.Formula, "Muted", mono: true));
                else
                {
                    var raw = QuantityRules.RawVariables(category.Category.Key)
                        .FirstOrDefault(r => r.Name == rule.Formula.Trim().ToUpperInvariant());
                    detail.Children.Add(Small(raw?.Meaning ?? rule.Formula, "Muted"));
                }
            }

            // Openings counted against this Type's wall and floor area: how many holes and how
            // much face area they take off.
            if (type.Openings.Count > 0)
            {
                // The heading quotes the summed hole area of every opening listed below it.
                detail.Children.Add(new TextBlock
                {
                    Text = "ช่องเปิดใน Type นี้ · รูรวม " + Number(type.Openings.Sum(o => o.HoleM2), "m²") + " m²",
                    FontWeight = FontWeights.Medium,
                    Margin = new Thickness(0, 14, 0, 4),
                });
                // One line per opening group: kind, Type name, size, count and the hole area it
                // takes off.
                foreach (var opening in type.Openings)
                {
                    // A size is quoted only when both of its dimensions are known.
                    var size = opening.WidthM > 0 && opening.HeightM > 0
                        ? $" {opening.WidthM:0.00}×{opening.HeightM:0.00}" : string.Empty;
                    detail.Children.Add(Small(
                        $"{opening.Kind} {opening.TypeName}{size} × {opening.Count:N0} = รู {Number(opening.HoleM2, "m²")} m²",
                        "Text"));
                }
                detail.Children.Add(Small(
                    "รู = ส่วนที่ผิวผนังด้านนอกขาดไปในกรอบของประตู/หน้าต่างแต่ละบาน (ไม่ใช่ขนาดบาน)", "Muted"));
            }
        }
    }

    // ---------------------------------------------------------------- shared building blocks

    /// One section's columns: Type name, count, then one per counted value in rule order, then a
    /// small aim column at the end. The section header renders a single category summary line in
    /// this same grid, so its totals land under the right per-type column. The widths are the
    /// same in every section, so the columns of the counts table line up top to bottom.
    private static Grid Row(QuantityCategory category)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NameWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CountWidth) });
        // One value column per rule, so a category with 4 rules gets 7 columns, with the aim
        // column at index 6.
        foreach (var _ in category.Rules)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ValueWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(AimWidth) });
        return grid;
    }

    private static Border Band(Grid grid, string? background, double pad)
    {
        // A transparent brush rather than no background makes the whole band, gaps included,
        // hit-testable, which the row and section click handlers rely on.
        var band = new Border
        {
            Child = grid,
            Padding = new Thickness(0, pad, 0, pad),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = background is null ? Brushes.Transparent : Arctic.Brush(background),
        };
        return band;
    }

    private static void Place(Grid grid, int column, FrameworkElement element)
    {
        // Only the horizontal margins are overwritten, to 6 on each side; Section and Type add
        // their name cells directly instead of through Place, which keeps their own left indent.
        element.Margin = new Thickness(6, element.Margin.Top, 6, element.Margin.Bottom);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Right-aligned cell text: bold gives Medium weight, otherwise Light; muted gives the smaller
    /// head size and the muted brush.
    /// </summary>
    private static TextBlock Right(string text, bool bold = false, bool muted = false) => new()
    {
        Text = text,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        FontWeight = bold ? FontWeights.Medium : FontWeights.Light,
        FontSize = muted ? 12 : 14,
        Foreground = Arctic.Brush(muted ? "Muted" : "Text"),
    };

    // Secondary note text: one size below body so long prose subordinates to the value it
    // explains.
    private static TextBlock Small(string text, string color, bool mono = false) => new()
    {
        Text = text,
        FontSize = mono ? 11.5 : 12,
        Foreground = Arctic.Brush(color),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
        FontFamily = mono ? new FontFamily("Consolas") : Arctic.FontFamily,
    };

    // A pill on the soft fill of its own accent, not an outlined box.
    internal static Border Pill(string text, string fore, string back) => new()
    {
        Background = Arctic.Brush(back),
        CornerRadius = new CornerRadius(99),
        Padding = new Thickness(8, 1, 8, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = Arctic.Brush(fore) },
    };

    /// <summary>
    /// Any source that is neither Revit nor Geometry, Formula included, gets the formula pill.
    /// </summary>
    internal static Border SourcePill(QuantitySource source) => source switch
    {
        QuantitySource.Revit => Pill("Revit", "Accent", "Soft"),
        QuantitySource.Geometry => Pill("Geometry", "Success", "SuccessSoft"),
        _ => Pill("สูตร", "Warning", "WarningSoft"),
    };

    // Precision follows the magnitude rather than a fixed decimal count: a brick's 0.016 m³ is
    // a real, orderable number and would round to a misleading zero at two places.
    internal static string Number(double value, string unit)
    {
        // Cubic units, and metres below 1 other than 0, get three decimals: 12.3456 m³ gives
        // "12.346" and 0.5 m gives "0.500". Discrete units show whole values with no decimals, so
        // 3 gives "3" but 3.5 gives "3.50". Everything else gets two decimals with invariant group
        // separators, so 1234.5 m² gives "1,234.50".
        if (unit.Contains('³', StringComparison.Ordinal) || (unit == "m" && Math.Abs(value) < 1 && value != 0))
            return value.ToString("N3", CultureInfo.InvariantCulture);
        bool discrete = unit is "ชุด" or "ชิ้น" or "ต้น" or "บาน";
        return discrete && Math.Abs(value - Math.Round(value)) < 1e-9
            ? value.ToString("N0", CultureInfo.InvariantCulture)
            : value.ToString("N2", CultureInfo.InvariantCulture);
    }

    // A secondary button with a leading glyph or icon, for the Mapping Primary and Rescan tools.
    private static Button Tool(string glyph, string text, string? icon = null)
    {
        // The glyph is used only when no icon path is given; the text follows either one, and it
        // also becomes the button's automation name.
        var button = GlassWindow.SecondaryButton(text, false);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null)
            panel.Children.Add(Icons.Shape(icon, 15, Arctic.Brush("Text"), 1.6));
        else
            panel.Children.Add(new TextBlock { Text = glyph, FontStyle = FontStyles.Italic, FontWeight = FontWeights.Medium, Foreground = Arctic.Brush("Accent"), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        button.Content = panel;
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// Drops every whitespace character, then lower-cases with the invariant culture, so search
    /// ignores spacing and case alike.
    /// </summary>
    private static string Squash(string text) =>
        new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
