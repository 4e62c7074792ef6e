/*
 * Builds the beam-detail bar on top of a BarWorkbench, listing each beam line as a card whose tick
 * decides whether a sheet is created or redrawn for it. The caller feeds lines through SetLines,
 * then reads Chosen, NumberPrefix, NumberStart and Paper, and listens for SettingsChanged and
 * OpenSheet. Each state change is followed by PaintChip to redraw the collapsed chip and Fill to
 * rebuild every card from scratch. Ticks, numbering and paper live in static fields, so they carry
 * over to the next bar opened in the same process.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แถบ "แบบขยาย คาน"
/// </summary>
public sealed class BeamDetailBar
{
    private static readonly Color Line = Color.FromRgb(0xD7, 0xE0, 0xEA);
    private static readonly Color Brand = Color.FromRgb(0x2B, 0x5C, 0x9E);
    /// <summary>
    /// Partitions the user has unticked; static, so an unticked line stays unticked when the bar is
    /// reopened, and Chosen filters it out.
    /// </summary>
    private static readonly HashSet<string> Off = [];
    /// <summary>
    /// Paper used for new sheets and for the preview proportions; Thumbnail reads it on every
    /// redraw, so changing it only takes effect after Fill runs.
    /// </summary>
    private static FrPaper _paper = FdQuick.Paper("A3");
    private static string _prefix = "B-";
    private static int _start = 1;

    private readonly BarWorkbench _wb;
    private readonly Button _chip;
    /// <summary>
    /// Partition of the one card shown expanded with its preview, or null when every card is
    /// collapsed; holding a single value means opening one card closes any other.
    /// </summary>
    private string? _open;

    /// <summary>
    /// Seeded from the static settings so a reopened bar shows the last prefix and start; a start
    /// of 1 is shown as "01" because of the "00" format.
    /// </summary>
    private readonly TextBox _prefixBox = Kit.Field(_prefix, 80);
    private readonly TextBox _startBox = Kit.Field(_start.ToString("00", CultureInfo.InvariantCulture), 44);
    private IReadOnlyList<BdLine> _lines = [];

    /// <param name="owner">HWND ของ Revit</param>
    public BeamDetailBar(nint owner)
    {
        _wb = new BarWorkbench("Beam Detail", "แบบขยายคาน", "BeamDetail", "เลือกคาน",
            "คลิกคานในวิวทีละตัว · ลากกรอบ = ทุกคานในกรอบ · คลิกคานที่เลือกแล้ว = เอาออก · "
            + "คานที่ต่อกันในแนวเดียวได้แผ่นเดียว · Finish = จบการเลือก",
            "ยังไม่ได้เลือกคาน", owner, 1180)
        {
            CreateTip = "สร้าง Sheet แบบขยายต่อแนวคานที่ติ๊ก (รูปด้าน · รูปตัด · 3D · Rebar Shape · Rebar Schedule) — "
                + "แผ่นเดิมของแนววาดใหม่ในที่เดิม · Ctrl+Z ย้อนได้ทั้งชุด",
        };
        _wb.HideSection();

        _chip = new Button
        {
            Height = 44, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 8, 0),
            Background = Brushes.White, Cursor = Cursors.Hand,
            BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Left,
            ToolTip = "คานที่เลือก — คลิกเพื่อเปิดแผงตั้งค่า",
        };
        AutomationProperties.SetName(_chip, "คาน");
        // The chip does not change the bar's state itself; it only asks the workbench to unfold.
        _chip.Click += delegate { _wb.Unfold(); };
        _wb.Chips.Children.Add(_chip);
        _wb.SetGear(Gear());
        // _chip has to exist before this call, because PaintChip replaces its Content.
        PaintChip();
        Fill();
    }

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;
    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();
    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);

    // ---------- settings surface (read by the caller) ----------
    public string NumberPrefix => _prefix;
    public int NumberStart => _start;
    public FrPaper Paper => _paper;
    public event Action? SettingsChanged;
    public event Action<string>? OpenSheet;

    /// <summary>
    /// แนวที่ถูกติ๊กอยู่ (<see cref="BdLine.Bars"/> 0 ไม่ถูกสร้าง)
    /// </summary>
    public IReadOnlyList<BdLine> Chosen =>
        [.. _lines.Where(l => l.Bars > 0 && !Off.Contains(l.Partition))];

    /// <summary>ปิดการสร้าง/วาดใหม่ของแนว</summary>
    public void Untick(IEnumerable<string> partitions)
    {
        // Unticking a line that is already in the set does nothing more, because it is a set.
        foreach (var k in partitions) Off.Add(k);
        _wb.SetCount(Chosen.Count);
        PaintChip();
        // Fill rebuilds the cards so their ticks match the set; SettingsChanged is not raised
        // here, only on a user tick.
        Fill();
    }

    /// <summary>สีประจำแนว (วงสี/แถว/ป้าย) — <see cref="FootingDetailBar.TypeColours"/></summary>
    public Color ColourOf(string partition)
    {
        // Colour follows the line's position in the current list, not its name, so a new SetLines
        // order can recolour lines; for example, with a four-colour palette the sixth line (index
        // 5) reuses index 1.
        var i = _lines.ToList().FindIndex(l => l.Partition == partition);
        // Unknown partitions fall back to a fixed orange rather than throwing.
        return i >= 0
            ? FootingDetailBar.TypeColours[i % FootingDetailBar.TypeColours.Length]
            : Color.FromRgb(0xF0, 0x9A, 0x5E);
    }

    public void SetLines(IReadOnlyList<BdLine> lines)
    {
        _lines = lines;
        // Keeps the expanded card if its partition survives the new list; otherwise opens the
        // first line that has bars, else the first line, else nothing when the list is empty.
        if (_open is null || _lines.All(l => l.Partition != _open)) _open = (_lines.FirstOrDefault(l => l.Bars > 0) ?? _lines.FirstOrDefault())?.Partition;
        _wb.SetSampleName(_lines.Count == 0 ? "" : $"{_lines.Count} แนว");
        _wb.SetCount(Chosen.Count);
        PaintChip();
        Fill();
    }

    /// <summary>ชิปพับ: "คาน" + ภาพย่อสีแนว + จำนวนแนว/ช่วง</summary>
    private void PaintChip()
    {
        // Spans are summed over all lines, ticked or not, so the chip describes the whole
        // selection rather than what will be built.
        var spans = _lines.Sum(l => l.Spans);
        var sum = _lines.Count == 0 ? "–" : $"{_lines.Count} แนว · {spans} ช่วง";
        var thumb = new Grid { Width = 22, Height = 22, Margin = new Thickness(0, 0, 7, 0) };
        if (_lines.Count == 0) thumb.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(0xE3, 0xE8, 0xEE)) });
        else
        {
            // At most four colour stripes are drawn; with two lines the thumbnail splits into two
            // halves, and with seven only the first four appear.
            var shots = new UniformGrid { Columns = Math.Min(_lines.Count, 4), Rows = 1 };
            foreach (var l in _lines.Take(4))
                shots.Children.Add(new Border { Background = new SolidColorBrush(ColourOf(l.Partition)) });
            thumb.Children.Add(new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = shots });
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "คาน", FontSize = 11, Foreground = Arctic.Brush("Muted") });
        text.Children.Add(new TextBlock { Text = sum, FontFamily = new FontFamily("Consolas"), FontSize = 12.5 });
        _chip.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { thumb, text, new TextBlock { Text = "▾", Margin = new Thickness(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center } },
        };
    }

    private void Fill()
    {
        // Cards are thrown away and rebuilt each time, so per-card state lives only in _open and
        // Off, never in the controls.
        _wb.Sets.Children.Clear();
        if (_lines.Count == 0)
        {
            _wb.Sets.Children.Add(Note("คลิกหรือลากกรอบเลือกคานในวิว — คานที่ต่อกันในแนวเดียว"
                + "ได้ Sheet เดียว (รูปตัดทุกช่วง รูปที่เหล็กเหมือนกันรวมรูปเดียว)"));
            return;
        }
        foreach (var l in _lines) _wb.Sets.Children.Add(Card(l));
        _wb.Sets.Children.Add(Note("สเกลแต่ละส่วนจัดให้พอดีช่องเอง · เลขที่แผ่นและกระดาษอยู่ใน ⚙ บนแถบ"));
        // The hint appears only while at least one line has no bars; those cards stay visible but
        // cannot be ticked.
        if (_lines.Any(l => l.Bars == 0))
            _wb.Sets.Children.Add(Note("แนวที่ไม่มีเหล็ก: สร้างเหล็กด้วย เหล็กเสริม › คาน ก่อน จึงทำแบบขยายได้"));
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 0),
    };

    /// <summary>
    /// การ์ดแนว: ช่องเลือก (ติ๊ก = สร้าง/วาดใหม่ Sheet) + คลิก = ตัวอย่างแผ่น · การ์ดเปิดอยู่หดได้
    /// </summary>
    private FrameworkElement Card(BdLine line)
    {
        var c = ColourOf(line.Partition);
        var hasBars = line.Bars > 0;
        // Only one card can be open, because this compares against the single _open value.
        var open = _open == line.Partition;
        // A line without bars always shows unticked, even if it is absent from Off.
        var on = hasBars && !Off.Contains(line.Partition);

        var tick = Kit.Check("", on);
        tick.IsEnabled = hasBars;
        tick.Margin = new Thickness(0, 0, 6, 0);
        tick.ToolTip = hasBars ? "ติ๊ก = สร้าง/วาดใหม่ Sheet ของแนวนี้" : "ยังไม่มีเหล็กจากคำสั่ง เหล็กเสริม › คาน ในแนวนี้";
        AutomationProperties.SetName(tick, "สร้างแบบ " + line.Partition);
        tick.Click += delegate
        {
            // Updates the shared set and the count in place without calling Fill, so the card
            // keeps its current look while the tick changes.
            if (tick.IsChecked == true) Off.Remove(line.Partition); else Off.Add(line.Partition);
            _wb.SetCount(Chosen.Count);
            // Raised only from a user tick, so callers can persist or react to the choice.
            SettingsChanged?.Invoke();
        };

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = line.Partition, FontSize = 12.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
        titles.Children.Add(new TextBlock { Text = line.Title, FontSize = 11, Foreground = Arctic.Brush("Muted") });

        FrameworkElement tag;
        if (line.Sheet is { } sheet)
        {
            var b = Kit.Link(sheet + " ↗");
            b.ToolTip = "เปิด Sheet " + sheet + " (ปิดแถบนี้)";
            b.Click += delegate { OpenSheet?.Invoke(line.Partition); };
            tag = b;
        }
        else tag = Kit.Tag(hasBars ? "แผ่นใหม่" : "ไม่มีเหล็ก", hasBars ? TagKind.Done : TagKind.Plain);

        tag.VerticalAlignment = VerticalAlignment.Center;
        var main = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(tag, Dock.Right);
        main.Children.Add(tag);
        var swatch = new Border { Width = 4, Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(c) };
        DockPanel.SetDock(swatch, Dock.Left);
        main.Children.Add(swatch);
        DockPanel.SetDock(tick, Dock.Left);
        main.Children.Add(tick);
        main.Children.Add(titles);

        var head = new Border
        {
            Padding = new Thickness(8, 6, 8, 6), Cursor = Cursors.Hand, Child = main,
            Background = new SolidColorBrush(open ? Color.FromRgb(0xEE, 0xF4, 0xFC) : Color.FromRgb(0xF7, 0xF9, 0xFC)),
            ToolTip = open ? null : "คลิกเพื่อดูตัวอย่างแผ่น",
        };
        head.MouseLeftButtonUp += (_, e) =>
        {
            // Clicks that start inside the checkbox or the sheet link are ignored here, so ticking
            // a line or opening its sheet does not also expand or collapse the card.
            if ((e.OriginalSource as DependencyObject) is { } src && (IsInside(src, tick) || IsInside(src, tag))) return;
            // Clicking the open card collapses it to none; clicking a closed one opens it, and the
            // rebuild collapses whichever was open before.
            _open = open ? null : line.Partition;
            Fill();
        };

        var header = new StackPanel();
        header.Children.Add(head);
        // Only the open card pays for building a preview canvas.
        if (open)
            header.Children.Add(new Border
            {
                Padding = new Thickness(10, 8, 10, 10),
                Child = Thumbnail(line, c, 300),
            });

        return new Border
        {
            BorderBrush = new SolidColorBrush(open ? Brand : Line), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 8), ClipToBounds = true,
            Opacity = hasBars ? 1 : 0.65, Child = header,
        };
    }

    private static bool IsInside(DependencyObject d, DependencyObject outer)
    {
        // Walks upward from the clicked element; visual parents are used for Visual and Visual3D,
        // logical parents otherwise, because text elements such as runs inside a TextBlock are not
        // Visuals and have no visual parent.
        for (var p = d; p is not null; p = p is Visual or Visual3D ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p))
            if (p == outer) return true;
        return false;
    }

    /// <summary>
    /// ภาพย่อแผ่นแบบขยาย: รูปด้าน · รูปตัด · 3D · Rebar Shape · Rebar Schedule
    /// — ด้านล่างบอกเลขแผ่น + ขนาดกระดาษที่เลือก
    /// </summary>
    private Canvas Thumbnail(BdLine line, Color colour, double width)
    {
        var W = _paper.WidthMm;
        var H = _paper.HeightMm;
        // Sheet coordinates are millimetres with y pointing up from the bottom-left corner; k
        // turns them into pixels, so a 420 mm wide sheet drawn 300 px wide gives k ≈ 0.714.
        var k = width / W;
        // The extra 14 px below the sheet holds the sheet-number and paper label placed at H * k +
        // 1.
        var canvas = new Canvas { Width = width, Height = H * k + 14, ClipToBounds = true };
        var sheet = new SolidColorBrush(Color.FromRgb(0x8C, 0x99, 0xA8));
        S(0, 0, W, H, Brushes.White, sheet);
        // Inner frame 15 mm in from each edge, matching the blank-paper note in the gear panel.
        S(15, 15, W - 30, H - 30, Brushes.Transparent, sheet, 0.6);
        // Slot rectangles come from BeamSheet.Layout and drive both the slot outlines and the beam
        // sketch below, so the preview follows whatever layout that method gives for this paper
        // size.
        var slot = BeamSheet.Layout(W, H, 0);

        var title = new Dictionary<BdPart, string>
        {
            [BdPart.Elevation] = "01 รูปด้าน", [BdPart.Sections] = "02 รูปตัด", [BdPart.Iso] = "03 3D",
            [BdPart.Schedule] = "04 Rebar Shape", [BdPart.Schedule] = "05 Schedule",
        };
        var ink = Color.FromRgb(0x55, 0x65, 0x7A);
        var red = Color.FromRgb(0xE2, 0x4B, 0x4A);
        foreach (var (part, r) in slot)
        {
            S(r.X + 2, r.Y + 2, r.W - 4, r.H - 4, new SolidColorBrush(Color.FromRgb(0xF7, 0xF9, 0xFC)),
                new SolidColorBrush(Color.FromRgb(0xB9, 0xC3, 0xCF)), 0.8);
            var tag = new TextBlock { Text = title[part], FontSize = 8.5, Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x65, 0x7A)) };
            Canvas.SetLeft(tag, (r.X + 5) * k);
            // Converts the slot's top edge into canvas space (y flipped) and drops the label 3 mm
            // below it.
            Canvas.SetTop(tag, (H - r.Y - r.H + 3) * k);
            canvas.Children.Add(tag);
        }
        var elv = slot[BdPart.Elevation];
        var bx = elv.X + 12; var bw = elv.W - 24;
        // The beam band sits between 35% and 60% of the elevation slot's height, inset 12 mm at
        // each end.
        var by = elv.Y + elv.H * 0.35;
        var bh = elv.H * 0.25;
        S(bx, by, bw, bh, new SolidColorBrush(Color.FromArgb(0x30, colour.R, colour.G, colour.B)), new SolidColorBrush(ink), 0.8);
        // Draws Spans + 1 supports across the band; Math.Max guards the division, so a line with 0
        // spans draws a single support at the left end.
        for (var i = 0; i <= line.Spans; i++)
            S(bx + bw * i / Math.Max(1, line.Spans) - 4, by - bh * 0.4, 8, bh * 1.8, new SolidColorBrush(Color.FromRgb(0xE6, 0xEA, 0xF0)), new SolidColorBrush(ink), 0.6);
        L(bx + 2, by + bh - 3, bx + bw - 2, by + bh - 3, red, 0.8);
        L(bx + 2, by + 3, bx + bw - 2, by + 3, red, 0.8);
        var sect = slot[BdPart.Sections];
        // Section count is 3·Spans − (Spans − 1) = 2·Spans + 1, clamped to 1..9: 2 spans give 5
        // boxes, 5 spans would give 11 and are cut to 9, and 0 spans give 1.
        var bars = Math.Min(9, Math.Max(1, line.Spans * 3 - (line.Spans - 1)));
        for (var i = 0; i < bars; i++) S(sect.X + sect.W * (i + 0.5) / bars - 5, sect.Y + sect.H * 0.3, 10, sect.H * 0.4, Brushes.White, new SolidColorBrush(ink), 0.6);
        // เลขแผ่น (หรือระบุแผ่นใหม่) + ขนาดกระดาษที่เลือก
        var plate = new TextBlock
        {
            Text = (line.Sheet ?? "แผ่นใหม่") + " · " + _paper.Size,
            FontSize = 8.5, Foreground = new SolidColorBrush(Brand), FontWeight = FontWeights.Medium,
        };
        // Anchors the label 62 px left of the inner frame's right edge, just under the sheet.
        Canvas.SetLeft(plate, (W - 15) * k - 62);
        Canvas.SetTop(plate, H * k + 1);
        canvas.Children.Add(plate);
        return canvas;

        (double, double) P(double x, double y) => (x * k, (H - y) * k);

        // Takes a rectangle in sheet millimetres measured from its bottom-left corner and flips it
        // into canvas pixels; negative sizes are clamped to zero so narrow slots do not throw.
        void S(double x, double y, double w, double h, Brush fill, Brush stroke, double thick = 1)
        {
            var r = new Rectangle { Width = Math.Max(0, w * k), Height = Math.Max(0, h * k), Fill = fill, Stroke = stroke, StrokeThickness = thick };
            Canvas.SetLeft(r, x * k);
            Canvas.SetTop(r, (H - y - h) * k);
            canvas.Children.Add(r);
        }

        void L(double x1, double y1, double x2, double y2, Color c, double t = 0.8)
        {
            var (p, q) = P(x1, y1);
            var (r, s) = P(x2, y2);
            canvas.Children.Add(new Line { X1 = p, Y1 = q, X2 = r, Y2 = s, Stroke = new SolidColorBrush(c), StrokeThickness = t });
        }
    }

    private FrameworkElement Gear()
    {
        var settings = new StackPanel { Width = 330 };
        settings.Children.Add(new TextBlock { Text = "ค่าร่วมทุกแผ่น", FontWeight = FontWeights.Medium, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) });
        var number = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        _startBox.Margin = new Thickness(6, 0, 0, 0);
        number.Children.Add(_prefixBox);
        number.Children.Add(_startBox);
        settings.Children.Add(Kit.Inline("เลขที่แผ่น", number, 96));
        settings.Children.Add(new TextBlock
        {
            Text = "แผ่นใหม่ใช้เลขแรกที่ว่าง เช่น B-01 · แผ่นเดิมของแนวคงเลขเดิม", FontSize = 11,
            Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        });

        // Only updates the static prefix (trimmed); no event is raised and nothing is redrawn.
        _prefixBox.TextChanged += delegate { _prefix = _prefixBox.Text.Trim(); };
        _startBox.TextChanged += delegate
        {
            // Text that is not a non-negative integer, such as "-1" or "a", leaves the last valid
            // start unchanged, so the box can show a value that differs from NumberStart.
            if (int.TryParse(_startBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0)
            {
                _start = n;
            }
        };
        AutomationProperties.SetName(_prefixBox, "คำนำหน้าเลขที่แผ่น");
        AutomationProperties.SetName(_startBox, "เลขเริ่ม");

        var paper = Kit.Dropdown(FrSheet.Papers.Select(p => p.Size).ToArray(), _paper.Size, 90);
        AutomationProperties.SetName(paper, "ขนาดกระดาษ");
        paper.SelectionChanged += delegate
        {
            if (paper.SelectedItem is string name)
            {
                _paper = FdQuick.Paper(name);
                // Rebuilding the cards redraws the open card's preview in the new paper's
                // proportions and label.
                Fill();
            }
        };
        settings.Children.Add(Kit.Inline("กระดาษแผ่นใหม่", paper, 96));
        settings.Children.Add(new TextBlock
        {
            Text = "กระดาษเปล่าของ LORRIVAN กรอบด้านละ 15 มม. · แผ่นเดิมคงกระดาษเดิม", FontSize = 11,
            Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
        });
        return settings;
    }
}
