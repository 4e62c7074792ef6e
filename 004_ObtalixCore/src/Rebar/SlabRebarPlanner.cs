/*
 * Turns a slab layout of bays, a bay-to-mark map and per-mark settings into a plan of rectangular
 * rebar areas, straight bar lines and warnings, using only arithmetic. Plan first builds areas bay
 * by bay: a main area and edge strips for top bars, ties and cross bars. It then runs ordered
 * passes over that list: one shared mesh per topping mark, wire-mesh substitution,
 * count-to-spacing conversion, splitting areas that stick out past their bay, and dropping empty
 * areas. Corner and opening bars come from separate iterators that find the type under a point
 * through a delegate. The remaining public helpers (covers, bar lists, spacing checks) are
 * independent calculations.
 */
namespace Obtalix.Core.Rebar;

/// <summary>
/// วางแผนเหล็กพื้นจากแผนผังแผง (<see cref="SbBay"/>) และคานรอบแผง.
/// เป็นการคำนวณล้วน ไม่มี I/O.
/// </summary>
public static class SlabRebarPlanner
{
    /// <summary>
    /// Lets CornerBars and OpenningBars ask which bay and type lie under a point without seeing
    /// Plan's locals; Plan passes its local TypeAt.
    /// </summary>
    private delegate SbType? TypeAtPoint(SbPt p, out SbBay? bay);

