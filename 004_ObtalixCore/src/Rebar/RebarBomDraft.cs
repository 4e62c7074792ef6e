
/*
 * Turns a BomReport into two drawings made of line segments, texts, fills and bubbles, with all
 * sizes in drawing millimetres. Bbs builds the schedule table. It runs downward from Top, letting
 * Grid rule each row and BendingDraft.Picture draw a shape inside column 3, then adds a total row
 * and a summary by size. Cuts draws only the cutting plan. Both drawings get their plan from
 * CutPart, which scales each pattern to BandWidth and draws every piece as a box keyed to its
 * CODE's row index. Throughout, y is a running coordinate that starts at 0 and is reduced after
 * each block by that block's height.
 */
using LineSeg = Obtalix.Core.Rebar.BendingDraft.Line;
using TextDraw = Obtalix.Core.Rebar.BendingDraft.Text;
using Fill = Obtalix.Core.Rebar.BendingDraft.Fill;

namespace Obtalix.Core.Rebar;

/// <summary>The bar bending schedule and the cutting plan as drawings: one table row per CODE with its shape,
/// the totals and a summary by size, and the cut plan's stock bars with the pieces cut from them.</summary>
public static class RebarBomDraft
{
    /// <summary>
    /// Row and band heights in drawing millimetres; each block lowers the running y by its own
    /// height after it is drawn.
    /// </summary>
    public const double HeadHeight = 8;
    public const double RowHeight = 30;
    private const double TotalHeight = 8;
    /// <summary>
    /// The table starts below the three title lines, which sit at y = 0, -6 and -11.
    /// </summary>
    private const double Top = -16;
    /// <summary>
    /// The gap between a piece's CODE bubble and its length label in the cutting plan.
    /// </summary>
    public const double PieceBubble = 2.3;
    /// <summary>
    /// The width that the longest pattern in the plan is scaled to.
    /// </summary>
    public const double BandWidth = 230;
    private const double BandHeight = 7;
    /// <summary>
    /// Left margin that holds each pattern's id and repeat count; bars start at this x.
    /// </summary>
    private const double LabelWidth = 52;

    /// <summary>
    /// The invariant culture keeps "," as the thousands separator and "." as the decimal point
    /// whatever the machine locale.
    /// </summary>
    private static string N(double v, string f)
        => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The CODE without its leading zeros, for inside a circle.</summary>
    public static string Short(string code) => code.TrimStart('0') is { Length: > 0 } s ? s : code;

    /// <summary>The circled number for CODEs 1 to 20, and the short CODE in brackets otherwise.</summary>
    public static string Circled(string code)
        => int.TryParse(code, out var h) && h is >= 1 and <= 20
            ? ((char)(0x2460 + h - 1)).ToString()
            : "(" + Short(code) + ")";

    /// <summary>The width a cell needs, at 1.9 mm a character; Thai vowel and tone marks take no width.</summary>
    public static double WidthOf(string words) => words.Split('\n')
        .Max(l => l.Count(c => !Mark(c))) * 1.9 + 5;

    private static bool Mark(char c) => c == '\u0E31' || c is >= '\u0E34' and <= '\u0E3A' || c is >= '\u0E47' and <= '\u0E4E';

    /// <summary>The columns, widened where a cell needs more room; the shape column keeps its width.</summary>
    public static IReadOnlyList<(string Name, double Mm)> ColumnsFor(IReadOnlyList<IReadOnlyList<string>> cells)
        => Columns.Select((c, i) => (c.Name, i == 3 ? c.Mm : Math.Max(c.Mm, cells.Select(r => i < r.Count ? WidthOf(r[i]) : 0).DefaultIfEmpty(0).Max()))).ToList();

