/*
 * Turns a footing's reinforcement plan into drawing data: a plan view and two cross sections
 * returned as FrSketch objects, plus a rebar cut-list table appended to lists the caller supplies.
 * PlanView and Section both read the footing's width, length and thickness and walk the plan's
 * runs, drawing bars as strokes or dots and labelling each set with text from Words, which takes
 * its direction and tie wording from FrPlanner. The A and B cut lines drawn on the plan sit at
 * mid-length and mid-width, the same positions Section uses to choose which bar to draw. CutTable
 * lays out fixed columns scaled by one factor and calls Sketch to draw each row's small bending
 * shape inside the fourth column.
 */
using System.Globalization;
using Obtalix.Core.RoofStructure;

namespace Obtalix.Core.Rebar;

/// <summary>
/// แบบรายละเอียดเหล็กเสริมฐานราก: แปลน, รูปตัด A-A / B-B และตารางตัดเหล็ก
/// </summary>
public static class FrDetails
{
    /// <summary>ข้อความของชุดเหล็ก: "4-D20 @150 ยาว" / "4-D20 รัดรอบ ห่าง@500"</summary>
    static string Words(FrRun r, bool square)
    {
        // Non-tie runs must carry a direction, since Dir is unwrapped with the null-forgiving
        // operator; tie runs use the tie wording instead of spacing and direction.
        if (r.Set != FrSet.Tie)
            return $"{r.Count}-{r.Bar} @{N(r.Spacing)} {FrPlanner.DirName(r.Dir!.Value, square)}";
        return $"{r.Count}-{r.Bar} รัดรอบ {FrPlanner.TieName(r)}";
    }