    /// <summary>
    /// A bay is skipped without a warning when typeOf has no mark for it or s.Of returns null for
    /// that mark. sideCover both shortens the outward offset in C and is removed from both sides in
    /// ToSpacing.
    /// </summary>
    public static SbPlan Plan(IReadOnlyList<SbBay> bays,
        IReadOnlyDictionary<int, string> typeOf,
        SlabRebarSettings s,
        IReadOnlyList<SbPt>? outline = null,
        IReadOnlyList<IReadOnlyList<SbPt>>? openings = null,
        double sideCover = 25)
    {
        var areas = new List<SbArea>();
        var warnings = new List<string>();
        var lifted = new List<string>();
        foreach (var bay in bays)
        {
            if (!typeOf.TryGetValue(bay.No, out var mark)) continue;
            if (s.Of(mark) is not { } t) continue;

            // Each edge moves outward only when that side has a beam and UseOffset is set, by
            // Offset minus sideCover and never inward; e.g. Offset 100, sideCover 25, X0 0 gives
            // left -75. Topping bays never move.
            double left = C(bay.LeftBeam, bay.X0, -1), right = C(bay.RightBeam, bay.X1, +1);
            double bottom = C(bay.BottomBeam, bay.Y0, -1), top = C(bay.TopBeam, bay.Y1, +1);
            // Strips use these extended edges; Outer may widen them further for topping bays.
            double extT = top, extB = bottom, extR = right, extL = left; // ขอบเหล็ก (หลังขยาย)
            var rect = Rect(left, bottom, right, top);
            switch (t.Kind)
            {
                // Topping bays get no per-bay main area; the mark is listed once so a single
                // shared mesh is added after the loop, and AddTopReinf only adds cross bars here.
                case SbKind.Topping:
                    if (!lifted.Contains(mark)) lifted.Add(mark);
                    AddTopReinf();
                    AddTiesAllSides();
                    break;

                case SbKind.Cantilever:
                {
                    // The flag is true when the left or right edge is a beam, so the major
                    // direction runs along X. Top layers come from TopOver and TopDist instead of
                    // TopShort and TopLong.
                    bool dead = bay.Left == SbEdge.Beam || bay.Right == SbEdge.Beam;
                    areas.Add(new SbArea(bay.No, mark, "main", rect, dead,
                        Vis(t.BottomShort), Vis(t.BottomLong),
                        Vis(t.TopOver), Vis(t.TopDist), 0, false, false, SbLevel.Bottom));
                    AddTopReinf();
                    break;
                }

                default:
                {
                    bool mesh = t.TopMesh;
                    // Top layers are set only when TopMesh is on, and only OnBeams bays also get
                    // top edge strips.
                    areas.Add(new SbArea(bay.No, mark, "main", rect, bay.ShortAlongX,
                        Vis(t.BottomShort), Vis(t.BottomLong),
                        mesh ? Vis(t.TopShort) : null, mesh ? Vis(t.TopLong) : null,
                        0, false, false, SbLevel.Bottom));
                    if (t.Kind == SbKind.OnBeams) AddTopReinf();
                    break;
                }
            }

            double C(SbSide? side, double edge, int outward)
            {
                if (side is not null && t.UseOffset && t.Kind != SbKind.Topping)
                    return edge + outward * Math.Max(0, t.Offset - sideCover);
                return edge;
            }

            // ระยะยื่นของเหล็กบนจากแนวคาน
            double Reach(double span, bool facing, double free)
            {
                // With a beam on the far side, reach is AddReach times the span capped at half the
                // span, e.g. span 4000 and AddReach 0.6 gives 2400, capped to 2000. Otherwise it
                // is AddReach times the free distance, capped at that distance.
                if (!facing) return Math.Min(t.AddReach * free, free);
                return Math.Min(t.AddReach * span, span / 2);
            }

            // พื้นทับหน้า: เหล็กยื่นถึงขอบนอกของคาน
            (double l, double r, double b, double tp) Outer()
            {
                // Only topping bays differ: each side takes the farther of the extended edge and
                // the beam's outer face (Centre ± Width/2). Topping top bars go through AddCross,
                // so in practice this widening reaches only ties.
                if (t.Kind != SbKind.Topping) return (extL, extR, extB, extT);
                return (bay.LeftBeam is { } lb ? Math.Min(extL, lb.Centre - lb.Width / 2) : extL,
                    bay.RightBeam is { } rb ? Math.Max(extR, rb.Centre + rb.Width / 2) : extR,
                    bay.BottomBeam is { } bb ? Math.Min(extB, bb.Centre - bb.Width / 2) : extB,
                    bay.TopBeam is { } tb ? Math.Max(extT, tb.Centre + tb.Width / 2) : extT);
            }

            // True when another bay has an edge within 1 unit of the same line and overlaps the
            // segment by more than 1 unit; equal x values mean a vertical segment.
            bool SameRun(double ax, double ay, double bx, double by) => bays.Any(o =>
                o.No != bay.No && (ax == bx
                    ? (Math.Abs(o.X1 - ax) < 1 || Math.Abs(o.X0 - ax) < 1) && o.Y0 < by - 1 && o.Y1 > ay + 1
                    : (Math.Abs(o.Y1 - ay) < 1 || Math.Abs(o.Y0 - ay) < 1) && o.X0 < bx - 1 && o.X1 > ax + 1));

            void AddTopReinf()
            {
                if (t.Kind == SbKind.Topping)
                {
                    AddCross();
                    return;
                }

                // Top strips are skipped when AddOver is off or has a non-positive count or
                // spacing.
                var over = Vis(t.AddOver);
                if (over is null) return;
                double tl = t.TopBent ? t.Ld : 0;
                // Without a beam on a side, the bay edge stands in for the beam centre.
                double cL = bay.LeftBeam?.Centre ?? bay.X0, cR = bay.RightBeam?.Centre ?? bay.X1;
                double cB = bay.BottomBeam?.Centre ?? bay.Y0, cT = bay.TopBeam?.Centre ?? bay.Y1;
                var (oL, oR, oB, oT) = Outer();
                // Each strip reaches from the beam centre toward the opposite side, using the
                // distance from that centre to the far bay edge as the free length.
                double rL = Reach(bay.W, bay.Right == SbEdge.Beam, bay.X1 - cL);
                double rR = Reach(bay.W, bay.Left == SbEdge.Beam, cR - bay.X0);
                double rB = Reach(bay.H, bay.Top == SbEdge.Beam, bay.Y1 - cB);
                double rT = Reach(bay.H, bay.Bottom == SbEdge.Beam, cT - bay.Y0);
                // A strip is made only for an edge marked Free; it runs from the outer edge to
                // centre plus reach and spans the full extended width. Left and right strips have
                // major bars along X, bottom and top ones along Y.
                if (bay.Left == SbEdge.Free)
                    areas.Add(new SbArea(bay.No, mark, "top:L", Rect(oL, extB, cL + rL, extT), true, null, null,
                        Hooked(true), Vis(t.AddDist), tl, false, false, SbLevel.Bottom));
                if (bay.Right == SbEdge.Free)
                    areas.Add(new SbArea(bay.No, mark, "top:R", Rect(cR - rR, extB, oR, extT), true, null, null,
                        Hooked(false), Vis(t.AddDist), tl, false, false, SbLevel.Bottom));
                if (bay.Bottom == SbEdge.Free)
                    areas.Add(new SbArea(bay.No, mark, "top:B", Rect(extL, oB, extR, cB + rB), false, null, null,
                        Hooked(true), Vis(t.AddDist), tl, false, false, SbLevel.Bottom));
                if (bay.Top == SbEdge.Free)
                    areas.Add(new SbArea(bay.No, mark, "top:T", Rect(extL, cT - rT, extR, oT), false, null, null,
                        Hooked(false), Vis(t.AddDist), tl, false, false, SbLevel.Bottom));

                // ขอปลายฝั่งคาน/ฝั่งปลาย — สลับให้คู่ตรงข้ามสมมาตรกัน
                SbLayer Hooked(bool beamAtStart)
                {
                    // Left and bottom strips keep the hooks as set; right and top strips swap
                    // them, so the beam-side hook sits at the beam on every side.
                    var h = over.HookStart;
                    var e = over.HookEnd;
                    return over with { HookStart = beamAtStart ? h : e, HookEnd = beamAtStart ? e : h };
                }
            }

            void AddTiesAllSides()
            {
                var tie = t.TieOf;
                // No ties when the tie layer is off or its count or spacing is not positive.
                if (!tie.On || (tie.ByCount ? tie.Count <= 0 : tie.Spacing <= 0)) return;
                var lay = new SbLayer(true, tie.Bar, tie.Spacing, tie.HookStart, tie.HookEnd, tie.ByCount, tie.Count);
                // Right and top ties use this swapped copy, as the top strips do.
                var layRev = lay with { HookStart = tie.HookEnd, HookEnd = tie.HookStart };
                double cL = bay.LeftBeam?.Centre ?? bay.X0, cR = bay.RightBeam?.Centre ?? bay.X1;
                double cB = bay.BottomBeam?.Centre ?? bay.Y0, cT = bay.TopBeam?.Centre ?? bay.Y1;
                var (oL, oR, oB, oT) = Outer();
                // With OuterOnly, an edge that another bay continues along (SameRun) gets no tie.
                // Each tie strip reaches Length in from the beam centre but never past the
                // opposite extended edge.
                if (bay.Left == SbEdge.Free && (!tie.OuterOnly || !SameRun(bay.X0, bay.Y0, bay.X0, bay.Y1)))
                    areas.Add(new SbArea(bay.No, mark, "tie:L", Rect(oL, extB, Math.Min(extR, cL + tie.Length), extT), true,
                        null, null, lay, null, tie.Ld, false, false, SbLevel.Bottom));
                if (bay.Right == SbEdge.Free && (!tie.OuterOnly || !SameRun(bay.X1, bay.Y0, bay.X1, bay.Y1)))
                    areas.Add(new SbArea(bay.No, mark, "tie:R", Rect(Math.Max(extL, cR - tie.Length), extB, oR, extT), true,
                        null, null, layRev, null, tie.Ld, false, false, SbLevel.Bottom));
                if (bay.Bottom == SbEdge.Free && (!tie.OuterOnly || !SameRun(bay.X0, bay.Y0, bay.X1, bay.Y0)))
                    areas.Add(new SbArea(bay.No, mark, "tie:B", Rect(extL, oB, extR, Math.Min(extT, cB + tie.Length)), false,
                        null, null, lay, null, tie.Ld, false, false, SbLevel.Bottom));
                if (bay.Top == SbEdge.Free && (!tie.OuterOnly || !SameRun(bay.X0, bay.Y1, bay.X1, bay.Y1)))
                    areas.Add(new SbArea(bay.No, mark, "tie:T", Rect(extL, Math.Max(extB, cT - tie.Length), extR, oT), false,
                        null, null, layRev, null, tie.Ld, false, false, SbLevel.Bottom));
            }

            // เหล็กบนพาดข้ามคานที่แผงข้างเคียงต่อเนื่องกัน
            void AddCross()
            {
                var over = Vis(t.AddOver);
                if (over is null) return;
                // Each cross strip spans half of CrossLength on each side of the beam centre, at
                // least 50; CrossLength 600 gives ±300, CrossLength 60 gives ±50.
                double add = Math.Max(50, t.CrossLength / 2);
                var dist = Vis(t.AddDist);
                // Only left and bottom beams are checked, so a beam shared by two bays gets at
                // most one cross strip, from the bay to its right or above it.
                if (bay.LeftBeam is { } l && SameRun(bay.X0, bay.Y0, bay.X0, bay.Y1))
                    areas.Add(R("top:L", Rect(l.Centre - add, extB, l.Centre + add, extT), true));
                if (bay.BottomBeam is { } bm && SameRun(bay.X0, bay.Y0, bay.X1, bay.Y0))
                    areas.Add(R("top:B", Rect(extL, bm.Centre - add, extR, bm.Centre + add), false));
                SbArea R(string role, IReadOnlyList<SbPt> r, bool alongX)
                    => new(bay.No, mark, role, r, alongX, null, null, over, dist, 0,
                        false, false, SbLevel.Bottom) { Cross = true };
            }
        }

        // ตะแกรงของพื้นทับหน้า — แผ่นเดียวคลุมทุกแผงชนิดเดียวกัน
        foreach (var mark in lifted)
        {
            // Gathers every bay with this mark. A supplied outline of three or more points becomes
            // the shape for each topping mark; otherwise the group's bounding box is used.
            if (s.Of(mark) is not { } lt) continue;
            var group = bays.Where(b => typeOf.TryGetValue(b.No, out var m) && m == mark).ToList();
            var shape = outline is { Count: >= 3 }
                ? outline
                : Rect(group.Min(b => b.X0), group.Min(b => b.Y0), group.Max(b => b.X1), group.Max(b => b.Y1));
            // Major bars run along X when the shape is no wider than it is tall.
            bool alongX = shape.Max(p => p.X) - shape.Min(p => p.X) <= shape.Max(p => p.Y) - shape.Min(p => p.Y);
            // With MeshLevel Top, the mesh fills the top slots; otherwise it fills the bottom
            // slots and MeshAt records the level. Bay 0 is used because the area covers several
            // bays.
            areas.Add(lt.MeshLevel != SbLevel.Top
                ? new SbArea(0, mark, "main", shape, alongX, Mesh(lt.BottomShort), Mesh(lt.BottomLong),
                    null, null, 0, false, false, SbLevel.Bottom) { MeshAt = lt.MeshLevel }
                : new SbArea(0, mark, "main", shape, alongX, null, null,
                    Mesh(lt.BottomShort), Mesh(lt.BottomLong), 0, false, false, SbLevel.Bottom));
        }

        // ตะแกรงลวด (wire mesh) แทนชั้นเหล็ก
        for (int i = 0; i < areas.Count; i++)
        {
            var a = areas[i];
            // Only main areas take wire mesh. BottomWire goes into the top slots for a topping
            // mesh set to Top, and into the bottom slots otherwise. TopWire never applies to
            // cantilevers.
            if (a.Role != "main" || s.Of(a.Mark) is not { } at) continue;
            if (at.BottomWire is { On: true } bw)
                a = at.Kind == SbKind.Topping && at.MeshLevel == SbLevel.Top
                    ? a with { TopMajor = Wire(bw), TopMinor = Wire(bw), WireTop = true }
                    : a with { BottomMajor = Wire(bw), BottomMinor = Wire(bw), WireBottom = true };
            if (at.TopWire is { On: true } tw && at.Kind != SbKind.Cantilever)
                a = a with { TopMajor = Wire(tw), TopMinor = Wire(tw), WireTop = true };
            areas[i] = a;
        }

        // ชั้นที่กำหนดเป็นจำนวนเส้น → แปลงเป็นระยะห่างตามความกว้างที่เหล็กเรียง
        for (int i = 0; i < areas.Count; i++)
        {
            // Bar counts become spacing before any split, so the spacing uses the whole area.
            // Major bars run along X when MajorAlongX is set, so they are spread across the Y
            // extent.
            var a = areas[i];
            double sx = a.Outline.Max(p => p.X) - a.Outline.Min(p => p.X);
            double sy = a.Outline.Max(p => p.Y) - a.Outline.Min(p => p.Y);
            var (acrossMajor, acrossMinor) = a.MajorAlongX ? (sy, sx) : (sx, sy);
            areas[i] = a with
            {
                BottomMajor = ToSpacing(a.BottomMajor, acrossMajor),
                TopMajor = ToSpacing(a.TopMajor, acrossMajor),
                BottomMinor = ToSpacing(a.BottomMinor, acrossMinor),
                TopMinor = ToSpacing(a.TopMinor, acrossMinor),
            };
        }

        // เหล็กแต่ละทิศยื่นเลยขอบแผงได้เฉพาะตามแนวของมันเอง → แยกเป็นสองพื้นที่
        for (int i = areas.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so inserting up to two pieces at i leaves earlier indices
            // unchanged. Wire areas, marks without UseOffset, and areas lying within their bay are
            // left whole.
            var a = areas[i];
            if (a.WireBottom || a.WireTop || !typeOf.TryGetValue(a.Bay, out var m)) continue;
            if (s.Of(m) is not { UseOffset: true }) continue;
            if (bays.FirstOrDefault(b => b.No == a.Bay) is not { } bay) continue;
            double x0 = a.Outline.Min(p => p.X), x1 = a.Outline.Max(p => p.X);
            double y0 = a.Outline.Min(p => p.Y), y1 = a.Outline.Max(p => p.Y);
            double cx0 = Math.Max(x0, bay.X0), cx1 = Math.Min(x1, bay.X1);
            double cy0 = Math.Max(y0, bay.Y0), cy1 = Math.Min(y1, bay.Y1);
            if (cx0 == x0 && cx1 == x1 && cy0 == y0 && cy1 == y1) continue;
            // Bars along X keep their full X length but are clipped to the bay in Y, and bars
            // along Y the reverse. E.g. an area from -75 to 4075 in X over a bay from 0 to 4000
            // leaves the Y-direction bars spanning 0 to 4000. Pieces with no layer left are
            // dropped.
            var alongXBars = a.MajorAlongX
                ? a with { Outline = Rect(x0, cy0, x1, cy1), BottomMinor = null, TopMinor = null }
                : a with { Outline = Rect(x0, cy0, x1, cy1), BottomMajor = null, TopMajor = null };
            var alongYBars = a.MajorAlongX
                ? a with { Outline = Rect(cx0, y0, cx1, y1), BottomMajor = null, TopMajor = null }
                : a with { Outline = Rect(cx0, y0, cx1, y1), BottomMinor = null, TopMinor = null };
            areas.RemoveAt(i);
            areas.InsertRange(i, new[] { alongXBars, alongYBars }.Where(p =>
                p.BottomMajor is not null || p.BottomMinor is not null || p.TopMajor is not null || p.TopMinor is not null));
        }

        // ToList takes a snapshot first, because removing from the list while enumerating the
        // query would fail.
        foreach (var empty in areas.Where(a =>
                     a.BottomMajor is null && a.BottomMinor is null && a.TopMajor is null && a.TopMinor is null).ToList())
        {
            areas.Remove(empty);
            warnings.Add($"ช่อง {empty.Bay}: ไม่มีชั้นเหล็กเปิด — ข้าม");
        }

        // เหล็กเสริมมุม / รอบช่องเปิด — เป็น "เส้น" ไม่ใช่พื้นที่
        var lines = new List<SbLine>();
        // Corner bars need the slab outline; opening bars are made for each hole in turn.
        if (outline is { Count: >= 3 })
            lines.AddRange(CornerBars(outline, TypeAt));
        foreach (var hole in openings ?? Array.Empty<IReadOnlyList<SbPt>>())
            lines.AddRange(OpeningBars(hole, TypeAt));
        return new SbPlan(areas, warnings, lines);

        // A layer is treated as absent when it is off or has a non-positive count (by count) or
        // spacing (by spacing).
        static SbLayer? Vis(SbLayer l) => !l.On || (l.ByCount ? l.Count <= 0 : l.Spacing <= 0) ? null : l;
        static SbLayer? Mesh(SbLayer l) => !l.On || (l.ByCount ? l.Count <= 0 : l.Spacing <= 0) ? null : l;
        static SbLayer Wire(SbWire w) => new(true, new FtBar("W", w.D), w.Grid, 0, 0, false, 0);

        // Spacing is (across − 2·sideCover)/(count − 1), rounded, at least 10; e.g. across 3050,
        // sideCover 25, count 11 gives 300. A count of 1 divides by 1.
        SbLayer? ToSpacing(SbLayer? l, double across)
            => l is null || !l.ByCount
                ? l
                : l with
                {
                    Spacing = Math.Max(10, Math.Round((across - 2 * sideCover) / Math.Max(1, l.Count - 1))),
                    ByCount = false
                };

        SbType? TypeAt(SbPt p, out SbBay? at)
        {
            // Picks the first bay whose rectangle, widened by 1 unit, holds the point, and returns
            // null when that bay has no mark.
            at = bays.FirstOrDefault(b => p.X >= b.X0 - 1 && p.X <= b.X1 + 1 && p.Y >= b.Y0 - 1 && p.Y <= b.Y1 + 1);
            if (at is null || !typeOf.TryGetValue(at.No, out var m)) return null;
            return s.Of(m);
        }
    }

