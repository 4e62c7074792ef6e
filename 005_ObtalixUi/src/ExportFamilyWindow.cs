/*
 * Builds a dialog for ticking loadable families to export, browsed by category on the left and
 * through a searchable table on the right. Every tick lives in one set of family ids, so choices
 * made in one category remain when the user moves to another. Each checkbox, row or category click
 * edits that set and then calls Fill. Fill rebuilds the navigation list, the table, the status
 * line and the Save button from scratch, so every control always reflects the set. Save asks for a
 * folder and passes it, with the ticked families, to the Export event. The window writes no files
 * itself; the handler can report back through SetStatus and SetBusy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Families;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui
{
    // Dialog ส่งออกแฟมิลี่: ติ๊ก → เลือกโฟลเดอร์ → ทุกไฟล์ลง <โฟลเดอร์>\<Category> ชื่อเดิม
    // ทับของเดิม · เลือกหมวดทางซ้าย/ค้นหา/ติ๊ก —
    // การเลือกข้ามหมวดอยู่ครบเมื่อกลับมาดูหมวดเดิม
    public sealed class ExportFamilyWindow
    {
        /// <summary>
        /// Wraps the real WPF window; Window, Show, Activate and Close all delegate to it.
        /// </summary>
        private readonly GlassWindow _glass;
        private readonly IReadOnlyList<ExportableFamily> _families;
        /// <summary>
        /// Ids of ticked families across all categories. This is the only selection state, and
        /// every rebuild reads it.
        /// </summary>
        private readonly HashSet<long> _ticked = new HashSet<long>();
        /// <summary>
        /// _nav and _table are fixed hosts whose Content is replaced on each rebuild, so the layout
        /// built in the constructor never needs to change.
        /// </summary>
        private readonly ContentControl _nav = new ContentControl();
        private readonly ContentControl _table = new ContentControl();
        /// <summary>
        /// The search text filters only the table; the category counts in the nav ignore it.
        /// </summary>
        private readonly TextBox _search = Kit.Field(string.Empty, 260);
        /// <summary>
        /// Fill overwrites this with a summary, so a message set from outside lasts only until the
        /// next click.
        /// </summary>
        private readonly TextBlock _status = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 620,
        };
        private readonly Button _save = GlassWindow.PrimaryButton("บันทึก…");
        /// <summary>
        /// Name of the category shown in the table; null when the families yield no category at
        /// construction.
        /// </summary>
        private string _category;

        // เปิดรอบถัดไปจำโฟลเดอร์ล่าสุด (ล้างเมื่อปิดโปรแกรม)
        private static string _lastFolder;

        // ความกว้างคอลัมน์ — ลากปรับได้
        private readonly ResizableColumns _cols = new ResizableColumns(
            "ExportFamilyWindow",
            new[] { 34d, -1, 70, 80 },
            false);

        private static readonly Color Line = Color.FromRgb(215, 224, 234);
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(27, 94, 166));

        /// <summary>
        /// Picks the first category as the starting view and builds the nav and the
        /// search-plus-table area. It then wires Save and Closed and calls Fill once, so the window
        /// opens already populated.
        /// </summary>
        public ExportFamilyWindow(IReadOnlyList<ExportableFamily> families, IntPtr owner)
        {
            _families = families;
            // With no families this is null, and Row then prefixes each name with its category.
            _category = FamilyExport.Categories(families).FirstOrDefault()?.Name;

            _glass = new GlassWindow(
                "Export Family",
                "ส่งออกแฟมิลี่ (Loadable) เป็นไฟล์ .rfa · แยกโฟลเดอร์ตาม Category · ไฟล์ชื่อเดิมเขียนทับ",
                "M3 4h7v10H3z M6 7h7v10H6z M14 12h3 M16 10l2 2-2 2 M18 5h4v15h-4z",
                980,
                700,
                owner,
                false);
            _glass.SetHeaderIcon(RibbonIcons.Draw("ExportFamily"));
            _glass.Window.MinWidth = 760;
            _glass.Window.MinHeight = 460;

            var nav = new ScrollViewer
            {
                Content = _nav,
                Width = 240,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 10, 0),
            };

            _search.ToolTip = "ค้นหาชื่อแฟมิลี่ในหมวดที่เลือก";
            AutomationProperties.SetName(_search, "ค้นหาแฟมิลี่");
            // Typing rebuilds only the table; the tick set and the nav stay as they are.
            _search.TextChanged += (_, _) => FillTable();

            var search = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8),
            };
            search.Children.Add(new TextBlock
            {
                Text = "ค้นหา",
                FontSize = 12,
                Foreground = Kit.Brush("Mute"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            search.Children.Add(_search);

            var right = new DockPanel();
            // The search bar is docked to the top, and the scroll viewer, as the last child, fills
            // the rest of the DockPanel.
            DockPanel.SetDock(search, Dock.Top);
            right.Children.Add(search);
            right.Children.Add(new ScrollViewer
            {
                Content = _table,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            });

            var dock = new DockPanel();
            // The nav is docked left at a fixed 240 wide, and the right-hand panel takes the
            // remaining width.
            DockPanel.SetDock(nav, Dock.Left);
            dock.Children.Add(nav);
            dock.Children.Add(right);

            _glass.Body = dock;

            _save.Click += (_, _) => Save();
            _glass.SetFooter(_status, _save);

            // A closed WPF window cannot be shown again, so IsClosed lets the holder of this
            // object know it needs a new instance.
            _glass.Window.Closed += (_, _) => IsClosed = true;
            Fill();
        }

        public Window Window => _glass.Window;
        public bool IsClosed { get; private set; }

        /// <summary>
        /// Raised by Save with the chosen folder and a fresh list of the ticked families, in
        /// _families order.
        /// </summary>
        public event Action<string, IReadOnlyList<ExportableFamily>> Export;

        public void Show()
        {
            _glass.Show();
        }

        // กดคำสั่งซ้ำตอนเปิดอยู่ = เด้งขึ้นหน้า (ไม่ซ้อนหลายหน้าต่าง)
        public void Activate()
        {
            // Window.Activate does not bring back a minimized window, so the window is restored
            // first.
            if (_glass.Window.WindowState == WindowState.Minimized)
            {
                _glass.Window.WindowState = WindowState.Normal;
            }

            _glass.Window.Activate();
        }

        public void Close()
        {
            _glass.Close();
        }

        /// <summary>
        /// When problem is true the text uses the danger colour; otherwise it uses the muted
        /// colour.
        /// </summary>
        public void SetStatus(string text, bool problem = false)
        {
            _status.Text = text;
            _status.Foreground = problem ? Kit.Brush("DangerText") : Kit.Brush("Mute");
        }

        public void SetBusy(bool busy)
        {
            // Body holds the nav and the table, while Save sits in the footer and must be disabled
            // separately. After busy ends, Save stays off if nothing is ticked.
            _glass.Body.IsEnabled = !busy;
            _save.IsEnabled = !busy && _ticked.Count > 0;
        }

        private List<ExportableFamily> Chosen()
        {
            // Filters _families instead of mapping ids, so the result keeps the source order.
            return _families.Where(f => _ticked.Contains(f.Id)).ToList();
        }

        /// <summary>
        /// Full rebuild after any change to ticks or category. The status text and Save button come
        /// last so they show the same count as the rebuilt lists; with 3 ticked, the button label
        /// carries the number 3.
        /// </summary>
        private void Fill()
        {
            FillNav();
            FillTable();

            var chosen = Chosen();
            SetStatus(FamilyExport.Summary(chosen));
            _save.Content = chosen.Count == 0 ? "บันทึก…" : $"บันทึก {chosen.Count} แฟมิลี่…";
            _save.IsEnabled = chosen.Count > 0;
        }

        private void FillNav()
        {
            var nav = new StackPanel();

            // The all-categories header appears only when there is at least one family.
            if (_families.Count > 0)
            {
                int ticked = _ticked.Count;

                var all = Kit.Check("เลือกทั้งหมด");
                // Tri-state: none ticked gives false, all ticked gives true, and anything in
                // between gives null (indeterminate). For example, 2 of 5 ticked shows
                // indeterminate.
                all.IsChecked = ticked == 0 ? false : (ticked == _families.Count ? true : null);
                all.ToolTip = "ทุกแฟมิลี่ทุกหมวด (กดอีกครั้ง = ล้าง)";
                all.FontWeight = FontWeights.SemiBold;
                all.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetName(all, "เลือกทั้งหมดทุกหมวด");
                // The handler uses the ticked value captured when the nav was built. This stays
                // correct because every change calls Fill, which rebuilds this checkbox with a
                // fresh count.
                all.Click += (_, _) =>
                {
                    // When everything is ticked the click clears all; otherwise it ticks every
                    // family in every category. For example, 2/5 becomes 5/5, and the next click
                    // gives 0/5.
                    if (ticked == _families.Count)
                    {
                        _ticked.Clear();
                    }
                    else
                    {
                        foreach (var family in _families)
                        {
                            _ticked.Add(family.Id);
                        }
                    }

                    Fill();
                };

                var count = new TextBlock
                {
                    Text = $"{ticked}/{_families.Count}",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11.5,
                    Foreground = Kit.Brush("Mute"),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var head = new DockPanel();
                DockPanel.SetDock(count, Dock.Right);
                head.Children.Add(count);
                head.Children.Add(all);

                nav.Children.Add(new Border
                {
                    Child = head,
                    Padding = new Thickness(6, 5, 8, 7),
                    Margin = new Thickness(0, 0, 0, 6),
                    BorderBrush = new SolidColorBrush(Line),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                });
            }

            foreach (var category in FamilyExport.Categories(_families))
            {
                nav.Children.Add(NavItem(category));
            }

            // The empty-file message follows the category loop, which adds nothing when there are
            // no families.
            if (_families.Count == 0)
            {
                nav.Children.Add(new TextBlock
                {
                    Text = "ไฟล์นี้ไม่มีแฟมิลี่ Loadable",
                    FontSize = 11.5,
                    Foreground = Kit.Brush("Mute"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            _nav.Content = nav;
        }

        /// <summary>
        /// Builds one nav entry: a tri-state tick for the whole category, a ticked/total count, the
        /// name with an optional Thai line, and an accent background when the entry is the current
        /// category.
        /// </summary>
        private FrameworkElement NavItem(ExportCategory category)
        {
            bool on = _category == category.Name;

            // Members come from all families regardless of the search text, so the category tick
            // also covers rows the search hides.
            var members = _families.Where(f => f.Category == category.Name).ToList();
            int ticked = members.Count(f => _ticked.Contains(f.Id));

            var tick = Kit.Check(string.Empty);
            tick.IsChecked = ticked == 0 ? false : (ticked == members.Count ? true : null);
            tick.ToolTip = "ทั้งหมวด (กดอีกครั้ง = ล้าง)";
            tick.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(tick, "ทั้งหมวด " + category.Name);
            tick.Click += (_, _) =>
            {
                // Removes only this category's ids, so ticks in other categories survive.
                if (ticked == members.Count)
                {
                    foreach (var family in members)
                    {
                        _ticked.Remove(family.Id);
                    }
                }
                else
                {
                    foreach (var family in members)
                    {
                        _ticked.Add(family.Id);
                    }
                }

                Fill();
            };

            var head = new DockPanel();
            DockPanel.SetDock(tick, Dock.Left);

            var count = new TextBlock
            {
                Text = $"{ticked}/{members.Count}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = on ? Brushes.White : Kit.Brush("Mute"),
                Margin = new Thickness(6, 0, 0, 0),
            };
            DockPanel.SetDock(count, Dock.Right);

            head.Children.Add(tick);
            head.Children.Add(count);

            var stack = new StackPanel
            {
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = category.Name,
            };
            stack.Children.Add(new TextBlock
            {
                Text = category.Name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = on ? Brushes.White : Arctic.Brush("Text"),
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
            });

            // The second, Thai line is added only when the lookup returns non-null.
            var thai = Obtalix.Core.Families.FamilyExport.Thai(category.Name);
            if (thai != null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = thai,
                    FontSize = 11,
                    FontWeight = FontWeights.Light,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = on ? new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)) : Kit.Brush("Mute"),
                });
            }
            head.Children.Add(stack);

            var item = new Border
            {
                Child = head,
                Padding = new Thickness(6, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 2),
                CornerRadius = new CornerRadius(4),
                Background = on ? Accent : Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            AutomationProperties.SetName(item, "หมวด " + category.Name);
            item.MouseLeftButtonUp += (_, e) =>
            {
                // คลิกที่ช่องติ๊กถือเป็นการติ๊ก ไม่ใช่การสลับหมวด —
                // หมวดปัจจุบันไม่ต้องเลือกซ้ำ
                if (on || (e.OriginalSource is DependencyObject src && Inside(src, tick)))
                {
                    return;
                }

                // Switching category rebuilds everything; the search text is kept and applied to
                // the new category.
                _category = category.Name;
                Fill();
            };
            return item;
        }

        /// <summary>
        /// Rows come from FamilyExport.Of for the current category and search text. This runs from
        /// Fill and on every search change, and is also handed to ResizableColumns as a callback.
        /// </summary>
        private void FillTable()
        {
            var rows = FamilyExport.Of(_families, _category, _search.Text);

            var panel = new StackPanel();

            // The empty message tells apart a file with no families from a search that matched
            // nothing.
            if (rows.Count == 0)
            {
                panel.Children.Add(Note(_families.Count == 0
                    ? "ไฟล์นี้ไม่มีแฟมิลี่ Loadable ให้ส่งออก"
                    : "ไม่พบแฟมิลี่ที่ค้นหา"));
                _table.Content = panel;
                return;
            }

            var body = new StackPanel();
            foreach (var family in rows)
            {
                body.Children.Add(Row(family));
            }

            panel.Children.Add(new Border
            {
                Child = _cols.Sheet(Header(rows), body, FillTable),
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
            });
            panel.Children.Add(Note(
                "ติ๊กแฟมิลี่ที่จะส่งออก · ติ๊กหน้าหมวดทางซ้าย = ทั้งหมวด · "
                + "บันทึก… → เลือกโฟลเดอร์ → <โฟลเดอร์>\\<Category>\\<Family>.rfa"));

            _table.Content = panel;
        }

        // หัวตาราง + ติ๊กเลือกทั้งหมด (เฉพาะรายการที่แสดง)
        private FrameworkElement Header(IReadOnlyList<ExportableFamily> rows)
        {
            int count = rows.Count(f => _ticked.Contains(f.Id));

            var all = Kit.Check(string.Empty);
            all.IsChecked = count == 0 ? false : (count == rows.Count ? true : null);
            all.ToolTip = "เลือกทั้งหมดที่แสดง (กดอีกครั้ง = ล้าง)";
            AutomationProperties.SetName(all, "เลือกทั้งหมด");
            all.Click += (_, _) =>
            {
                if (count == rows.Count)
                {
                    foreach (var family in rows)
                    {
                        _ticked.Remove(family.Id);
                    }
                }
                else
                {
                    foreach (var family in rows)
                    {
                        _ticked.Add(family.Id);
                    }
                }

                Fill();
            };

            // The first caption is empty because column 0 holds the checkbox, so the loop starts
            // at 1. The name heading is left-aligned and the numeric headings are right-aligned,
            // matching Row.
            var texts = new[] { string.Empty, "แฟมิลี่", "Type", "วางใช้" };
            var cells = new List<FrameworkElement> { Cell(all, HorizontalAlignment.Center) };
            for (int i = 1; i < texts.Length; i++)
            {
                cells.Add(Cell(new TextBlock
                {
                    Text = texts[i],
                    FontSize = 12,
                    Foreground = Kit.Brush("Mute"),
                }, i == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Right));
            }

            var grid = _cols.Header(cells, FillTable);
            // A fixed header height keeps the header checkbox and text on one line.
            grid.Height = 32;

            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)),
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid,
            };
        }

        /// <summary>
        /// Builds one table row in the shared column grid: checkbox, name, type count and placed
        /// count. Clicking anywhere on the row toggles the tick.
        /// </summary>
        private FrameworkElement Row(ExportableFamily f)
        {
            var grid = _cols.Grid();

            // The initial state comes from _ticked, and the Click handler reads IsChecked after
            // WPF has already toggled it.
            var tick = Kit.Check(string.Empty, _ticked.Contains(f.Id));
            AutomationProperties.SetName(tick, "ส่งออก " + f.Name);
            tick.Click += (_, _) =>
            {
                if (tick.IsChecked == true)
                {
                    _ticked.Add(f.Id);
                }
                else
                {
                    _ticked.Remove(f.Id);
                }

                Fill();
            };
            Place(grid, 0, tick, HorizontalAlignment.Center);

            var name = new TextBlock
            {
                Text = f.Name,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = f.Name,
            };
            // With no current category, rows can come from several categories, so each name is
            // prefixed with its category.
            if (_category == null)
            {
                name.Text = f.Category + " · " + f.Name;
            }
            Place(grid, 1, name, HorizontalAlignment.Left);

            Place(grid, 2, Mono(f.Types.ToString(CultureInfo.InvariantCulture)), HorizontalAlignment.Right);
            // The "#,0" format with the invariant culture groups thousands with commas: 12345
            // becomes "12,345".
            Place(grid, 3, Mono(f.Placed.ToString("#,0", CultureInfo.InvariantCulture)), HorizontalAlignment.Right);

            var row = new Border
            {
                Child = grid,
                Padding = new Thickness(0, 5, 0, 5),
                Cursor = Cursors.Hand,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(238, 242, 246)),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            row.MouseLeftButtonUp += (_, e) =>
            {
                // คลิกที่แถว = สลับติ๊ก ถ้าคลิกที่ช่องติ๊ก ให้ช่องติ๊กจัดการเอง
                if (e.OriginalSource is DependencyObject src && Inside(src, tick))
                {
                    return;
                }

                // Remove returns false when the id was not ticked, so Add runs only then; the two
                // calls together toggle the tick.
                if (!_ticked.Remove(f.Id))
                {
                    _ticked.Add(f.Id);
                }

                Fill();
            };
            return row;
        }

        /// <summary>
        /// Validates that something is ticked, asks for a folder starting at the last one used, and
        /// raises Export only when a folder is confirmed.
        /// </summary>
        private void Save()
        {
            var chosen = Chosen();
            if (chosen.Count == 0)
            {
                // Shown in the danger colour; no dialog opens.
                SetStatus("ยังไม่ได้เลือกแฟมิลี่ — ติ๊กอย่างน้อยหนึ่งรายการ", true);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "เลือกโฟลเดอร์ที่จะเก็บไฟล์แฟมิลี่ (.rfa)",
            };

            // จำโฟลเดอร์ล่าสุด — เปิดรอบถัดไปเริ่มที่เดิม
            string last = _lastFolder;
            // The remembered folder may have been deleted since, so it is used only if it still
            // exists.
            if (last != null && System.IO.Directory.Exists(last))
            {
                dialog.InitialDirectory = last;
            }

            // Cancel or closing the dialog returns without remembering the folder or raising
            // Export.
            if (dialog.ShowDialog(_glass.Window) != true)
            {
                return;
            }

            // Stored before Export is raised, so the folder is remembered even if the handler
            // fails.
            _lastFolder = dialog.FolderName;
            // With no subscriber, nothing happens after the folder is chosen.
            Export?.Invoke(dialog.FolderName, chosen);
        }

        /// <summary>
        /// Consolas text used for the numeric cells.
        /// </summary>
        private static TextBlock Mono(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Muted, wrapping text used for the hint under the table and for the empty messages.
        /// </summary>
        private static TextBlock Note(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = Kit.Brush("Mute"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0),
            };
        }

        /// <summary>
        /// Sets the shared alignment and margin on a cell and returns the same element, so header
        /// cells and row cells line up.
        /// </summary>
        private static FrameworkElement Cell(FrameworkElement e, HorizontalAlignment align)
        {
            e.HorizontalAlignment = align;
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(6, 0, 8, 0);
            return e;
        }

        /// <summary>
        /// Styles the element as a cell and adds it to the given grid column.
        /// </summary>
        private static void Place(Grid grid, int column, FrameworkElement e, HorizontalAlignment align)
        {
            Cell(e, align);
            Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }

        /// <summary>
        /// Walks up from d until it reaches outer or the root, and returns false at the root.
        /// Visual nodes follow the visual tree and others, such as text elements that are not
        /// Visuals, follow the logical tree, so a click on any part of the checkbox is recognised.
        /// </summary>
        private static bool Inside(DependencyObject d, DependencyObject outer)
        {
            for (var node = d; node != null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, outer))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
