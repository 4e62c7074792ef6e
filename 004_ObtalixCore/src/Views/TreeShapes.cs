/*
 * Builds repeatable plan symbols for trees in eight styles. Each symbol is a TreeDrawing made of
 * filled outlines, polylines and a dot size, and fits roughly within the unit circle. Mix picks a
 * style for each tree from its coordinates. Draw builds that style, mirrors every point in y, and
 * tidies fill outlines with Clean. The builders share the Wavy, Scallop and Turn helpers. All
 * jitter comes from Random with fixed seeds, so a style gives the same geometry on every call.
 */
namespace Obtalix.Core.Views;

/// <summary>
/// รูปทรงพุ่มไม้ 8 สไตล์ สำหรับวาดสัญลักษณ์ต้นไม้ในแปลน
/// </summary>
public static class TreeShapes
{
    /// <summary>
    /// The ids 1 to 8 are the values Draw switches on; 1 and any unknown id fall through to
    /// Branching.
    /// </summary>
    public static IReadOnlyList<(int Id, string Label)> Styles { get; } =
    [
        (1, "B1 กิ่งแตก"),
        (2, "B2 ใบแฉก"),
        (3, "B3 ใบเฟิร์น"),
        (4, "B4 พุ่มช่องแสง"),
        (5, "B5 พุ่มกอ"),
        (6, "B6 จุดเงา"),
        (7, "B7 กิ่งใต้พุ่ม"),
        (8, "B8 ไม้พุ่มขด"),
    ];

    /// <summary>
    /// Every id in Styles order, ready to pass to Mix when all styles are allowed.
    /// </summary>
    public static IReadOnlyList<int> All { get; } = Styles.Select(s => s.Id).ToList();

    /// <summary>
    /// เลือกสไตล์ใบต่อต้น — แฮชค่า x/y เดิม ให้เลือกต้นเดิมได้เสมอ (ไม่สุ่ม)
    /// </summary>
    public static int Mix(IReadOnlyList<int> styles, double x, double y)
    {
        // An empty list gives style 1, which avoids a modulo by zero below.
        if (styles.Count == 0)
        {
            return 1;
        }

        // Coordinates are scaled by 10 and rounded, so x=1.23 and x=1.19 both become 12 and hash
        // alike. Each rounded value is multiplied by its own constant, the products are XORed, and
        // the long is truncated to its low 32 bits.
        uint a = unchecked((uint)((long)Math.Round(x * 10) * 73856093L
            ^ (long)Math.Round(y * 10) * 19349663L));
        // Shift-XOR, multiply and shift-XOR spread the high bits into the low bits that the modulo
        // below reads.
        a ^= a >> 13;
        a = unchecked(a * 1540483477u);
        a ^= a >> 15;
        // Returns the style value held in the list, not its index, so [3, 6] yields only 3 or 6.
        return styles[(int)(a % (uint)styles.Count)];
    }

    /// <summary>รูปทรง (sin+cos) รัศมี ≤ ~1 — สไตล์อื่นนอกจาก 2–8 ใช้ B1</summary>
    public static TreeDrawing Draw(int style)
    {
        TreeDrawing d = style switch
        {
            2 => Leaves(),
            3 => Fern(),
            4 => Gaps(),
            5 => Clumps(),
            6 => Dots(),
            7 => Lobed(),
            8 => Curls(),
            _ => Branching(),
        };

        // กลับแกน y ของทุกจุด
        Func<TreeFill, TreeFill> FlipF = f => f with { Points = Clean(f.Points.Select(FlipY).ToList()) };
        // Fill outlines also pass through Clean after flipping, but lines are only flipped, so
        // their points stay as built.
        Func<IReadOnlyList<TreePoint>, IReadOnlyList<TreePoint>> FlipL = l => l.Select(FlipY).ToList();
        return new TreeDrawing(
            Fills: d.Fills.Select(FlipF).ToList(), Lines: d.Lines.Select(FlipL).ToList(), Dot: d.Dot);
    }

    /// <summary>
    /// Mirrors across the x axis and keeps X unchanged.
    /// </summary>
    internal static TreePoint FlipY(TreePoint p) => new(p.X, -p.Y);
    
