/*
 * Builds and shows a non-modal window listing placed family types grouped by category, with one
 * grid per category: Family, Type and count columns, then the chosen parameter columns. Every
 * repaint clears and rebuilds all grids from the rows, the search text and the key list. Typed
 * values survive a repaint because they live in the edits dictionary, keyed by type id and column
 * key, which Editor reads back. Ticking a column updates the keys, reports them through
 * keepColumns and repaints. Save hands the edits to the host; when its callback runs on the
 * window's thread, it either swaps in the reread rows and clears the edits or keeps the edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtalix.Core.Families;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Family List: every type placed in the model, grouped by category, with the parameter columns
/// chosen; type names and editable values are typed in place and saved together. The window keeps
/// the pending edits itself and hands them to the host to plan and write.
/// </summary>
public static class FamilyListWindow
{
    /// <summary>
    /// The edit key for the type name cell, stored in the same dictionary as the parameter keys.
    /// </summary>
    private const string TypeName = "type-name";

    /// <param name="rows">The types placed in the model.</param>
    /// <param name="chosen">The column keys chosen last time.</param>
    /// <param name="owner">Revit's window.</param>
    /// <param name="keepColumns">Keeps the columns chosen.</param>
    /// <param name="save">Writes the edits; its callback hands back the rows read again, or null when nothing was written.</param>
    public static Window Show(IReadOnlyList<FamilyTypeRow> rows, IReadOnlyList<string> chosen, nint owner,
        Action<IEnumerable<string>> keepColumns, Action<IReadOnlyList<FamilyEdit>, Action<IReadOnlyList<FamilyTypeRow>?>> save)
    {
        var glass = new GlassWindow("Family List", "ทุก type ที่วางในโมเดล จัดกลุ่มตามหมวด — แก้ชื่อ type และข้อความ แล้วบันทึกทีเดียว",
            "M4 5h16 M4 10h16 M4 15h16 M4 20h10", 1180, 760, owner);
        // Pending edits, one per cell, mapping a type's global id and a column key to the typed
        // text. A second edit to the same cell overwrites the first, so the count shown is of
        // cells, not keystrokes.
        var edits = new Dictionary<(string Id, string Key), string>();
        // The window's own copy of the chosen keys; ticking columns changes this list, not the
        // caller's.
        var keys = chosen.ToList();
        var search = Kit.Field("", 260);
        search.ToolTip = "ค้นหมวด แฟมิลี่ type หรือค่าในคอลัมน์ที่แสดง";
        var table = new StackPanel();
        var note = GlassWindow.Note(string.Empty);
        var saveButton = GlassWindow.PrimaryButton("บันทึก");
        var columnsButton = GlassWindow.SecondaryButton("คอลัมน์…");
        var columnsPopup = new Popup { PlacementTarget = columnsButton, StaysOpen = false, AllowsTransparency = true };

        void Paint()
        {
            table.Children.Clear();
            // Computed once per repaint and shared by every category, so every grid has the same
            // columns in the order of the keys.
            var shown = FamilyList.Shown(keys, FamilyList.Columns(rows));
            // Rows are filtered before grouping, so a category whose rows all fail the search gets
            // no heading and no grid.
            foreach (var category in rows.Where(r => FamilyList.Matches(r, search.Text, keys)).GroupBy(r => r.Category))
            {
                table.Children.Add(new TextBlock { Text = category.Key, FontSize = 14, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 12, 0, 4) });
                var grid = new Grid();
                // Fixed widths are Family 200, Type 200 and count 50, then 170 per shown column;
                // with three shown columns a grid is 450 + 510 = 960 wide.
                foreach (var width in new[] { 200.0, 200, 50 }.Concat(shown.Select(_ => 170.0)))
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
                void Cell(UIElement element, int row, int column)
                {
                    Grid.SetRow(element, row);
                    Grid.SetColumn(element, column);
                    grid.Children.Add(element);
                }
                // Row 0 holds the headers, so type rows start at index 1.
                grid.RowDefinitions.Add(new RowDefinition());
                foreach (var (header, column) in new[] { "Family", "Type", "จำนวน" }.Concat(shown.Select(c => c.Name)).Select((h, i) => (h, i)))
                    Cell(new TextBlock { Text = header, Foreground = Arctic.Brush("Muted"), FontSize = 11.5 }, 0, column);
                var at = 1;
                foreach (var row in category)
                {
                    grid.RowDefinitions.Add(new RowDefinition());
                    Cell(new TextBlock { Text = row.Family, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }, at, 0);
                    Cell(Editor(row, TypeName, row.TypeName, true), at, 1);
                    Cell(new TextBlock { Text = row.Count.ToString(), VerticalAlignment = VerticalAlignment.Center }, at, 2);
                    foreach (var (column, index) in shown.Select((c, i) => (c, i)))
                    {
                        // A type without this parameter leaves value null, which gives an empty,
                        // read-only cell.
                        row.Values.TryGetValue(column.Key, out var value);
                        Cell(Editor(row, column.Key, value?.Text ?? string.Empty, value?.Editable == true), at, 3 + index);
                    }
                    at++;
                }
                table.Children.Add(grid);
            }
            // The button and note are worked out again after each rebuild, because a search or
            // column change can come while edits are still unsaved.
            saveButton.IsEnabled = edits.Count > 0;
            note.Text = edits.Count > 0 ? $"แก้แล้ว {edits.Count} ช่อง — ยังไม่ได้บันทึก" : $"{rows.Count} type";
        }

        FrameworkElement Editor(FamilyTypeRow row, string key, string value, bool editable)
        {
            if (!editable)
                return new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center, Foreground = Arctic.Brush("Muted"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = value };
            // A pending edit takes precedence over the model value, so after a repaint the box
            // shows what was typed.
            var box = Kit.Field(edits.TryGetValue((row.TypeGlobalId, key), out var typed) ? typed : value, 190);
            box.Margin = new Thickness(0, 1, 6, 1);
            // The edit is recorded only when focus leaves the box, not on each keystroke; value is
            // the model value captured for this cell, not the last text typed.
            box.LostFocus += (_, _) =>
            {
                // Typing the value back takes the edit away.
                if (box.Text == value) edits.Remove((row.TypeGlobalId, key));
                else edits[(row.TypeGlobalId, key)] = box.Text;
                saveButton.IsEnabled = edits.Count > 0;
                note.Text = edits.Count > 0 ? $"แก้แล้ว {edits.Count} ช่อง — ยังไม่ได้บันทึก" : $"{rows.Count} type";
            };
            return box;
        }

        // The column chooser lists every parameter the types have; the order ticked is the order shown.
        var choices = new StackPanel { Margin = new Thickness(10) };
        foreach (var column in FamilyList.Columns(rows))
        {
            var check = Kit.Check(column.Name, keys.Contains(column.Key));
            check.Click += (_, _) =>
            {
                // Ticking appends the key, so a column ticked later shows further right; the
                // Contains check keeps a key from being added twice.
                if (check.IsChecked == true) { if (!keys.Contains(column.Key)) keys.Add(column.Key); }
                else keys.Remove(column.Key);
                // keepColumns receives the live list itself, not a copy.
                keepColumns(keys);
                Paint();
            };
            choices.Children.Add(check);
        }
        columnsPopup.Child = new Border
        {
            Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Child = new ScrollViewer { Content = choices, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        columnsButton.Click += (_, _) => columnsPopup.IsOpen = true;
        // Each change to the search text rebuilds every grid.
        search.TextChanged += (_, _) => Paint();

        saveButton.Click += (_, _) =>
        {
            // The button stays disabled until the callback's Paint sets it again from the edits.
            saveButton.IsEnabled = false;
            // Dispatcher.Invoke runs the reply on the window's thread, so the host may call back
            // from another thread.
            save(edits.Select(e => new FamilyEdit(e.Key.Id, e.Key.Key, e.Value)).ToList(), fresh =>
                glass.Window.Dispatcher.Invoke(() =>
                {
                    // Saved: the table shows the model again. Not saved: the edits stay to try again.
                    if (fresh is not null)
                    {
                        // Reassigning the captured parameter makes every later Paint, filter and
                        // note count use the reread rows.
                        rows = fresh;
                        edits.Clear();
                    }
                    Paint();
                }));
        };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        top.Children.Add(search);
        columnsButton.Margin = new Thickness(8, 0, 0, 0);
        top.Children.Add(columnsButton);
        var body = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        body.Children.Add(new ScrollViewer { Content = table, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        glass.Body = body;
        glass.SetFooter(note, [saveButton]);
        // The first paint happens before the window is shown, so it opens with its tables filled.
        Paint();
        glass.Window.Show();
        // Window.Show does not wait for the window to close, so the caller gets the window back at
        // once and can keep or close it.
        return glass.Window;
    }
}