    /// <summary>
    /// Cell order must match Columns. L/BAR shows one length in metres (EachMm 2350 gives "2.350"),
    /// a min–max range when only MinMm and MaxMm are known, or a dash. TOTAL and WEIGHT get a "*"
    /// prefix when they fall back to the measured part. HOST lists three hosts, then a count of the
    /// rest.
    /// </summary>
    private static List<string> Cells(BomRow r) =>
    [
        r.Code,
        string.Join(",", r.Marks),
        // Grade goes under the size rather than into its own column.
        r.BarType + (r.Grade.Length > 0 ? "\n" + r.Grade : ""),
        "",  // the shape — drawn, not typed
        RebarBom.Hooks(r),
        N(r.Quantity, "#,0"),
        r.EachMm is { } e ? N(e / 1000, "0.000") : r.MinMm > 0 ? N(r.MinMm / 1000, "0.00") + "–" + N(r.MaxMm / 1000, "0.00") : "–",
        r.TotalM is double tm ? N(tm, "#,0.000") : "*" + N(r.MeasuredM, "#,0.000"),
        N(r.KgPerM, "0.000"),
        r.Kg is double tk ? N(tk, "#,0.000") : "*" + N(r.MeasuredKg, "#,0.000"),
        string.Join(", ", r.Hosts.Take(3)) + (r.Hosts.Count > 3 ? $" +{r.Hosts.Count - 3}" : ""),
        string.Join(", ", r.Levels),
    ];

    public static BendingDraft.Drawing Bbs(BomReport report)
    {
        var l = new List<LineSeg>();
        var t = new List<TextDraw>();
        var f = new List<Fill>();

        // The cells are built once, so that the column widths and the rows drawn later use the
        // same strings.
        var cells = report.Rows.Select(Cells).ToList();
        var cols = ColumnsFor([.. cells]);
        var total = cols.Sum(c => c.Mm);

        t.Add(new(0, 0, "REBAR BOM — BAR BENDING SCHEDULE", BendingDraft.Align.Left, true));
        t.Add(new(0, -6, $"{report.Project} · {report.Scope} · {report.Captured.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)} · รหัสรายงาน {report.Key}", BendingDraft.Align.Left, false));
        t.Add(new(0, -11, "ความยาวตามแกนเหล็กในโมเดล (รวมส่วนโค้งและขอ) · รูปดัดไม่ใช่มาตราส่วน", BendingDraft.Align.Left, false));

        var y = Top;
        f.Add(new(0, y, total, HeadHeight));
        Grid(l, t, y, HeadHeight, cols.Select(c => c.Name).ToList(), true, cols);
        y -= HeadHeight;

        // Left edge of the shape column, which is the sum of the first three column widths.
        var snipX = cols.Take(3).Sum(c => c.Mm);

        foreach (var (row, rowCells) in report.Rows.Zip(cells))
        {
            Grid(l, t, y, RowHeight, rowCells, false, cols);
            // A shape needs at least two legs. The picture fits inside the shape column with 14 mm
            // side margins, 6 mm below the row top and 16 mm tall, and uses MaxMm when no single
            // length exists.
            if (row.Legs.Count >= 2)
            {
                var (lines, texts) = BendingDraft.Picture(
                    new BendingDraft.Set(row.BarType, row.DiameterMm, row.Quantity, row.EachMm ?? row.MaxMm, "", row.Legs, row.Normal, []),
                    -1, (snipX + 14, y - 6, cols[3].Mm - 28, 16));
                l.AddRange(lines);
                t.AddRange(texts);
            }
            else
            {
                // y - 15 is the vertical middle of a 30 mm row.
                t.Add(new(snipX + cols[3].Mm / 2, y - 15, "ไม่มีรูปดัด", BendingDraft.Align.Centre, false));
            }
            y -= RowHeight;
        }

        // Indices 5, 7 and 9 are QTY, TOTAL (m) and WEIGHT (kg) in Columns; the footer has one
        // cell per column, so the others stay blank.
        var sum = RebarBom.Total(report.Rows);
        f.Add(new(0, y, total, TotalHeight));
        var foot = Enumerable.Repeat("", cols.Count).ToList();
        foot[0] = "TOTAL";
        foot[5] = N(sum.Bars, "#,0");
        foot[7] = N(sum.Metres, "#,0.000");
        foot[9] = N(sum.Kg, "#,0.000");
        Grid(l, t, y, TotalHeight, foot, true, cols);
        // The 12 mm step clears the 8 mm total row plus a 4 mm gap before the optional note.
        y -= 12;
        // Bars without a length are not counted as zero; this note marks the totals above as
        // partial.
        if (sum.Unmeasured > 0)
        {
            t.Add(new(0, y, $"* ไม่มีความยาว {sum.Unmeasured} เส้น — ยอดเป็นบางส่วน ไม่ได้นับเป็น 0", BendingDraft.Align.Left, false));
            y -= 6;
        }
        y -= 4;

        // The SIZE column is at least 30 mm wide and grows to fit the longest size name.
        var sizes = RebarBom.BySize(report.Rows);
        (string Name, double Mm)[] sizeCols =
        [
            ("SIZE", Math.Max(30, sizes.Select(s => WidthOf(s.Name)).DefaultIfEmpty(0).Max())),
            ("QTY", 20),
            ("TOTAL (m)", 26),
            ("WEIGHT (kg)", 28),
        ];
        t.Add(new(0, y, "SUMMARY BY SIZE", BendingDraft.Align.Left, true));
        y -= 5;
        f.Add(new(0, y, sizeCols.Sum(c => c.Mm), HeadHeight));
        Grid(l, t, y, HeadHeight, sizeCols.Select(c => c.Name).ToList(), true, sizeCols);
        y -= HeadHeight;
        foreach (var s in sizes)
        {
            Grid(l, t, y, 7, [s.Name, N(s.Bars, "#,0"), N(s.Metres, "#,0.000"), N(s.Kg, "#,0.000")], false, sizeCols);
            y -= 7;
        }

        // The cutting plan is appended only when both Plan and Settings exist, because CutPart
        // dereferences both. Its bubbles fill the drawing's bubble list.
        if (report.Plan is not null && report.Settings is not null)
        {
            y -= 14;
            t.Add(new(0, y, "CUTTING PLAN — แผนตัดเหล็ก", BendingDraft.Align.Left, true));
            return new BendingDraft.Drawing(l, t, CutPart(report, l, t, y - 7), f, []);
        }

        return new BendingDraft.Drawing(l, t, [], f, []);
    }