    /// <summary>B1 — กิ่งแตก 2 ระดับ</summary>
    private static TreeDrawing Branching()
    {
        var rand = Random(11);
        var lines = new List<IReadOnlyList<TreePoint>>();

        // Each call adds one segment, then recurses into two children turned about ±0.32 rad plus
        // up to 0.1 more, at 0.62 of the length. With depth 2, one trunk gives 7 segments of
        // length 0.42, 0.26 and 0.16, reaching about 0.84 from the centre.
        void Branch(double x, double y, double a, double len, int depth)
        {
            double x2 = x + (len * Math.Cos(a));
            double y2 = y + (len * Math.Sin(a));
            lines.Add([new TreePoint(x, y), new TreePoint(x2, y2)]);
            if (depth == 0)
            {
                return;
            }

            Branch(x2, y2, a - 0.32 - (rand() * 0.1), len * 0.62, depth - 1);
            Branch(x2, y2, a + 0.32 + (rand() * 0.1), len * 0.62, depth - 1);
        }

        // Nine trunks 40° apart, each with up to 0.2 rad of jitter, give 63 segments.
        for (int i = 0; i < 9; i++)
        {
            Branch(0, 0, (i / 9.0 * Math.PI * 2) + (rand() * 0.2), 0.42, 2);
        }

        return new TreeDrawing(
            Fills: [new TreeFill(Wavy(1, [(3, 0.02)], 72, 5), Dark: false, Edge: false)],
            Lines: lines,
            Dot: 0.05);
    }

    /// <summary>B2 — ใบเรียว 12 ใบ ยาว/สั้น สลับ</summary>
    private static TreeDrawing Leaves()
    {
        var fills = new List<TreeFill>();
        var lines = new List<IReadOnlyList<TreePoint>>();

        for (int i = 0; i < 12; i++)
        {
            double a = i / 12.0 * Math.PI * 2;
            // Odd-index leaves are 0.86 long, so long and short leaves alternate around 12
            // directions 30° apart.
            double len = i % 2 != 0 ? 0.86 : 1;
            var leaf = new List<TreePoint>();
            // The upper edge runs from base to tip. Half width is 0.17·sin(πt)·(1−0.3t), for
            // example about 0.145 at t=0.5.
            for (int k = 0; k <= 10; k++)
            {
                double t = k / 10.0;
                leaf.Add(new TreePoint(t * len, 0.17 * Math.Sin(Math.PI * t) * (1 - 0.3 * t)));
            }

            // The lower edge runs back from tip to base and repeats the tip and base points.
            // Clean, called from Draw, removes those repeats.
            for (int k = 10; k >= 0; k--)
            {
                double t = k / 10.0;
                leaf.Add(new TreePoint(t * len, -0.17 * Math.Sin(Math.PI * t) * (1 - 0.3 * t)));
            }

            fills.Add(new TreeFill([.. leaf.Select(p => Turn(p, a))], Dark: false, Edge: true));
            lines.Add([new TreePoint(0, 0), Turn(new TreePoint(len * 0.92, 0), a)]);
        }

        return new TreeDrawing(fills, lines, Dot: 0.05);
    }

    /// <summary>B3 — ใบเฟิร์น: แกนตรง ชุดใบย่อยสั้นทั้ง 2 ด้าน</summary>
    private static TreeDrawing Fern()
    {
        var lines = new List<IReadOnlyList<TreePoint>>();

        for (int i = 0; i < 8; i++) // 8 ก้าน
        {
            double a = i / 8.0 * Math.PI * 2 + 0.2;
            lines.Add([new TreePoint(0, 0), Turn(new TreePoint(0.98, 0), a)]);
            // t takes the values 0.12, 0.195, … 0.945, giving 12 leaflet pairs per stem. Leaflets
            // shrink as 0.2(1−0.55t), from 0.187 at t=0.12 to 0.096 at t=0.945.
            for (double t = 0.12; t < 0.96; t += 0.075)
            {
                double len = 0.2 * (1 - (t * 0.55));
                foreach (int side in new[] { 1, -1 })
                {
                    // Each leaflet is built along the x axis from the stem point, ending 0.6·len
                    // further along and 0.8·len to the side, then turned to the stem angle.
                    lines.Add([Turn(new TreePoint(t, 0), a), Turn(new TreePoint(t + (len * 0.6), side * len * 0.8), a)]);
                }
            }
        }

        return new TreeDrawing(
            Fills: [new TreeFill(Wavy(0.92, [(8, 0.07)], 96, 3), Dark: false, Edge: false)],
            Lines: lines,
            Dot: 0.04);
    }