    // ------------------------------------------------------------------
    // เหล็กเสริมมุมนอกของขอบพื้น + เหล็กเสริมรอบช่องเปิด
    // ------------------------------------------------------------------
    static SbPt Unit(double x, double y)
    { double l = Math.Max(1e-9, Math.Sqrt(x * x + y * y)); return new(x / l, y / l); }

    /// <summary>
    /// Corners run counter-clockwise (Y up) when x0 &lt; x1 and y0 &lt; y1.
    /// </summary>
    static IReadOnlyList<SbPt> Rect(double x0, double y0, double x1, double y1)
        => [new SbPt(x0, y0), new SbPt(x1, y0), new SbPt(x1, y1), new SbPt(x0, y1)];

    /// <summary>เหล็กทแยง 45° ที่มุมนอกของขอบพื้น (เฉพาะแผงสองทาง)</summary>
    static IEnumerable<SbLine> CornerBars(IReadOnlyList<SbPt> outline, TypeAtPoint typeAt)
    {
        // The sign of this shoelace sum gives the outline's winding. Each vertex's turn is
        // compared with it, so only outer (convex) corners get bars.
        double sum = 0; for (int k = 0; k < outline.Count; k++)
        { var a = outline[k]; var b = outline[(k + 1) % outline.Count]; sum += a.X * b.Y - b.X * a.Y; }
        for (int i = 0; i < outline.Count; i++)
        {
            var p = outline[i];
            var prev = outline[(i + outline.Count - 1) % outline.Count];
            var next = outline[(i + 1) % outline.Count];
            var e1 = Unit(next.X - p.X, next.Y - p.Y);
            var e2 = Unit(prev.X - p.X, prev.Y - p.Y);
            // Only corners close to a right angle are kept: the cosine between the two edges must
            // be at most 0.1.
            if (Math.Abs(e1.X * e2.X + e1.Y * e2.Y) > 0.1) continue;          // ไม่ตั้งฉาก
            double cross = (p.X - prev.X) * (next.Y - p.Y) - (p.Y - prev.Y) * (next.X - p.X);
            if (cross * sum <= 0) continue;                                   // มุมใน

            // For a right-angled corner, the sum of the two edge directions points inward along
            // the bisector, so this probe lies about 14 units inside the slab.
            var q = new SbPt(p.X + (e1.X + e2.X) * 10, p.Y + (e1.Y + e2.Y) * 10);
            var t = typeAt(q, out var bay);
            if (t is null || bay is null || !t.Corner.On ||
                t.Kind is not (SbKind.OnBeams or SbKind.Topping))
                continue;
            if (!bay.TwoWay) continue;

            // Bars are centred half a diagonal of lc = Short/5 from the corner and spaced by gap
            // about that point. Multiplying by √2 turns the distance along the diagonal into the
            // leg length d, and bars with d ≤ 80 are skipped. E.g. Short 4000, count 3, gap 150
            // gives d ≈ 588, 800 and 1012.
            double lc = bay.Short / 5;
            var (count, gap) = CornerCount(t, lc);
            if (count < 1) continue;
            for (int k = 1; k <= count; k++)
            {
                double d = (lc * Math.Sqrt(2) / 2 + (k - (count + 1) / 2.0) * gap) * Math.Sqrt(2); if (d <= 80) continue;
                // Each end sits d − 40 along one edge and 40 in from the other edge, so the bar
                // crosses the corner at 45°.
                var a = new SbPt(p.X + e1.X * (d - 40) + e2.X * 40, p.Y + e1.Y * (d - 40) + e2.Y * 40);
                var b = new SbPt(p.X + e2.X * (d - 40) + e1.X * 40, p.Y + e2.Y * (d - 40) + e1.Y * 40);
                yield return new SbLine(bay.No, t.Mark, "corner", t.Corner.Bar, true, a, b, 1, new SbPt(0, 0))
                { HookStart = t.Corner.HookStart, HookEnd = t.Corner.HookEnd };
            }
        }
    }