    /// <summary>
    /// Draws a top and bottom rule across the full width, a vertical line before each column and
    /// one after the last. Lines in a cell are spaced 4 mm apart around the row's middle: two lines
    /// sit at +2 and -2. A missing or empty cell gets no text.
    /// </summary>
    private static void Grid(List<LineSeg> lines, List<TextDraw> texts, double y, double h,
        IReadOnlyList<string> cells, bool bold, IReadOnlyList<(string Name, double Mm)> cols)
    {
        var x = 0d;
        var width = cols.Sum(c => c.Mm);
        lines.Add(new LineSeg(0, y, width, y, BendingDraft.Pen.Thin, -1));
        lines.Add(new LineSeg(0, y - h, width, y - h, BendingDraft.Pen.Thin, -1));
        for (var i = 0; i < cols.Count; i++)
        {
            lines.Add(new LineSeg(x, y, x, y - h, BendingDraft.Pen.Thin, -1));
            if (i < cells.Count && cells[i].Length > 0)
            {
                var parts = cells[i].Split('\n');
                for (var j = 0; j < parts.Length; j++)
                    texts.Add(new TextDraw(x + cols[i].Mm / 2, y - h / 2 + (parts.Length - 1) * 2 - j * 4, parts[j], BendingDraft.Align.Centre, bold));
            }
            x += cols[i].Mm;
        }
        lines.Add(new LineSeg(x, y, x, y - h, BendingDraft.Pen.Thin, -1));
    }

    public static BendingDraft.Drawing Cuts(BomReport report)
    {
        var l = new List<LineSeg>();
        var t = new List<TextDraw>();
        var f = new List<Fill>();

        t.Add(new TextDraw(0, 0, "REBAR BOM — CUTTING PLAN", BendingDraft.Align.Left, true));
        t.Add(new TextDraw(0, -6, $"{report.Project} · {report.Scope} · {report.Captured.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)} · รหัสรายงาน {report.Key}", BendingDraft.Align.Left, false));
        // Without a plan, the drawing shows only the titles and a note.
        if (report.Plan is null || report.Settings is null)
        {
            t.Add(new TextDraw(0, -14, "ยังไม่ได้จัดแผนตัด", BendingDraft.Align.Left, false));
            return new BendingDraft.Drawing(l, t, [], f, []);
        }

        var bubbles = CutPart(report, l, t, -11);
        return new BendingDraft.Drawing(l, t, bubbles, f, []);
    }

