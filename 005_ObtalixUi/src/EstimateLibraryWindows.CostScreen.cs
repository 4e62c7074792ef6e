/*
 * Builds the cost library window. On the left is a MasterFormat category tree with item counts,
 * and on the right is a read-only grid of cost items filtered by search text, the retired toggle
 * and the chosen category. The event closures share the local state `items`, `formatCounts`,
 * `formatOpen` and `format`. After add, edit, retire or import, a handler reads `items` from the
 * store again, then `Populate` rebuilds the tree and `Render` filters the grid again. `Populate`
 * reselects a tree line, which raises `SelectionChanged` and so `Render`. `FormatRows` and
 * `TreeLine` build the tree lines, and `FormatPicker` offers a category choice through
 * `CodeTreePicker`.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;
using Microsoft.Win32;

namespace Obtalix.Ui;

/// <summary>
/// หน้าต่างคลังข้อมูลประมาณราคา ใช้ธีม Arctic และ <see cref="Theme.GlassWindow"/>
/// </summary>
public static partial class EstimateLibraryWindows
{
    /// <summary>หน้าต่างคลังค่าวัสดุและค่าแรง: ต้นไม้หมวด MasterFormat ทางซ้าย
    /// + ตารางรายการต้นทุนทางขวา</summary>
    public static Window Cost(LibraryStore store, nint owner)
    {
        // GlassWindow wraps the real WPF window; minimum sizes, the body, the status and the
        // footer go through `window.Window` and its other members.
        var window = new GlassWindow(
            "Cost — คลังค่าวัสดุและค่าแรง",
            "คลังกลางในเครื่อง ใช้ทุกโครงการ · รหัส 17 หลัก = MasterFormat + แบรนด์ + เลขวิ่ง · ผูก WBS ได้หลายรหัส · ใบ BOQ เก็บราคาของตัวเอง",
            "M12 3a9 9 0 1 0 .01 0z M9 9h4a2 2 0 0 1 0 4H9V8 M9 13h5a2 2 0 0 1 0 4H9z M11 6v2 M11 17v2",
            1380, 860, owner, false);
        window.Window.MinWidth = 1020;
        window.Window.MinHeight = 560;

        var tree = store.Wbs();
        var formats = store.MasterFormats();
        var items = store.Costs();
        // Item counts per category code; a code missing from this map reads as 0 through
        // `GetValueOrDefault` in `Populate`, and `TreeLine` then shows a blank count.
        var formatCounts = CostFilter.CountsUnder(formats, items);
        // Codes of the expanded tree nodes, compared ordinally. It starts empty, so at first only
        // rows without a listed ancestor appear.
        var formatOpen = new HashSet<string>(System.StringComparer.Ordinal);
        // Chosen category code, or null for all categories; `Render` sets it from the tree
        // selection, and the chip's clear button resets it.
        string? format = null;

        // ── แผงซ้าย ──
        var treeList = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        // With horizontal scrolling off, the list constrains line width, so the ellipsis trimming
        // in `TreeLine` takes effect instead of a scrollbar.
        ScrollViewer.SetHorizontalScrollBarVisibility(treeList,
            ScrollBarVisibility.Disabled);

        var search = new TextBox { Width = 320, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, "ค้นรหัส ชื่อ แบรนด์ ร้านค้า");
        var retired = new CheckBox
        {
            Content = "แสดงที่เลิกใช้",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };

        // ชิพ "หมวดที่เลือก · × ล้าง" บนพื้น Accent ตัวอักษรและไอคอนสี OnAccent
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = Arctic.Brush("Accent"),
            Padding = new Thickness(10, 3, 6, 3),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        var chipText = new TextBlock
        {
            Foreground = Arctic.Brush("OnAccent"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 280,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var chipClear = new Button
        {
            Style = Arctic.Style("Kh.Button.Icon"),
            Width = 20,
            Height = 20,
            Margin = new Thickness(4, 0, 0, 0),
            Content = Icons.Shape(
                "M6 6l12 12 M18 6L6 18", 11, Arctic.Brush("OnAccent"), 1.6),
        };
        AutomationProperties.SetName(chipClear, "ล้างตัวกรองหมวด");
        var chipRow = new StackPanel { Orientation = Orientation.Horizontal };
        chipRow.Children.Add(chipText);
        chipRow.Children.Add(chipClear);
        chip.Child = chipRow;

        var addRow = IconButton("เพิ่มรายการ", "M12 5v14 M5 12h14");

        // ── ตาราง ──
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Arctic.Brush("Hairline"),
            Background = Brushes.Transparent, RowBackground = Brushes.Transparent,
            BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            EnableRowVirtualization = true,
        };
        grid.Columns.Add(PictureColumn());
        grid.Columns.Add(Column("รหัสสินค้า", "Code", 206, star: false, right: false));
        grid.Columns.Add(Column("ชื่อสินค้า", "Name", width: 0, star: true, right: false));
        grid.Columns.Add(Column("แบรนด์", "Brand", width: 120, star: false, right: false));
        grid.Columns.Add(Column("หน่วย", "Unit", width: 84, star: false, right: false));
        grid.Columns.Add(Column("ราคาวัสดุ", "Mat", width: 92, star: false, right: true));
        grid.Columns.Add(Column("ค่าแรง", "Lab", width: 84, star: false, right: true));
        grid.Columns.Add(Column("วันที่ราคา", "Date", width: 112, star: false, right: false));
        grid.Columns.Add(Column("WBS", "Wbs", width: 130, star: false, right: false));

        var status = GlassWindow.Note(string.Empty);

        // ── handlers ──
        treeList.SelectionChanged += (_, _) => Render();
        chipClear.Click += (_, _) =>
        {
            // Null matches no line's Tag (the all-categories line has Tag ""), so `Populate` falls
            // back to `Items[0]`, the all-categories line; `Render` then turns its empty Tag back
            // into null.
            format = null;
            Populate();
        };
        search.TextChanged += (_, _) => Render();
        retired.Click += (_, _) => Render();
        addRow.Click += (_, _) =>
        {
            // The editor writes the new item itself; the lists are read again so the tree counts
            // and the table show it.
            var (code, _) = ItemEditor(null, formats, ProductCode.Ordered(store.Brands()), store, false, window.Window);
            // A null code means the editor produced no item, so nothing is reloaded.
            if (code is null) return;
            items = store.Costs();
            formatCounts = CostFilter.CountsUnder(formats, items);
            Populate();
            Render();
        };
        // ดับเบิลคลิก = แก้รายการที่เลือก
        grid.MouseDoubleClick += (_, _) =>
        {
            // Acts only when a `CostRow` is selected; `c` is the library item behind that row.
            if (grid.SelectedItem is not CostRow { Item: var c }) return;
            var (code, changed) = ItemEditor(c, formats, ProductCode.Ordered(store.Brands()), store, false, window.Window);
            items = store.Costs();
            // "Copy for editing" hands back the same code with nothing written; the copy opens next.
            if (changed && code == c.Code && items.FirstOrDefault(i => i.Code == code) is { } stored && stored.SameAs(c))
            {
                // The same item is passed again with the final flag set to true; this second run's
                // result is not checked.
                ItemEditor(c, formats, ProductCode.Ordered(store.Brands()), store, true, window.Window);
                items = store.Costs();
            }
            // Counts are recomputed once, after either one or two editor runs.
            formatCounts = CostFilter.CountsUnder(formats, items);
            Populate();
            Render();
        };
        grid.KeyDown += (_, ev) =>
        {
            // Nothing happens unless Delete is pressed with a row selected; the item is retired,
            // not removed, once OK is pressed, so BOQ sheets that use it still read it.
            if (ev.Key != Key.Delete || grid.SelectedItem is not CostRow { Item: var c })
            {
                return;
            }
            // The confirmation is owned by the cost window; any answer other than OK leaves the
            // item unchanged.
            if (System.Windows.MessageBox.Show(window.Window,
                $"เลิกใช้รายการต้นทุน {c.Code}?", "Cost",
                MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                store.SetCostActive(c.Code, false, System.DateTimeOffset.Now);
                items = store.Costs();
                Populate();
                Render();
            }
        };

        // ── layout ──
        var wbsSide = new DockPanel { Width = 360, Margin = new Thickness(0, 0, 16, 0) };
        var wbsCap = new TextBlock
        {
            Text = "หมวดต้นทุน (MasterFormat)",
            FontWeight = FontWeights.Medium,
            Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(2, 6, 0, 10),
        };
        DockPanel.SetDock(wbsCap, Dock.Top);
        wbsSide.Children.Add(wbsCap);
        wbsSide.Children.Add(Theme.Parts.Card(treeList));

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(addRow, Dock.Right);
        toolbar.Children.Add(addRow);
        toolbar.Children.Add(Row(SearchBox(search, "ค้นรหัส ชื่อ แบรนด์ ร้านค้า"), chip, retired));

        var main = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        main.Children.Add(toolbar);
        main.Children.Add(Theme.Parts.Card(grid));

        var content = new DockPanel();
        // A DockPanel's last child fills the remaining space, so `main` takes the whole width to
        // the right of the 360-wide category panel.
        DockPanel.SetDock(wbsSide, Dock.Left);
        content.Children.Add(wbsSide);
        content.Children.Add(main);
        window.Body = content;

        // import Excel/CSV
        var importButton = IconButton("นำเข้า Excel/CSV", "M12 16V4 M7 9l5-5 5 5 M5 20h14");
        var exportButton = IconButton("ส่งออก", "M12 4v12 M7 11l5 5 5-5 M5 20h14");
        importButton.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = " / CSV",
                Filter = "Excel  CSV (*.xlsx;*.csv)|*.xlsx;*.csv",
            };
            // `ShowDialog` returns a nullable bool; only an explicit true continues.
            if (dlg.ShowDialog(window.Window) != true)
            {
                return;
            }
            try
            {
                // The sheet is parsed into a table, and `LibrarySheets.ReadCosts` turns it into
                // items plus a list of problem rows, given the current items and the file name.
                var read = LibrarySheets.ReadCosts(Obtalix.Core.Estimate.SheetFile.ReadTable(dlg.FileName), items, System.IO.Path.GetFileName(dlg.FileName));
                // Declining the summary returns before `store.ImportCosts`, so nothing is written.
                if (!ConfirmImport(window.Window, "นำเข้า Cost", System.IO.Path.GetFileName(dlg.FileName), read.Items.Count, read.Problems))
                {
                    return;
                }
                var result = store.ImportCosts(read.Items, System.DateTimeOffset.Now);
                items = store.Costs();
                formatCounts = CostFilter.CountsUnder(formats, items);
                Populate();
                Render();
                // Rows the sheet could not read do not stop the import; only their number is
                // shown, and that part is left off when there are none.
                window.SetStatus("นำเข้าแล้ว · " + result.Summary
                    + (read.Problems.Count == 0 ? string.Empty : $" · ข้าม {read.Problems.Count:N0} แถว"));
            }
            catch (System.Exception e) when (Obtalix.Core.Estimate.SheetFile.IsFileProblem(e))
            {
                // Only exceptions that `SheetFile.IsFileProblem` accepts are caught and shown as a
                // failed status; any other exception propagates out of the handler.
                window.SetStatus(e.Message, good: false);
            }
        };

        // export
        exportButton.Click += (_, _) =>
            SaveCostsAs(store, window.Window, status);

        // footer: สถานะ + ปุ่มนำเข้า/ส่งออก
        window.SetFooter(status, importButton, exportButton);

        // Builds the first tree and grid; the handlers above are attached already, so the
        // selection made in `Populate` renders too.
        Populate();
        Render();
        return window.Window;

        // ── bind ──
        void Populate()
        {
            (treeList.Items as System.Collections.IList)?.Clear();
            // The toggle flips membership: `HashSet.Add` returns false when the code is already
            // open, so it is removed instead. `Populate` then rebuilds the lines.
            void Add(FormatRow row) => treeList.Items.Add(TreeLine(
                row.Depth, row.HasChildren, row.Expanded, row.Code, row.Text,
                formatCounts.GetValueOrDefault(row.Code), () =>
                {
                    if (!formatOpen.Add(row.Code))
                    {
                        formatOpen.Remove(row.Code);
                    }
                    Populate();
                }));
            // A synthetic "all categories" line with an empty code at depth 0 and no children;
            // `Render` reads its empty Tag as "no category filter".
            Add(new FormatRow(new MasterFormatCode(
                string.Empty, "ทุกหมวด"), 0,
                false, false));
            foreach (var row in FormatRows(formats, formatOpen))
            {
                Add(row);
            }
            // Selection is restored by an ordinal match of each line's Tag against `format`; if
            // nothing matches, the first line (all categories) is selected.
            treeList.SelectedItem = treeList.Items.OfType<FrameworkElement>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, format,
                    System.StringComparison.Ordinal))
                ?? treeList.Items[0];
        }

        // The table: the items of the chosen category that match the search, retired ones only
        // on request; the chip names the category while it filters.
        void Render()
        {
            // An empty or non-string Tag gives null. For example, the all-categories line's ""
            // becomes null, while a category line gives its code.
            format = (treeList.SelectedItem as FrameworkElement)?.Tag as string is { Length: > 0 } picked ? picked : null;
            var shown = CostFilter.Apply(items, search.Text, null, retired.IsChecked == true, format);
            // Each visible item is wrapped in a new `CostRow`, and the grid gets a fresh list on
            // every render.
            grid.ItemsSource = shown.Select(c => new CostRow(c)).ToList();
            chip.Visibility = format is null ? Visibility.Collapsed : Visibility.Visible;
            chipText.Text = format is null ? string.Empty
                : MasterFormat.Display(format) + " " + formats.FirstOrDefault(f => f.Code == format)?.Name;
            status.Foreground = Arctic.Brush("Muted");
            // The shown count and the total count use N0 grouping, e.g. 12 of 1340 shows as "12
            // จาก 1,340 รายการ".
            status.Text = $"{shown.Count:N0} จาก {items.Count:N0} รายการ";
        }
    }

    /// <summary>เรียงตามรหัส (แม่ก่อนลูก) แล้วซ่อนแถวที่บรรพบุรุษถูกยุบอยู่</summary>
    private static List<FormatRow> FormatRows(IReadOnlyList<MasterFormatCode> all,
        IReadOnlySet<string> open)
    {
        // Every code that is the parent of some listed code counts as having children and gets a
        // toggle button.
        var parents = all.Select(m => MasterFormat.Parent(m.Code)).Where(p => p != null)
            .ToHashSet(System.StringComparer.Ordinal);
        // Only ancestors present in the list can hide a row; an unlisted intermediate parent is
        // skipped, and the walk goes on to the next ancestor up.
        var codes = all.Select(m => m.Code).ToHashSet(System.StringComparer.Ordinal);
        var rows = new List<FormatRow>();
        // Rows are ordered ordinally by code.
        foreach (var item in all.OrderBy(m => m.Code,
            System.StringComparer.Ordinal))
        {
            var visible = true;
            // Walks up through `MasterFormat.Parent` until it returns null; the first listed
            // ancestor that is not open hides the row.
            for (var p = MasterFormat.Parent(item.Code); p != null;
                p = MasterFormat.Parent(p))
            {
                if (codes.Contains(p) && !open.Contains(p))
                {
                    visible = false;
                    break;
                }
            }
            if (visible)
            {
                // Depth is `Level - 1`, so level-1 codes sit at depth 0, level with the
                // all-categories line.
                rows.Add(new FormatRow(item, item.Level - 1,
                    parents.Contains(item.Code), open.Contains(item.Code)));
            }
        }
        return rows;
    }

    /// <summary>บรรทัดของต้นไม้หมวดในแผงซ้าย: เยื้องตามระดับ (depth)
    /// + ปุ่มกาง/ยุบเมื่อมีลูก + ชื่อหมวด + จำนวนรายการ</summary>
    private static FrameworkElement TreeLine(int depth, bool hasChildren,
        bool expanded, string code, string text, int count,
        System.Action toggle)
    {
        // Each depth level indents 12 units; Tag carries the code that `Populate` and `Render`
        // match on.
        var row = new Grid { Margin = new Thickness(depth * 12, 0, 0, 0), Tag = code };
        // The fixed 24-wide first column holds the toggle, or stays empty, so names line up across
        // rows with and without children.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (hasChildren)
        {
            var toggleButton = new Button
            {
                Style = Arctic.Style("Kh.Button.Icon"), Width = 22, Height = 22,
                Content = Icons.Shape(expanded ? "M6 9l6 6 6-6" : "M9 6l6 6-6 6",
                    12, Arctic.Brush("Muted"), 1.6),
            };
            AutomationProperties.SetName(toggleButton, expanded ? "ยุบ" : "กาง");
            toggleButton.Click += (_, _) => toggle();
            row.Children.Add(toggleButton);
        }
        // The name is trimmed with an ellipsis when too long, and the tooltip gives the code and
        // the full name.
        Cell(row, 1, new TextBlock
        {
            Text = text, FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = code + " · " + text,
        });
        // A zero count shows as blank; other counts use N0 with the Th culture, e.g. 1250 gives
        // "1,250".
        Cell(row, 2, new TextBlock
        {
            Text = count > 0 ? count.ToString("N0", Th) : string.Empty,
            FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(6, 0, 4, 0),
        });
        return row;
    }

    /// <summary>ตัวเลือกหมวด MasterFormat ผ่าน <see cref="CodeTreePicker"/></summary>
    private static string? FormatPicker(IReadOnlyList<MasterFormatCode> all,
        string current, Window owner)
    {
        // Each category becomes a `TreeCode` with the spaces in its display replaced by " · ",
        // plus name, level and parent. The search predicate rebuilds a `MasterFormatCode` from the
        // entry's code and name and defers to `MasterFormat.Matches`.
        return CodeTreePicker.Pick(
            owner, "เลือกหมวดต้นทุน (MasterFormat)",
            "M12 3a9 9 0 1 0 .01 0z M9 9h4a2 2 0 0 1 0 4H9V8 M9 13h5a2 2 0 0 1 0 4H9z M11 6v2 M11 17v2",
            "ค้นหา: รหัส (02 050 / 02050 / 02.050) หรือชื่อหมวด",
            all.Select(m => new TreeCode(m.Code,
                string.Join(" · ", m.Display.Split(' ')), m.Name, m.Level,
                MasterFormat.Parent(m.Code))).ToList(),
            current,
            (c, q) => MasterFormat.Matches(new MasterFormatCode(c.Code, c.Name), q));
    }
}