    /// <summary>ชั้นเหล็กกำหนดเป็นจำนวนเส้น (หรือไม่ได้กำหนดระยะห่าง).</summary>
    public static bool IsCount(SbLayer l) => l.ByCount || l.Spacing <= 0;

    public static (int n, double gap) CornerCount(SbType t, double lc)
    {
        // With a spacing set, the count comes from BarSpec.Over over half the diagonal of lc and
        // the gap is that spacing. Otherwise a positive by-count value is used, else the type's
        // CornerCount, with a fixed gap of 150.
        if (!IsCount(t.Corner))
            return (new BarSpec(true, t.Corner.Bar, false, t.Corner.Spacing, 0, 0, 0).Over(lc * Math.Sqrt(2) / 2), t.Corner.Spacing);
        return ((t.Corner.ByCount && t.Corner.Count > 0) ? t.Corner.Count : t.CornerCount, 150);
    }

    public static (int n, double gap) OpeningCount(SbType t)
    {
        // Same rule as CornerCount, but the spaced count is taken over 250, and the count fallback
        // uses OpeningCount with a gap of 100.
        if (!IsCount(t.Opening))
            return (new BarSpec(true, t.Opening.Bar, false, t.Opening.Spacing, 0, 0, 0).Over(250), t.Opening.Spacing);
        return ((t.Opening.ByCount && t.Opening.Count > 0) ? t.Opening.Count : t.OpeningCount, 100);
    }