    /// <summary>B4 — ขอบพุ่ม + ก้อนทึบ 6 ก้อน</summary>
    private static TreeDrawing Gaps()
    {
        var rand = Random(41);
        var fills = new List<TreeFill>
        {
            new(Wavy(0.95, [(5, 0.04), (11, 0.025), (23, 0.015)], 120, 4), Dark: false, Edge: true),
        };

        var blobs = new[]
        {
            (X: -0.25, Y: -0.45, R: 0.16), (X: 0.2, Y: -0.5, R: 0.12), (X: -0.45, Y: 0.05, R: 0.11),
            (X: 0.45, Y: 0.15, R: 0.2), (X: -0.05, Y: 0.5, R: 0.17), (X: 0.2, Y: 0.1, R: 0.08),
        };
        // Each blob draws its own Wavy seed (0 to 98) from rand(). Its outline is then stretched
        // 1.6 in x, squashed to 0.8 in y and moved to the blob centre.
        foreach ((double x, double y, double r) in blobs)
        {
            fills.Add(new TreeFill(
                [.. Wavy(r, [(3, r * 0.35), (5, r * 0.2)], 28, (int)Math.Floor(rand() * 99)).Select(p =>
                    new TreePoint(p.X * 1.6 + x, p.Y * 0.8 + y))],
                Dark: true, Edge: false));
        }

        return new TreeDrawing(fills, [], 0);
    }

    /// <summary>B5 — พุ่มจับกลุ่ม 5 พุ่ม ซ้อนเหลี่ยมสามเหลี่ยม</summary>
    private static TreeDrawing Clumps()
    {
        var rand = Random(52);
        var fills = new List<TreeFill>();
        var blobs = new[]
        {
            (X: 0.0, Y: 0.0, R: 0.4), (X: 0.5, Y: -0.35, R: 0.42), (X: -0.5, Y: -0.3, R: 0.42),
            (X: -0.45, Y: 0.45, R: 0.42), (X: 0.5, Y: 0.42, R: 0.40),
        };
        var facets = new List<TreeFill>();
        // Each clump uses seven rand() values in a fixed order: one for its outline seed and six
        // for its facet centres.
        foreach ((double x, double y, double r) in blobs)
        {
            fills.Add(new TreeFill(
                [.. Wavy(r, [(7, r * 0.08), (13, r * 0.05)], 60, (int)Math.Floor(rand() * 99)).Select(p => new TreePoint(p.X + x, p.Y + y))],
                Dark: false, Edge: true));
            for (int k = 0; k < 3; k++)
            {
                // rand() 2 ครั้งต่อ k สายเดียว — ห้ามย้ายลำดับประกอบ
                double cx = x + ((rand() - 0.5) * r);
                double cy = y + ((rand() - 0.5) * r);
                // The facet size is s = 0.18r, for example 0.072 for r=0.4. Its centre lies within
                // ±r/2 of the clump centre.
                double s = r * 0.18;
                facets.Add(new TreeFill(
                    [new TreePoint(cx, cy - s), new TreePoint(cx + s, cy + s * 0.7), new TreePoint(cx - s, cy + s * 0.6)],
                    Dark: true, Edge: false));
            }
        }

        // All outlines come before all facets in the Fills list.
        return new TreeDrawing(fills.Concat(facets).ToArray(), [], 0);
    }

