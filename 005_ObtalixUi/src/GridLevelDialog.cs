/*
 * Builds a WPF window for editing three lists (X grid lines, Y grid lines and levels), each kept
 * as editable name and position text, and checks them against the grids and levels already in the
 * file. Build wires local functions around shared state: the current tab, one TabState per tab,
 * and the last computed input and plan. Every edit reaches Refresh, which parses all three tabs
 * into a GridLevelInput, asks GridLevelPlanner for a plan, labels each row with its planned
 * action, redraws the sketch and enables the run button only when the plan can apply. Adding,
 * removing or switching tabs goes through Rebuild, which recreates the row controls and then calls
 * Refresh. The run button closes the window and passes the last input to the caller's callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.GridLevels;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>Dialog that lists grid lines and levels, plans them against those in the file and hands the input back to run.</summary>
public static class GridLevelDialog
{
    /// <summary>
    /// Builds the window and shows it without waiting for it to close; the result only comes back
    /// later through onRun.
    /// </summary>
    public static void Show(IReadOnlyList<ExistingGrid> grids, IReadOnlyList<ExistingLevel> levels,
        nint owner, Action<GridLevelInput> onRun)
        => Build(grids, levels, owner, onRun).Show();

    /// <summary>
    /// start, when given, replaces the lists read from the file; openTab picks the first tab by the
    /// integer value of Tab (0 X, 1 Y, 2 Levels).
    /// </summary>
    internal static Window Build(IReadOnlyList<ExistingGrid> grids, IReadOnlyList<ExistingLevel> levels,
        nint owner, Action<GridLevelInput> onRun, GridLevelInput? start = null, int openTab = (int)Tab.X)
    {
        // Checked up front because the callback is only invoked later, from the run button's click
        // handler.
        ArgumentNullException.ThrowIfNull(onRun);

        // Without a start value, the lists begin from GridLevelStart.From over the file's grids
        // and levels.
        GridLevelInput open = start ?? GridLevelStart.From(grids, levels);
        // Only the Levels tab is position-first, which flips both the entry fields and the list
        // columns in SwitchTo and Rebuild.
        Dictionary<Tab, TabState> tabs = new()
        {
            [Tab.X] = new("แนว X", "1", "ตำแหน่ง x", false),
            [Tab.Y] = new("แนว Y", "A", "ตำแหน่ง y", false),
            [Tab.Levels] = new("ระดับ", "ชั้น 1", "ความสูง", true)
        };
        // Load formats each position from millimetres to metre text and sorts, so every tab opens
        // ordered by position.
        Load(tabs[Tab.X], open.XLines);
        Load(tabs[Tab.Y], open.YLines);
        Load(tabs[Tab.Levels], open.Levels);
        // Each entry name box starts on the name following the tab's last, highest line; an empty
        // tab starts from its default name.
        foreach (TabState state in tabs.Values)
            state.Name = NextName(state);

        // Title, subtitle note, icon path, a 1080 by 740 size and the owner handle go to the
        // themed window wrapper.
        GlassWindow glass = new("Grid & Level",
            "แบบ Structural Axis ของ Robot · เปิดมาพร้อมกริดและระดับในไฟล์ · ชื่อที่มีอยู่จะถูกย้าย ไม่สร้างซ้ำ · Ctrl+Z ครั้งเดียวย้อนได้หมด",
            "M7 7v14 M17 7v14 M3 11h18 M3 17h18 M7 1.5a2.5 2.5 0 1 0 .01 0z M17 1.5a2.5 2.5 0 1 0 .01 0z",
            1080, 740, owner);

        // Mutable: SwitchTo changes it, and every handler below reads it to know which tab's list
        // it acts on.
        Tab current = (Tab)openTab;
        TextBox nameBox = new();
        TextBox positionBox = new();
        var nameField = Parts.Field("ชื่อ", nameBox, null);
        var positionField = Parts.Field("ตำแหน่ง", positionBox, "ม.");
        Button add = GlassWindow.SecondaryButton("เพิ่ม", false);
        add.VerticalAlignment = VerticalAlignment.Bottom;
        Button removeAll = GlassWindow.SecondaryButton("ลบทั้งหมด", false);
        removeAll.VerticalAlignment = VerticalAlignment.Bottom;
        removeAll.Margin = new Thickness(8, 0, 0, 0);
        // Six columns: first field, 10 px gap, second field, 10 px gap, then the two buttons at
        // auto width in columns 4 and 5.
        Grid entry = new() { Margin = new Thickness(0, 10, 0, 0) };
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(add, 4);
        Grid.SetColumn(removeAll, 5);
        // The two fields are given no column here; SwitchTo places them in columns 0 and 2
        // according to the tab.
        entry.Children.Add(nameField);
        entry.Children.Add(positionField);
        entry.Children.Add(add);
        entry.Children.Add(removeAll);

        TextBlock entryNote = GlassWindow.Note("");
        entryNote.Margin = new Thickness(0, 6, 0, 10);
        var list = new StackPanel();
        TextBlock firstHeader = Muted("");
        TextBlock secondHeader = Muted("");
        // The header reuses the row layout without a remove button, so its columns line up with
        // the rows; SwitchTo rewrites its texts and first two widths per tab.
        Grid listHeader = ListRow(firstHeader, secondHeader, Muted("ผล"), null, true);
        var listColumn = new DockPanel();
        DockPanel.SetDock(listHeader, Dock.Top);
        listColumn.Children.Add(listHeader);
        // Header docks to the top and the scroll viewer, added last, fills the remaining height of
        // the list column.
        listColumn.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var tabRow = new StackPanel { Orientation = Orientation.Horizontal };
        Dictionary<Tab, Border> tabButtons = tabs.Keys.ToDictionary(tab => tab, tab => TabButton(tabs[tab].Label));
        foreach (Border button in tabButtons.Values)
            tabRow.Children.Add(button);
        var editor = new DockPanel();
        DockPanel.SetDock(tabRow, Dock.Top);
        DockPanel.SetDock(entry, Dock.Top);
        DockPanel.SetDock(entryNote, Dock.Top);
        editor.Children.Add(tabRow);
        editor.Children.Add(entry);
        editor.Children.Add(entryNote);
        editor.Children.Add(Parts.Card(listColumn));

        // Draw uses fixed coordinates inside this 360 by 330 canvas; the Viewbox scales the whole
        // drawing uniformly to fit.
        Canvas drawing = new() { Width = 360, Height = 330, ClipToBounds = true };
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Legend in a fixed order using the same Words and Colour as the list rows and the sketch,
        // so the colours match.
        foreach (GridLevelAction action in new[] { GridLevelAction.Create, GridLevelAction.Move, GridLevelAction.Leave, GridLevelAction.Skip })
            actions.Children.Add(new TextBlock
            {
                Text = "■ " + Words(action),
                Foreground = Colour(action),
                Margin = new Thickness(0, 0, 14, 0),
                FontSize = 12
            });
        var sketch = new StackPanel();
        sketch.Children.Add(GlassWindow.Label("ภาพย่อ"));
        sketch.Children.Add(Parts.Card(new Viewbox { Child = drawing, Stretch = Stretch.Uniform, MaxHeight = 360 }));
        sketch.Children.Add(actions);
        sketch.Children.Add(Parts.Gap(12));
        sketch.Children.Add(GlassWindow.Note(
            "ระบบพิกัดเริ่มที่ (0,0) ของโมเดล · กริดใหม่ยื่นเลยกริดนอกสุด 2.00 ม. · กริดเดิมยืดเมื่อจำเป็น ไม่หด · ปุ่ม × เอาออกจากรายการเท่านั้น ไม่ลบจากไฟล์"));
        glass.Body = Parts.Columns(editor, sketch, 1.25, 1);

        TextBlock note = GlassWindow.Note("");
        Button run = GlassWindow.PrimaryButton("สร้าง");
        // Last results of Refresh, shared with the run handler so a click applies exactly what was
        // last planned and shown.
        GridLevelInput? input = null;
        GridLevelPlan? plan = null;
        // One label per list row, in list order; Refresh writes each row's planned action into the
        // label at the same index.
        List<TextBlock> actionLabels = new();

        foreach (KeyValuePair<Tab, Border> entryButton in tabButtons)
        {
            Tab tab = entryButton.Key;
            // Tab buttons are Borders, not Buttons, so a left mouse-up is treated as the click.
            entryButton.Value.MouseLeftButtonUp += (_, _) => SwitchTo(tab);
        }
        // Enter in either entry box adds a line as the button would; marking the key handled stops
        // it going further.
        add.Click += (_, _) => AddLine();
        foreach (TextBox inEntry in new[] { nameBox, positionBox })
            inEntry.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return && e.Key != Key.Enter)
                    return;
                e.Handled = true;
                AddLine();
            };
        // Clears only the current tab's list, leaving the other tabs and the entry boxes as they
        // are.
        removeAll.Click += (_, _) =>
        {
            tabs[current].Lines.Clear();
            Rebuild();
        };
        // A second guard alongside the disabled state; the window closes before onRun so the
        // callback runs with the dialog gone.
        run.Click += (_, _) =>
        {
            if (input is null || plan?.CanApply != true)
                return;
            glass.Close();
            onRun(input);
        };
        glass.SetFooter(note, run);

        // The boxes must hold the tab's own values before SwitchTo, because SwitchTo first saves
        // the boxes into the leaving tab, which here is the same tab.
        nameBox.Text = tabs[current].Name;
        positionBox.Text = tabs[current].Position;
        SwitchTo(current);
        return glass.Window;

        // Recreates every row control for the current tab; row edits call Refresh instead, so the
        // boxes being typed in stay alive and keep focus.
        void Rebuild()
        {
            TabState state = tabs[current];
            list.Children.Clear();
            actionLabels.Clear();
            for (int index = 0; index < state.Lines.Count; index++)
            {
                // A per-iteration copy so each handler updates its own row; removal rebuilds all
                // rows, so the captured indices never go stale.
                int capture = index;
                var name = new TextBox { Text = state.Lines[index].Name, MinHeight = 32 };
                var position = new TextBox { Text = state.Lines[index].Position, MinHeight = 32 };
                var why = new TextBlock { TextWrapping = TextWrapping.Wrap };
                var remove = new Button { Style = Arctic.Style("Kh.Button.Icon"), Content = Icons.Shape("M6 6l12 12 M18 6L6 18", 18, Arctic.Brush("Muted")),
                    ToolTip = "เอาออกจากรายการ (ไม่ลบจากไฟล์)" };
                // The tuple is replaced whole because list elements of value type can't be changed
                // field by field; the list is not re-sorted while typing.
                name.TextChanged += (_, _) =>
                {
                    state.Lines[capture] = (name.Text, state.Lines[capture].Position);
                    Refresh(current);
                };
                position.TextChanged += (_, _) =>
                {
                    state.Lines[capture] = (state.Lines[capture].Name, position.Text);
                    Refresh(current);
                };
                remove.Click += (_, _) =>
                {
                    state.Lines.RemoveAt(capture);
                    Rebuild();
                };
                // Position-first tabs show the position box before the name, matching the widths
                // set in the header by SwitchTo.
                list.Children.Add(state.PositionFirst
                    ? ListRow(position, name, why, remove, false)
                    : ListRow(name, position, why, remove, true));
                actionLabels.Add(why);
            }
            if (state.Lines.Count == 0)
                list.Children.Add(GlassWindow.Note("ยังไม่มีเส้นใน" + state.Label + " — กรอกด้านบนแล้วกด เพิ่ม"));
            Refresh(current);
        }

        void SwitchTo(Tab tab)
        {
            // Entry boxes are shared by all tabs, so the unsaved name and position of the tab
            // being left are kept in its TabState.
            TabState leaving = tabs[current];
            leaving.Name = nameBox.Text;
            leaving.Position = positionBox.Text;
            current = tab;
            TabState now = tabs[tab];
            nameBox.Text = now.Name;
            positionBox.Text = now.Position;
            ((TextBlock)positionField.Children[0]).Text = now.PositionLabel;
            // Levels put the position field in column 0 and the name in column 2; the X and Y tabs
            // do the opposite.
            Grid.SetColumn(now.PositionFirst ? positionField : nameField, 0);
            Grid.SetColumn(now.PositionFirst ? nameField : positionField, 2);
            firstHeader.Text = now.PositionFirst ? now.PositionLabel + " (ม.)" : "ชื่อ";
            secondHeader.Text = now.PositionFirst ? "ชื่อ" : now.PositionLabel + " (ม.)";
            // Widths 0.8 and 1.6 are swapped so the name column is always the wider one, matching
            // ListRow's nameFirst widths.
            listHeader.ColumnDefinitions[0].Width = new GridLength(now.PositionFirst ? 0.8 : 1.6, GridUnitType.Star);
            listHeader.ColumnDefinitions[1].Width = new GridLength(now.PositionFirst ? 1.6 : 0.8, GridUnitType.Star);
            foreach (KeyValuePair<Tab, Border> button in tabButtons)
                Highlight(button.Value, button.Key == tab);
            // A problem shown for the previous tab's entry would not apply to this one.
            entryNote.Text = "";
            Rebuild();
        }

        // Validates the entry boxes, appends the line in position order, and prepares the boxes
        // for the next entry.
        void AddLine()
        {
            TabState state = tabs[current];
            // TryMetres yields whole millimetres; input that doesn't parse stops here with a
            // message under the entry row.
            if (!GridLevelText.TryMetres(positionBox.Text, out int position))
            {
                Parts.Problem(entryNote, state.PositionLabel + "ต้องเป็นตัวเลขหน่วยเมตร เช่น 6.00 หรือ -1.50");
                return;
            }
            // Grid names are checked against the other grid axis too, so an X and a Y grid can't
            // share a name; levels are checked only against themselves.
            IEnumerable<string> other = current switch
            {
                Tab.X => tabs[Tab.Y].Lines.Select(line => line.Name),
                Tab.Y => tabs[Tab.X].Lines.Select(line => line.Name),
                _ => Array.Empty<string>()
            };
            // Parsed skips rows whose position text doesn't parse, so those rows take no part in
            // this check; a non-null result is the reason shown.
            string? reason = LineEntry.WhyNot(nameBox.Text, position, Parsed(state), other,
                current == Tab.Levels ? "ความสูง" : "ตำแหน่ง");
            if (reason is not null)
            {
                Parts.Problem(entryNote, reason);
                return;
            }
            string addedName = nameBox.Text.Trim();
            // The stored text is re-formatted from the parsed millimetres, so an entry like 6 is
            // kept in the same form as loaded lines.
            state.Lines.Add((addedName, GridLevelText.Metres(position)));
            Sort(state);
            // Suggests the name after the one just added, while the position box keeps its text
            // selected so the next value can be typed straight over it.
            nameBox.Text = GridNaming.Next(addedName, state.DefaultName);
            entryNote.Text = "";
            Rebuild();
            positionBox.Focus();
            positionBox.SelectAll();
        }

        // Every path ends here, so the labels, sketch, run button and footer note always reflect
        // the current text in all three tabs.
        void Refresh(Tab tab)
        {
            var problems = new List<string>();
            // Problems gathers parse failures from every tab, not just the visible one; any
            // failure leaves input and plan null.
            input = TryInput(problems);
            plan = input is null ? null : GridLevelPlanner.Plan(input, grids, levels);
            if (plan is not null)
                problems.AddRange(plan.Errors);
            // Rows pairs plan rows with list rows by index; with no plan it is empty and every
            // label is blanked.
            var rows = Rows(plan, tab);
            for (int index = 0; index < actionLabels.Count; index++)
                if (index < rows.Count)
                {
                    actionLabels[index].Text = Words(rows[index].Action, rows[index].Why);
                    actionLabels[index].Foreground = Colour(rows[index].Action);
                }
                else
                {
                    actionLabels[index].Text = "";
                }
            // The sketch is drawn from the current tab with whatever X and Y lines parse, so it
            // still updates while some row is invalid.
            Draw(drawing, plan, current, Parsed(tabs[Tab.X]), Parsed(tabs[Tab.Y]), grids);
            run.IsEnabled = plan?.CanApply == true;
            if (problems.Count > 0)
                Parts.Problem(note, problems[0] + (problems.Count > 1 ? $" (และอีก {problems.Count - 1} ข้อ)" : ""));
            else
            {
                // Reached only with no problems, which means input parsed and a plan exists, hence
                // the null-forgiving plan.
                string leftInFile = plan!.LeftInFile > 0 ? $" · ไม่แตะ {plan.LeftInFile} รายการในไฟล์ที่ไม่อยู่ในรายการ" : "";
                bool empty = tabs.Values.All(state => state.Lines.Count == 0);
                note.Text = empty
                    ? "เพิ่มกริดหรือระดับทางซ้าย แล้วกด สร้าง"
                    : (plan.CanApply ? Summary(plan) : "ไม่มีอะไรเปลี่ยน — กริดและระดับในไฟล์ตรงกับรายการแล้ว") + leftInFile;
                // Resets the note to the muted brush for the plain message.
                note.Foreground = Arctic.Brush("Muted");
            }
        }

        // Parses all three tabs in one pass so a single call reports every bad row across the
        // dialog.
        GridLevelInput? TryInput(List<string> problems)
        {
            var built = new GridLevelInput(Rows(tabs[Tab.X], problems), Rows(tabs[Tab.Y], problems), Rows(tabs[Tab.Levels], problems));
            // The problems list is empty on entry from Refresh, so any entry means a row here
            // failed to parse.
            return problems.Count == 0 ? built : null;
        }
        // Unlike Rows, this drops unparseable rows silently; it feeds duplicate checks and the
        // sketch, not the input that gets run.
        List<AxisLine> Parsed(TabState state) => state.Lines
            .Select(line => GridLevelText.TryMetres(line.Position, out int position)
                ? new AxisLine(line.Name, position) : null)
            .OfType<AxisLine>().ToList();
    }

    /// <summary>
    /// Appends the file's lines as metre text and sorts, so tabs hold text both when loaded and
    /// when edited.
    /// </summary>
    private static void Load(TabState state, IEnumerable<AxisLine> lines)
    {
        foreach (AxisLine line in lines)
            state.Lines.Add((line.Name, GridLevelText.Metres(line.PositionMm)));
        Sort(state);
    }

    private static void Sort(TabState state)
    {
        // Rows whose position doesn't parse get int.MaxValue and sink to the end; OrderBy is
        // stable, so equal positions keep their order. Example: 6.00, abc, 0.00 become 0.00, 6.00,
        // abc.
        var ordered = state.Lines.OrderBy(line => GridLevelText.TryMetres(line.Position, out int position)
            ? position : int.MaxValue).ToList();
        // Lines has no setter, so the sorted copy is written back into the same list.
        state.Lines.Clear();
        state.Lines.AddRange(ordered);
    }

    /// <summary>
    /// Works from the last line, the highest position after sorting, or from nothing when the tab
    /// is empty.
    /// </summary>
    private static string NextName(TabState state)
        => GridNaming.Next(state.Lines.Count == 0 ? null : state.Lines[^1].Name, state.DefaultName);

    /// <summary>
    /// Each failure is reported with a one-based row number so it matches the row as seen in the
    /// list.
    /// </summary>
    private static List<AxisLine> Rows(TabState state, List<string> problems)
    {
        var lines = new List<AxisLine>();
        for (int index = 0; index < state.Lines.Count; index++)
            if (GridLevelText.TryMetres(state.Lines[index].Position, out int position))
                lines.Add(new AxisLine(state.Lines[index].Name, position));
            else
                problems.Add($"{state.Label} แถวที่ {index + 1}: {state.PositionLabel}ต้องเป็นตัวเลขหน่วยเมตร เช่น 6.00");
        return lines;
    }

    /// <summary>
    /// The action for one list row plus an optional reason, used only to fill the row labels.
    /// </summary>
    private record struct RowState(GridLevelAction Action, string? Why);

    /// <summary>
    /// Level rows never carry a reason; grid rows are filtered to the tab's axis, keeping the
    /// plan's order.
    /// </summary>
    private static List<RowState> Rows(GridLevelPlan? plan, Tab tab)
        => plan is null ? new List<RowState>()
            : tab == Tab.Levels
                ? plan.Levels.Select(level => new RowState(level.Action, null)).ToList()
                : plan.Grids.Where(grid => grid.Axis == (tab == Tab.X ? GridAxis.X : GridAxis.Y))
                    .Select(grid => new RowState(grid.Action, grid.Why)).ToList();

    /// <summary>The word for an action; a skipped grid also says why, when a reason is given.</summary>
    private static string Words(GridLevelAction action, string? why = null) => action switch
    {
        GridLevelAction.Create => "สร้าง",
        GridLevelAction.Move => "ย้าย",
        GridLevelAction.Leave => "ไม่เปลี่ยน",
        _ => why is null ? "ข้าม" : "ข้าม — " + why
    };

    /// <summary>Takes the colour by role, never by value.</summary>
    private static Brush Colour(GridLevelAction action) => action switch
    {
        GridLevelAction.Create => Arctic.Brush("Success"),
        GridLevelAction.Move => Arctic.Brush("Accent"),
        GridLevelAction.Leave => Arctic.Brush("Muted"),
        _ => Arctic.Brush("Warning")
    };

    /// <summary>
    /// Counts grids created, moved and skipped and levels created and moved, leaving out zero
    /// counts and unchanged items, joined by a dot separator after a fixed prefix. Example: two new
    /// grids and one moved level give two parts. Called only when the plan can apply.
    /// </summary>
    private static string Summary(GridLevelPlan plan)
    {
        var parts = new List<string>();
        // Static local function: it captures nothing and gets its target list as a parameter.
        static void Count(string what, int n, List<string> into)
        {
            if (n > 0)
                into.Add($"{what} {n}");
        }
        Count("สร้างกริด", plan.Grids.Count(grid => grid.Action == GridLevelAction.Create), parts);
        Count("ย้ายกริด", plan.Grids.Count(grid => grid.Action == GridLevelAction.Move), parts);
        Count("ข้ามกริด", plan.Grids.Count(grid => grid.Action == GridLevelAction.Skip), parts);
        Count("สร้างระดับ", plan.Levels.Count(level => level.Action == GridLevelAction.Create), parts);
        Count("ย้ายระดับ", plan.Levels.Count(level => level.Action == GridLevelAction.Move), parts);
        return "จะ" + string.Join(" · ", parts);
    }

    /// <summary>The span a grid runs along: the extent of the other axis' lines, or of its own when there are none,
    /// padded by 2.00 m at both ends.</summary>
    internal static (double Low, double High) AlongMm(IReadOnlyList<AxisLine> other, IReadOnlyList<AxisLine> own)
    {
        // Example: other lines at 0 and 12000 give (-2000, 14000). With no other lines, own lines
        // at 3000 to 9000 give (-2000, 11000); with neither, (-2000, 2000).
        IReadOnlyList<AxisLine> all = other.Count > 0 ? other : own;
        int low = all.Count > 0 ? all.Min(line => line.PositionMm) : 0;
        int high = all.Count > 0 ? all.Max(line => line.PositionMm) : 0;
        if (other.Count == 0)
        {
            // With nothing on the other axis, draw across the grid's own span including the origin.
            low = Math.Min(0, low);
            high = Math.Max(0, high);
        }
        return (low - 2000, high + 2000);
    }

    /// <summary>
    /// Draws a section of levels on the Levels tab and a plan of grids otherwise, clearing the
    /// canvas first so each call starts empty.
    /// </summary>
    private static void Draw(Canvas canvas, GridLevelPlan? plan, Tab tab, IReadOnlyList<AxisLine> xLines,
        IReadOnlyList<AxisLine> yLines, IReadOnlyList<ExistingGrid> existing)
    {
        canvas.Children.Clear();
        if (tab == Tab.Levels)
        {
            if (plan is null || plan.Levels.Count == 0)
            {
                Waiting("ภาพรูปตัดจะขึ้นเมื่อมีระดับ");
                return;
            }
            int low = plan.Levels.Min(level => level.ElevationMm);
            int high = plan.Levels.Max(level => level.ElevationMm);
            // Elevations fill 246 px of height from y 288 up to 42; when all levels share one
            // elevation the scale stays 0 and they sit at mid height, y 165.
            double span = high > low ? 246.0 / (high - low) : 0;
            foreach (LevelRow level in plan.Levels)
            {
                double y = high > low ? 288 - (level.ElevationMm - low) * span : 165;
                Brush colour = Colour(level.Action);
                // A small diamond at the left edge marks the level, with its line and label to the
                // right.
                canvas.Children.Add(new Polygon
                {
                    Points = new PointCollection
                    {
                        new(16, y), new(24, y - 6), new(32, y), new(24, y + 6)
                    },
                    Fill = colour
                });
                canvas.Children.Add(new Line { X1 = 32, X2 = 344, Y1 = y, Y2 = y, Stroke = colour, StrokeThickness = 1.6 });
                // The label sits just above the line and is capped at 308 px so it can't run past
                // the canvas edge.
                Text(canvas, GridLevelText.Elevation(level.ElevationMm) + "  " + level.Name, 36, y - 19, 11,
                    HorizontalAlignment.Left, maxWidth: 308);
            }
            return;
        }
        // Without a plan the sketch is built from the lines typed so far.
        IReadOnlyList<GridRow> rows = plan is { Grids.Count: > 0 }
            ? plan.Grids : Sketch(xLines, yLines, existing);
        // A plan with no grids, such as one holding only levels, also falls through to the sketch
        // built from typed lines.
        if (rows.Count == 0)
        {
            Waiting("ภาพแปลนจะขึ้นเมื่อเพิ่มกริด");
            return;
        }

        // Bounds cover both ends of every grid, so every line, the other axis included, fits in
        // the frame.
        double minX = rows.Min(grid => Math.Min(grid.Start.X, grid.End.X));
        double maxX = rows.Max(grid => Math.Max(grid.Start.X, grid.End.X));
        double minY = rows.Min(grid => Math.Min(grid.Start.Y, grid.End.Y));
        double maxY = rows.Max(grid => Math.Max(grid.Start.Y, grid.End.Y));
        // One scale for both axes keeps the plan's proportions; Math.Max with 1 avoids dividing by
        // zero when all grids share a coordinate. Example: x 0 to 10000 and y 0 to 5000 give
        // min(0.0276, 0.0492), so x 10000 lands at 318.
        double scale = Math.Min(276.0 / Math.Max(maxX - minX, 1), 246.0 / Math.Max(maxY - minY, 1));
        double Px(double x) => 42 + (x - minX) * scale;
        // Canvas y grows downward, so model y is flipped to draw north upward from a base of 288.
        double Py(double y) => 288 - (y - minY) * scale;

        foreach (GridRow grid in rows)
        {
            // Grids of the axis being edited draw full strength and thicker; the other axis stays
            // faint for context.
            bool showingThisAxis = tab == Tab.X ? grid.Axis == GridAxis.X : grid.Axis == GridAxis.Y;
            Brush colour = Colour(grid.Action);
            canvas.Children.Add(new Line
            {
                X1 = Px(grid.Start.X), Y1 = Py(grid.Start.Y), X2 = Px(grid.End.X), Y2 = Py(grid.End.Y),
                Stroke = colour, StrokeThickness = showingThisAxis ? 1.6 : 1,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                Opacity = showingThisAxis ? 1 : 0.55
            });
            // The bubble sits above the top end of an X grid and left of the left end of a Y grid.
            double labelX = grid.Axis == GridAxis.X ? Px(grid.Start.X) : Px(Math.Min(grid.Start.X, grid.End.X)) - 12;
            double labelY = grid.Axis == GridAxis.X ? Py(Math.Max(grid.Start.Y, grid.End.Y)) - 12 : Py(grid.Start.Y);
            // The 22 px bubble is centred on the label point by offsetting half its size; the name
            // is centred in it.
            var bubble = new Ellipse { Width = 22, Height = 22, Stroke = colour, StrokeThickness = 1.4, Fill = Arctic.Brush("Field") };
            Canvas.SetLeft(bubble, labelX - 11);
            Canvas.SetTop(bubble, labelY - 11);
            canvas.Children.Add(bubble);
            Text(canvas, grid.Name, labelX, labelY - 9, 11, HorizontalAlignment.Center);
        }

        // Placeholder message centred in the canvas while there is nothing to draw.
        void Waiting(string text)
            => Text(canvas, text, 180, 155, 13, HorizontalAlignment.Center, "Muted");
    }

    /// <summary>Every line that has a position becomes a grid running across the other axis' span, so the sketch grows
    /// as lines are typed. A name not yet in the file is drawn as created, one already there as left.</summary>
    private static List<GridRow> Sketch(IReadOnlyList<AxisLine> xLines, IReadOnlyList<AxisLine> yLines,
        IReadOnlyList<ExistingGrid> existing)
    {
        (double, double) alongX = AlongMm(yLines, xLines);
        (double, double) alongY = AlongMm(xLines, yLines);
        // Trimmed names are compared ignoring case against the file's grid names.
        GridLevelAction Decide(string name)
            => existing.Any(grid => string.Equals(grid.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                ? GridLevelAction.Leave : GridLevelAction.Create;
        // X grids run along model y at their own x, Y grids along model x at their own y; each
        // span comes from the other axis by way of AlongMm.
        return xLines.Select(line => new GridRow(line.Name, GridAxis.X, line.PositionMm,
                new PointMm(line.PositionMm, alongX.Item1), new PointMm(line.PositionMm, alongX.Item2), Decide(line.Name), null, null))
            .Concat(yLines.Select(line => new GridRow(line.Name, GridAxis.Y, line.PositionMm,
                new PointMm(alongY.Item1, line.PositionMm), new PointMm(alongY.Item2, line.PositionMm), Decide(line.Name), null, null)))
            .ToList();
    }

    /// <summary>
    /// Places a text block on the canvas at x, or centred on x, with y as its top edge.
    /// </summary>
    private static void Text(Canvas canvas, string text, double x, double y, double size,
        HorizontalAlignment align, string colour = "Text", double maxWidth = double.PositiveInfinity)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = Arctic.Brush(colour),
            MaxWidth = maxWidth,
            TextTrimming = TextTrimming.CharacterEllipsis,
            // Trimmed text keeps the whole of it on hand as a tooltip.
            ToolTip = text
        };
        // Measured before adding so DesiredSize gives the width, already capped by MaxWidth, used
        // to centre the text.
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(block, align == HorizontalAlignment.Center ? x - block.DesiredSize.Width / 2 : x);
        Canvas.SetTop(block, y);
        canvas.Children.Add(block);
    }

    /// <summary>
    /// Tab headers are plain bordered text; Highlight relies on the child being this TextBlock.
    /// </summary>
    private static Border TabButton(string text)
    {
        var border = new Border
        {
            Child = new TextBlock { Text = text, FontSize = 14, Margin = new Thickness(16, 6, 16, 6) },
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand
        };
        return border;
    }

    /// <summary>
    /// Selected tab gets a filled background and accent medium text, the rest a transparent
    /// background and muted text.
    /// </summary>
    private static void Highlight(Border tab, bool on)
    {
        tab.Background = on ? Arctic.Brush("SoftStrong") : Brushes.Transparent;
        var text = (TextBlock)tab.Child;
        text.Foreground = on ? Arctic.Brush("Accent") : Arctic.Brush("Muted");
        text.FontWeight = on ? FontWeights.Medium : FontWeights.Normal;
    }

    private static TextBlock Muted(string text) => new() { Text = text, FontSize = 12, Foreground = Arctic.Brush("Muted") };

    /// <summary>
    /// Four columns: two field columns sized by nameFirst, a 1.3 star action column, and a fixed 40
    /// px column for the remove button, left empty in the header.
    /// </summary>
    private static Grid ListRow(FrameworkElement first, FrameworkElement second, TextBlock what, Button? remove, bool nameFirst)
    {
        var grid = new Grid { Margin = new Thickness(4, 2, 4, 2) };
        // The name column gets 1.6 stars against 0.8 for the position, whichever side it is on.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(nameFirst ? 1.6 : 0.8, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(nameFirst ? 0.8 : 1.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        first.Margin = new Thickness(0, 0, 8, 0);
        second.Margin = new Thickness(0, 0, 8, 0);
        what.VerticalAlignment = VerticalAlignment.Center;
        // first stays in column 0, the default.
        Grid.SetColumn(second, 1);
        Grid.SetColumn(what, 2);
        grid.Children.Add(first);
        grid.Children.Add(second);
        grid.Children.Add(what);
        if (remove is not null)
        {
            Grid.SetColumn(remove, 3);
            grid.Children.Add(remove);
        }
        return grid;
    }

    /// <summary>
    /// Per-tab data: fixed label, default name, position label and column order, plus the list and
    /// the entry boxes' saved text.
    /// </summary>
    private sealed class TabState(string label, string defaultName, string positionLabel, bool positionFirst)
    {
        public string Label { get; } = label;
        public string DefaultName { get; } = defaultName;
        public string PositionLabel { get; } = positionLabel;
        public bool PositionFirst { get; } = positionFirst;
        /// <summary>
        /// Positions are kept as text so a row that doesn't parse stays visible and editable
        /// instead of being lost.
        /// </summary>
        public List<(string Name, string Position)> Lines { get; } = new();
        /// <summary>
        /// Saved entry box text, set by SwitchTo when leaving the tab and restored when returning;
        /// the position starts at 0.00.
        /// </summary>
        public string Name { get; set; } = defaultName;
        public string Position { get; set; } = "0.00";
    }

    /// <summary>
    /// Build receives the first tab as the integer value of one of these members.
    /// </summary>
    private enum Tab
    {
        X,
        Y,
        Levels
    }
}