    /// <summary>รอบช่องเปิด: เหล็กขนานแต่ละด้าน ยื่นเลยมุม 40d ทั้งสองปลาย (บน+ล่าง) + เหล็กทแยงที่มุม</summary>
    static IEnumerable<SbLine> OpeningBars(IReadOnlyList<SbPt> hole, TypeAtPoint typeAt)
    {
        // The average of the vertices picks the type of the hole and serves as the reference point
        // for turning each edge normal outward.
        if (hole.Count < 3) yield break;
        var c = new SbPt(hole.Average(p => p.X), hole.Average(p => p.Y));
        var t = typeAt(c, out var bay);
        if (t is null || bay is null || !t.Opening.On) yield break;
        var (count, gap) = OpeningCount(t);
        if (count < 1) yield break;
        // Bars extend 40 bar diameters past each end of an edge; a 12 mm bar gives 480.
        double ext = 40 * t.Opening.Bar.D;
        for (int i = 0; i < hole.Count; i++)
        {
            var a0 = hole[i]; var b0 = hole[(i + 1) % hole.Count];
            var u = Unit(b0.X - a0.X, b0.Y - a0.Y); // ตามด้าน
            var n = new SbPt(-u.Y, u.X);            // ตั้งฉาก
            var m = new SbPt((a0.X + b0.X) / 2, (a0.Y + b0.Y) / 2);
            if ((m.X - c.X) * n.X + (m.Y - c.Y) * n.Y < 0) n = new SbPt(-n.X, -n.Y); // ชี้ออก (นอกช่อง)
            // The first bar sits 50 outside the edge, and each further bar is a further gap
            // outward. Each edge yields two sets that differ only in the fifth constructor
            // argument.
            var a = new SbPt(a0.X - u.X * ext + n.X * 50, a0.Y - u.Y * ext + n.Y * 50);
            var b = new SbPt(b0.X + u.X * ext + n.X * 50, b0.Y + u.Y * ext + n.Y * 50);
            var step = new SbPt(n.X * gap, n.Y * gap);
            yield return new SbLine(bay.No, t.Mark, "opening", t.Opening.Bar, false, a, b, count, step)
            { HookStart = t.Opening.HookStart, HookEnd = t.Opening.HookEnd };
            yield return new SbLine(bay.No, t.Mark, "opening", t.Opening.Bar, true, a, b, count, step)
            { HookStart = t.Opening.HookStart, HookEnd = t.Opening.HookEnd };
            // เหล็กทแยงที่มุม
            var prev = hole[(i + hole.Count - 1) % hole.Count];
            // dir points away from the hole along the bisector at vertex a0. The diagonal bar is
            // centred 150 from the vertex, is 2·ext long and lies across that bisector.
            var uPrev = Unit(b0.X - a0.X, b0.Y - a0.Y);
            var uNext = Unit(prev.X - a0.X, prev.Y - a0.Y);
            var dir = Unit(-(uPrev.X + uNext.X), -(uPrev.Y + uNext.Y));
            var mid2 = new SbPt(a0.X + dir.X * 150, a0.Y + dir.Y * 150);
            var along = new SbPt(-dir.Y, dir.X);
            yield return new SbLine(bay.No, t.Mark, "opening-diagonal", t.Opening.Bar, false,
                new SbPt(mid2.X - along.X * ext, mid2.Y - along.Y * ext),
                new SbPt(mid2.X + along.X * ext, mid2.Y + along.Y * ext),
                1, new SbPt(0, 0));
        }
    }