    /// <summary>B6 — พุ่มจุดเงา: ขอบพุ่ม + จุดเล็ก ตัดจุดฝั่ง x + y &lt; -0.2 ออกบางส่วน</summary>
    private static TreeDrawing Dots()
    {
        var rand = Random(63);
        var fills = new List<TreeFill>
        {
            new(Wavy(0.95, [(36, 0.035), (17, 0.02)], 180, 6), Dark: false, Edge: true),
        };
        for (int i = 0; i < 34; i++)
        {
            double a = rand() * Math.PI * 2;
            // The square root of a uniform value spreads points evenly by area over the disc of
            // radius 0.85, instead of bunching them at the centre.
            double r = Math.Sqrt(rand()) * 0.85;
            double x = r * Math.Cos(a);
            double y = r * Math.Sin(a);
            // Because && short-circuits, the third rand() runs only when x+y < −0.2, so later
            // values depend on which points land there. About 70% of those points are dropped.
            if (x + y < -0.2 && rand() < 0.7)
            {
                continue;
            }

            // Dot radius is 0.025 to 0.04. Wavy with no waves gives a plain octagon, so its seed
            // has no effect.
            double size = 0.025 + (rand() * 0.015);
            fills.Add(new TreeFill(
                [.. Wavy(size, [], 8, 1).Select(p => new TreePoint(p.X + x, p.Y + y))],
                Dark: true, Edge: false));
        }

        return new TreeDrawing(fills, [], 0.03);
    }

    /// <summary>B7 — พุ่มกลีบ + กิ่งใต้พุ่ม</summary>
    private static TreeDrawing Lobed()
    {
        var rand = Random(71);
        var lines = new List<IReadOnlyList<TreePoint>>();

        void Branch(double x, double y, double a, double len, int depth)
        {
            double x2 = x + (len * Math.Cos(a));
            double y2 = y + (len * Math.Sin(a));
            // Each segment gets a middle point jittered by up to ±0.025 on each axis, which uses
            // two rand() values per segment.
            lines.Add([
                new TreePoint(x, y),
                new TreePoint(((x + x2) / 2) + ((rand() - 0.5) * 0.05), ((y + y2) / 2) + ((rand() - 0.5) * 0.05)),
                new TreePoint(x2, y2),
            ]);
            if (depth == 0)
            {
                return;
            }

            // The children turn unevenly (−0.45 and +0.4 rad) and shrink to 0.6 and 0.55 of the
            // parent's length.
            Branch(x2, y2, a - 0.45, len * 0.6, depth - 1);
            Branch(x2, y2, a + 0.4, len * 0.55, depth - 1);
        }

        for (int i = 0; i < 4; i++)
        {
            Branch(0, 0.05, (i / 4.0 * Math.PI * 2) + 0.6, 0.38, 2);
        }

        return new TreeDrawing(
            Fills: [new TreeFill(Scallop(1, 7, 0.16, 140, 7), Dark: false, Edge: true)],
            Lines: lines, Dot: 0);
    }

    /// <summary>B8 — ไม้พุ่มขด: ขอบกลีบ + ก้นหอย 12 วง</summary>
    private static TreeDrawing Curls()
    {
        var rand = Random(83);
        var polylines = new List<IReadOnlyList<TreePoint>>();
        for (int i = 0; i < 12; i++)
        {
            double a = rand() * Math.PI * 2;
            double d = Math.Sqrt(rand()) * 0.62;
            double cx = d * Math.Cos(a);
            double cy = d * Math.Sin(a);
            double amp = 0.07 + (rand() * 0.04);
            double phase = rand() * 6.28;
            const int N = 10;
            const double Turns = 4.2;
            var pts = new List<TreePoint>();
            // k from 0 to N gives 11 points with t from 0 to 4.2 rad. The radius amp·(1−t/6) falls
            // to 0.3·amp at the end, so each curl winds inward.
            for (int k = 0; k <= N; k++)
            {
                double t = k / (double)N * Turns;
                pts.Add(new TreePoint(
                    cx + (amp * (1 - (t / 6)) * Math.Cos(t + phase)),
                    cy + (amp * (1 - (t / 6)) * Math.Sin(t + phase))));
            }
            polylines.Add(pts);
        }

        return new TreeDrawing(
            Fills: [new TreeFill(Scallop(0.92, 10, 0.20, 140, 8), Dark: false, Edge: true)],
            Lines: polylines, Dot: 0.03);
    }

