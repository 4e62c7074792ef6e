/*
 * Builds a WPF dialog for door and window legends. The left side sets up the paper, the right side
 * previews the planned sheets, and below is a grouped table with one RowView per opening type,
 * whose values can be edited. Every control change, tick, edit, paste or undo calls refresh.
 * Refresh applies the typed values to the ticked types, plans them with LegendLayout, redraws the
 * first page, updates the notes and hands any changed draft to the host. The state lives in local
 * variables captured by the closures: paper, orientation, grid counts, rows, undo history and the
 * saving, leaving and refreshing flags. Typed values reach Revit either through
 * LegendValuesHost.Save or as the edits passed to onRun when the legend is created, and closing
 * with unsaved edits asks first.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obtalix.Core.Families;
using Obtalix.Core.Legends;

namespace Obtalix.Ui;

/// <summary>Door and window legends: the paper set up on the left, an overview of the legend sheets
/// on the right, and a table of type values below that can be edited, pasted from Excel and written
/// back to Revit before the legends are created.</summary>
public static class DoorWindowLegendDialog
{
    /// <summary>
    /// These are grid column positions. The tick column holds no value and the Mark column shows
    /// value 0. The Type column is inserted before value 1, so each value from 1 on sits one place
    /// to the right of its own index.
    /// </summary>
    private const int TickColumn = 0;
    private const int MarkColumn = 1;
    private const int TypeColumn = 2;

    /// <summary>The index into the row's values a grid column shows, or -1 for a column without one.</summary>
    private static int ValueOf(int column)
    {
        // With four edit columns the grid runs: 0 tick, 1 value 0, 2 type, 3 to 5 values 1 to 3,
        // and 6 count. So ValueOf(5) is 3, and ValueOf(6) is -1, because 6 is TypeColumn plus the
        // column count.
        if (column == MarkColumn) return 0;
        if (column <= TypeColumn || column >= TypeColumn + LegendEdits.Columns.Count) return -1;
        return column - TypeColumn;
    }

    /// <summary>
    /// The window is shown modeless, so this returns at once. Results arrive only through onRun and
    /// the callbacks of the values host.
    /// </summary>
    public static System.Windows.Window Show(IReadOnlyList<OpeningType> openings,
        IReadOnlyList<ParameterColumn> columns, IReadOnlyList<LegendRow> rows,
        LegendSetInFile? lastSet, LegendPageSetup page, nint owner,
        Action<IReadOnlyList<string>, LegendSettings, IReadOnlyList<FamilyEdit>, LegendPlacement>
            onRun, LegendValuesHost values)
    {
        var window = Build(openings, columns, rows, lastSet, page, owner, onRun, values);
        window.Show();
        return window;
    }

    /// <summary>Builds the window without showing it.</summary>
    internal static System.Windows.Window Build(IReadOnlyList<OpeningType> openings,
        IReadOnlyList<ParameterColumn> columns, IReadOnlyList<LegendRow> rows,
        LegendSetInFile? lastSet, LegendPageSetup page, nint owner,
        Action<IReadOnlyList<string>, LegendSettings, IReadOnlyList<FamilyEdit>, LegendPlacement>
            onRun, LegendValuesHost values)
    {
        ArgumentNullException.ThrowIfNull(onRun);
        ArgumentNullException.ThrowIfNull(values);
        // A page setup value outside the offered lists falls back: paper to A3, rows to 2 and
        // columns to 4. Each switch below therefore starts on one of its own keys.
        string paper = LegendPapers.Names.Contains(page.Paper) ? page.Paper : "A3";
        bool landscape = page.Landscape;
        int gridRows = LegendPageSetup.Counts.Contains(page.Rows) ? page.Rows : 2;
        int gridColumns = LegendPageSetup.Counts.Contains(page.Columns) ? page.Columns : 4;
        var glass = new Theme.GlassWindow(
            "รายการประกอบประตูหน้าต่าง",
            "ตั้งกระดาษทางซ้าย · ดูภาพรวม Legend ทางขวา · ติ๊ก type และแก้ค่าในตาราง (Ctrl+C / Ctrl+V จาก Excel ได้) เขียนลง type ตอนสร้าง",
            "M3 5h18v16H3z M6 8h5v10H6z M8.5 8v10 M14 8h4v4h-4z M14 15h4 M14 18h3", 1280, 880, owner, false);

        // The schedule matching button replaces this list, and Settings reads it at each refresh.
        var currentRows = rows.ToList();
        // The rows follow the order the planner lays the types out in.
        var items = LegendLayout.Plan(openings, new LegendSettings(
                currentRows, 50, false, false, null, new LegendPageSetup("A3", true, 420, 297,
                1, 1, 50, 15, 15, 15, 15), "set", false, 0, 0))
            .Pages.SelectMany(p => p.Cells).Select(cell => cell.Type)
            .ToList();
        // The fixed A3 page, one cell by one, at 1:50 in the plan above is used only to read off
        // the type order. The real page setup is applied in refresh.
        var viewItems = items.Select(type => new RowView(type)).ToList();
        // Edits the host kept through KeepDraft go into the shown values but not into Read, so
        // they show as edited and still to be written. An edit whose key matches no column, or
        // whose type id matches no row, is skipped.
        foreach (var edit in values.Draft)
        {
            int column = RowView.ColumnOf(edit.Key);
            var saved = viewItems.FirstOrDefault(item => item.Id == edit.TypeGlobalId);
            if (column >= 0 && saved != null) saved.Set(column, edit.Value);
        }
        // Each history entry is one snapshot per row, parallel to viewItems by index. kept is the
        // serialized draft last handed to the host. saving blocks a second save until the host
        // answers, leaving lets the window close without the unsaved prompt, and refreshing stops
        // refresh from running inside itself.
        var history = new Stack<List<string[]>>();
        string kept = "";
        bool saving = false, leaving = false, refreshing = false;
        // refresh starts as a no-op and is assigned further down. The lambdas capture the variable
        // itself, so once it is assigned they call the real refresh, while any event raised during
        // construction does nothing.
        Action refresh = () => { };

        var scaleNames = Scales.Select(scale => $"1 : {scale}").ToList();

        TextBox MarginBox(double value)
        {
            var box = Theme.Kit.Field(value.ToString(System.Globalization.CultureInfo.InvariantCulture), 46);
            box.TextAlignment = System.Windows.TextAlignment.Center;
            box.HorizontalAlignment = HorizontalAlignment.Center;
            box.VerticalAlignment = VerticalAlignment.Center;
            return box;
        }

        // A page scale missing from Scales gives IndexOf -1, which Math.Max turns into 0, so the
        // dropdown then starts at 1 : 20.
        var scaleBox = Theme.Kit.Dropdown(scaleNames,
            scaleNames[Math.Max(0, Array.IndexOf(Scales, page.Scale))], 92);
        var pictures = Theme.Kit.Check("ภาพ 3D", true);
        var fromSchedules = Theme.Kit.Secondary("จับคู่ตาราง…");
        var marginTop = MarginBox(page.MarginTop);
        var marginBottom = MarginBox(page.MarginBottom);
        var marginLeft = MarginBox(page.MarginLeft);
        var marginRight = MarginBox(page.MarginRight);

        // Each switch writes its pick into the local that Page() reads, then refreshes the
        // preview.
        var paperSwitch = new Theme.KitSwitch(LegendPapers.Names.Select(name => (name, PaperButton(name))).ToList(),
            paper, picked => { paper = picked; refresh(); }, true);
        var turn = new Theme.KitSwitch(
        [
            ("across", Across(Sheet(16, 11, false), Gap(6), Words("แนวนอน"))),
            ("up", Across(Sheet(11, 16, false), Gap(6), Words("แนวตั้ง")))
        ], landscape ? "across" : "up", picked => { landscape = picked == "across"; refresh(); });
        // Options are keyed by the invariant text of each count and parsed back on pick, so
        // picking "3" sets gridColumns to 3.
        var sheetColumns = new Theme.KitSwitch(LegendPageSetup.Counts.Select(i =>
            (i.ToString(System.Globalization.CultureInfo.InvariantCulture), (UIElement)Words($"x{i}"))).ToList(),
            gridColumns.ToString(System.Globalization.CultureInfo.InvariantCulture),
            picked => { gridColumns = int.Parse(picked, System.Globalization.CultureInfo.InvariantCulture); refresh(); });
        var sheetRows = new Theme.KitSwitch(LegendPageSetup.Counts.Select(i =>
            (i.ToString(System.Globalization.CultureInfo.InvariantCulture), (UIElement)Words($"x{i}"))).ToList(),
            gridRows.ToString(System.Globalization.CultureInfo.InvariantCulture),
            picked => { gridRows = int.Parse(picked, System.Globalization.CultureInfo.InvariantCulture); refresh(); });
        // These fields count only for the custom-size paper; refresh shows their line just then. A
        // text that is not a positive number keeps the page's own size, through Value.
        var customWidth = Theme.Kit.Field(page.CustomWidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture), 64);
        var customHeight = Theme.Kit.Field(page.CustomHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture), 64);
        customHeight.Margin = new Thickness(6, 0, 0, 0);
        var customLine = Across(customWidth, new TextBlock
        {
            Text = "×", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        }, customHeight, new TextBlock
        {
            Text = "มม.", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Arctic.Brush("Muted")
        });
        // The note beside the orientation and scale shows the drawing area in model metres.
        // Refresh fills it.
        var area = Theme.GlassWindow.Note("");
        area.Margin = new Thickness(8, 0, 0, 0);
        area.VerticalAlignment = VerticalAlignment.Center;
        // The margin as the paper shows it — a sheet with a dashed inset — so the field is read as margin.
        var sheetShape = new Border
        {
            Width = 96, Height = 64, BorderThickness = new Thickness(1.2),
            BorderBrush = Theme.Arctic.Brush("Text"), Background = System.Windows.Media.Brushes.White, Child = new System.Windows.Shapes.Rectangle
            {
                Stroke = Theme.Arctic.Brush("Accent"), StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
                Margin = new Thickness(8)
            }
        };
        // A 3 × 3 grid with the margin boxes above, left, right and below the sheet shape in the
        // middle. The corners stay empty.
        var margins = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        foreach (double width in new double[] { 58, 110, 58 }) margins.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(width) });
        foreach (double height in new double[] { 30, 68, 30 }) margins.RowDefinitions.Add(new RowDefinition
        { Height = new GridLength(height) });
        void Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            margins.Children.Add(element);
        }
        Place(marginTop, 0, 1);
        Place(marginLeft, 1, 0);
        Place(sheetShape, 1, 1);
        Place(marginRight, 1, 2);
        Place(marginBottom, 2, 1);

        var left = new StackPanel();
        left.Children.Add(Theme.Kit.Group("กระดาษ", paperSwitch.Element));
        left.Children.Add(Spaced(customLine, 4));
        left.Children.Add(Spaced(Theme.Kit.Group("แนว · สเกล", Across(turn.Element, Gap(6), scaleBox), area), 12));
        left.Children.Add(Spaced(Theme.Kit.Group("Margin (มม.)", margins), 12));
        left.Children.Add(Spaced(Theme.Kit.Inline("คอลัมน์", sheetColumns.Element, 46), 12));
        left.Children.Add(Spaced(Theme.Kit.Inline("แถว:", sheetRows.Element, 46), 6));
        // One Viewbox for the whole page of sheets: it scales as a whole, so the
        // gaps between the sheets are kept rather than stretched apart.
        var layout = new Canvas();
        var canvasBox = new Viewbox { Child = layout, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(10) };
        var stripTitle = Theme.GlassWindow.Label("ภาพรวม Legend");

        // Grouping by Kind can order the view differently from viewItems. So row indexes in Cells,
        // CellText and paste go through the view (IndexOf, GetItemAt) and never through viewItems.
        var view = new System.Windows.Data.ListCollectionView(viewItems);
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Kind"));
        // Two frozen columns keep the tick and the first value column in sight when scrolling
        // sideways. Cell-level extended selection is what lets a rectangle of cells be copied or
        // pasted.
        var grid = new DataGrid
        {
            ItemsSource = view, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserSortColumns = false, CanUserReorderColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush = Theme.Arctic.Brush("Hairline"), VerticalGridLinesBrush = Theme.Arctic.Brush("Hairline"),
            Background = System.Windows.Media.Brushes.Transparent, RowBackground = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.Cell, FrozenColumnCount = 2,
            ColumnHeaderStyle = HeaderStyle(), CellStyle = CellStyle()
        };
        grid.GroupStyle.Add(Group());
        // PropertyChanged pushes a click straight to Ticked, whose setter raises TickChanged, so
        // the preview redraws without leaving the cell.
        grid.Columns.Add(Theme.Kit.CheckColumn(new System.Windows.Data.Binding("Ticked") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, 34));
        for (int i = 0; i < LegendEdits.Columns.Count; i++)
        {
            // The read-only Type column goes in just before value column 1, which gives the layout
            // ValueOf assumes.
            if (i == 1) grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Type", Binding = new System.Windows.Data.Binding("TypeName"), IsReadOnly = true,
                ElementStyle = Plain(Theme.Arctic.Brush("Muted"))
            });
            grid.Columns.Add(ValueColumn(i, Header(LegendEdits.Columns[i].Name)));
        }
        grid.Columns.Add(new DataGridTextColumn { Header = "จำนวน", Binding = new System.Windows.Data.Binding("Count"), IsReadOnly = true,
            ElementStyle = Plain(Theme.Arctic.Brush("Muted")) });

        // These are the grid indexes of the columns that hold a value. Paste writes only into
        // these.
        int[] editable = Enumerable.Range(0, grid.Columns.Count).Where(column => ValueOf(column) >= 0).ToArray();
        var note = Theme.GlassWindow.Note(string.Empty);
        var undo = Theme.Kit.Icon("↶", "ย้อน (Ctrl+Z)");

        var toolbar = new DockPanel { Margin = new Thickness(0, 12, 0, 6) };
        var tools = Across(fromSchedules, Gap(6), undo);
        DockPanel.SetDock(tools, Dock.Right);
        toolbar.Children.Add(tools);
        toolbar.Children.Add(new TextBlock
        {
            Text = "ค่าของ type — ตัวส้ม = แก้แล้ว (เขียนลง Revit ตอนสร้าง) · พื้นส้ม = ยังไม่มี Type Mark · คลิก/ลาก/Shift เลือก · Ctrl+C · Ctrl+V · Delete · Ctrl+Z",
            Foreground = Theme.Arctic.Brush("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var upper = new Grid { Height = 470 };
        upper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        upper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        upper.ColumnDefinitions.Add(new ColumnDefinition());
        var setupCard = Theme.Parts.Card(new ScrollViewer
        {
            Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6, 0, 6, 0)
        });
        var preview = new DockPanel();
        var previewHead = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(pictures, Dock.Right);
        previewHead.Children.Add(pictures);
        stripTitle.VerticalAlignment = VerticalAlignment.Center;
        previewHead.Children.Add(stripTitle);
        DockPanel.SetDock(previewHead, Dock.Top);
        preview.Children.Add(previewHead);
        preview.Children.Add(Theme.Parts.Card(canvasBox));
        Grid.SetColumn(setupCard, 0);
        Grid.SetColumn(preview, 2);
        upper.Children.Add(setupCard);
        upper.Children.Add(preview);
        var body = new DockPanel();
        DockPanel.SetDock(upper, Dock.Top);
        DockPanel.SetDock(toolbar, Dock.Top);
        body.Children.Add(upper);
        body.Children.Add(toolbar);
        body.Children.Add(Theme.Parts.Card(grid));
        glass.Body = body;

        // current is the row whose cell the preview outlines. It starts at the first row, or null
        // when there are no rows.
        RowView? current = viewItems.FirstOrDefault();
        var save = Theme.Kit.Secondary("บันทึกข้อมูล");
        save.ToolTip = "เขียนค่าที่แก้ลง type ใน Revit ตอนนี้ โดยยังไม่สร้าง Legend (Ctrl+Z ใน Revit ย้อนได้)";

        // Built anew from the controls at each call. Width and height need a positive number,
        // while margins also accept zero; anything else keeps the incoming page value.
        LegendPageSetup Page() => new LegendPageSetup(paper, landscape,
            Value(customWidth, page.CustomWidthMm), Value(customHeight, page.CustomHeightMm),
            gridRows, gridColumns, Scales[Math.Max(0, scaleBox.SelectedIndex)],
            Value(marginTop, page.MarginTop, true), Value(marginBottom, page.MarginBottom, true),
            Value(marginLeft, page.MarginLeft, true), Value(marginRight, page.MarginRight, true));

        // The scale comes from the page just built, and the 3D picture flag from its checkbox.
        LegendSettings Settings() => new LegendSettings(currentRows, Page().Scale, pictures.IsChecked == true,
            false, null, Page(), "set", false, 0, 0);

        // This yields one FamilyEdit per value that differs from Read, so it is empty once
        // everything is saved or typed back.
        List<FamilyEdit> Edits() => viewItems.SelectMany(item => item.Edits()).ToList();

        // Pushed before each change so Undo can return to it. Delete pushes even when nothing is
        // cleared.
        void AddHistory() => history.Push(viewItems.Select(item => item.Snapshot()).ToList());

        void Undo()
        {
            if (history.Count == 0) return;
            var snapshot = history.Pop();
            // Restores by index, which holds because viewItems is never reordered. Restore raises
            // no TickChanged, so one refresh follows the whole undo.
            for (int i = 0; i < viewItems.Count; i++) viewItems[i].Restore(snapshot[i]);
            refresh();
        }

        // Returns the bounding rectangle of the selected cells, not the cells themselves.
        // Selecting view rows 2 and 5 in column 1 gives rows 2 to 5, so a copy also takes the
        // unselected rows between them.
        CellRange? Cells()
        {
            var cells = grid.SelectedCells.Where(cell => cell.IsValid).ToList();
            if (cells.Count == 0) return null;
            var indexes = cells.Select(cell => view.IndexOf(cell.Item)).ToList();
            var columnIndexes = cells.Select(cell => cell.Column.DisplayIndex).ToList();
            return new CellRange(indexes.Min(), columnIndexes.Min(), indexes.Max(), columnIndexes.Max());
        }

        // The count column is the only one that falls to the default arm with a ValueOf of -1.
        string CellText(int row, int column)
        {
            var item = (RowView)view.GetItemAt(row);
            return column switch
            {
                TickColumn => "",
                TypeColumn => item.TypeName,
                _ => ValueOf(column) >= 0 ? item.Values[ValueOf(column)] : item.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
        }

        grid.PreviewKeyDown += (_, e) =>
        {
            // Keys typed inside a cell being edited belong to its TextBox, so copy, paste and
            // delete are left to it.
            if (e.OriginalSource is TextBox) return;
            bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // Undo is handled before the selection check, so Ctrl+Z works with nothing selected.
            if (control && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
            var range = Cells();
            if (range == null) return;
            if (control && e.Key == Key.C)
            {
                // Each row of the rectangle becomes one line of the copy, without the tick column.
                // ClipboardTable.Copy joins them into text.
                Clipboard.SetText(ClipboardTable.Copy(Enumerable.Range(range.Top, range.Bottom - range.Top + 1).Select(row =>
                    Enumerable.Range(range.Left, range.Right - range.Left + 1).Where(column => column != TickColumn).Select(column => CellText(row, column)))));
                e.Handled = true;
            }
            else if (control && e.Key == Key.V)
            {
                string text;
                // Reading the clipboard can throw COMException while another program holds it. The
                // paste is then dropped without a message.
                try { text = Clipboard.GetText(); }
                catch (COMException) { return; }
                // The text is laid out from the selected range, kept within the view's row count
                // and the editable columns. History is pushed only when at least one cell is
                // written.
                var pasted = ClipboardTable.Paste(text, range, view.Count, editable);
                if (pasted.Count > 0)
                {
                    AddHistory();
                    foreach (var value in pasted) ((RowView)view.GetItemAt(value.Row)).Set(ValueOf(value.Column), value.Value);
                    refresh();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                // Only value cells are cleared; tick, type and count stay as they are.
                AddHistory();
                foreach (var cell in grid.SelectedCells.Where(cell => cell.IsValid && ValueOf(cell.Column.DisplayIndex) >= 0))
                    ((RowView)cell.Item).Set(ValueOf(cell.Column.DisplayIndex), "");
                refresh();
                e.Handled = true;
            }
        };
        // The values are kept for undo before a cell is typed into.
        grid.BeginningEdit += (_, _) => AddHistory();
        // CellEditEnding fires before the new value reaches the row, so refresh is queued on the
        // dispatcher to run after the commit.
        grid.CellEditEnding += (_, _) => grid.Dispatcher.BeginInvoke(refresh);
        grid.CurrentCellChanged += (_, _) =>
        {
            // Only a change of row moves the preview outline, so moving between cells of one row
            // does not redraw.
            if (grid.CurrentItem is RowView item && !ReferenceEquals(item, current))
            {
                current = item;
                refresh();
            }
        };
        // A tick changes which types are planned, so each tick redraws the preview.
        foreach (var item in viewItems) item.TickChanged += () => refresh();
        refresh = () =>
        {
            // Setting controls inside refresh can raise events that call refresh again. The flag
            // turns those nested calls away.
            if (refreshing) return;
            refreshing = true;
            try
            {
                var settings = Settings();
            var edits = Edits();
            // The ticked types with the typed edits applied, so the preview shows values before
            // they are written to Revit.
            var draft = LegendEdits.Apply(viewItems.Where(item => item.Ticked).Select(item => item.Source), edits);
            var plan = LegendLayout.Plan(draft, settings);
            var sheets = plan.Pages.SelectMany(p => p.Sheets).ToList();
            // For the custom-size paper the width and height line appears and the orientation
            // switch is greyed out and disabled.
            bool drawAreaOn = Page().Paper == "ตั้งเอง";
            customLine.Visibility = drawAreaOn ? Visibility.Visible : Visibility.Collapsed;
            turn.Element.IsEnabled = !drawAreaOn;
            turn.Element.Opacity = drawAreaOn ? 0.4 : 1;
            // Paper millimetres times the scale over 1000 give model metres. An area of 380 × 260
            // mm at 1:50 shows as 19 × 13 m.
            var (drawAreaWidth, drawAreaHeight) = settings.PageArea;
            area.Text = $"{drawAreaWidth * settings.Scale / 1000d:0.#} × {drawAreaHeight * settings.Scale / 1000d:0.#} ม.";
            area.ToolTip = $"พื้นที่วาด {drawAreaWidth:0} × {drawAreaHeight:0} มม. ที่ 1:{settings.Scale}";
            // Sheets of every page are counted. Those of kind Door are doors, and every other
            // sheet counts as windows.
            int doors = sheets.Count(sheet => sheet.Kind == OpeningKind.Door), windows = sheets.Count - doors;
            stripTitle.Inlines.Clear();
            stripTitle.Inlines.Add(new System.Windows.Documents.Run("ภาพรวม Legend  "));
            stripTitle.Inlines.Add(new System.Windows.Documents.Run(sheets.Count == 0 ? "ยังไม่ได้ติ๊ก type" : $"ประตู {doors} หน้า · หน้าต่าง {windows} หน้า")
            { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Theme.Arctic.Brush("Text") });
            stripTitle.Inlines.Add(new System.Windows.Documents.Run("  · คลิกช่อง = เลือกแถวในตาราง"));
            // Clicking a cell in the preview selects that type's row through ChooseRow.
            DrawLayout(layout, plan, settings, current?.Id,
                picked => ChooseRow(rowViews => rowViews.First(row => row.Id == picked)));
            // Counts the types with edits, each once, for the unsaved part of the note.
            int changed = edits.Select(edit => edit.TypeGlobalId).Distinct().Count();
            note.Foreground = draft.Count == 0 ? Theme.Arctic.Brush("Danger") : Theme.Arctic.Brush("Muted");
            note.Text = draft.Count == 0
                ? "ยังไม่ได้ติ๊ก type"
                : $"Legend วิวเดียว · ประตู {doors} หน้า · หน้าต่าง {windows} หน้า ({draft.Count} type) · {settings.GridColumns} × {settings.GridRows} ช่องต่อหน้า" +
                  (changed > 0 ? $" · แก้ค่า {changed} type ยังไม่บันทึกลง Revit" : "");
            undo.IsEnabled = history.Count > 0;
            // Stays disabled while a save is pending, so the host is never asked twice at once.
            save.IsEnabled = edits.Count > 0 && !saving;
            // The edits not yet written are handed to the host, only when they changed.
            var draftKey = LegendDrafts.Serialize(edits);
            if (draftKey != kept)
            {
                kept = draftKey;
                values.KeepDraft(edits);
            }
            }
            finally { refreshing = false; }
        };

        // current is set before CurrentCell, so CurrentCellChanged finds the same row and skips
        // its own refresh. The single refresh at the end moves the outline.
        void ChooseRow(Func<List<RowView>, RowView> pick)
        {
            current = pick(viewItems);
            grid.SelectedCells.Clear();
            grid.CurrentCell = new DataGridCellInfo(current, grid.Columns[MarkColumn]);
            grid.SelectedCells.Add(grid.CurrentCell);
            grid.ScrollIntoView(current, grid.Columns[MarkColumn]);
            refresh();
        }

        scaleBox.SelectionChanged += (_, _) => refresh();
        customWidth.TextChanged += (_, _) => refresh();
        customHeight.TextChanged += (_, _) => refresh();
        pictures.Click += (_, _) => refresh();
        undo.Click += (_, _) => Undo();
        foreach (var box in new[] { marginTop, marginBottom, marginLeft, marginRight }) box.TextChanged += (_, _) => refresh();
        fromSchedules.Click += (_, _) =>
        {
            // The matching dialog gets the current rows, the parameter columns and the current
            // type. A null answer leaves the rows as they were.
            var picked = LegendRowsDialog.Ask(glass.Window, currentRows, columns, current?.Source);
            if (picked != null)
            {
                currentRows = picked.ToList();
                refresh();
            }
        };
        void SaveEdits(Action? then = null)
        {
            // A cell still being typed into must be committed, or the last keystroke is lost.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var edits = Edits();
            // Nothing to save, or a save already pending, returns without calling then.
            if (edits.Count == 0 || saving) return;
            saving = true;
            save.IsEnabled = false;
            // The callback reports whether Revit took the values. saving is cleared in both cases,
            // so a failed save can be tried again.
            values.Save(edits, saved =>
            {
                saving = false;
                if (saved)
                {
                    // Only once Revit has taken them do the values count as what Revit holds.
                    foreach (var item in viewItems)
                        item.Accept(edits.Where(edit => edit.TypeGlobalId == item.Id).ToList());
                }
                // Refresh runs before the note is prefixed because it rewrites note.Text. The
                // saved count is then put in front of the fresh note.
                refresh();
                if (!saved) return;
                note.Text = $"บันทึกลง Revit แล้ว {Distinct(edits)} type · " + note.Text;
                // then runs only after a save the host reports as done, so save-and-close closes
                // only on success.
                then?.Invoke();
            });
        }
        save.Click += (_, _) => SaveEdits();

        // Closing with values not yet written to Revit asks first: keep editing,
        // drop them, or save them and close.
        glass.Window.Closing += (_, e) =>
        {
            // Run and the discard or save choices set leaving, which lets their own close through
            // without asking again.
            if (leaving) return;
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var unsaved = Edits();
            if (unsaved.Count == 0) return;
            // The close is cancelled first; the choice below decides whether it happens later.
            e.Cancel = true;
            const MessageKind warning = MessageKind.Question;
            string choice = MessageWindow.Choose(new System.Windows.Interop.WindowInteropHelper(glass.Window).Handle, warning, "ประตูหน้าต่าง",
                $"มีค่าที่แก้ {Distinct(unsaved)} type ยังไม่ได้บันทึกลง Revit",
                "บันทึก = เขียนลง type ตอนนี้ · ทิ้ง = ใช้ค่าเดิมใน Revit · กลับไปแก้ต่อ = ไม่ปิดหน้าต่าง",
                null, null, ["กลับไปแก้ต่อ", "ทิ้งค่าที่แก้", "บันทึกลง Revit แล้วปิด"]);
            // Discarding also clears the host's draft. Close is queued on the dispatcher, not
            // called here, because a window cannot be closed from inside its own Closing handler.
            if (choice == "ทิ้งค่าที่แก้")
            {
                values.KeepDraft([]);
                leaving = true;
                glass.Window.Dispatcher.BeginInvoke(new Action(glass.Close));
            }
            else if (choice == "บันทึกลง Revit แล้วปิด") SaveEdits(() =>
            {
                leaving = true;
                glass.Close();
            });
        };

        // separate picks one Legend view per page (true) or one view for all pages (false).
        void Run(bool separate)
        {
            // A cell still being typed into is committed first.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var picked = new List<string>();
            foreach (var item in viewItems.Where(item => item.Ticked)) picked.Add(item.Id);
            // With nothing ticked the dialog stays open and the note shows the problem.
            if (picked.Count == 0)
            {
                Theme.Parts.Problem(note, "ยังไม่ได้ติ๊ก type — ติ๊กอย่างน้อยหนึ่งตัวในตาราง");
                return;
            }
            var how = LegendPlacement.NewPage;
            // The placement question comes only when the last set made in the file used the same
            // separate mode. Otherwise the legend always goes on a new page.
            if (lastSet != null && lastSet.Separate == separate)
            {
                string ask = MessageWindow.Choose(new System.Windows.Interop.WindowInteropHelper(glass.Window).Handle, MessageKind.Question, "ประตูหน้าต่าง",
                    "มี Legend ที่คำสั่งทำไว้แล้ว: " + lastSet.Name,
                    separate
                        ? "แทนที่ = วาดทับวิวเดิมตามชื่อหน้า (วิวบนชีตอยู่ที่เดิม) · ต่อท้าย = เพิ่มวิวหน้าถัดไป · หน้าใหม่ = วิวชุดใหม่"
                        : "แทนที่ = ล้างชุดเดิมทั้งหมดแล้ววาดใหม่ (Legend บนชีตอยู่ที่เดิม) · ต่อท้าย = วางใต้ชุดเดิมในวิวเดียวกัน · หน้าใหม่ = Legend วิวใหม่",
                    null, null, ["สร้างหน้าใหม่", "ต่อท้ายชุดเดิม", "แทนที่หน้าเดิม"]);
                // Dismissing the question cancels the run and keeps the dialog open.
                if (ask == null) return;
                // The replace answer maps to ThisSet, append to ThisSetNewSheet, and anything else
                // to NewPage.
                how = ask == "แทนที่หน้าเดิม" ? LegendPlacement.ThisSet
                    : ask == "ต่อท้ายชุดเดิม" ? LegendPlacement.ThisSetNewSheet : LegendPlacement.NewPage;
            }
            // leaving is set so the Closing handler does not ask about unsaved values; those edits
            // go to onRun instead.
            leaving = true;
            glass.Close();
            onRun(picked, Settings() with { Separate = separate }, Edits(), how);
        }

        // One Legend view for all pages, or one Legend view per page.
        var singlePage = Theme.Kit.Secondary("Legend รวม");
        singlePage.ToolTip = "ทุกหน้ากระดาษในวิว Legend เดียว — ไว้ดูภาพรวม";
        var perPage = Theme.Kit.Primary("Legend แยกหน้า");
        perPage.ToolTip = "หน้ากระดาษละ 1 วิว Legend (Door Window Legend - D-01 …) — ลากลงชีตได้เลย";
        singlePage.Click += (_, _) => Run(false);
        perPage.Click += (_, _) => Run(true);
        glass.SetFooter(note, save, singlePage, perPage);

        // The first real refresh, now that every control and handler is in place, fills the
        // preview, notes and buttons.
        refresh();
        return glass.Window;
    }

    /// <summary>A value column: orange text where the value differs from Revit, and for the
    /// first column a soft orange background where it is still empty.</summary>
    private static DataGridTextColumn ValueColumn(int value, object header)
    {
        var style = Plain(Theme.Arctic.Brush("Text"));
        // The style binds to the row indexer. "e:n" is true when value n, trimmed, differs from
        // what Revit holds.
        var edited = new DataTrigger { Binding = new System.Windows.Data.Binding($"[e:{value}]"), Value = true };
        edited.Setters.Add(new Setter(TextBlock.ForegroundProperty, Theme.Arctic.Brush("Warning")));
        edited.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(edited);
        // Only value 0 gets the empty-cell background. "m:" is not a known prefix, so the indexer
        // answers it with its empty test.
        if (value == 0)
        {
            var missing = new DataTrigger { Binding = new System.Windows.Data.Binding($"[m:{value}]"), Value = true };
            missing.Setters.Add(new Setter(TextBlock.BackgroundProperty, Theme.Arctic.Brush("WarningSoft")));
            style.Triggers.Add(missing);
        }
        // A two-way binding on "v:n" that updates on LostFocus, so a typed value reaches the row
        // when the cell commits.
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding($"[v:{value}]")
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
            },
            ElementStyle = style,
            MinWidth = value == 0 ? 80 : 110
        };
    }

    /// <summary>The part in brackets of a parameter name as the header, the whole name as its tip.</summary>
    private static TextBlock Header(string name)
    {
        // "Width (W)" gives the header "W". A bracket at position 0, none at all, or a name not
        // ending in ')' keeps the whole name.
        int open = name.IndexOf('(', StringComparison.Ordinal);
        string text = open <= 0 || !name.EndsWith(')') ? name : name[(open + 1)..^1];
        return new TextBlock { Text = text, ToolTip = name };
    }

    /// <summary>
    /// A TextBlock style with the given colour, small padding and vertical centring, shared by the
    /// table's text columns.
    /// </summary>
    private static Style Plain(System.Windows.Media.Brush brush)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, brush));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 3, 4, 3)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        return style;
    }

    /// <summary>
    /// The group header shows the group's Name, which is the RowView Kind string the view groups
    /// by.
    /// </summary>
    private static GroupStyle Group()
    {
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
        title.SetValue(TextBlock.ForegroundProperty, Theme.Arctic.Brush("Muted"));
        title.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 8, 0, 4));
        return new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = title } };
    }

    /// <summary>
    /// Column headers in the field colour, with hairline borders on the right and bottom only.
    /// </summary>
    private static Style HeaderStyle()
    {
        var style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Arctic.Brush("Field")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Arctic.Brush("Muted")));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 6)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Arctic.Brush("Hairline")));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        return style;
    }

    /// <summary>
    /// Cells lose their own border and background; a selected cell takes the soft background.
    /// </summary>
    private static Style CellStyle()
    {
        var style = new Style(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Arctic.Brush("Text")));
        var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Arctic.Brush("Soft")));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Arctic.Brush("Text")));
        style.Triggers.Add(selected);
        return style;
    }

    /// <summary>
    /// A horizontal StackPanel of the given elements, in order.
    /// </summary>
    private static StackPanel Across(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// An empty Border used as fixed horizontal spacing.
    /// </summary>
    private static Border Gap(double width) => new Border { Width = width };

    /// <summary>
    /// Only the top margin is replaced; left, right and bottom keep their values.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement element, double above = 10)
    {
        element.Margin = new Thickness(element.Margin.Left, above, element.Margin.Right, element.Margin.Bottom);
        return element;
    }

    // A paper button: the sheet is drawn in proportion to the paper it stands for.
    private static UIElement PaperButton(string name)
    {
        // The sizes follow the paper proportions, each size about a step smaller than the one
        // before. Any other name, the custom paper included, gets the A3 size.
        var (width, height) = name switch
        {
            "A1" => (28, 20),
            "A2" => (24, 17),
            "A3" => (20, 14),
            "A4" => (16, 11),
            _ /* ตั้งเอง */ => (20, 14)
        };
        var sheet = Sheet(width, height, dashed: name == "ตั้งเอง");
        // Every button's sheet area is forced to 20 high. With the rectangle aligned to the
        // bottom, all papers stand on one baseline.
        sheet.Height = 20;
        return new StackPanel
        {
            Children =
            {
                sheet,
                new TextBlock
                {
                    Text = name, FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                }
            }
        };
    }

    /// <summary>
    /// A bottom-aligned outline rectangle inside a Border, dashed when asked. The Border is at
    /// least 12 high, so flat sheets keep some room.
    /// </summary>
    private static Border Sheet(double width, double height, bool dashed)
    {
        var shape = new System.Windows.Shapes.Rectangle
        {
            Width = width, Height = height, StrokeThickness = 1.2,
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center
        };
        if (dashed) shape.StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 };
        return new Border { Child = shape, Height = Math.Max(height, 12) };
    }

    private static TextBlock Words(string text) => new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The first page of the plan, four pixels to the millimetre: the sheets, then each cell,
    /// clickable, with the selected type outlined.</summary>
    private static void DrawLayout(Canvas canvas, LegendPlan plan, LegendSettings settings, string? selected,
        Action<string> clicked)
    {
        // Only the first page is drawn. With no pages the canvas shrinks to 10 × 10 and stays
        // empty.
        canvas.Children.Clear();
        if (plan.Pages.Count == 0)
        {
            canvas.Width = canvas.Height = 10;
            return;
        }
        var page = plan.Pages[0];
        // The canvas spans to the farthest sheet edges, so the Viewbox scales the whole page at
        // once.
        double right = page.Sheets.Max(sheet => sheet.Frame.Right);
        double bottom = page.Sheets.Max(sheet => sheet.Frame.Bottom);
        canvas.Width = right * 4;
        canvas.Height = bottom * 4;
        foreach (var sheet in page.Sheets)
        {
            var frame = new System.Windows.Shapes.Rectangle
            {
                Width = sheet.Frame.Width * 4, Height = sheet.Frame.Height * 4,
                Stroke = Theme.Arctic.Brush("Muted"), StrokeThickness = 3, Fill = System.Windows.Media.Brushes.White
            };
            Canvas.SetLeft(frame, sheet.Frame.X * 4);
            Canvas.SetTop(frame, sheet.Frame.Y * 4);
            canvas.Children.Add(frame);
            // The sheet name sits at the left margin, inside the bottom margin. With a bottom
            // margin of 15 mm its top is 12 mm above the frame bottom, and its size is Math.Max(8,
            // 6) = 8 mm, which is 32 px.
            AddText(canvas, sheet.Name,
                new System.Windows.Point((sheet.Frame.X + settings.PageSetup.MarginLeft) * 4,
                    (sheet.Frame.Bottom - settings.PageSetup.MarginBottom * 0.8) * 4),
                Math.Max(8, settings.PageSetup.MarginBottom * 0.4) * 4, Theme.Arctic.Brush("Muted"));
        }
        foreach (var cell in page.Cells)
        {
            var box = new Canvas { Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand };
            DrawCell(box, cell, settings);
            // The -12 px offset undoes the 12 px padding DrawCell puts around each cell, so the
            // drawing lands on the cell's own position.
            Canvas.SetLeft(box, cell.Cell.X * 4 - 12);
            Canvas.SetTop(box, cell.Cell.Y * 4 - 12);
            string id = cell.Type.Row.TypeGlobalId;
            box.MouseLeftButtonUp += (_, _) => clicked(id);
            canvas.Children.Add(box);
            // The outline is added over the cell's box and ignores hit tests, so clicks still
            // reach the box beneath.
            if (id == selected)
            {
                var mark = new System.Windows.Shapes.Rectangle
                {
                    Width = cell.Cell.Width * 4, Height = cell.Cell.Height * 4,
                    Stroke = Theme.Arctic.Brush("Accent"), StrokeThickness = 6, IsHitTestVisible = false
                };
                Canvas.SetLeft(mark, cell.Cell.X * 4);
                Canvas.SetTop(mark, cell.Cell.Y * 4);
                canvas.Children.Add(mark);
            }
        }
    }

    /// <summary>One cell: its frame and rules, the elevation and plan outline to scale, the
    /// dimensions in red, a place for the 3D picture, and the texts.</summary>
    private static void DrawCell(Canvas canvas, LegendCell cell, LegendSettings settings)
    {
        // Cell positions are in paper millimetres; At turns them into canvas pixels relative to
        // the cell, four to the millimetre plus 12 px of padding.
        canvas.Children.Clear();
        var type = cell.Type;
        // The 24 px extra gives 12 px of room on each side.
        canvas.Width = cell.Cell.Width * 4 + 24;
        canvas.Height = cell.Cell.Height * 4 + 24;
        var ink = Theme.Arctic.Brush("Text");
        System.Windows.Point At(double x, double y)
            => new System.Windows.Point(12 + (x - cell.Cell.X) * 4, 12 + (y - cell.Cell.Y) * 4);
        void Rule(double x1, double y1, double x2, double y2) => canvas.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = At(x1, y1).X, Y1 = At(x1, y1).Y, X2 = At(x2, y2).X, Y2 = At(x2, y2).Y,
            Stroke = ink, StrokeThickness = 0.8
        });
        var frame = cell.Cell;
        Rule(frame.X, frame.Y, frame.Right, frame.Y);
        Rule(frame.X, frame.Bottom, frame.Right, frame.Bottom);
        Rule(frame.X, frame.Y, frame.X, frame.Bottom);
        Rule(frame.Right, frame.Y, frame.Right, frame.Bottom);
        // Rules are drawn across the cell at the top of the plan, header, table and quantity
        // bands.
        foreach (double y in new[] { cell.Plan.Y, cell.Header.Y, cell.Table.Y, cell.Quantity.Y })
            Rule(frame.X, y, frame.Right, y);
        // The vertical rule splitting labels from values runs from the header down, at the label
        // column width for these settings.
        double split = frame.X + LegendLayout.LabelColumn(settings);
        Rule(split, cell.Header.Y, split, frame.Bottom);
        // Model millimetres over the scale give paper millimetres. A 900 mm wide door at 1:50 is
        // 18 mm on paper, drawn as 72 px.
        double width = (double)type.WidthMm / settings.Scale;
        double height = (double)type.HeightMm / settings.Scale;
        // ElevationBase is the bottom centre of the opening, so the elevation rectangle rises by
        // the opening height from there.
        AddRect(canvas, At(cell.ElevationBase.X - width / 2, cell.ElevationBase.Y - height), width * 4, height * 4, ink, false);
        // The plan is a strip 2.4 mm high (9.6 px), centred on PlanCentre, at the opening's scaled
        // width.
        AddRect(canvas, At(cell.PlanCentre.X - width / 2, cell.PlanCentre.Y - 1.2), width * 4, 9.6, ink, false);
        var red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 65, 43));
        // The vertical dimension line stands 7 mm to the left of the elevation. Its text sits a
        // further 5 mm out, at mid-height.
        double side = At(cell.ElevationBase.X - width / 2 - 7, 0).X;
        canvas.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = side, Y1 = At(0, cell.ElevationBase.Y - height).Y, X2 = side, Y2 = At(0, cell.ElevationBase.Y).Y,
            Stroke = red, StrokeThickness = 1
        });
        AddText(canvas, type.HeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture),
            At(cell.ElevationBase.X - width / 2 - 7 - 5, cell.ElevationBase.Y - height / 2), 10, red);
        // A sill above zero gets a second dimension, from the opening base down to the bottom of
        // the elevation band.
        if (type.SillMm > 0)
        {
            canvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = side, Y1 = At(0, cell.ElevationBase.Y).Y, X2 = side, Y2 = At(0, cell.Elevation.Bottom).Y,
                Stroke = red, StrokeThickness = 1
            });
            AddText(canvas, type.SillMm.ToString(System.Globalization.CultureInfo.InvariantCulture),
                At(cell.ElevationBase.X - width / 2 - 7 - 5, (cell.ElevationBase.Y + cell.Elevation.Bottom) / 2), 10, red);
        }
        // The width dimension runs 7 mm above the top of the opening. Its text is moved about 10
        // px left of the centre and 13 px above the line.
        double over = At(0, cell.ElevationBase.Y - height - 7).Y;
        canvas.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = At(cell.ElevationBase.X - width / 2, 0).X, Y1 = over,
            X2 = At(cell.ElevationBase.X + width / 2, 0).X, Y2 = over,
            Stroke = red, StrokeThickness = 1
        });
        AddText(canvas, type.WidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new System.Windows.Point(At(cell.ElevationBase.X, 0).X - 10, over - 13), 10, red);
        // Where the cell has room for a picture, a dashed box inset 1 mm marks it.
        if (cell.Picture is { } picture)
        {
            AddRect(canvas, At(picture.X + 1, picture.Y + 1), (picture.Width - 2) * 4, (picture.Height - 2) * 4,
                Theme.Arctic.Brush("Muted"), true);
            AddText(canvas, "ภาพ 3D", At(picture.X + 4, picture.Y + picture.Height / 2 - 2), 10, Theme.Arctic.Brush("Muted"));
        }
        foreach (var text in cell.Texts)
        {
            // Text size is the role's height in millimetres times four. A width factor above 1
            // draws the text in the heavier weight.
            var block = AddText(canvas, text.Text, At(text.X, text.Y), settings.Height(text.Role) * 4, ink,
                settings.WidthFactor(text.Role, text.Bold) > 1);
            if (text.Align == TextAlign.Centre)
            {
                // A centred text is measured first, then shifted left by half its width about its
                // x position.
                block.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(block, At(text.X, 0).X - block.DesiredSize.Width / 2);
            }
        }
    }

    private static void AddRect(Canvas canvas, System.Windows.Point at, double width, double height,
        System.Windows.Media.Brush stroke, bool dashed)
    {
        // Sizes are kept at 1 px or more, so very small openings still show.
        var shape = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Max(1, width), Height = Math.Max(1, height), Stroke = stroke, StrokeThickness = 1
        };
        if (dashed) shape.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
        Canvas.SetLeft(shape, at.X);
        Canvas.SetTop(shape, at.Y);
        canvas.Children.Add(shape);
    }

    private static TextBlock AddText(Canvas canvas, string text, System.Windows.Point at, double size,
        System.Windows.Media.Brush brush, bool bold = false)
    {
        // Medium is used for bold and Light for everything else.
        var block = new TextBlock
        {
            Text = text, FontSize = size, Foreground = brush,
            FontWeight = bold ? FontWeights.Medium : FontWeights.Light
        };
        Canvas.SetLeft(block, at.X);
        Canvas.SetTop(block, at.Y);
        canvas.Children.Add(block);
        return block;
    }

    /// One row of the type table: a type's values as read from Revit and as typed,
    /// whether it is ticked for the Legend, and the edits still to write.
    private sealed class RowView : System.ComponentModel.INotifyPropertyChanged
    {
        // What Revit holds; Values is what the table shows.
        public string[] Read { get; }
        /// <summary>
        /// Defaults to false, so every row starts unticked and the first preview is empty until a
        /// type is ticked.
        /// </summary>
        bool _ticked;

        public RowView(OpeningType source)
        {
            Source = source;
            Values = new string[LegendEdits.Columns.Count];
            for (int i = 0; i < Values.Length; i++)
            {
                var column = LegendEdits.Columns[i];
                // A missing value reads as an empty string, so each cell starts with text.
                Values[i] = source.Text(column.Key) ?? "";
            }
            // A separate copy, so later typing into Values does not change what counts as Revit's
            // value.
            Read = (string[])Values.Clone();
        }

        public OpeningType Source { get; private set; }
        /// <summary>
        /// A linear search over the edit columns that returns -1 for a key none of them has.
        /// </summary>
        public static int ColumnOf(string key)
        {
            for (int i = 0; i < LegendEdits.Columns.Count; i++)
                if (LegendEdits.Columns[i].Key == key) return i;
            return -1;
        }
        public string Id => Source.Row.TypeGlobalId;
        /// <summary>
        /// The grouping text for the table, one group for doors and one for windows.
        /// </summary>
        public string Kind => Source.Kind == OpeningKind.Door ? "ประตู" : "หน้าต่าง";
        public string TypeName => Source.Row.TypeName;
        public int Count => Source.Row.Count;
        public string[] Values { get; private set; }

        // Whether the type goes into the Legend.
        public bool Ticked
        {
            get => _ticked;
            // Raised on every set, even an unchanged value. TickChanged is what triggers the
            // preview redraw.
            set { _ticked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Ticked))); TickChanged?.Invoke(); }
        }

        /// Bound by the grid: "v:n" is the value of column n, "e:n" whether it differs
        /// from what Revit holds, and any other prefix whether it is empty.
        public object this[string token]
        {
            get
            {
                // The digits after the two-character prefix are the value index, so "e:3" tests
                // value 3.
                int value = int.Parse(token[2..], System.Globalization.CultureInfo.InvariantCulture);
                return token[..2] switch
                {
                    "v:" => Values[value],
                    "e:" => Values[value].Trim() != Read[value],
                    _ => Values[value].Trim().Length == 0,
                };
            }
            set
            {
                // Only the value itself can be written.
                if (token.StartsWith("v:", StringComparison.Ordinal) && value is string text) Set(int.Parse(token[2..], System.Globalization.CultureInfo.InvariantCulture), text);
            }
        }

        public void Set(int value, string text)
        {
            Values[value] = text;
            // "Item[]" tells WPF that indexer values changed, so the "v:", "e:" and "m:" bindings
            // of the row all update.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        }

        /// A copy for undo: the values, then the tick.
        public string[] Snapshot() => [..Values, _ticked ? "1" : "0"];

        /// Puts a snapshot back and reports the indexer and the tick as changed.
        public void Restore(string[] snapshot)
        {
            // Both the range and the snapshot are new arrays, so a restored row never shares its
            // values with an entry still in history.
            Values = snapshot[..^1];
            _ticked = snapshot[^1] == "1";
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Ticked"));
        }

        /// Written back: the values just saved become what Revit holds, and the
        /// Legend is drawn from the saved values as well.
        public void Accept(IReadOnlyList<FamilyEdit> saved)
        {
            // A row with no saved edits keeps its Source and Read unchanged.
            if (saved.Count == 0) return;
            // Source is rebuilt with the saved values, so later previews use them even once they
            // no longer count as edits.
            Source = LegendEdits.Apply([Source], saved)[0];
            foreach (var edit in saved)
            {
                int index = ColumnOf(edit.Key);
                // Read takes the trimmed value, so a value typed with spaces around it no longer
                // counts as edited.
                if (index >= 0) Read[index] = edit.Value.Trim();
            }
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        }

        /// One edit for each value that differs from what Revit holds.
        public IEnumerable<FamilyEdit> Edits() => Enumerable.Range(0, Values.Length).Where(i => Values[i].Trim() != Read[i])
            .Select(index => new FamilyEdit(Id, LegendEdits.Columns[index].Key, Values[index].Trim()));

        /// <summary>
        /// Raised for "Ticked" and "Item[]", which are the names the grid's bindings listen to.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised by the Ticked setter only; Restore sets the tick without it.
        /// </summary>
        public event Action? TickChanged;
    }
    // The scales offered in the dropdown.
    private static readonly int[] Scales =
    [20, 25, 50, 100
    ];
    /// A positive number from the box, or zero where allowed; anything else keeps the fallback.
    internal static double Value(TextBox box, double fallback, bool zero = false)
        => double.TryParse(box.Text, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out double value)
            && (value > 0 || (zero && value == 0))
            ? value : fallback;

    /// How many types the edits touch, each counted once.
    internal static int Distinct(IEnumerable<FamilyEdit> edits)
        => edits.Select(edit => edit.TypeGlobalId).Distinct().Count();

}