    /// <summary>ระยะหุ้มบน/ล่างเมื่อพื้นบางกว่าระยะหุ้มรวมเหล็ก — ยึดด้านที่ระบุ แล้วให้อีกด้านรับส่วนที่เหลือ
    /// ถ้ายึดไม่ได้ วางตะแกรงกลางความหนา.</summary>
    public static (double top, double bottom) ToppingCovers(double thickness, double coverTop, double coverBottom,
        double dMajor, double dMinor, SbLevel level)
    {
        double bars = dMajor + dMinor;
        double Rest(double kept) => Math.Max(0, Math.Floor(thickness - kept - bars));
        // The stated covers are kept only if they and both bar diameters leave at least 1 unit of
        // the thickness to spare.
        if (coverTop + coverBottom + bars <= thickness - 1)
            return (coverTop, coverBottom);
        double half = Math.Max(0, Math.Floor((thickness - bars) / 2));
        // The side named by level keeps its cover if that plus the bars fits; the other side gets
        // the floored remainder. E.g. thickness 50, covers 20/20, bars 12+12, level Bottom gives
        // top 6 and bottom 20.
        switch (level)
        {
            case SbLevel.Top:
                if (coverTop + bars < thickness) return (coverTop, Rest(coverTop));
                break;
            case SbLevel.Bottom:
                if (coverBottom + bars < thickness) return (Rest(coverBottom), coverBottom);
                break;
        }

        // Reached when the named side cannot keep its cover or the level is neither Top nor
        // Bottom. Both covers become the floored half of the space left after the bars, e.g. 13
        // for the case above.
        return (half, half);
    }

