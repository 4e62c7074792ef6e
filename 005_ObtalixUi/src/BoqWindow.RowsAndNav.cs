/*
 * Builds the rows of the bill-of-quantities screen and its WBS navigation pane, and routes row
 * actions through modal dialogs back into saved data. ProductRow and NavRow create WPF elements.
 * Their click handlers live on small per-row context objects that carry the session plus the row's
 * line or key. PickCodes, EditLine and EditType each resolve the assembly's recipe from the
 * library, show a dialog owned by the session window, save what it returns to the project store or
 * the library, and then call Recompute. Nav rebuilds the pane from tree, navOpen and navKey, while
 * the expand, sort and search handlers change session state and then call Redraw or Recompute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public static partial class BoqWindow
{
    private sealed partial class Session
    {
        /// <summary>
        /// Lays one product line into the shared column grid: name in column 0, quantity in 1, unit
        /// in 2, rates and amounts in 3 to 7, and the edit and delete buttons in 8. The name is
        /// indented 26 px plus 18 px per depth level, so depth 2 starts at 62 px.
        /// </summary>
        internal FrameworkElement ProductRow(BoqProductLine line, int depth)
        {
            // The context object holds this session and this line, so the Edit and Delete handlers
            // attached below act on the row that was clicked.
            var handlers = new LineRowContext { Owner = this, line = line };
            var grid = cols.Grid();
            var name = new WrapPanel
            {
                Margin = new Thickness(26 + depth * 18, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            name.Children.Add(new TextBlock
            {
                Text = line.Name,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Unpriced lines get a warning tag beside the name, so they stand out among priced
            // ones.
            if (!line.Priced)
                name.Children.Add(Tag("ยังไม่มีราคา", "Warning", "WarningSoft"));

            FrameworkElement first = name;
            if (line.Remark.Length > 0)
            {
                // With a remark, the name panel moves into a stack above the remark text. The
                // stack takes over the indent margin and the name's margin is reset to zero, so
                // the indent is applied only once.
                var stack = new StackPanel
                {
                    Margin = name.Margin,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                name.Margin = new Thickness(0);
                stack.Children.Add(name);
                stack.Children.Add(new TextBlock
                {
                    Text = line.Remark,
                    FontSize = 11.5,
                    FontWeight = FontWeights.Light,
                    Foreground = Arctic.Brush("Muted"),
                    Opacity = 0.85,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0),
                });
                first = stack;
            }

            Place(grid, 0, first);
            Place(grid, 1, Right(Qty(line.ShownQty), false));
            Place(grid, 2, new TextBlock
            {
                Text = line.Unit,
                Margin = new Thickness(8, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Percent lines leave the rate cells (columns 3 and 5) empty, while the amount columns
            // 4, 6 and 7 are filled for every line.
            if (!line.Percent)
            {
                Place(grid, 3, Right(Money(line.MatRate), false));
                Place(grid, 5, Right(Money(line.ShownLabRate), false));
            }
            Place(grid, 4, Right(Money(line.Money.Mat), false));
            Place(grid, 6, Right(Money(line.Money.Lab), false));
            Place(grid, 7, Right(Money(line.Money.Total), false));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0),
            };
            // The accessible names include the line name, so screen-reader users can tell the edit
            // and delete buttons of different rows apart.
            var edit = IconButton("M4 20h4L19 9l-4-4L4 16z M14 6l4 4", "Accent", "แก้รายการนี้", "แก้ " + line.Name);
            edit.Click += handlers.Edit;
            var delete = Kit.Delete("ลบรายการที่กรอกเองนี้", 16);
            AutomationProperties.SetName(delete, "ลบ " + line.Name);
            delete.Click += handlers.Delete;
            actions.Children.Add(edit);
            actions.Children.Add(delete);
            Place(grid, 8, actions);

            return new Border
            {
                BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 4, 0, 4),
                Child = grid,
            };
        }

        /// <summary>
        /// Takes each screen column whose first item the grid reports as not shown and returns its
        /// BoqColumn. Collecting them into a set merges duplicates.
        /// </summary>
        internal HashSet<BoqColumn> HiddenColumns() =>
            ScreenColumns.Where(c => !cols.IsShown(c.Item1)).Select(c => c.Item2).ToHashSet();

        /// <summary>
        /// The dialog receives the assembly's resolved recipe, the picks already stored for this
        /// assembly code, the library costs with project cost edits applied, and the UniFormat
        /// primary's first item, or null when there is none.
        /// </summary>
        internal void PickCodes(BoqAssembly assembly)
        {
            var (key, items) = Recipes.Resolve(assembly.Code, library.Recipes());
            var outcome = CodePickWindow.Show(glass.Window, assembly, key, items,
                codePicks.Where(p => p.Code == assembly.Code).ToList(), rules,
                CostEdit.Apply(library.Costs(), costEdits), overrides,
                UniFormat.PrimaryOf(assembly.Code, catalog, library.UniFormatPrimaries())?.Item1);
            if (outcome.Saved is { } saved)
            {
                // Saved picks go to the project store for this code. The return keeps a save from
                // also opening the library.
                store.SaveCodePicks(assembly.Code, saved);
                Recompute();
                return;
            }
            if (outcome.OpenLibrary)
            {
                // The dialog is given its owner window afterwards, so it stays above the BoQ
                // window. Recompute runs after it closes whether or not anything changed.
                var codes = EstimateLibraryWindows.AssemblyCodes(library, IntPtr.Zero, assembly.Code, null);
                codes.Owner = glass.Window;
                codes.ShowDialog();
                Recompute();
            }
        }

        internal void EditLine(BoqAssembly assembly, BoqProductLine line)
        {
            var recipes = library.Recipes();
            var (key, items) = Recipes.Resolve(assembly.Code, recipes);
            var costs = library.Costs();
            // The cost is looked up in the unedited library list. If it has since been removed,
            // only a status message is shown and no dialog opens.
            var cost = costs.FirstOrDefault(c => c.Code == line.CostCode);
            if (cost is null)
            {
                status.Text = "ไม่พบ Product " + line.CostCode + " ในคลัง Cost แล้ว";
                return;
            }

            var edited = CostEdit.Apply(costs, costEdits);
            var matches = LineEdits.ItemsOf(items, line.CostCode);
            // A recipe item is used only when exactly one item matches the cost code. With zero or
            // several matches, item stays null, so no line formula is applied, shown or saved.
            var item = matches.Count == 1 ? matches[0] : null;
            var applied = item is null
                ? null
                : LineFormula.Apply([item], lineFormulas.Where(f => f.Code == assembly.Code))[0];
            // The subject counts how many distinct assembly codes in the whole BoQ use this cost
            // code, and how many library recipes contain it. For example, four assemblies sharing
            // two codes give 2. The key falls back to the assembly code when no recipe was
            // resolved.
            var subject = new LineEditWindow.Subject(assembly, line, cost,
                edited.First(c => c.Code == line.CostCode), item, applied, key ?? assembly.Code,
                boq.Headings.SelectMany(h => h.Assemblies)
                    .Where(a => a.Lines.Any(l => l.CostCode == line.CostCode))
                    .Select(a => a.Code)
                    .Distinct()
                    .Count(),
                recipes.Count(r => r.Value.Any(i => i.CostCode == line.CostCode)));
            var outcome = LineEditWindow.Show(glass.Window, subject, rules, edited, overrides,
                UniFormat.PrimaryOf(assembly.Code, catalog, library.UniFormatPrimaries())?.Item1);
            // A null outcome means the dialog was dismissed, so nothing is saved and no recompute
            // runs.
            if (outcome is null) return;

            // The scan category comes from the assembly's first type, or the enum default when it
            // has no types.
            var category = assembly.Types.Count > 0 ? assembly.Types[0].Category : default(ScanCategory);
            if (outcome.Scope == LineEditScope.Project)
            {
                // Project scope keeps the change in this project's store only: a cost edit, plus a
                // line formula keyed by assembly code and item id when a single item was found.
                var (edit, lineFormula) = LineEdits.ForProject(assembly.Code, cost, item, outcome.Draft, category, rules);
                store.SaveCostEdit(edit);
                if (item is not null) store.SaveLineFormula(assembly.Code, item.Id, lineFormula);
                status.Text = "บันทึก " + Recipes.LineCode(assembly.Code, line.CostCode) + " เฉพาะใบนี้แล้ว";
            }
            else
            {
                // Library scope saves the cost stamped with today's local date. The recipe is
                // saved only when both item and key are known and the helper returns a recipe.
                var now = DateTimeOffset.Now;
                var libraryCost = LineEdits.CostForLibrary(cost, outcome.Draft, DateOnly.FromDateTime(now.LocalDateTime));
                if (libraryCost is not null) library.SaveCost(libraryCost, now);
                if (item is not null && key is not null)
                {
                    var recipe = LineEdits.RecipeForLibrary(recipes[key], item.Id, outcome.Draft.Formula,
                        outcome.Draft.RoundUp, category, rules, outcome.Draft.ByLength, outcome.Draft.WastePct);
                    if (recipe is not null) library.SaveRecipe(key, recipe);
                }
                // After a library save, the project's own cost edit and line formula for this line
                // are replaced with empty ones, so the project no longer carries its own values
                // for it.
                store.SaveCostEdit(new CostEdit(line.CostCode, null, null, null, null));
                if (item is not null) store.SaveLineFormula(assembly.Code, item.Id, null);
                status.Text = "บันทึก " + Recipes.LineCode(assembly.Code, line.CostCode) + " ลงคลังแล้ว";
            }
            Recompute();
        }

        internal void EditType(BoqAssembly assembly, BoqType type)
        {
            var (key, items) = Recipes.Resolve(assembly.Code, library.Recipes());
            // Only the overrides belonging to this type key are passed in, and the returned set is
            // stored under that same key.
            var saved = TypeEditWindow.Show(glass.Window, type, assembly.Code, key, items,
                overrides.Where(o => o.TypeKey == type.TypeKey).ToList(),
                library.QuantityRules(), library.Costs());
            if (saved is not null)
            {
                store.SaveOverrides(type.TypeKey, saved);
                Recompute();
            }
        }

        /// <summary>
        /// Rebuilds the pane from scratch on each call: a header, then a whole-BoQ row with a null
        /// key at depth 0 whose total is the sum of all heading totals, then the WBS branches.
        /// </summary>
        internal void Nav()
        {
            nav.Children.Clear();
            nav.Children.Add(new TextBlock
            {
                Text = "WBS",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(6, 0, 0, 6),
            });

            nav.Children.Add(NavRow(null, "ทั้งใบ", boq.Headings.Sum(x => x.Money.Total), 0));

            // Open the WBS sections once; the user's collapsing sticks after this,
            // which a recompute needs.
            if (!navReady)
            {
                navReady = true;
                foreach (var k in BoqTree.OpenTo(tree, BoqNodeKind.Wbs))
                    navOpen.Add(k);
            }
            foreach (var node in tree)
                NavNode(node);
        }

        internal void NavNode(BoqNode node)
        {
            // Only WBS sections become navigation branches. Below them is the
            // tree's business to open on demand.
            if (node.Kind != BoqNodeKind.Wbs) return;

            // Only WBS children count. A node without them gets isOpen null, and therefore no
            // toggle. Nodes with them are recursed into only while their key is in navOpen.
            var kids = node.Children.Where(c => c.Kind == BoqNodeKind.Wbs).ToList();
            nav.Children.Add(NavRow(node.Key,
                (node.Code.Length > 0 ? Short(node.Code) + " " : string.Empty) + node.Name,
                node.Money?.Total ?? 0, node.Depth, kids.Count > 0 ? navOpen.Contains(node.Key) : null));
            if (kids.Count > 0 && navOpen.Contains(node.Key)) kids.ForEach(NavNode);
        }

        /// <summary>
        /// isOpen has three states: null draws a 16 px spacer so labels stay aligned, true draws a
        /// down chevron and false draws a right chevron. Each depth level indents the row by 12 px.
        /// </summary>
        internal FrameworkElement NavRow(string? key, string label, decimal total, int depth, bool? isOpen = null)
        {
            var handlers = new NavRowContext { Owner = this, key = key };
            // The whole-BoQ row has a null key, so it is the active row when navKey is null.
            var active = key == navKey;
            var row = new DockPanel { Margin = new Thickness(depth * 12, 0, 0, 0) };

            if (isOpen is bool expanded)
            {
                var toggle = new Button
                {
                    Template = Bare(),
                    Cursor = Cursors.Hand,
                    Width = 16,
                    Height = 22,
                    MinWidth = 0,
                    MinHeight = 0,
                    Background = Brushes.Transparent,
                    Content = Icons.Shape(
                        expanded ? "M6 9l6 6 6-6" : "M9 6l6 6-6 6",
                        10, Arctic.Brush("Muted"), 1.6),
                };
                AutomationProperties.SetName(toggle, (expanded ? "ยุบ " : "กาง ") + label);
                toggle.Click += handlers.Toggle;
                DockPanel.SetDock(toggle, Dock.Left);
                row.Children.Add(toggle);
            }
            else
            {
                var spacer = new Border { Width = 16 };
                DockPanel.SetDock(spacer, Dock.Left);
                row.Children.Add(spacer);
            }

            var labelButton = new Button
            {
                Template = Wide(),
                Cursor = Cursors.Hand,
                MinWidth = 0,
                MinHeight = 0,
                ToolTip = label,
            };
            var inner = new Border { Background = active ? Arctic.Brush("Soft") : Brushes.Transparent, CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 3, 5, 3) };
            var dock = new DockPanel();
            // The roll-up total sits at the row's end like the tree's money
            // column.
            dock.Children.Add(Docked(new TextBlock
            {
                Text = total.ToString("#,##0", Inv),
                FontSize = 11.5,
                Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            }, Dock.Right));

            dock.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = depth == 0 || active ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Arctic.Brush(active ? "Accent" : "Text"),
            });
            inner.Child = dock;
            labelButton.Content = inner;
            AutomationProperties.SetName(labelButton, "แสดง " + label);
            labelButton.Click += handlers.Select;
            row.Children.Add(labelButton);
            return row;
        }

        /// <summary>
        /// Replaces the set of open nodes with every node down to the given kind, and refills the
        /// details set with all assembly types only when asked. It then redraws without
        /// recomputing.
        /// </summary>
        internal void Reexpand(BoqNodeKind depth, bool types)
        {
            open = BoqTree.OpenTo(tree, depth);
            details.Clear();
            if (types) foreach (var t in AssemblyTypes(tree)) details.Add(t);
            Redraw();
        }

        internal void ExpandToPositions(object sender, RoutedEventArgs e)
        {
            Reexpand(BoqNodeKind.Element, true);
        }

        internal void Collapse(object sender, RoutedEventArgs e)
        {
            Reexpand(BoqNodeKind.Wbs, false);
        }

        internal void ExpandToTypes(object sender, RoutedEventArgs e)
        {
            Reexpand(BoqNodeKind.Type, true);
        }

        internal void OnSorterChanged(string key)
        {
            // Turns the sorter's string key back into a BoqSort by name and passes it to the
            // onSort callback.
            onSort(Enum.Parse<BoqSort>(key));
        }

        internal void SortBy(BoqSort by)
        {
            // Choosing the current sort again returns early, so no recompute is triggered.
            if (sort == by) return;
            sort = by;
            KeptSort = by;   // remembered, so re-opening keeps your reading order
            // Keeps the sorter control in step when the sort is set from code.
            sorter.Choose(by.ToString());
            Recompute();
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // The hint follows the raw text, but the query is trimmed. Text made only of spaces
            // therefore hides the hint yet filters with an empty query.
            searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            query = search.Text.Trim();
            Redraw();
        }

        internal void OnColumnsClick(object sender, RoutedEventArgs e)
        {
            // Opening the popup is all this does; column changes are handled by the menu itself.
            columnsMenu.IsOpen = true;
        }
    }
}
