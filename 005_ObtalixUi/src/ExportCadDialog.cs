using Obtalix.Core.CadSet;
using Obtalix.Core.Export;
using Obtalix.Ui.Theme;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Controls = System.Windows.Controls;

namespace Obtalix.Ui;

/// <summary>
/// Exports a whole set of sheets into ONE DWG: drawing units are the Model's real size,
/// in a grid per <see cref="ExportCadDialog"/>; each sheet gets its own Layout named after
/// the sheet; Revit's DWG setup does the export, AutoCAD's FDL assembles and opens it.
/// </summary>
public static class ExportCadDialog
{
    const string StandardDwgSetup = "(ค่ามาตรฐานของ Revit)";
    static string? _lastFolder;
    /// <summary>Where the row divider sits. Kept once the designer has dragged it.</summary>
    static double? _listWidth;

    /// <summary>Enough to show the longest number and name on a row on one line.</summary>
    static double FitWidth(IReadOnlyList<CadSheet> sheets)
    {
        var face = new Typeface(Arctic.FontFamily, FontStyles.Normal, FontWeights.Normal,
            FontStretches.Normal);
        double Measure(string text, FontWeight weight) => new FormattedText(
                text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(face.FontFamily, FontStyles.Normal, weight, FontStretches.Normal),
                13, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
        // DefaultIfEmpty keeps Max from throwing when there are no sheets.
        var number = sheets.Select(s => Measure(s.Sheet.Number, FontWeights.Medium))
            .DefaultIfEmpty(0).Max();
        var name = sheets.Select(s => Measure(s.Sheet.Name, FontWeights.Normal))
            .DefaultIfEmpty(0).Max();
        // handle + checkbox + number + padding + name + gap + type + padding + scrollbar
        return Math.Clamp(44 + Math.Max(64, number) + 12 + name + 78, 290, 720);
    }

    public static void Show(IReadOnlyList<CadSheet> sheets, IReadOnlyList<string> dwgSetups,
        string? defaultBaseName, string? defaultFolder, string? autoCad, string? autoCadProblem,
        IntPtr owner, Action<CadSetRequest> onExport)
        => Build(sheets, dwgSetups, defaultBaseName, defaultFolder, autoCad, autoCadProblem, owner,
            onExport).Show();

    /// <param name="ticked">Sheets to check at once — used on reopening with the last selection.</param>
    internal static Window Build(IReadOnlyList<CadSheet> sheets, IReadOnlyList<string> dwgSetups,
        string? defaultBaseName, string? defaultFolder, string? autoCad, string? autoCadProblem,
        IntPtr owner, Action<CadSetRequest> onExport,
        IReadOnlySet<string>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(onExport);
        var glass = new GlassWindow("Export CAD", "หลาย Sheet → DWG เดียว · "
            + "ใน Model เรียงเป็นหน้ากระดาษ ขยายตามสเกลวิวหลัก · Layout ละแผ่น · Revit ส่งออก แล้ว AutoCAD รวมให้",
            "M3 4h7v10H3z M6 7h7v10H6z M14 12h3 M16 10l2 2-2 2 M18 5h4v15h-4z", 1180, 720, owner, false);
        var rows = new ObservableCollection<SheetRow>(sheets.Select(sheet => new SheetRow(sheet)));
        // Already exported → already ticked, so reopening shows what is being worked on.
        foreach (var row in rows)
            row.Box.IsChecked = ticked?.Contains(row.Sheet.Sheet.GlobalId) == true;
        var list = new ListBox
        {
            ItemsSource = rows,
            SelectionMode = SelectionMode.Single,
            AllowDrop = true,
            ItemTemplate = RowTemplate(),
        };
        // The type column is fixed to the widest entry, so a name too long for the row
        // must scroll within itself rather than leaving every row unequal.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);

        // The checkbox on each row is the one selection — no second "which to export".

        var all = new CheckBox { Content = "เลือกทุกแผ่น", Margin = new Thickness(0, 0, 0, 8) };
        // A null defaultBaseName leaves the box empty; ExportNaming.IsUsable then keeps Export
        // from going ahead.
        var baseName = new TextBox { Text = defaultBaseName! };
        var folder = new TextBox { Text = _lastFolder ?? defaultFolder ?? string.Empty };
        // Beside the box it points at, not a button's width away at the far edge.
        var browse = GlassWindow.SecondaryButton("เลือก…");
        browse.Margin = new Thickness(6, 0, 0, 0);
        var folderRow = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(folder);
        // Revit's own default first; the first setup of the model is chosen when there is one.
        var setup = new Controls.ComboBox
        {
            ItemsSource = new[] { StandardDwgSetup }.Concat(dwgSetups).ToList(),
            SelectedIndex = dwgSetups.Count > 0 ? 1 : 0,
        };

        // How many sheets across one line of the Model drawing.
        var perRowText = new TextBlock
        {
            Text = _perRow.ToString(), MinWidth = 26, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Medium,
        };
        var fewer = GlassWindow.SecondaryButton("−");
        var more = GlassWindow.SecondaryButton("+");
        foreach (var b in new[] { fewer, more }) { b.MinWidth = 34; b.Padding = new Thickness(0); }
        var gridControls = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        };
        gridControls.Children.Add(new TextBlock
        {
            Text = "ใน Model · ชีตต่อแถว", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        gridControls.Children.Add(fewer);
        gridControls.Children.Add(perRowText);
        gridControls.Children.Add(more);
        // Paper scale is the fixed standard of this set, so it says what it does here too.
        var scaleNote = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(253, 246, 231)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(241, 220, 174)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center,
        };
        scaleNote.Child = new TextBlock
        {
            Text = "หน้ากระดาษขยายตามสเกลวิวหลัก — วิวหลักขนาดจริง วิวสเกลอื่นในแผ่นเดียวกันไม่ใช่",
            FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(138, 86, 15)),
        };
        var gridLine = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(gridControls, Dock.Left);
        gridLine.Children.Add(gridControls);
        scaleNote.HorizontalAlignment = HorizontalAlignment.Right;
        gridLine.Children.Add(scaleNote);

        // Model drawing: every sheet at its real paper size, sheets that matter large
        // and cover sheets small. The paper scale is the fixed standard set sheets follow.
        var canvas = new Canvas { ClipToBounds = true };
        var board = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(47, 56, 68)), CornerRadius = new CornerRadius(10),
            Child = canvas,
        };

        var layoutsLine = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var summaryCount = new TextBlock { FontSize = 15, FontWeight = FontWeights.Medium };
        var summaryFile = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0) };
        var summaryCad = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0) };
        var summaryStack = new StackPanel();
        summaryStack.Children.Add(summaryCount);
        summaryStack.Children.Add(summaryFile);
        summaryStack.Children.Add(summaryCad);

        // One note in the footer says how the export runs, beside the one button that does it.
        var note = GlassWindow.Note(
            "Revit ส่งออกทีละแผ่นลงโฟลเดอร์ชั่วคราว → AutoCAD รวมเป็นไฟล์เดียวและเปิดค้างไว้ให้ดู · โมเดล Revit ไม่ถูกแก้");
        var export = GlassWindow.PrimaryButton("Export 1 DWG");

        void Refresh()
        {
            perRowText.Text = _perRow.ToString();
            fewer.IsEnabled = _perRow > 1;
            // Order is the row order of the list, so dragging rows changes both the grid placement
            // and the layout order.
            var chosen = rows.Where(row => row.Box.IsChecked == true).Select(row => row.Sheet).ToList();
            // Drawn and used in one consistent order — layouts follow the drawing.
            var layoutNames = CadSetNaming.LayoutNames(chosen.Select(sheet => sheet.Sheet.Number).ToList());
            // Each layout's name shows here — the same name it will get in the DWG.
            layoutsLine.Children.Clear();
            layoutsLine.Children.Add(new TextBlock
            {
                Text = "Layout:", Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 2, 8, 0),
            });
            foreach (var layoutName in layoutNames)
            {
                layoutsLine.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(213, 225, 238)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(0, 0, 5, 5),
                    Child = new TextBlock { Text = layoutName, FontSize = 12 },
                });
            }
            summaryCount.Text = chosen.Count == 0 ? "ยังไม่ได้เลือกแผ่น"
                : $"{chosen.Count} Sheet → 1 DWG · {chosen.Count} Layout";
            // The name shown may differ from what was typed when that name is already in the
            // folder, which is why the folder's current files are passed in.
            summaryFile.Text = ExportNaming.IsUsable(baseName.Text)
                ? "ไฟล์: " + CadSetNaming.OutputFileName(baseName.Text, Existing(folder.Text))
                : "ใส่ชื่อไฟล์ก่อน";
            // Says which AutoCAD will join the file, or why it cannot.
            summaryCad.Text = autoCadProblem == null ? "รวมด้วย " + autoCad : autoCadProblem;
            // Green once it will join, red while it still will not — so "Export" and
            // "joined" are never two different measures of the same thing.
            summaryCad.Foreground = autoCadProblem == null
                ? new SolidColorBrush(Color.FromRgb(30, 111, 74))
                : new SolidColorBrush(Color.FromRgb(180, 42, 26));
            // Blocked while AutoCAD cannot be joined — exporting would strand the pieces.
            export.IsEnabled = autoCadProblem == null;
            export.Content = chosen.Count > 0 ? $"Export 1 DWG · {chosen.Count} แผ่น" : "Export 1 DWG";
            RedrawSheets();
        }

        /// <summary>The placement rules live in ModelSpaceGrid, not here.</summary>
        void RedrawSheets()
        {
            canvas.Children.Clear();
            var chosen = rows.Where(row => row.Box.IsChecked == true).Select(row => row.Sheet).ToList();
            // Before layout the canvas has no size, and a zero size would give a zero or negative
            // factor. SizeChanged draws again once the canvas has real space.
            if (chosen.Count == 0 || canvas.ActualWidth < 10 || canvas.ActualHeight < 10) return;
            // Sizes are paper millimetres times the sheet's scale, so the preview shows the
            // Model's real-size extents and not the paper sheet.
            var sizes = chosen.Select(sheet => new SheetSize(
                sheet.WidthMm * sheet.Scale, sheet.HeightMm * sheet.Scale)).ToList();
            var places = ModelSpaceGrid.Place(sizes, _perRow);
            // Places are taken as top-left corners with Y running up from zero, so the right edge
            // is X plus width and the bottom edge is Y minus height. That makes envelopeBottom
            // zero or negative.
            var envelopeRight = sizes.Select((size, i) => places[i].X + size.Width).Max();
            var envelopeBottom = sizes.Select((size, i) => places[i].Y - size.Height).Min();
            const double padding = 24;
            // One factor for both axes keeps the sheet proportions. For example, a 600 by 400
            // canvas with padding 24 and an envelope 1000 wide and 500 deep gives min(552/1000,
            // 352/500), which is 0.552.
            var factor = Math.Min(
                (canvas.ActualWidth - 2 * padding) / envelopeRight,
                (canvas.ActualHeight - 2 * padding) / -envelopeBottom);
            for (var i = 0; i < chosen.Count; i++)
            {
                var width = sizes[i].Width * factor;
                var height = sizes[i].Height * factor;
                // Minimum sizes keep a very small sheet visible as a cell instead of vanishing at
                // a large envelope.
                var cell = new Grid { Width = Math.Max(4, width), Height = Math.Max(3, height) };
                cell.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(154, 171, 189)),
                    StrokeThickness = 1.2,
                });
                // A title-block strip so the cell reads as a sheet, not a bare rectangle.
                cell.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(1, width * 0.16), HorizontalAlignment = HorizontalAlignment.Right,
                    Stroke = new SolidColorBrush(Color.FromRgb(195, 207, 220)),
                    StrokeThickness = 0.8, Margin = new Thickness(0, 3, 3, 3),
                });
                // Under about 50 pixels the number would not fit beside the title strip, so it is
                // left off.
                if (width > 50)
                {
                    cell.Children.Add(new TextBlock
                    {
                        Text = chosen[i].Sheet.Number, FontSize = Math.Clamp(width / 9, 9, 14),
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(15, 39, 64)),
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 6, 3),
                    });
                }
                // Model Y runs up while canvas Y runs down.
                Canvas.SetLeft(cell, padding + places[i].X * factor);
                // Y is negated here because Model Y runs up while canvas Y runs down.
                Canvas.SetTop(cell, padding - places[i].Y * factor);
                canvas.Children.Add(cell);
            }
        }

        // Handlers are attached to each row's box once, because the same CheckBox instances live
        // as long as the rows.
        foreach (var row in rows) row.Box.Click += (_, _) => Refresh();
        all.Click += (_, _) =>
        {
            // Ticking or unticking "all" sets every row the same way; the rows' own Click handlers
            // do not fire for this.
            foreach (var row in rows) row.Box.IsChecked = all.IsChecked == true;
            Refresh();
        };
        rows.CollectionChanged += (_, _) => Refresh();
        EnableDragToReorder(list, rows);
        // The per-row count stays between 1 and 10. It is static, so the dialog reopens with the
        // last value.
        fewer.Click += (_, _) => { _perRow = Math.Max(1, _perRow - 1); Refresh(); };
        more.Click += (_, _) => { _perRow = Math.Min(10, _perRow + 1); Refresh(); };
        baseName.TextChanged += (_, _) => Refresh();
        folder.TextChanged += (_, _) => Refresh();
        // Only the preview is redrawn on resize; the summary does not depend on the canvas size.
        canvas.SizeChanged += (_, _) => RedrawSheets();
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "เลือกโฟลเดอร์ที่จะเก็บไฟล์ DWG" };
            if (Directory.Exists(folder.Text)) dialog.InitialDirectory = folder.Text;
            // Setting folder.Text triggers TextChanged, which refreshes the file name against the
            // new folder.
            if (dialog.ShowDialog(glass.Window) == true) folder.Text = dialog.FolderName;
        };

        var sheetText = GlassWindow.Label("Sheet · ลากเพื่อเรียงลำดับ");
        DockPanel.SetDock(sheetText, Dock.Top);
        DockPanel.SetDock(all, Dock.Top);
        var export2 = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        export2.Children.Add(Parts.Field("ชื่อไฟล์ (.dwg)", baseName));
        export2.Children.Add(Parts.Gap(8));
        var folderStack = new StackPanel();
        folderStack.Children.Add(new TextBlock
        {
            Text = "โฟลเดอร์", FontSize = 12, Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(0, 0, 0, 4)
        });
        folderStack.Children.Add(folderRow);
        export2.Children.Add(folderStack);
        export2.Children.Add(Parts.Gap(8));
        export2.Children.Add(Parts.Field("DWG export setup", setup));

        // Docking order matters in a DockPanel: the list is added last so it fills whatever the
        // header and the export fields leave.
        DockPanel.SetDock(export2, Dock.Bottom);
        var left = new DockPanel();
        left.Children.Add(sheetText);
        left.Children.Add(all);
        left.Children.Add(export2);
        left.Children.Add(list);

        var body = new Grid();
        var splitter = new GridSplitter
        {
            Width = 18, Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Cursor = Cursors.SizeWE,
            ToolTip = "ลากเพื่อปรับความกว้างรายการ Sheet",
        };

        var right = new DockPanel();
        DockPanel.SetDock(gridLine, Dock.Top);
        var summary = Parts.Card(summaryStack);
        summary.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(summary, Dock.Bottom);
        DockPanel.SetDock(layoutsLine, Dock.Bottom);
        right.Children.Add(gridLine);
        right.Children.Add(summary);
        right.Children.Add(layoutsLine);
        // The board is added last so it takes the space left over between the grid controls and
        // the summary and layout lines.
        right.Children.Add(board);

        // The rows on the left get what the designer gives them — no limit to chase.
        body.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(_listWidth ?? FitWidth(sheets)), MinWidth = 240,
        });
        // The Auto column holds the splitter. ResizeBehavior PreviousAndNext resizes the list
        // column against the preview.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(right, 2);
        body.Children.Add(left);
        body.Children.Add(splitter);
        body.Children.Add(right);
        // The left column's width is kept for the next time the dialog opens.
        splitter.DragCompleted += (_, _) => _listWidth = body.ColumnDefinitions[0].ActualWidth;

        export.Click += (_, _) =>
        {
            var picked = rows.Where(row => row.Box.IsChecked == true).Select(row => row.Sheet).ToList();
            // The checks run in order and only the first problem found is shown.
            var problem = picked.Count == 0
                ? "ยังไม่ได้เลือกแผ่น — ติ๊กอย่างน้อยหนึ่งแผ่นจากรายการทางซ้าย"
                : !ExportNaming.IsUsable(baseName.Text)
                    ? "ชื่อไฟล์ว่างอยู่ — ใส่ชื่อก่อนส่งออก"
                    : string.IsNullOrWhiteSpace(folder.Text)
                        ? "ยังไม่ได้เลือกโฟลเดอร์ — กด เลือก… ข้างช่องโฟลเดอร์"
                        : null;
            // The folder is created here so a bad path is reported in the dialog instead of
            // failing later inside the export.
            if (problem == null)
                try { Directory.CreateDirectory(folder.Text); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    ArgumentException or NotSupportedException)
                { problem = "ใช้โฟลเดอร์นี้ไม่ได้ — " + ex.Message; }
            if (problem != null) { Parts.Problem(note, problem); return; }
            // The folder is remembered only after it has been accepted, and it is used in the next
            // dialog ahead of defaultFolder.
            _lastFolder = folder.Text;

            // Revit's standard setup goes out as null, so a real setup that happened to have the
            // same text could not be mistaken for it.
            var chosenSetup = setup.SelectedItem is string text && text != StandardDwgSetup ? text : null;
            // The dialog closes before onExport runs, so the export never runs behind an open
            // dialog.
            glass.Close();
            onExport(new CadSetRequest(picked, baseName.Text, folder.Text, chosenSetup, _perRow));
        };
        glass.Body = body;
        glass.SetFooter(note, export);
        // The first Refresh fills in the summary and the layout names before the window is shown;
        // the canvas draws on its first SizeChanged.
        Refresh();
        return glass.Window;
    }

    /// <summary>Names already in the folder — so taken names can be STARTED AT a number
    /// rather than refused, once the row count needs one.</summary>
    static IEnumerable<string> Existing(string folder)
    {
        try
        {
            // The list is materialised inside the try, so lazy enumeration errors are caught here
            // and not in the naming code.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>().ToList()
                : new List<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable folder must not break the preview — files are just not listed yet.
            return Array.Empty<string>();
        }
    }

    sealed class SheetRow
    {
        public SheetRow(CadSheet sheet)
        {
            Sheet = sheet;
            Box = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        }
        public CadSheet Sheet { get; }
        public CheckBox Box { get; }
    }

    /// <summary>The whole row, so clicking its text is what drags — not only the
    /// grip icon.</summary>
    static DataTemplate RowTemplate()
    {
        var template = new DataTemplate(typeof(SheetRow));
        var factory = new FrameworkElementFactory(typeof(ContentPresenter));
        factory.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(".") { Converter = new RowVisual() });
        template.VisualTree = factory;
        return template;
    }

    sealed class RowVisual : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null return renders the item empty instead of throwing for anything that is not a
            // SheetRow.
            if (value is not SheetRow row) return null!;
            // Grip, checkbox, number and name — the whole row shows it can be moved.
            var grips = new DockPanel { LastChildFill = true, Cursor = Cursors.SizeAll };
            var handle = Icons.Shape("M9 6h.01 M15 6h.01 M9 12h.01 M15 12h.01 M9 18h.01 M15 18h.01",
                14, Arctic.Brush("Muted"), 2.6);
            handle.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(handle, Dock.Left);
            (row.Box.Parent as Controls.Panel)?.Children.Remove(row.Box);
            DockPanel.SetDock(row.Box, Dock.Left);
            // Fixed width so the number and name line up down the list.
            var number = new TextBlock
            {
                Text = row.Sheet.Sheet.Number, FontWeight = FontWeights.Medium,
                MinWidth = 64, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(number, Dock.Left);
            var name = new TextBlock
            {
                Text = row.Sheet.Sheet.Name, Foreground = Arctic.Brush("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            };
            grips.Children.Add(handle);
            grips.Children.Add(row.Box);
            grips.Children.Add(number);
            grips.Children.Add(name);
            return grips;

        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>The designer's order is not whatever the print list happened to hold,
    /// so it can be set row by row before the export.</summary>
    static void EnableDragToReorder(ListBox list, ObservableCollection<SheetRow> rows)
    {
        var start = new Point();
        SheetRow? dragging = null;
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(list);
            // A tick on the box is a selection, not the start of a move.
            dragging = e.OriginalSource is DependencyObject source && !IsInside<Controls.CheckBox>(source)
                ? ItemAt(list, source) : null;
        };
        list.PreviewMouseMove += (_, e) =>
        {
            if (dragging == null || e.LeftButton != MouseButtonState.Pressed) return;
            // Only vertical travel counts, because rows are reordered up and down; a small jitter
            // while clicking does not start a drag.
            if (Math.Abs(e.GetPosition(list).Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var row = dragging;
            // Cleared before DoDragDrop, which blocks until the drop ends, so further move events
            // during the drag cannot start a second one.
            dragging = null;
            DragDrop.DoDragDrop(list, row, DragDropEffects.Move);
        };
        list.Drop += (_, e) =>
        {
            // Only a SheetRow dropped by this list's own drag is moved; any other drag data leaves
            // the order unchanged.
            if (e.Data.GetData(typeof(SheetRow)) is not SheetRow row || e.OriginalSource is not DependencyObject source) return;
            var target = ItemAt(list, source);
            var from = rows.IndexOf(row);
            // A drop below the last row, where no item is hit, moves the sheet to the end of the
            // list.
            var to = target == null ? rows.Count - 1 : rows.IndexOf(target);
            // Moving the collection raises CollectionChanged, which runs Refresh, so the preview
            // and the layout names follow the new order.
            if (from >= 0 && to >= 0 && from != to) rows.Move(from, to);
            list.SelectedItem = row;
        };
    }

    static SheetRow? ItemAt(ListBox list, DependencyObject source)
    {
        // The search walks up the visual tree, and up the logical tree where there is no visual
        // parent, for example on text runs. It stops at the list, so a drop on empty space gives
        // null.
        for (var node = source; node != null && node != list;
            node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node))
            if (node is ListBoxItem item) return item.DataContext as SheetRow;
        return null;
    }

    static bool IsInside<T>(DependencyObject source) where T : DependencyObject
    {
        for (var node = source; node != null;
            node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node))
            if (node is T) return true;
        return false;
    }

    /// <summary>
    /// Shared by every dialog and kept for the session; it is always between 1 and 10.
    /// </summary>
    static int _perRow = 2;
}