    /// <summary>ระยะยกตะแกรงจากระยะหุ้มล่างให้อยู่กลางความหนาพื้น</summary>
    public static double MiddleLift(double thickness, double coverBottom, double dMajor, double dMinor)
        => Math.Max(0, thickness / 2 - coverBottom - (dMajor + dMinor) / 2);

    /// <summary>รายการเหล็กของพื้นที่: ชั้น, ขนาด, จำนวนเส้น, ความยาว (หักระยะหุ้มแล้ว)</summary>
    public static IReadOnlyList<(string what, FtBar bar, int bars, double length)> Bars(SbArea a, double cover = 25)
    {
        double x0 = a.Outline.Min(p => p.X), x1 = a.Outline.Max(p => p.X);
        double y0 = a.Outline.Min(p => p.Y), y1 = a.Outline.Max(p => p.Y);
        // Bar length and laying width are the area's extents less cover at both ends.
        double w = x1 - x0 - 2 * cover, h = y1 - y0 - 2 * cover;
        var list = new List<(string, FtBar, int, double)>();
        // จำนวนเส้น = floor(ระยะที่เรียง/ระยะห่าง) + 1
        void Line(string name, SbLayer? l, bool alongX)
        {
            // Layers still set by count (spacing 0 or less) are not listed.
            if (l is null || l.Spacing <= 0) return;
            // Bars along X are w long and laid across h; e.g. h = 3000 − 50 = 2950 at spacing 200
            // gives floor(14.75) + 1 = 15 bars.
            double span = alongX ? w : h, along = alongX ? h : w;
            list.Add((name, l.Bar, (int)Math.Floor(Math.Max(0, along) / l.Spacing) + 1, Math.Max(0, span)));
        }
        Line("ล่างหลัก", a.BottomMajor, a.MajorAlongX);
        Line("ล่างรอง", a.BottomMinor, !a.MajorAlongX);
        Line("บนหลัก", a.TopMajor, a.MajorAlongX);
        Line("บนรอง", a.TopMinor, !a.MajorAlongX);
        return list;
    }

