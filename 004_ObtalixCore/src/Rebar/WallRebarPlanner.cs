/*
 * Plans the reinforcement for one wall in its own u/v plane, with depth across the thickness as
 * the middle coordinate of FrPt. Plan looks up the wall type by mark and builds at most one mesh
 * area: wire fabric, a two-layer mesh or a single mesh lifted to mid-thickness. It then adds bar
 * sets around each large enough opening, and U bars at free wall ends and along a free top edge.
 * It returns warnings alongside them. Bars expands an area into straight segments broken around
 * openings, or a set into its repeated copies. Outline, Pieces and Checks give the notched
 * outline, solid rectangles and spacing warnings.
 */
namespace Obtalix.Core.Rebar;

/// <summary>วางเหล็กผนัง: ตะแกรง, เหล็กรอบช่องเปิด, เหล็กกันร้าวมุมช่อง และเหล็ก U</summary>
public static class WallRebarPlanner
{
    /// <summary>
    /// Returns the spec only when it is switched on and has a usable count or spacing; otherwise
    /// null. Every caller treats null as "place nothing".
    /// </summary>
    static BarSpec On(BarSpec b) =>
        b.On && (b.ByCount ? b.Count > 0 : b.Spacing > 0) ? b : null;

    public static WlPlan Plan(WlWall wall, string mark, WallRebarSettings s)
    {
        var warn = new List<string>();
        var sets = new List<WlSet>();
        // An unknown mark ends planning at once, with no areas, no sets and a single warning.
        var t = s.Of(mark);
        if (t is null) return new WlPlan(Array.Empty<WlArea>(), Array.Empty<WlSet>(), new[] { "ไม่มีชนิดผนัง " + mark });
        // Later code treats exactly 2 as two meshes and any other value as one mesh.
        int layers = t.LayersFor(wall.Thickness);

        // CoverOther is the cover kept from all four wall edges and around openings, as opposed to
        // the face covers across the thickness.
        var L = wall.Length; var H = wall.Height; var c = wall.CoverOther;
        var outline = Outline(wall);

        // เหล็กที่ตั้งเป็นจำนวน — แปลงเป็นระยะ (ระยะหาเอง)
        BarSpec Fit(BarSpec b, bool vertical) {
            // Turns a count into an even spacing over the wall span minus cover at both ends,
            // rounded and at least 10. Vertical bars are spaced across L, horizontal ones across
            // H. Example: L 3000, c 50, count 11 gives 2900 / 10 = 290. Count 1 divides by 1 and
            // gives 2900.
            var b0 = On(b);
            if (b0 == null || !b0.ByCount) return b0;
            double len = (vertical ? L : H) - 2 * c;
            return b0 with { Spacing = Math.Max(10, Math.Round(len / Math.Max(1, b0.Count - 1))), ByCount = false };
        }
        // The major direction is the one placed nearest the face in each mesh, so ext/int specs
        // are swapped into major/minor order here.
        bool vert = t.VerticalOutside;
        var (extMajor, extMinor) = vert ? (t.VerticalExt, t.HorizontalExt) : (t.HorizontalExt, t.VerticalExt);
        var (intMajor, intMin) = vert ? (t.VerticalInt, t.HorizontalInt) : (t.HorizontalInt, t.VerticalInt);
        var wire = t.Wire;
        WlArea area;
        if (wire != null && wire.On)
        {
            // ตะแกรงสำเร็จ — ลวดขนาดเดียวกันทั้งสองแกน
            var w = new BarSpec(true, new FtBar("W", wire.D), false, wire.Grid, 0, 0, 0);
            // Fabric uses one spec with the grid as spacing for both directions. The inner pair
            // exists only with two layers, and only a single fabric layer is lifted.
            area = new WlArea(t.Mark, outline, vert, w, w, layers == 2 ? w : null, layers == 2 ? w : null, true, layers == 1 ? Lift(wall, wire.D, wire.D) : 0);
        }
        else if (layers == 2)
        {
            area = new WlArea(t.Mark, outline, vert, Fit(extMajor, vert), Fit(extMinor, !vert), Fit(intMajor, vert), Fit(intMin, !vert), false, 0);
        }
        else
        {
            var major = Fit(extMajor, vert);
            var minor = Fit(extMinor, !vert);
            // A single mesh uses only the outer specs, and a switched-off direction counts as
            // diameter 0 in the lift.
            area = new WlArea(t.Mark, outline, vert, major, minor, null, null, false, Lift(wall, major?.Bar.D ?? 0, minor?.Bar.D ?? 0));
        }
        var areas = new List<WlArea>();
        // When no mesh layer survives, area is still used below; its null specs give zero
        // diameters for the depth planes.
        if (area.ExtMajor == null && area.ExtMinor == null && area.IntMajor == null && area.IntMinor == null)
            warn.Add("ไม่มีชั้นตะแกรงเปิด — ข้ามตะแกรง");
        else
            areas.Add(area);

        // ระยะจากผิวนอกถึงหลังตะแกรง — ให้เหล็กเสริมไม่ทับเหล็กตะแกรง
        double dExtMajor = area.ExtMajor?.Bar.D ?? 0, dExtMinor = area.ExtMinor?.Bar.D ?? 0;
        double dIntMajor = area.IntMajor?.Bar.D ?? 0, dIntMinor = area.IntMinor?.Bar.D ?? 0;
        // Depth of the back of the outer mesh. Example: two layers, CoverExt 30, bars 12 and 10
        // give 52. A single mesh also adds its lift.
        double meshExtIn = layers == 2
            ? wall.CoverExt + dExtMajor + dExtMinor
            : wall.CoverExt + area.MiddleLift + dExtMajor + dExtMinor;
        // With one mesh the inner plane equals the outer one, so Lines yields a single plane.
        double meshIntIn = layers == 2
            ? wall.Thickness - wall.CoverInt - dIntMajor - dIntMinor
            : meshExtIn;

        // แนวความหนาที่วางเหล็กเสริม: ชั้นเดียว = หลังตะแกรงนอก, 2 ชั้น = หลังตะแกรงนอกและใน
        IEnumerable<double> Lines(double d) => layers == 2
            ? new[] { meshExtIn + d / 2, meshIntIn - d / 2 }
            : new[] { meshExtIn + d / 2 };
        // ขาเหล็ก U สองด้านของความหนา
        (double we, double wi) Faces(double d) => layers == 2
            ? (meshExtIn + d / 2, meshIntIn - d / 2)
            : (wall.CoverExt + d / 2, wall.Thickness - wall.CoverInt - d / 2);
        // Keeps extended bar ends on the cover lines rather than past the wall edges.
        double ClampU(double u) => Math.Clamp(u, c, L - c);
        double ClampV(double v) => Math.Clamp(v, c, H - c);
        bool Inside((double u, double v) p) =>
            p.u >= c - 1e-6 && p.u <= L - c + 1e-6 && p.v >= c - 1e-6 && p.v <= H - c + 1e-6;
        // The caller fixes the count and the step vector directly, unlike SetAt.
        WlSet Set(string role, BarSpec b, IReadOnlyList<FrPt> path, int n, FrPt step) => new(
            t.Mark, role, b.Bar, path, n, step, b.HookStart, b.HookEnd);
        WlSet SetAt(string role, BarSpec b, Func<double, IReadOnlyList<FrPt>> at, double from, double to, bool vertical)
        {
            // Spreads bars evenly from from to to: total 1000 with 5 bars gives a step of 250. A
            // single bar gets step 0, and a reversed range gives total 0. The path is built at
            // from, and the step runs along the third coordinate for vertical sets, else the
            // first.
            double total = Math.Max(0, to - from);
            int n = b.Over(total, 1);
            double step = n > 1 ? total / (n - 1) : 0;
            return new WlSet(t.Mark, role, b.Bar, at(from), n, vertical ? new FrPt(0, 0, step) : new FrPt(step, 0, 0), b.HookStart, b.HookEnd);
        }

        // เหล็กรอบช่องเปิด: ขอบ 4 ด้าน + เฉียงมุม + เหล็ก U
        foreach (var o in wall.Openings)
        {
            // One dimension below MinOpening is enough to skip edge, diagonal and U bars for that
            // opening.
            if (o.W < t.MinOpening || o.H < t.MinOpening)
            {
                warn.Add($"ช่องเปิด {o.W:0}×{o.H:0} เล็กกว่า {t.MinOpening:0} มม. — ไม่ใส่เหล็กรอบช่อง");
                continue;
            }
            // A side only gets bars when the opening edge lies more than 50 past the cover line,
            // leaving room between the opening and the wall edge.
            bool left = o.U0 > c + 50, right = o.U1 < L - c - 50,
                 bottom = o.V1 < H - c - 50, top = o.V0 > c + 50;
            // Edge bars sit outside any opening U bar, so its diameter enters their offset even
            // though it is placed later.
            double openU = On(t.OpeningU)?.Bar.D ?? 0;
            var edge = On(t.Edge);
            if (edge != null)
            {
                double d = edge.Bar.D;
                // Step is 100 for count-based specs, otherwise the spec spacing. Example offset: c
                // 50, U bar 10, edge bar 16 gives 50 + 10 + 8 = 68 from the opening edge.
                int count = edge.Over(250, 1);
                double step = edge.ByCount ? 100 : edge.Spacing;
                double off = c + openU + d / 2;
                double extend = t.EdgeExtend;
                // One set per open side per depth plane. Each step sign points away from the
                // opening, so repeated bars move outward.
                foreach (double uv in Lines(d))
                {
                    if (left) sets.Add(Set("edge", edge, new FrPt[]
                        { new(o.U0 - off, uv, ClampV(o.V0 - extend)),
                          new(o.U0 - off, uv, ClampV(o.V1 + extend)) }, count, new FrPt(-step, 0, 0)));
                    if (right) sets.Add(Set("edge", edge, new FrPt[]
                        { new(o.U1 + off, uv, ClampV(o.V0 - extend)),
                          new(o.U1 + off, uv, ClampV(o.V1 + extend)) }, count, new FrPt(step, 0, 0)));
                    if (bottom) sets.Add(Set("edge", edge, new FrPt[]
                        { new(ClampU(o.U0 - extend), uv, o.V1 + off), new(ClampU(o.U1 + extend), uv, o.V1 + off) }, count, new FrPt(0, 0, step)));
                    if (top) sets.Add(Set("edge", edge, new FrPt[]
                        { new(ClampU(o.U0 - extend), uv, o.V0 - off), new(ClampU(o.U1 + extend), uv, o.V0 - off) }, count, new FrPt(0, 0, -step)));
                }
            }
            var dia = On(t.Diagonal);
            if (dia != null)
            {
                double d = dia.Bar.D;
                int count = dia.Over(150, 1);
                double gap = dia.ByCount ? 100 : dia.Spacing;
                // Each corner carries the outward signs in u and v. It is used only when both
                // sides meeting there are open.
                foreach (var (cu, cv, su, sv, open) in new (double, double, double, double, bool)[]
                    { (o.U0, o.V0, -1, -1, left && top), (o.U1, o.V0, 1, -1, right && top),
                      (o.U0, o.V1, -1, 1, left && bottom), (o.U1, o.V1, 1, 1, right && bottom) })
                {
                    if (!open) continue;
                    // dir is the unit diagonal pointing out of the opening from the corner. ext is
                    // perpendicular to it: each bar runs along ext, and copies repeat along dir.
                    double k = Math.Sqrt(0.5);
                    double[] dir = { su * k, sv * k };
                    double[] ext = { -sv * k, su * k };
                    // The first bar crosses the diagonal 100 + c from the corner.
                    double first = 100 + c;
                    // เหล็กทุกเส้นในชุดต้องอยู่ในผนังทั้งสองปลาย
                    bool Fits(double h) => Enumerable.Range(0, count).All(n =>
                    {
                        // Both ends of bar n are tested at distance first + n·gap along the
                        // diagonal.
                        double pu = cu + dir[0] * (first + n * gap), pv = cv + dir[1] * (first + n * gap);
                        return new[] { (pu - ext[0] * h, pv - ext[1] * h), (pu + ext[0] * h, pv + ext[1] * h) }.All(Inside);
                    });
                    // With DiagonalLength 1200, half starts at 600 and drops by 10 until every bar
                    // fits or half reaches 150.
                    double half = t.DiagonalLength / 2;
                    // สั้นลงทีละ 10 มม. ไม่ให้เลยผนัง — ต่ำสุดครึ่งหนึ่งของความยาวเดิม
                    while (half > 150 && !Fits(half)) half -= 10;
                    // Halves below a quarter of the length, 300 in that example, are rejected, so
                    // a bar is never kept shorter than half its set length.
                    if (!Fits(half) || half < t.DiagonalLength / 4)
                        { warn.Add($"มุมช่องเปิด {cu:0},{cv:0} ชิดขอบผนัง ไม่มีที่ให้เหล็กกันร้าว — ข้าม"); continue; }
                    if (half < t.DiagonalLength / 2)
                        warn.Add($"เหล็กกันร้าวที่มุม {cu:0},{cv:0} สั้นลงเป็น {2 * half:0} มม. ให้อยู่ในผนัง");
                    // u0, v0 is the centre of the first bar; its two ends are offset by ±half
                    // along ext.
                    double u0 = cu + dir[0] * first, v0 = cv + dir[1] * first;
                    foreach (double uv in Lines(d))
                        sets.Add(Set("diagonal", dia, new FrPt[]
                        { new(u0 - ext[0] * half, uv, v0 - ext[1] * half), new(u0 + ext[0] * half, uv, v0 + ext[1] * half) }, count, new FrPt(dir[0] * gap, 0, dir[1] * gap)));
                }
            }
            // เหล็ก U รอบช่องเปิด — เฉพาะด้านที่มีที่ว่าง (ขาหันออกจากช่อง)
            var ou = On(t.OpeningU);
            // Each U path goes from the leg tip to the bend face, across the thickness, and back
            // out, so the legs point away from the opening. Side bars spread along v from V0 + c
            // to V1 - c.
            if (ou != null)
            {
                double d = ou.Bar.D;
                var (we, wi) = Faces(d);
                // face puts the closed end of the U at cover plus half a bar from the opening
                // edge.
                double face = c + d / 2, leg = t.OpeningULeg;
                if (left) sets.Add(SetAt("opening-u", ou, u => new FrPt[] { new(o.U0 - leg, we, u), new(o.U0 - face, we, u), new(o.U0 - face, wi, u), new(o.U0 - leg, wi, u) }, o.V0 + c, o.V1 - c, true));
                if (right) sets.Add(SetAt("opening-u", ou, u => new FrPt[] { new(o.U1 + leg, we, u), new(o.U1 + face, we, u), new(o.U1 + face, wi, u), new(o.U1 + leg, wi, u) }, o.V0 + c, o.V1 - c, true));
                // Bars on the V0 and V1 sides spread along u from U0 + c to U1 - c.
                if (bottom) sets.Add(SetAt("opening-u", ou, x => new FrPt[] { new(x, we, o.V1 + leg), new(x, we, o.V1 + face), new(x, wi, o.V1 + face), new(x, wi, o.V1 + leg) }, o.U0 + c, o.U1 - c, false));
                if (top) sets.Add(SetAt("opening-u", ou, x => new FrPt[] { new(x, we, o.V0 - leg), new(x, we, o.V0 - face), new(x, wi, o.V0 - face), new(x, wi, o.V0 - leg) }, o.U0 + c, o.U1 - c, false));
            }
        }

        // เหล็ก U ปลายผนังที่ลอยอิสระ + ปิดหัวผนัง
        var wallU = On(t.WallU);
        // End U bars spread over the full height between covers, with the bend at u = face or L -
        // face.
        if (wallU != null)
        {
            double d = wallU.Bar.D;
            var (we, wi) = Faces(d);
            double face = c + d / 2, leg = t.WallULeg;
            if (t.WallUEnds && wall.StartFree)
                sets.Add(SetAt("wall-u", wallU, v => new FrPt[] { new(leg, we, v), new(face, we, v), new(face, wi, v), new(leg, wi, v) }, c, H - c, true));
            if (t.WallUEnds && wall.EndFree)
                sets.Add(SetAt("wall-u", wallU, v => new FrPt[] { new(L - leg, we, v), new(L - face, we, v), new(L - face, wi, v), new(L - leg, wi, v) }, c, H - c, true));
            // ปิดหัวผนัง — เว้นช่วงที่ช่องเปิดชนหัวผนัง
            if (t.WallUTop && wall.TopFree)
            {
                // Openings reaching within c + 50 of v = H cut the cap, each blocking U0 - c to U1
                // + c. The sentinel (L - c, L) closes the last run. Example: L 6000, c 50, one
                // opening 2000..3000 gives runs 50..1950 and 3050..5950. Runs of 50 or less are
                // dropped.
                var above = wall.Openings.Where(o => o.V1 >= H - c - 50).OrderBy(o => o.U0).ToList();
                double cursor = c;
                foreach (var (start, end) in above.Select(o => (o.U0 - c, o.U1 + c)).Append((L - c, L)))
                {
                    if (start - cursor > 50)
                        sets.Add(SetAt("wall-u", wallU, x => new FrPt[] { new(x, we, H - leg), new(x, we, H - face), new(x, wi, H - face), new(x, wi, H - leg) }, cursor, start, false));
                    cursor = end;
                }
            }
        }
        return new WlPlan(areas, sets, warn);
    }