    /// <summary>
    /// Appends to the caller's line and text lists, starting at top and moving down, and returns
    /// the CODE bubbles separately.
    /// </summary>
    private static List<BendingDraft.Bubble> CutPart(BomReport report, List<LineSeg> lines, List<TextDraw> texts, double top)
    {
        var plan = report.Plan!;
        var c = report.Settings!;
        var bubbles = new List<BendingDraft.Bubble>();

        // Lists each stock length with its available count in brackets, then the kerf and the
        // minimum offcut length that is kept.
        texts.Add(new TextDraw(0, top, $"เหล็กเต็มเส้น {string.Join(" · ", c.Stock.Select(s => N(s.LengthMm, "#,0") + (s.Available is { } a ? $" ({a})" : "")))} มม. · รอยตัด {N(c.Kerf, "0")} · เก็บเศษ ≥ {N(c.KeepOffcut, "#,0")} มม.", BendingDraft.Align.Left, false));

        var y = top - 7;
        texts.Add(new TextDraw(0, y, $"เส้นใหม่ {plan.NewBars} · ใช้ประโยชน์ {(plan.Utilization is { } u ? u.ToString("P1", System.Globalization.CultureInfo.InvariantCulture) : "n.a.")} · เศษเก็บ {N(plan.KeptMm / 1000, "#,0.000")} ม. · เศษทิ้ง {N(plan.ScrapMm / 1000, "#,0.000")} ม. · ตัดไม่ได้ {plan.Unfulfilled.Count} ชิ้น" + (report.PlanStale ? " · แผนเก่า (เหล็กเปลี่ยน)" : ""), BendingDraft.Align.Left, true));

        y -= 10;
        // h is the longest pattern input, or 1 when there are no patterns so k stays finite. For
        // 12000 mm, k = 230/12000, so a 6000 mm piece spans 115 mm.
        var h = plan.Patterns.Count == 0 ? 1 : plan.Patterns.Max(p => p.InputMm);
        var k = BandWidth / h;

        // The colour set is a piece's CODE index in the table; an unknown CODE gives -1, which is
        // clamped to 0.
        var codes = report.Rows.Select(r => r.Code).ToList();

        // Outlines a BandHeight-tall box at the current y, which is captured, so it always draws
        // on the pattern being laid out.
        void Box(double from, double to, BendingDraft.Pen pen, int set)
        {
            double x = LabelWidth + from * k, right = LabelWidth + to * k;
            lines.Add(new LineSeg(x, y, right, y, pen, set));
            lines.Add(new LineSeg(x, y - BandHeight, right, y - BandHeight, pen, set));
            lines.Add(new LineSeg(x, y, x, y - BandHeight, pen, set));
            lines.Add(new LineSeg(right, y, right, y - BandHeight, pen, set));
        }

        // Diagonal strokes every 1.6 mm, each 1.2 mm wide, clipped at the right edge of the range.
        void Hatch(double from, double to)
        {
            for (var x = LabelWidth + from * k; x < LabelWidth + to * k; x += 1.6)
                lines.Add(new LineSeg(x, y - BandHeight, Math.Min(x + 1.2, LabelWidth + to * k), y, BendingDraft.Pen.Faint, -1));
        }

        foreach (var g in plan.Patterns.GroupBy(p => p.Group))
        {
            texts.Add(new TextDraw(0, y, BarCut.GroupName(g.Key), BendingDraft.Align.Left, true));
            y -= 7;

            foreach (var p in g)
            {
                // The two label lines sit above and below the band's centre at y - 3.5.
                texts.Add(new TextDraw(0, y - 3.5 + 1.8, p.Id + " · " + N(p.InputMm, "#,0"), BendingDraft.Align.Left, true));
                texts.Add(new TextDraw(0, y - 3.5 - 2.2, $"× {p.Repeat} {(p.OffcutId is null ? "เส้น" : "เศษ " + p.OffcutId)}", BendingDraft.Align.Left, false));

                Box(0, p.InputMm, BendingDraft.Pen.Thin, -1);
                // Start and end trims are hatched inside the bar's outline.
                if (c.StartTrim > 0)
                    Hatch(0, c.StartTrim);
                if (c.EndTrim > 0)
                    Hatch(p.InputMm - c.EndTrim, p.InputMm);

                foreach (var w in p.Pieces)
                {
                    var set = Math.Max(0, codes.IndexOf(w.Code));
                    Box(w.From, w.To, BendingDraft.Pen.Shape, set);
                    var wx = LabelWidth + w.From * k;
                    var pw = (w.To - w.From) * k;
                    var number = N(w.LengthMm, "#,0");
                    // An estimate of the bubble plus the number's width. For "1,250": 6.6 + 5 ×
                    // 1.9 = 16.1 mm. When the piece is at least that wide, the bubble and number
                    // are centred together. Otherwise the bubble sits mid-piece and the number is
                    // dropped. Below 5.6 mm the bubble is dropped too.
                    var labelMm = 6.6 + number.Length * 1.9;
                    var at = pw >= labelMm ? wx + (pw - labelMm) / 2 + PieceBubble + 1 : wx + pw / 2;
                    if (pw >= 5.6)
                    {
                        bubbles.Add(new BendingDraft.Bubble(at, y - 3.5, Short(w.Code), set));
                        texts.Add(new TextDraw(at, y - 3.5, Short(w.Code), BendingDraft.Align.Centre, true));
                    }
                    if (pw >= labelMm)
                        texts.Add(new TextDraw(at + PieceBubble + 1, y - 3.5, number, BendingDraft.Align.Left, false));
                }

                var note = $"รอยตัด {p.Cuts}";
                // The remainder lies just before the end trim and is hatched only when it is
                // scrapped. Its label goes inside when the remainder is at least 18 mm wide on the
                // drawing, or else is prepended to the note after the bar.
                if (p.Remainder > 0)
                {
                    var end = p.InputMm - c.EndTrim;
                    if (!p.Kept)
                        Hatch(end - p.Remainder, end);
                    var rest = (p.Kept ? "เก็บ " : "ทิ้ง ") + N(p.Remainder, "#,0");
                    if (p.Remainder * k >= 18)
                        texts.Add(new TextDraw(LabelWidth + (end - p.Remainder / 2) * k, y - 3.5, rest, BendingDraft.Align.Centre, false));
                    else
                        note = rest + " · " + note;
                }
                texts.Add(new TextDraw(LabelWidth + p.InputMm * k + 3, y - 3.5, note, BendingDraft.Align.Left, false));
                // Each pattern takes 14 mm, and each group adds 3 mm more.
                y -= 14;
            }
            y -= 3;
        }

        if (plan.Unfulfilled.Count > 0)
        {
            texts.Add(new TextDraw(0, y, "ตัดไม่ได้ (ยาวเกินเหล็กเต็มเส้น หรือเหล็กไม่พอ — ไม่ต่อทาบให้เอง)", BendingDraft.Align.Left, true));
            y -= 6;
            // Identical unfulfilled pieces are merged into one line with their count.
            foreach (var d in plan.Unfulfilled.GroupBy(q => (q.Group, q.Code, q.LengthMm)))
            {
                texts.Add(new TextDraw(4, y, $"{d.Key.Code} · {BarCut.GroupName(d.Key.Group)} · {N(d.Key.LengthMm, "#,0")} มม. × {d.Count()}", BendingDraft.Align.Left, false));
                y -= 5;
            }
        }

        texts.Add(new TextDraw(0, y - 4, "วงกลม = CODE ในตาราง BBS · ตัวเลข = ความยาวชิ้น (มม.) · สีตาม CODE · แผนที่หาได้ ไม่อ้างว่าดีที่สุด", BendingDraft.Align.Left, false));
        return bubbles;
    }

    /// <summary>
    /// Base widths in millimetres. The order matches Cells and the footer indices. Column 3 is the
    /// shape column, and ColumnsFor never widens it.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, double Mm)> Columns =
    [
        ("CODE", 13),
        ("MARK", 14),
        ("BAR", 24),
        ("BENDING SHAPE (mm.)", 72),
        ("HOOK", 20),
        ("QTY", 14),
        ("L/BAR (m)", 20),
        ("TOTAL (m)", 22),
        ("kg/m", 15),
        ("WEIGHT (kg)", 24),
        ("HOST", 36),
        ("LEVEL", 22),
    ];
}
