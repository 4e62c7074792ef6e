/*
 * Builds the Quick Structure panel on a BarWorkbench: for each kind, a chip on the bar plus a row
 * with an on tick and a searchable type dropdown; a row per level with a tick and a "ลด" field;
 * and a base offset field. SetInput refills the type lists and rebuilds the level rows from a
 * QsInput, keeping earlier choices by id. Settings reads the controls back into a QsSettings for
 * the given grids, and ShowPlan writes a plan's count, summary and notes into the panel. User
 * edits pass through Changed, which repaints the chips and raises SettingsChanged, except while
 * SetInput is filling the controls.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.QuickStructure;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Quick Structure on the workbench, the Roof Structure bar's twin: chips for the footing, column
/// and beam types on the bar; in the panel their types, the levels to build on and the base
/// offset; below, what the picked grids would make.
/// </summary>
public sealed class QuickStructureBar
{
    /// <summary>
    /// This order sets the chip order on the bar and the row order in the Type card; SetInput and
    /// Paint walk the same array.
    /// </summary>
    private static readonly QsKind[] Kinds = [QsKind.Footing, QsKind.Column, QsKind.Beam];

    private readonly BarWorkbench _wb;
    private readonly Dictionary<QsKind, Button> _chips = new();
    /// <summary>
    /// Per kind, the tick and the type dropdown that Chosen reads to decide what Settings passes
    /// on.
    /// </summary>
    private readonly Dictionary<QsKind, (CheckBox On, ComboBox Type)> _rows = new();
    private readonly StackPanel _levels = new();
    /// <summary>
    /// SetInput rebuilds these rows each time, in rising elevation, and Settings reads them in that
    /// order.
    /// </summary>
    private readonly List<(QsLevel Level, CheckBox On, TextBox Reduce)> _levelRows = new();
    private readonly TextBox _base;
    private readonly StackPanel _notes = new();
    private readonly Button _load = Kit.Secondary("+ โหลดแฟมิลี่ Footing · Column · Beam");
    /// <summary>
    /// True while SetInput assigns ItemsSource and SelectedItem, so the SelectionChanged events
    /// those assignments fire do not raise SettingsChanged.
    /// </summary>
    private bool _filling;

    public QuickStructureBar(QsInput input, nint owner)
    {
        _wb = new BarWorkbench(
            "Quick Structure", "โครงสร้างด่วน", "QuickStructure",
            "เลือกกริด",
            "คลิกเส้นกริด (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกกริดในกรอบ · ชี้กริด = เห็นสิ่งที่จะเพิ่ม · Finish = จบการเลือก",
            "ยังไม่ได้เลือกกริด", owner, 1340)
        {
            CreateTip = "สร้างฐานราก เสา คาน ตามพรีวิว (ของเดิมไม่สร้างซ้ำ) — Ctrl+Z ย้อนได้ทั้งชุด",
        };
        _wb.HideSection();

        var types = new StackPanel();
        foreach (var kind in Kinds)
        {
            var chip = new Button
            {
                Height = 44, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 8, 0),
                Background = Brushes.White, Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = "คลิก = เน้นสี" + Name(kind) + "ในพรีวิว · ตั้ง Type ในแผง",
            };
            // Makes this kind the lit one, opens the panel, tells listeners, then repaints so the
            // black 2 px border moves to this chip.
            chip.Click += (_, _) => { Lit = kind; _wb.Unfold(); LitChanged?.Invoke(); Paint(); };
            _chips[kind] = chip;
            _wb.Chips.Children.Add(chip);

            var on = Kit.Check(Name(kind), true);
            on.Width = 90;
            // Starts with no items; SetInput at the end of the constructor fills it.
            var type = Kit.Dropdown(Array.Empty<QsType>(), null, 280);
            type.DisplayMemberPath = nameof(QsType.Label);
            Kit.Searchable(type);
            on.Click += (_, _) => Changed();
            type.SelectionChanged += (_, _) => Changed();
            _rows[kind] = (on, type);
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            line.Children.Add(on);
            line.Children.Add(type);
            types.Children.Add(line);
        }
        // The host is only asked to load families here; SetInput shows the button only while a
        // kind has no types.
        _load.Click += (_, _) => LoadLorrivan?.Invoke();
        _load.HorizontalAlignment = HorizontalAlignment.Left;
        _load.Margin = new Thickness(0, 6, 0, 0);
        types.Children.Add(_load);
        _wb.Sets.Children.Add(Card("Type", types));

        var levels = new StackPanel();
        levels.Children.Add(_levels);
        (FrameworkElement host, _base) = Kit.Number(0, "มม.", 90);
        _base.ToolTip = "ระยะจาก Level ล่างสุดลงไปถึงท้องฐานราก";
        // The base offset is read only when focus leaves the field, not on each keystroke.
        _base.LostFocus += (_, _) => Changed();
        levels.Children.Add(Kit.Inline("ฐานราก", host, 70));
        _wb.Sets.Children.Add(Card("ชั้น (ลด = ระยะผิวบนคานต่ำกว่า Level)", levels));
        _wb.Sets.Children.Add(Card("ผลตรวจ", _notes));

        // Must run after every kind's row exists, since SetInput and Paint index _rows and _chips
        // for all kinds.
        SetInput(input);
    }

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;

    /// <summary>The kind shown in full colour in the preview; the others are faded.</summary>
    public QsKind Lit { get; private set; } = QsKind.Footing;

    public event Action? SettingsChanged, LitChanged, LoadLorrivan;

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();
    public void SetStatus(string text, bool problem) => _wb.SetStatus(text, problem);

    /// <summary>What to build on the given grids: a kind left unticked, or with no type, is built with none.</summary>
    public QsSettings Settings(IReadOnlyCollection<string> gridIds) => new(
        Chosen(QsKind.Footing)!,
        Chosen(QsKind.Column)!,
        Chosen(QsKind.Beam)!,
        _levelRows.Select(row => new QsLevelChoice(row.Level.Id, row.On.IsChecked == true, Number(row.Reduce.Text))).ToList(),
        Number(_base.Text),
        gridIds);

    /// <summary>The types and levels read off the model again; each choice stays where it still can.</summary>
    public void SetInput(QsInput input)
    {
        // Set before the dropdowns change so their SelectionChanged handlers return early in
        // Changed.
        _filling = true;
        foreach (var kind in Kinds)
        {
            var (_, type) = _rows[kind];
            // The previous pick is captured before ItemsSource is replaced, which would otherwise
            // lose it.
            var was = type.SelectedItem as QsType;
            var list = kind switch { QsKind.Footing => input.Footings, QsKind.Column => input.Columns, _ => input.Beams };
            type.ItemsSource = list;
            // Matches by Id, not by reference, since the list is new. If the old type is gone, the
            // first type is picked; an empty list leaves null, and Chosen then gives null.
            type.SelectedItem = list.FirstOrDefault(t => t.Id == was?.Id) ?? list.FirstOrDefault();
        }
        // Snapshot of each existing level row's tick and raw reduce text, taken before the rows
        // are cleared, so a rebuild keeps what the user set.
        var on = _levelRows.ToDictionary(row => row.Level.Id, row => (row.On.IsChecked == true, row.Reduce.Text));
        _levelRows.Clear();
        _levels.Children.Clear();
        foreach (var level in input.Levels.OrderBy(l => l.ElevationMm))
        {
            // A level not seen before starts ticked with a reduce of "0".
            var kept = on.TryGetValue(level.Id, out var k) ? k : (true, "0");
            var check = Kit.Check($"{level.Name}  {QsQuick.Height(level)}", kept.Item1);
            check.Width = 220;
            check.Click += (_, _) => Changed();
            (FrameworkElement host, TextBox reduce) = Kit.Number(0, "มม.", 84);
            reduce.Text = kept.Item2;
            reduce.LostFocus += (_, _) => Changed();
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            line.Children.Add(check);
            line.Children.Add(Kit.Inline("ลด", host, 28));
            _levels.Children.Add(line);
            _levelRows.Add((level, check, reduce));
        }
        // Shown when any of the three type lists is empty, hidden once all three have types.
        _load.Visibility = input.Footings.Count == 0 || input.Columns.Count == 0 || input.Beams.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Filling ends before Paint; SetInput repaints the chips but never raises SettingsChanged
        // itself.
        _filling = false;
        Paint();
    }

    /// <summary>What the picked grids make: the count on the button, the summary and any "+" the pointed grid adds.</summary>
    public void ShowPlan(QsPlan plan, string summary, string adds)
    {
        // made counts what the plan will create; skipped counts members already in the model.
        var made = plan.ToMake.Count();
        var skipped = plan.Members.Count(m => m.Skipped);
        // A plan that cannot be created shows a count of 0 even when it has members to make.
        _wb.SetCount(plan.CanCreate ? made : 0);
        _wb.SetSampleName(plan.Points.Count == 0 ? "" : summary);
        _notes.Children.Clear();
        // With no grid points picked, the first note is the how-to text instead of the summary.
        _notes.Children.Add(Note(Brushes.Black, plan.Points.Count == 0
            ? "คลิกเส้นกริดในวิว — จุดตัดของกริดที่เลือกคือที่ตั้งเสา" : summary));
        if (adds.Length > 0) _notes.Children.Add(Note(new SolidColorBrush(Color.FromRgb(46, 125, 58)), adds));
        if (skipped > 0) _notes.Children.Add(Note(new SolidColorBrush(Color.FromRgb(154, 91, 0)), $"มีอยู่แล้ว {skipped} ชิ้น — ไม่สร้างซ้ำ"));
        // OrderByDescending on a bool puts blocking notes (red) before the rest (amber).
        foreach (var note in plan.Notes.OrderByDescending(n => n.Blocking))
            _notes.Children.Add(Note(new SolidColorBrush(note.Blocking ? Color.FromRgb(180, 35, 24) : Color.FromRgb(154, 91, 0)), note.Text));
        // Status changes only once points exist. It is flagged as a problem only when the plan
        // cannot be created yet has members it would make.
        if (plan.Points.Count > 0)
            _wb.SetStatus(plan.CanCreate ? $"สร้างได้ {made} ชิ้น" + (skipped > 0 ? $" · ข้ามของเดิม {skipped}" : "")
                : "ยังสร้างไม่ได้ — ดูผลตรวจในแผง", !plan.CanCreate && made > 0);
    }

    /// <summary>
    /// Null when the kind is unticked or its dropdown has nothing selected.
    /// </summary>
    private QsType? Chosen(QsKind kind) =>
        _rows[kind].On.IsChecked == true ? _rows[kind].Type.SelectedItem as QsType : null;

    private void Changed()
    {
        // Ignores events raised while SetInput is filling the controls.
        if (_filling) return;
        Paint();
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Rebuilds every chip's face. A kind with no chosen type gets a grey swatch instead of its
    /// colour, and only the lit kind gets the 2 px border.
    /// </summary>
    private void Paint()
    {
        foreach (var kind in Kinds)
        {
            var type = Chosen(kind);
            var colour = StructureColors.ColorOf(kind);
            var face = new StackPanel { Orientation = Orientation.Horizontal };
            face.Children.Add(new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 7, 0),
                Background = new SolidColorBrush(type is null ? Color.FromRgb(227, 232, 238) : colour),
                BorderThickness = new Thickness(Lit == kind ? 2 : 0), BorderBrush = Brushes.Black,
            });
            face.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = Name(kind), FontSize = 11, Foreground = Arctic.Brush("Muted") },
                    new TextBlock { Text = QsQuick.Chip(kind, type), FontFamily = new FontFamily("Consolas"), FontSize = 12.5 },
                },
            });
            _chips[kind].Content = face;
        }
    }

    /// <summary>
    /// The discard arm covers Beam.
    /// </summary>
    private static string Name(QsKind kind) => kind switch { QsKind.Footing => "ฐานราก", QsKind.Column => "เสา", _ => "คาน" };

    private static Border Card(string title, UIElement body) => new()
    {
        BorderBrush = new SolidColorBrush(Color.FromRgb(214, 221, 231)), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8),
        Child = new StackPanel
        {
            Children = { new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 4) }, body },
        },
    };

    private static TextBlock Note(Brush brush, string text) => new()
    {
        Text = text, Foreground = brush, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>
    /// Unparsable text counts as 0. Invariant culture with NumberStyles.Float takes "150" or
    /// "-1.5e2", but "1,5" fails and becomes 0.
    /// </summary>
    private static double Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