    /// <summary>ขอบนอกสี่เหลี่ยม มีขอบช่องเปิดเว้า</summary>
    public static IReadOnlyList<SbPt> Outline(WlWall wall)
    {
        // Walks the v = 0 edge from u 0 to L, notching openings that start at v ≤ 1 without
        // reaching H. It then walks back along v = H, notching openings that reach H without
        // starting at 0. Openings inside the wall are not part of the outline.
        var L = wall.Length; var H = wall.Height;
        double Clampu(double u) => Math.Clamp(u, 0, L);
        var pts = new List<SbPt> { new(0, 0) };
        foreach (var o in wall.Openings.Where(o => o.V0 <= 1 && o.V1 < H - 1).OrderBy(o => o.U0))
            pts.AddRange(new SbPt[] { new(Clampu(o.U0), 0), new(Clampu(o.U0), o.V1), new(Clampu(o.U1), o.V1), new(Clampu(o.U1), 0) });
        pts.AddRange(new SbPt[] { new(L, 0), new(L, H) });
        foreach (var o in wall.Openings.Where(o => o.V1 >= H - 1 && o.V0 > 1).OrderByDescending(o => o.U1))
            pts.AddRange(new SbPt[] { new(Clampu(o.U1), H), new(Clampu(o.U1), o.V0), new(Clampu(o.U0), o.V0), new(Clampu(o.U0), H) });
        pts.Add(new(0, H));
        // ลบจุดซ้ำ/เส้นตรง
        var clean = new List<SbPt>();
        // Openings flush with u = 0 or L repeat corner points; consecutive repeats and a closing
        // repeat of the first point are dropped.
        foreach (var p in pts)
            if (clean.Count == 0 || clean[^1] != p) clean.Add(p);
        if (clean.Count > 1 && clean[0] == clean[^1]) clean.RemoveAt(clean.Count - 1);
        // Removes vertices whose neighbours form a zero cross product, meaning collinear. The loop
        // walks backward so removals do not shift unvisited indices, and it stops at three points.
        for (int i = clean.Count - 1; i >= 0 && clean.Count > 3; i--)
        {
            var a = clean[(i + clean.Count - 1) % clean.Count]; var b = clean[i]; var cnx = clean[(i + 1) % clean.Count];
            if (Math.Abs((b.X - a.X) * (cnx.Y - b.Y) - (b.Y - a.Y) * (cnx.X - b.X)) < 1e-6) clean.RemoveAt(i);
        }
        return clean;
    }

