/*
 * Lays parallel planks across a four-cornered slab bay whose corners are right angles, or returns
 * an empty layout with a reason. Lay picks a span direction d from one bay edge and a normal n,
 * then projects the outline onto both to get the span length and the bay width. From these it
 * counts planks, splits any overhang between the two sides and builds each plank's centreline.
 * Supports then finds the beams at both ends and both sides. Every check reports through Fail,
 * which keeps only the first message, and the layout is returned even when a problem is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtalix.Core.FloorSlab;

/// <summary>
/// เครื่องปูแผ่นรุ่นแรก: ช่องสี่เหลี่ยมมุมฉากล้วน + แนวพาดขนานกับขอบช่อง นอกนั้น =
/// “ระงับ พร้อมบอกเหตุ” ไม่เดา
/// </summary>
public static class PlankLayouts
{
    /// <summary>
    /// Tolerance on the dot product of two unit edges in IsRectangle.
    /// </summary>
    private const double Square = 0.0035;
    /// <summary>
    /// Tolerance on cross or dot products of unit vectors, used to test for parallel or
    /// perpendicular lines.
    /// </summary>
    private const double Parallel = 0.0175;
    /// <summary>
    /// How far, in mm, a beam face may sit from a bay edge and still count as that edge's support.
    /// </summary>
    private const double OnEdge = 2;
    public const int MaxPlanks = 1000;  // กันช่องกว้างเกิน/แผ่นล้าน

    /// <param name="twoPoints">
    ///   เวกเตอร์จากจุดที่จิ้มก่อนไปจุดที่จิ้มหลัง — ต้องขนานกับขอบช่อง นอกนั้น=ระงับ
    /// </param>
    public static PlankLayout Lay(SlabBay bay, IReadOnlyList<SlabBeam> beams,
                                        PlankSpan span,
                                        SlabPoint? twoPoints,
                                        bool turned, PlankSettings s,
                                        double levelMm = 0, double reachMm = 600,
                                        double? overStartMm = null)
    {
        var o = bay.Outline;
        if (o.Count != 4 || !IsRectangle(o))
            return Empty($"รุ่นแรกวางแผ่นได้เฉพาะช่องสี่เหลี่ยมมุมฉาก — ช่องนี้มี {o.Count} มุม");

        // Unit vectors along the first two outline edges; once the outline passes IsRectangle they
        // are perpendicular.
        var su = Unit(o[0], o[1]);             // ขอบแรกของลูป
        var sv = Unit(o[1], o[2]);             // ขอบที่สอง (ตั้งฉาก)
        double su_len = Distance(o[0], o[1]);
        double sv_len = Distance(o[1], o[2]);

        SlabPoint d;                                                   // แนวแผ่น (ต้น→ปลาย)
        if (span is PlankSpan.X or PlankSpan.Y)
        {
            // X and Y are accepted only when a bay edge runs along that world axis; otherwise Side
            // returns null.
            var want = span == PlankSpan.X ? new SlabPoint(1, 0) : new SlabPoint(0, 1);
            var m = Side(want, su, sv);
            if (m is not { } dm) return Empty($"แนว {span} ไม่ขนานกับขอบช่อง (ช่องเอียง) — ใช้ อัตโนมัติ หรือจิ้มสองจุด");
            d = dm;
        }
        else if (span == PlankSpan.TwoPoints)
        {
            if (twoPoints is not { } a || Math.Sqrt(a.X * a.X + a.Y * a.Y) < 1)
                return Empty("ยังไม่ได้จิ้มสองจุดกำหนดแนวพาด (จุดต้นกับจุดปลายต้องห่างกัน)");
            var ap = Normal(a);
            var m = Side(ap, su, sv);
            if (m is not { } dm) return Empty("แนวที่จิ้มเฉียงกับขอบช่อง — รุ่นแรกยังไม่รองรับแผ่นพาดเฉียง");
            // Side returns an edge vector, so it is flipped when needed to point the same way as
            // the picked vector.
            d = (dm.X * ap.X + dm.Y * ap.Y) >= 0 ? dm : new SlabPoint(-dm.X, -dm.Y);
        }
        else
        {
            // Automatic mode spans the shorter edge. If the two edges differ by under 1 mm, it
            // takes the edge that runs more along X.
            d = Math.Abs(su_len - sv_len) < 1 ? (Math.Abs(su.X) >= Math.Abs(sv.X) ? su : sv)
              : (su_len < sv_len ? su : sv);
        }
        if (turned)
        {
            // If |d·su| > 0.5 then d lies along su, so turning switches it to sv, and the other
            // way round.
            var el = Math.Abs(d.X * su.X + d.Y * su.Y) > 0.5 ? sv : su;   // สลับไปอีกแนว
            d = Positive(el);
        }
        else if (span != PlankSpan.TwoPoints) d = Positive(d);
        // n is d turned 90°, normalised with Positive, and serves as the across-span axis.
        var n = Positive(new SlabPoint(-d.Y, d.X));

        // Maps span coordinate t (along d) and cross coordinate v (along n) back to plan XY.
        SlabPoint XyAt(double t, double v) => new SlabPoint(d.X * t + n.X * v, d.Y * t + n.Y * v);

        // Projecting the four corners gives the bay's extent along d (t0..t1, the span length) and
        // along n (n0..n1, the width).
        var dists = o.Select(p => Dot(p, d)).ToList();
        var nrms = o.Select(p => Dot(p, n)).ToList();
        double t0 = dists.Min(), t1 = dists.Max(), n0 = nrms.Min(), n1 = nrms.Max();
        double length = t1 - t0, width = n1 - n0;
        var candBeams = beams.Where(b => bay.BeamIds.Contains(b.Id)).ToList();

        // คานรองรับปลายต้น/ปลายปลาย
        var startSup = Supports(candBeams, d, n, t0, true, n0, n1, reachMm);
        var endSup   = Supports(candBeams, d, n, t1, false, n0, n1, reachMm);
        var tops = startSup.Fits.Concat(endSup.Fits).Select(b => b.TopMm).ToList();
        // Bearing level is the lowest top of all end beams found, or 0 when there are none.
        double topMm = tops.Count > 0 ? tops.Min() : 0;                   // ผิวคาน "ต่ำสุด" ของชุด
        double bottomMm = s.FromLevel ? levelMm + s.LevelOffsetMm : topMm + s.OffsetMm;   // ท้องแผ่น
        double upperMm = bottomMm + s.ThicknessMm;                        // ผิวบนแผ่น

        string? problem = null;
        // ??= keeps the first failure, so the order of the checks below decides which message is
        // shown.
        void Fail(string text) => problem ??= text;
        // k planks with k−1 gaps: width 600, gap 10, k=3 gives 1800+20=1820.
        double Spread(int k) => k <= 0 ? 0 : k * s.WidthMm + (k - 1) * s.GapMm;

        if (s.WidthMm <= 0 || s.ThicknessMm <= 0)
            Fail("Type แผ่นไม่มีความกว้าง/ความหนา — เลือก Type อื่น");
        if (s.BearingStartMm < 0 || s.BearingEndMm < 0 || s.GapMm < 0)
            Fail("ระยะวางบนคานและรอยต่อต้องไม่ติดลบ");

        // "แผ่นเต็ม" = ช่อง ÷ (กว้าง+รอย) ปัดลง; เศษที่เหลือเกิน 0.5 มม. → +1 แผ่นตัด
        int count = problem is null ? (int)Math.Floor((width + s.GapMm) / (s.WidthMm + s.GapMm) + 1e-9) : 0;
        if (problem is null && count <= 0)
            Fail($"ช่องกว้าง {width:#,0} มม. แคบกว่าแผ่น {s.WidthMm:#,0} มม.");
        if (count > MaxPlanks)
            Fail($"แผ่นมากเกิน ({count:#,0} แผ่น) — ตรวจความกว้าง Type");
        count = Math.Clamp(count, 0, MaxPlanks);
        // Continuing the example, Spread(3)=1820 leaves 180 > 0.5, so count becomes 4. No extra
        // plank is added at MaxPlanks.
        if (count > 0 && count < MaxPlanks && width - Spread(count) > 0.5) count++;

        // ส่วนที่แผ่นรวมเกินช่อง แบ่งเป็นยื่นด้านต้น (mx) กับด้านปลาย (over)
        double excess = count > 0 ? Math.Max(0, Spread(count) - width) : 0;
        // An explicit start overhang overrides Align and is clamped to 0..excess, so over never
        // goes negative.
        double mx = (overStartMm is double oe) ? Math.Clamp(oe, 0, excess)           // ป้อนเอง (ชนะ Align)
                  : (s.Align == PlankAlign.Centre ? excess / 2 : 0);                 // 0 = ชิดขอบ
        double over = excess - mx;
        double n0s = n0 - mx;

        var planks = new List<Plank>();
        for (int i = 0; i < count; i++)
        {
            // Centre of plank i across the span, measured from n0s, the outer edge of the first
            // plank.
            double tc = n0s + i * (s.WidthMm + s.GapMm) + s.WidthMm / 2;
            // Each plank runs past the bay edges onto the end beams by the bearing lengths.
            planks.Add(new Plank(
                Start: XyAt(t0 - s.BearingStartMm, tc),
                End:   XyAt(t1 + s.BearingEndMm, tc)));
        }

        // คานข้างสองฝั่ง (ขนานแนวพาด) รับแผ่นริมที่ยื่นออกนอกช่อง
        var leftSup  = Supports(candBeams, n, d, n0, true, t0, t1, reachMm);
        var rightSup = Supports(candBeams, n, d, n1, false, t0, t1, reachMm);

        // The checks run in order and stop at the first failure. tops.Max is reached only when
        // both end sets are non-empty.
        if (startSup.Fits.Count == 0)
            Fail("ไม่พบคานรองรับปลายต้น — ตรวจคานตั้งฉากกับแนวพาด");
        else if (endSup.Fits.Count == 0)
            Fail("ไม่พบคานรองรับปลายปลาย — ตรวจคานตั้งฉากกับแนวพาด");
        else if (startSup.Reach > reachMm || endSup.Reach > reachMm)
            Fail("คานรองรับไม่ครบความกว้างช่อง — ปลายแผ่นบางแผ่นไม่มีคานรองรับ");
        else if (s.BearingStartMm > startSup.Width + 0.5)
            Fail($"ระยะวางบนคานต้น {s.BearingStartMm:#,0} มม. เกินความกว้างคาน {startSup.Width:#,0} มม. — แผ่นยื่นพ้นคาน");
        else if (s.BearingEndMm > endSup.Width + 0.5)
            Fail($"ระยะวางบนคานปลาย {s.BearingEndMm:#,0} มม. เกินความกว้างคาน {endSup.Width:#,0} มม. — แผ่นยื่นพ้นคาน");
        else if (mx > 0.5 && (leftSup.Fits.Count == 0 || mx > leftSup.Width + 0.5))
            Fail($"แผ่นริมยื่นออกนอกช่อง {mx:#,0} มม. เกินคานข้าง {(leftSup.Fits.Count == 0 ? "(ไม่มีคาน)" : leftSup.Width.ToString("#,0") + " มม.")} — เปลี่ยน Type หรือจัดแผ่นกึ่งกลาง");
        else if (over > 0.5 && (rightSup.Fits.Count == 0 || over > rightSup.Width + 0.5))
            Fail($"แผ่นริมยื่นออกนอกช่อง {over:#,0} มม. เกินคานข้าง {(rightSup.Fits.Count == 0 ? "(ไม่มีคาน)" : rightSup.Width.ToString("#,0") + " มม.")} — เปลี่ยน Type หรือจัดแผ่นกึ่งกลาง");
        else if (tops.Max() - tops.Min() > 1.0)
            Fail($"ผิวบนคานรองรับต่างระดับ {Level(tops.Max())} / {Level(tops.Min())} — แก้คานก่อน (รุ่นแรกไม่ทำแผ่นลาด)");

        // Level-based bottoms and non-zero offsets are always reported, but this message is
        // dropped if an earlier check already failed.
        if (s.FromLevel)
            Fail("ระงับไว้ก่อน: ท้องแผ่นจาก Level ยังไม่เปิดใช้ในรุ่นแรก — ใช้ เสมอผิวบนคาน");
        else if (Math.Abs(s.OffsetMm) > 0.5)
            Fail("ระงับไว้ก่อน: Offset ≠ 0 ยังไม่เปิดใช้ในรุ่นแรก (ยังไม่ตรวจการรองรับ)");

        // Mid-width coordinate, used to give the start and end points of the bay's centre line
        // along the span.
        double mid = (n0 + n1) / 2;

        return new PlankLayout(
            d, n,
            length, width,
            planks,
            mx, over,
            XyAt(t0, mid), XyAt(t1, mid),
            startSup.Fits.Select(b => b.Id).ToList(),
            endSup.Fits.Select(b => b.Id).ToList(),
            topMm, bottomMm, upperMm,
            problem);
    }

    /// <summary>รูปรอยแผ่น: สี่เหลี่ยมกว้าง widthMm รอบแนวต้น→ปลาย</summary>
    public static IReadOnlyList<SlabPoint> Footprint(Plank plank, double widthMm)
    {
        // The four corners are offset half the width to either side of the centreline; a plank
        // shorter than 1e-9 yields no footprint.
        double dx = plank.End.X - plank.Start.X, dy = plank.End.Y - plank.Start.Y;
        double len = plank.LengthMm;
        if (len < 1e-9) return Array.Empty<SlabPoint>();
        double ux = dx / len, uy = dy / len;
        double nx = -uy * widthMm / 2, ny = ux * widthMm / 2;
        return new[]
        {
            new SlabPoint(plank.Start.X - nx, plank.Start.Y - ny),
            new SlabPoint(plank.End.X - nx, plank.End.Y - ny),
            new SlabPoint(plank.End.X + nx, plank.End.Y + ny),
            new SlabPoint(plank.Start.X + nx, plank.Start.Y + ny)
        };
    }

    /// <summary>ระดับเป็นเมตร: +0.005 (เครื่องหมายนำหน้า, ทศนิยม 3 ตำแหน่ง)</summary>
    public static string Level(double mm)
        => (mm >= 0 ? "+" : "") + (mm / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    // ---------- คานรองรับ ----------

    private static (List<SlabBeam> Fits, double Width, double Reach) Supports(
        IReadOnlyList<SlabBeam> beams, SlabPoint d, SlabPoint n,
        double edge, bool before, double t0, double t1, double reachMm)
    {
        // Each hit holds the beam, its total width, and its extent along the cross axis n.
        var hits = new List<(SlabBeam Beam, double W, double A, double B)>();
        foreach (var b in beams)
        {
            double wx = b.X2 - b.X1, wy = b.Y2 - b.Y1;
            double blen = Math.Sqrt(wx * wx + wy * wy);
            // Beams shorter than 1 mm have no usable direction and are skipped.
            if (blen < 1) continue;
            double ux = wx / blen, uy = wy / blen;
            // The beam must run across d: its unit vector's dot with d must stay within Parallel.
            if (Math.Abs(ux * d.X + uy * d.Y) > Parallel) continue;   // ต้องตั้งฉากกับ d
            // dm is the beam line's position along d; nm is ±1 depending on which way the beam's
            // left side faces along d.
            double dm = b.X1 * d.X + b.Y1 * d.Y, nm = -uy * d.X + ux * d.Y;
            // Positions along d of the beam's left and right faces.
            double ple = dm + nm * b.LeftMm, pri = dm - nm * b.RightMm;
            // For the start edge (before) the beam's larger face, the one facing the bay, must lie
            // within OnEdge of the edge; for the end edge it is the smaller face.
            if (Math.Abs((before ? Math.Max(ple, pri) : Math.Min(ple, pri)) - edge) > OnEdge) continue;
            double nb = b.X1 * n.X + b.Y1 * n.Y, ne = b.X2 * n.X + b.Y2 * n.Y;
            double lo = Math.Min(nb, ne), hi = Math.Max(nb, ne);
            // Beams must overlap the covered range widened by reachMm at both ends.
            if (hi < t0 - reachMm || lo > t1 + reachMm) continue;
            hits.Add((b, b.LeftMm + b.RightMm, lo, hi));
        }
        // With no beams, Reach is MaxValue, so any reach test fails.
        if (hits.Count == 0) return (new(), 0, double.MaxValue);
        // Reach = ช่วงที่ไม่มีคานใดคลุมยาวที่สุด
        double gap = 0, cur = t0;
        foreach (var h in hits.OrderBy(f => f.A))
        {
            gap = Math.Max(gap, h.A - cur);
            cur = Math.Max(cur, h.B);
        }
        gap = Math.Max(gap, t1 - cur);
        // Width is the narrowest matching beam, so bearing checks use the worst case.
        return (hits.Select(f => f.Beam).ToList(), hits.Min(f => f.W), gap);
    }

    // ---------- เรขาคณิต ----------

    private static PlankLayout Empty(string problem)
        => new(new SlabPoint(1, 0), new SlabPoint(0, 1), 0, 0, Array.Empty<Plank>(),
               0, 0, default, default, Array.Empty<string>(), Array.Empty<string>(), 0, 0, 0, problem);

    /// <summary>
    /// Every pair of consecutive edges, including the wrap from the fourth edge back to the first,
    /// must be perpendicular within Square.
    /// </summary>
    private static bool IsRectangle(IReadOnlyList<SlabPoint> o)
    {
        for (int i = 0; i < 4; i++)
        {
            var a = Unit(o[i], o[(i + 1) % 4]);
            var b = Unit(o[(i + 1) % 4], o[(i + 2) % 4]);
            if (Math.Abs(a.X * b.X + a.Y * b.Y) > Square) return false;
        }
        return true;
    }

    /// <summary>
    /// u is tested first, so a direction within tolerance of both edges returns u.
    /// </summary>
    private static SlabPoint? Side(SlabPoint dir, SlabPoint u, SlabPoint v)
    {
        if (Math.Abs(dir.X * u.Y - dir.Y * u.X) <= Parallel) return u;
        if (Math.Abs(dir.X * v.Y - dir.Y * v.X) <= Parallel) return v;
        return null;
    }

    /// <summary>
    /// Flips d so its larger component is non-negative; on a tie the X component decides.
    /// </summary>
    private static SlabPoint Positive(SlabPoint d)
    {
        double c = Math.Abs(d.X) >= Math.Abs(d.Y) ? d.X : d.Y;
        return c >= 0 ? d : new SlabPoint(-d.X, -d.Y);
    }

    private static double Dot(SlabPoint p, SlabPoint d) => p.X * d.X + p.Y * d.Y;

    private static double Distance(SlabPoint a, SlabPoint b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static SlabPoint Unit(SlabPoint a, SlabPoint b) => Normal(new SlabPoint(b.X - a.X, b.Y - a.Y));

    /// <summary>
    /// A zero-length vector becomes (1,0) instead of dividing by zero.
    /// </summary>
    private static SlabPoint Normal(SlabPoint p)
    {
        double len = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        return len < 1e-12 ? new SlabPoint(1, 0) : new SlabPoint(p.X / len, p.Y / len);
    }
}

/// <summary>
/// แถวบัญชีแผ่น: จุดที่จิ้ม + ช่อง + ผลวางแผ่น
/// </summary>
public sealed record PlankRow(PlankPick Pick, SlabBay Bay, PlankLayout Layout, string? Problem,
                               bool AutoTurned = false)
{
    /// <summary>
    /// Uses the row's own Problem, not the Layout's problem text.
    /// </summary>
    public bool Ok => Layout is not null && Problem is null;
}