    /// <summary>คลื่น: r + Σ amp·sin(k·θ + φ)</summary>
    private static List<TreePoint> Wavy(
        double radius,
        (int Order, double Amp)[] waves,
        int n,
        int seed)
    {
        var rand = Random(seed);
        // One phase is drawn per wave in list order, so the same seed and wave list give the same
        // outline.
        var phases = waves.Select(v => (v.Order, v.Amp, Phase: rand() * 6.28)).ToList();
        var pts = new List<TreePoint>(n);
        // The n points are evenly spaced from angle 0 and stop one step short of 2π, so no point
        // repeats the first. With no waves the result is a regular n-gon.
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)n * Math.PI * 2;
            double r = radius + phases.Sum(v => v.Amp * Math.Sin((v.Order * t) + v.Phase));
            pts.Add(new TreePoint(r * Math.Cos(t), r * Math.Sin(t)));
        }

        return pts;
    }

    /// <summary>กลีบปัด: รัศมีแปลผันแบบ sin ครึ่งคลื่น × หมุนสุ่ม</summary>
    private static List<TreePoint> Scallop(
        double radius,
        int lobes,
        double depth,
        int n,
        int seed)
    {
        var rand = Random(seed);
        double twist = rand() * 6.28;
        double[] scale = Enumerable.Range(0, lobes).Select(_ => 0.85 + (rand() * 0.3)).ToArray();
        var pts = new List<TreePoint>(n);
        for (int i = 0; i < n; i++)
        {
            double a = i / (double)n * Math.PI * 2;
            // Each lobe spans 2π/lobes, and t is the 0 to 1 position within the current lobe.
            int lobe = (int)Math.Floor(a / (Math.PI * 2) * lobes) % lobes;
            double t = a * lobes / (Math.PI * 2) % 1;
            // The radius dips to (1−depth) at lobe joins and peaks mid-lobe. With depth 0.16, a
            // join sits at 0.84 of radius·scale, where scale is drawn per lobe between 0.85 and
            // 1.15.
            double r = radius * scale[lobe] * (
                1 - depth + (depth * Math.Sin(Math.PI * t)));
            pts.Add(new TreePoint(r * Math.Cos(a + twist), r * Math.Sin(a + twist)));
        }

        return pts;
    }

    /// <summary>
    /// Rotates counterclockwise by a radians about the origin.
    /// </summary>
    private static TreePoint Turn(TreePoint p, double a) => new(
        (p.X * Math.Cos(a)) - (p.Y * Math.Sin(a)), (p.X * Math.Sin(a)) + (p.Y * Math.Cos(a)));

    /// <summary>Mulberry32 — คืนค่าสุ่มเทียมใน [0,1) จาก seed เดิมได้ลำดับเดิม</summary>
    private static Func<double> Random(int seed)
    {
        // The state s lives in the closure and advances on every call. Each call to Random starts
        // its own independent sequence.
        uint s = (uint)seed;
        return () =>
        {
            s += 0x6d2b79f5;
            uint t = (s ^ (s >> 15)) * (1 | s);
            t = t + ((t ^ (t >> 7)) * (61 | t)) ^ t;
            // Dividing the 32-bit value by 2^32 maps it into [0,1).
            return (t ^ (t >> 14)) / 4294967296.0;
        };
    }

    private static List<TreePoint> Clean(List<TreePoint> points)
    {
        // Two points count as the same when |dx|+|dy| ≤ 0.0001.
        bool Same(TreePoint a, TreePoint b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) <= 0.0001;
        var o = new List<TreePoint>(points.Count);
        foreach (var p in points)
        {
            if (o.Count == 0 || !Same(o[o.Count - 1], p))
            {
                o.Add(p);
            }
        }

        // Trims trailing points equal to the first, so the outline is not closed by a repeated
        // point. A degenerate outline keeps one vertex.
        while (o.Count > 1 && Same(o[o.Count - 1], o[0]))
        {
            o.RemoveAt(o.Count - 1);
        }

        return o;
    }
}