    /// <summary>ระยะยกตะแกรงชั้นเดียวให้อยู่กลางความหนาผนัง</summary>
    static double Lift(WlWall wall, double dMajor, double dMinor) =>
        Math.Max(0, wall.Thickness / 2 - wall.CoverExt - (dMajor + dMinor) / 2);

    /// <summary>
    /// เหล็กตะแกรงทีละเส้น (นอก/ใน แกนหลัก/แกนรอง) — ตัดเว้นช่วงที่ผ่านช่องเปิด
    /// </summary>
    public static IEnumerable<WlBar> Bars(WlWall wall, WlArea a)
    {
        // Depths match the planes in Plan: outer layers stack from CoverExt plus the lift, inner
        // layers stack back from the inner face.
        var L = wall.Length; var H = wall.Height; var c = wall.CoverOther; var thick = wall.Thickness;
        double lift = a.MiddleLift;
        double dExtMajor = a.ExtMajor?.Bar.D ?? 0, dExtMinor = a.ExtMinor?.Bar.D ?? 0;
        double dIntMajor = a.IntMajor?.Bar.D ?? 0, dIntMinor = a.IntMinor?.Bar.D ?? 0;
        var layers = new (string role, BarSpec spec, bool vertical, double y)[]
        {
            ("ext-major", a.ExtMajor, a.MajorVertical, wall.CoverExt + lift + dExtMajor / 2),
            ("ext-minor", a.ExtMinor, !a.MajorVertical, wall.CoverExt + lift + dExtMajor + dExtMinor / 2),
            ("int-major", a.IntMajor, a.MajorVertical, thick - wall.CoverInt - dIntMajor / 2),
            ("int-minor", a.IntMinor, !a.MajorVertical, thick - wall.CoverInt - dIntMajor - dIntMinor / 2),
        };
        foreach (var (role, spec, vertical, y) in layers)
        {
            // Count-based specs converted by Plan already carry a spacing; a spec still without
            // one is skipped.
            if (spec == null || spec.Spacing <= 0) continue;
            double across = vertical ? L : H, along = vertical ? H : L;
            // Bars start on the cover line and repeat by spacing while they stay within the far
            // cover plus a tolerance. Across 3000, c 50, spacing 200 gives 15 bars, at 50 to 2850.
            for (double x = c; x <= across - c + 1e-6; x += spec.Spacing)
            {
                // ช่วงที่เส้นนี้ผ่านช่องเปิด (รวมระยะหุ้ม)
                var gaps = wall.Openings
                    .Where(o => vertical ? x > o.U0 - c && x < o.U1 + c : x > o.V0 - c && x < o.V1 + c)
                    .Select(o => vertical ? (o.V0 - c, o.V1 + c) : (o.U0 - c, o.U1 + c))
                    .OrderBy(g => g.Item1).ToList();
                double from = c;
                // The sentinel gap at along - c ends the last piece on the far cover line. from
                // only moves forward, so overlapping gaps are not reopened. Pieces of 1 mm or less
                // are not emitted.
                foreach (var (g0, g1) in gaps.Append((along - c, along - c)))
                {
                    if (g0 - from > 1)
                        yield return new WlBar(role, spec.Bar, vertical
                            ? new FrPt[] { new(x, y, from), new(x, y, g0) }
                            : new FrPt[] { new(from, y, x), new(g0, y, x) });
                    from = Math.Max(from, g1);
                }
            }
        }
    }