    /// <summary>
    /// Rounds to a whole number with invariant formatting, so 149.6 prints as "150" whatever the
    /// machine's culture.
    /// </summary>
    static string N(double v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Width and length within half a millimetre of each other count as square, and that flag
    /// changes the direction wording.
    /// </summary>
    static bool Square(FrPlan p) => Math.Abs(p.Footing.WidthMm - p.Footing.LengthMm) < 0.5;

    // ===================== แปลนฐาน =====================

    /// <summary>แปลนฐาน: ขอบคอนกรีต เหล็กบน/ล่าง เหล็กรัดรอบ แนวตัด A/B และมิติ</summary>
    public static FrSketch PlanView(FrPlan plan)
    {
        var w = plan.Footing.WidthMm;
        var l = plan.Footing.LengthMm;
        var strokes = new List<FrStroke> { new FrStroke(new (double X, double Z)[]
            { (0, 0), (w, 0), (w, l), (0, l) }, true, FrInk.Concrete, null, null) };
        var labels = new List<RsDrawLabel>();
        // Label and cut-line offset grows with the footing but never drops below 250; for a 1500 ×
        // 2000 footing, 0.12 × 1500 = 180, so 250 is used.
        var off = Math.Max(250d, 0.12 * Math.Min(w, l));

        foreach (var run in plan.Runs.Where(r => r.Set != FrSet.Tie))
        {
            var ink = run.Set == FrSet.Top ? FrInk.Bar : FrInk.Hidden;
            // Top bars use solid ink and every other set uses hidden ink. Dropping Z projects each
            // bar onto the plan, and Distinct merges points that share X and Y, so hook legs that
            // differ only in height become one point.
            foreach (var bar in run.Bars)
                strokes.Add(new FrStroke(
                    bar.Select(p => (p.X, p.Y)).Distinct().ToList(),
                    false, ink, run.Set, run.Dir));
            // ป้ายชี้จากเส้นกลางของชุดออกไปนอกขอบฐาน — เหล็กบนกับเหล็กล่างแยกฝั่งกัน
            var bar0 = run.Bars[run.Bars.Count / 2];   // เส้นกลางของชุด
            // The bar counts as horizontal when its first-to-last span is larger in X than in Y;
            // this requires the run to have at least one bar.
            var q = bar0.First(); var q2 = bar0.Last(); var horiz = Math.Abs(q2.X - q.X) > Math.Abs(q2.Y - q.Y);
            // The anchor is moved a quarter of the footing along the bar, forward for top and
            // backward for bottom, so the two sets' leaders point at different spots.
            var mid = ((q.X + q2.X) / 2 + (horiz ? (run.Set == FrSet.Top ? w / 4 : -w / 4) : 0),
                       (q.Y + q2.Y) / 2 + (horiz ? 0 : (run.Set == FrSet.Top ? l / 4 : -l / 4)));
            // With off = 250, a horizontal bottom label sits at X = -400, a vertical bottom label
            // at Y = -400, and a vertical top label at Y = -625.
            var at = horiz ? (-off * 1.6, mid.Item2)
                           : (mid.Item1, -off * 1.6 - (run.Set == FrSet.Top ? off * 0.9 : 0));
            // Horizontal top labels go to the right of the footing instead, at X = w + 1.6·off, so
            // they do not collide with the bottom labels on the left.
            if (horiz && run.Set == FrSet.Top) at = (w + off * 1.6, mid.Item2);
            labels.Add(new RsDrawLabel(mid, at,
                (run.Set == FrSet.Top ? "บน" : "ล่าง") + " " + Words(run, Square(plan))));
        }
        var tie = plan.Run(FrSet.Tie);
        if (tie is not null)   // แสดงเส้นเดียวก็พอ
        {
            // The first tie bar is drawn as a closed outline with its Z dropped.
            strokes.Add(new FrStroke(tie.Bars[0].Select(p => (p.X, p.Y)).ToList(),
                true, FrInk.Bar, FrSet.Tie, null));
            var p0 = tie.Bars[0][0];   // ป้ายชี้ที่จุดแรกของเส้นรัดรอบ
            labels.Add(new RsDrawLabel((p0.X, p0.Y), (p0.X - off * 1.6, p0.Y - off), Words(tie, Square(plan))));
        }
        // The horizontal line at mid-length is cut A and the vertical line at mid-width is cut B,
        // each extending 0.6·off past both edges; Section cuts at these same positions.
        strokes.Add(new FrStroke(new (double, double)[] { (-off * 0.6, l / 2), (w + off * 0.6, l / 2) },
            false, FrInk.Thin, null, null));
        strokes.Add(new FrStroke(new (double, double)[] { (w / 2, -off * 0.6), (w / 2, l + off * 0.6) },
            false, FrInk.Thin, null, null));
        labels.Add(new RsDrawLabel(null, (-off * 0.9, l / 2), "A"));
        labels.Add(new RsDrawLabel(null, (w + off * 0.8, l / 2), "A"));
        labels.Add(new RsDrawLabel(null, (w / 2, l + off * 0.9), "B"));
        labels.Add(new RsDrawLabel(null, (w / 2, -off * 0.9), "B"));

        // The first dimension measures width along the far edge and the second measures length
        // along the right edge.
        var dims = new List<RsDrawDim>
        {
            new RsDrawDim((0, l), (w, l), off * 1.4),
            new RsDrawDim((w, 0), (w, l), -off * 1.4)
        };
        return new FrSketch("PLAN · แปลนฐานราก " + plan.Footing.Type,
            w, l, strokes, Array.Empty<FrDot>(), dims, labels);
    }

    // ===================== รูปตัด =====================

    static FrPt Level(FrRun run, IReadOnlyList<FrPt> bar) =>
        bar[run.HookStart.Angle == 0 ? 0 : (run.HookStart.Angle == 180 ? 2 : 1)];

    public static FrSketch SectionA(FrPlan plan) => Section(plan, true);
    public static FrSketch SectionB(FrPlan plan) => Section(plan, false);

    /// <summary><paramref name="alongX"/> = ตัดตามแนว X (A-A) ไม่เช่นนั้นตัดตามแนว Y (B-B)</summary>
    static FrSketch Section(FrPlan plan, bool alongX)
    {
        var f = plan.Footing;
        // For A-A the X axis is shown across the page and Y is the depth into the cut; B-B swaps
        // the two.
        var w = alongX ? f.WidthMm : f.LengthMm;        // กว้างที่เห็น
        double Side(FrPt p) => alongX ? p.X : p.Y;
        double Depth(FrPt p) => alongX ? p.Y : p.X;
        var cut = alongX ? f.LengthMm / 2 : f.WidthMm / 2;
        var h = f.ThicknessMm;
        var strokes = new List<FrStroke> { new FrStroke(new (double, double)[]
            { (0, 0), (w, 0), (w, h), (0, h) }, true, FrInk.Concrete, null, null) };

        var dots = new List<FrDot>();
        var labels = new List<RsDrawLabel>();
        // The offset is a tenth of the visible width with a floor of 200.
        var off = Math.Max(200d, 0.1 * w);
        foreach (var run in plan.Runs)
        {
            if (run.Set == FrSet.Tie)
            {
                // Each tie loop appears in section as two dots, at its smallest and largest side
                // coordinate, using the Z of its first point.
                foreach (var bar in run.Bars)
                {
                    var ks = bar.Select(Side).ToList();
                    dots.Add(new FrDot((ks.Min(), bar[0].Z), run.DiameterMm / 2, FrSet.Tie, null));
                    dots.Add(new FrDot((ks.Max(), bar[0].Z), run.DiameterMm / 2, FrSet.Tie, null));
                }
                // Only the last tie bar is labelled, pointing from its outer side to text right of
                // the footing.
                var b = run.Bars[^1];
                labels.Add(new RsDrawLabel((b.Max(Side), b[0].Z), (w + off * 1.2, b[0].Z + off * 0.4), Words(run, Square(plan))));
                continue;
            }
            // ชุดที่วิ่งตามทิศนี้ — วาดเป็นเส้น เลือกเส้นที่ใกล้แนวตัดที่สุด
            if (alongX ? Math.Abs(run.Along.Y) > 0.5 : Math.Abs(run.Along.X) > 0.5)
            {
                // When Along has a large component across the cut, the bars are spaced across it
                // and lie parallel to the section, so only the one whose first point is nearest
                // the cut is drawn. With a cut at 1000 and bars at 900 and 1100, both are 100
                // away, and the stable ordering keeps whichever comes first in the list.
                var bar = run.Bars.OrderBy(b => Math.Abs(Depth(b[0]) - cut)).First();
                strokes.Add(new FrStroke(
                    bar.Select(p => (Side(p), p.Z)).ToList(),
                    false, FrInk.Bar, run.Set, run.Dir));
                // Level takes the bar point at index 0 when the start hook angle is 0, index 2
                // when it is 180, and index 1 otherwise; its Z places the label anchor.
                var lvl = Level(run, bar);
                // Top-set text goes above the concrete and bottom-set text goes below, both left
                // of the footing.
                labels.Add(new RsDrawLabel((w * 0.3, lvl.Z), (-off * 1.2, run.Set == FrSet.Top ? h + off * 0.5 : -off * 0.6),
                    Words(run, Square(plan))));
                continue;
            }
            // ชุดที่วิ่งอีกทิศ — ฉายเป็นจุด
            foreach (var bar in run.Bars)
            {
                // Bars perpendicular to the cut are projected to one dot each, at the side
                // coordinate and height of their level point.
                var lvl = Level(run, bar);
                dots.Add(new FrDot((Side(lvl), lvl.Z), run.DiameterMm / 2, run.Set, run.Dir));
            }
        }
        // Visible width is dimensioned below the section and thickness on the right side.
        var dims = new List<RsDrawDim> { new RsDrawDim((0, 0), (w, 0), -off * 1.6), new RsDrawDim((w, 0), (w, h), -off * 0.8) };
        return new FrSketch((alongX ? "SECTION A-A" : "SECTION B-B") + " · รูปตัดฐานราก " + f.Type, w, h, strokes, dots, dims, labels);
    }

    // ===================== ตารางรูปดัด =====================

    static readonly (double W, string Head)[] CutColumns =
    {
        (12, "ลำดับ"), (42, "ชุด"), (22, "เหล็ก"), (90, "รูปดัด (มม.)"),
        (26, "ยาว/เส้น (ม.)"), (22, "เส้น/ฐาน"), (16, "ฐาน"), (24, "ยาวรวม (ม.)"), (24, "น้ำหนัก (กก.)")
    };

    /// <summary>
    /// วาดตารางตัดเหล็ก: หัวตาราง, แถวละหนึ่งเบอร์เหล็กพร้อมรูปดัดย่อ และแถวรวมน้ำหนัก
    /// ขนาดทุกอย่างคูณด้วย <paramref name="scale"/>
    /// </summary>
    public static void CutTable(IReadOnlyList<FrCutRow> rows, int scale, (double X, double Y) at,
        List<RsDrawLine> lines, List<RsDrawLabel> labels)
    {
        // Lengths print in metres with three decimals and thousands separators, for example 2350
        // mm gives "2.350".
        string M(double v) => v.ToString("#,0.000", CultureInfo.InvariantCulture);
        double P(double mm) => mm * scale;
        // Column widths sum to 278 units before scaling. The header and total rows are 9 units
        // high and each data row is 20.
        double width = P(CutColumns.Sum(c => c.W));
        var (x0, y0) = at;
        double rh = P(9), headH = P(20);

        void HLine(double yy) => lines.Add(new RsDrawLine(new (double, double)[] { (x0, yy), (x0 + width, yy) }, false, RsInk.Thin));

        // ชื่อตาราง + เส้นหัวตาราง
        labels.Add(new RsDrawLabel(null, (x0, y0 + P(6)), "Rebar Cut-list (Bending Detail) · รายการตัดเหล็ก", Title: true));
        // The bottom edge is the header row, one row per item and the total row; at scale 1 with
        // three rows, y1b = y0 - 9 - 60 - 9 = y0 - 78. The table grows downward from y0.
        double y1b = y0 - rh - headH * rows.Count - rh;   // ขอบล่างของตาราง
        HLine(y0); HLine(y0 - rh);
        // คอลัมน์ + หัว
        double xx = x0;
        // Nine columns produce ten vertical lines, counting the closing line drawn after the loop.
        foreach (var (W, Head) in CutColumns)
        {
            lines.Add(new RsDrawLine(new (double, double)[] { (xx, y0), (xx, y1b) }, false, RsInk.Thin));
            labels.Add(new RsDrawLabel(null, (xx + P(1.5), y0 - rh / 2), Head));
            xx += P(W);
        }
        lines.Add(new RsDrawLine(new (double, double)[] { (xx, y0), (xx, y1b) }, false, RsInk.Thin));

        // แถว — รูปดัดวาดในช่องที่ 4
        double y2 = y0 - rh;
        foreach (var row in rows)
        {
            // The fourth cell is left empty because its content is the bending sketch. Direction
            // wording always uses the non-square form here.
            double cy = y2 - headH / 2;
            string[] cells =
            {
                row.Mark.ToString(CultureInfo.InvariantCulture), FrPlanner.SetName(row.Set) + (row.Dir is { } d ? " " + FrPlanner.DirName(d, false) : ""),
                row.Bar, "", M(row.LengthMm / 1000), row.PerFooting.ToString(CultureInfo.InvariantCulture),
                row.Footings.ToString(CultureInfo.InvariantCulture), M(row.TotalM), row.Kg.ToString("#,0.0", CultureInfo.InvariantCulture)
            };
            xx = x0;
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i].Length > 0)
                    labels.Add(new RsDrawLabel(null, (xx + P(1.5), cy), cells[i]));
                // The sketch box starts 14 units into the cell, is 62 units wide, and spans from 7
                // units above the row bottom to 3 below its top. Its shape name sits 2.5 units
                // above the row bottom.
                if (i == 3) Sketch(row, (xx + P(14), y2 - headH + P(7)), P(CutColumns[3].W - 28), headH - P(10), scale, lines, labels, (xx + P(1.5), y2 - headH + P(2.5)));
                xx += P(CutColumns[i].W);
            }
            y2 -= headH;
            HLine(y2);
        }
        labels.Add(new RsDrawLabel(null, (x0 + P(1.5), y2 - rh / 2), "รวมน้ำหนัก"));
        // The total adds the unrounded Kg values, so it can differ in the last digit from the sum
        // of the printed cells. With no rows it prints 0.0.
        labels.Add(new RsDrawLabel(null, (x0 + width - P(CutColumns[^1].W) + P(1.5), y2 - rh / 2),
            rows.Sum(r => r.Kg).ToString("#,0.0", CultureInfo.InvariantCulture)));
        HLine(y1b);
    }

    /// <summary>รูปดัดย่อในช่องตาราง: ชื่อรูปและมุมขอ, เส้นรูปดัดย่อให้พอดีช่อง และความยาวแต่ละท่อน
    ///  เหล็กรัดรอบวาดเป็นกรอบพร้อมขอ แล้วเขียน กว้าง × ยาว (และความยาวขอ)</summary>
    static void Sketch(FrCutRow r, (double X, double Y) at, double w, double h, int scale,
        List<RsDrawLine> lines, List<RsDrawLabel> labels, (double X, double Y) name)
    {
        string N(double v) => v.ToString("0", CultureInfo.InvariantCulture);
        // ชื่อรูป + มุมขอ
        var (x, y) = at;
        // Hook angles are added to the name only when at least one end has a hook.
        string rad = r.HookStart != 0 || r.HookEnd != 0 ? $" · ขอ {r.HookStart}°/{r.HookEnd}°" : "";
        labels.Add(new RsDrawLabel(null, name, r.Shape + rad));
        if (r.Closed)   // เหล็กรัดรอบ — กรอบสี่เหลี่ยม + ขอสองเส้นที่มุม
        {
            // The closed shape is a rectangle half the cell width wide and the full box height
            // tall, with two short diagonals near the top-left corner as hook marks. Segments must
            // hold at least the two side lengths, and a third value, if present, is printed as the
            // hook length.
            double x0 = w * 0.5, y0 = h;
            lines.Add(new RsDrawLine(new (double, double)[] { (x, y), (x + x0, y), (x + x0, y + y0), (x, y + y0) }, true, RsInk.Edge));
            lines.Add(new RsDrawLine(new (double, double)[] { (x + x0 * 0.12, y + y0), (x + x0 * 0.3, y + y0 * 0.7) }, false, RsInk.Edge));
            lines.Add(new RsDrawLine(new (double, double)[] { (x, y + y0 * 0.88), (x + x0 * 0.18, y + y0 * 0.58) }, false, RsInk.Edge));
            labels.Add(new RsDrawLabel(null, (x + x0 + 1.5 * scale, y + y0 / 2),
                N(r.Segments[0]) + " × " + N(r.Segments[1]) + (r.Segments.Count > 2 ? " · ขอ " + N(r.Segments[2]) : "")));
            return;
        }
        var o = r.Outline;
        // An outline with fewer than two points has no line to draw, so only the name label is
        // added.
        if (o.Count < 2) return;
        double x0b = o.Min(p => p.X), x1 = o.Max(p => p.X), y0b = o.Min(p => p.Y), y1 = o.Max(p => p.Y);
        // Each axis is stretched separately to fill the box, so proportions are not kept. An
        // outline with no X extent is centred horizontally, and one with no Y extent sits on the
        // box bottom; for example, a straight bar from (0,0) to (3000,0) becomes a line along the
        // bottom edge.
        var s = o.Select(p => (x + (x1 - x0b < 1e-6 ? w / 2 : (p.X - x0b) / (x1 - x0b) * w),
                              y1 - y0b < 1e-6 ? y : y + (p.Y - y0b) / (y1 - y0b) * h)).ToList();
        lines.Add(new RsDrawLine(s, false, RsInk.Edge));
        // ความยาวแต่ละท่อน — ท่อนนอนเขียนเหนือเส้น ท่อนตั้งเขียนข้างเส้น
        for (int i = 1; i < s.Count && i - 1 < r.Segments.Count; i++)
        {
            // Segment i-1 is matched with the sketch edge from point i-1 to i, and the loop stops
            // when either the points or the segments run out.
            if (r.Segments[i - 1] < 1) continue;   // ท่อนยาวเป็นศูนย์ไม่เขียนเลข
            var (ax, ay) = s[i - 1]; var (bx, by) = s[i];
            bool horiz = Math.Abs(by - ay) < Math.Abs(bx - ax);
            double mx = (ax + bx) / 2, my = (ay + by) / 2;
            // Horizontal edges get their number 4 units left of and 3.4 units above the midpoint;
            // other edges get it 1.2 units to the right.
            labels.Add(new RsDrawLabel(null, (mx + (horiz ? -4 * scale : 1.2 * scale), my + (horiz ? 3.4 * scale : 0)), N(r.Segments[i - 1])));
        }
    }
}