    /// <summary>ป้ายตรวจ — ชั้นเหล็กที่ระยะห่างเกิน 3t / 450 มม. และพื้นทางเดียว</summary>
    public static IReadOnlyList<string> Checks(SbBay bay, SbType t, double thickness)
    {
        var warnings = new List<string>();
        foreach (var (name, l) in new[]
        {
            ("เหล็กล่างทางสั้น", t.BottomShort),
            ("เหล็กล่างทางยาว", t.BottomLong),
            ("เหล็กบน", t.TopOver),
        })
        {
            if (!l.On) continue;
            // The limit is the smaller of three times the thickness and 450; a thickness of 120
            // gives 360. Only layers that are on are checked.
            double max = Math.Min(3 * thickness, 450);
            if (l.Spacing > max)
                warnings.Add($"ช่อง {bay.No} {name} @{l.Spacing:0} เกิน 3t ({3 * thickness:0}) / 450 มม.");
        }

        // One-way bays on beams get a note showing the long-to-short ratio.
        if (t.Kind == SbKind.OnBeams && !bay.TwoWay)
            warnings.Add($"ช่อง {bay.No} พื้นทางเดียว (ยาว/สั้น {bay.Long / bay.Short:0.0}) — เหล็กทางยาวเป็นเหล็กกันร้าว");

        return warnings;
    }
}