    /// <summary>
    /// แต่ละเส้น → ชุด polyline สำหรับ mesh แบบเรียบง่าย
    /// </summary>
    public static IEnumerable<IReadOnlyList<FrPt>> Bars(WlSet s)
    {
        // Copy n is the path shifted by n times Step; a count of 0 yields nothing.
        for (int n = 0; n < s.Count; n++)
            yield return s.Path.Select(p => new FrPt(
                p.X + s.Step.X * n, p.Y + s.Step.Y * n, p.Z + s.Step.Z * n)).ToList();
    }

    /// <summary>
    /// ชิ้นผนังสี่เหลี่ยมระหว่างช่องเปิด (x0..x1, y0..y1 เป็นมม.)
    /// </summary>
    public static IEnumerable<(double x0, double y0, double x1, double y1)> Pieces(WlWall wall)
    {
        // Every opening u edge inside the wall, plus both wall ends, becomes a strip boundary.
        var cuts = wall.Openings.SelectMany(o => new[] { o.U0, o.U1 }).Append(0).Append(wall.Length)
            .Where(u => u >= 0 && u <= wall.Length).Distinct().OrderBy(u => u).ToList();
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            var (u0, u1) = (cuts[i], cuts[i + 1]);
            if (u1 - u0 < 1) continue;
            // Openings must overlap the strip by more than 1 mm; the solid parts of the strip lie
            // between them in v order, ending at the Height sentinel. Example: wall 5000×3000,
            // opening u 1000..2000, v 800..2000 gives (1000,0,2000,800) and (1000,2000,2000,3000)
            // for that strip.
            var zones = wall.Openings.Where(o => o.U0 < u1 - 1 && o.U1 > u0 + 1).OrderBy(o => o.V0).ToList();
            double from = 0;                                   // ขอบบนของช่องก่อนหน้า
            foreach (var (zt, zb) in zones.Select(o => (o.V0, o.V1)).Append((wall.Height, wall.Height)))
            {
                if (zt - from > 1) yield return (u0, from, u1, zt);
                from = Math.Max(from, zb);
            }
        }
    }

    /// <summary>เตือนระยะเหล็กตะแกรงที่เกิน 3t หรือ 450 มม.</summary>
    public static IReadOnlyList<string> Checks(WlWall wall, WlType t)
    {
        var warn = new List<string>();
        // Thickness 120 gives 360, and 200 or more gives 450. Only switched-on, spacing-based
        // specs of the type are checked, not spacings Plan derives from counts.
        double cap = Math.Min(3 * wall.Thickness, 450.0);
        foreach (var (name, b) in new[] { ("แนวตั้งด้านนอก", t.VerticalExt), ("แนวตั้งด้านใน", t.VerticalInt),
            ("แนวนอนด้านนอก", t.HorizontalExt), ("แนวนอนด้านใน", t.HorizontalInt) })
            if (b.On && !b.ByCount && b.Spacing > cap)
                warn.Add($"{name} @{b.Spacing:0} เกินค่าขั้นต่ำ {cap:0} มม. (3t / 450)");
        return warn;
    }
}
