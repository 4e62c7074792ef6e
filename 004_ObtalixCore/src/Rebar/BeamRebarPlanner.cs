/*
 * Lays out the reinforcement of one beam line as bars, tie runs and warning notes. Plan first
 * calls Resolve, which turns every spacing-based bar setting into a fixed count. It then builds
 * the main top and bottom bars split into lapped pieces, and replaces them with pier-to-tip bars
 * for a two-support cantilever. It adds extra top bars over supports and extra bottom bars within
 * spans, builds tie runs per span, splits double-pattern ties into two loops, and sets end hook
 * angles last. Positions use x along the beam, y across the width centred on zero, and z measured
 * up from the beam bottom.
 */
namespace Obtalix.Core.Rebar;

public static class BeamRebarPlanner
{
    /// <summary>
    /// RowGap is the clear gap RowZ leaves between bar rows; StaggerLaps scales the lap length to
    /// give the extra set-back used for alternate bars when joints are staggered.
    /// </summary>
    public const double RowGap = 25, StaggerLaps = 1.3;

    public static BeamRebarSettings Resolve(BmLine line, BeamRebarSettings s)
    {
        // d is the outer tie diameter, so the width left for bar centres is B minus both side
        // covers and ties, minus one bar diameter.
        double d = s.Ties.Outer.D;
        // Cap turns a spacing into a bar count over that centre-to-centre width through
        // BarSpec.Over, passing least (2 for a layer's first row, 1 otherwise).
        int Cap(double bar, double spacing, int least) =>
            new BarSpec(true, new FtBar("DB", bar), false, spacing).Over(
                line.B - 2 * (line.CoverSide + d) - bar, least);
        // Row one is always kept and other rows only when On; because Select indexes after
        // filtering, k == 0 is still the first row, and converted rows drop BySpacing so Plan only
        // sees counts.
        BmLayer Lay(BmLayer layer) { var rows = layer.Rows
            .Where((r, k) => k == 0 || r.On)
            .Select((r, k) => r.BySpacing ? r with { Count = Cap(r.Bar.D, r.Spacing, k == 0 ? 2 : 1), BySpacing = false } : r)
            .ToList(); return new(rows) { StartAngle = layer.StartAngle, EndAngle = layer.EndAngle }; }
        var x = s.Extra;
        // The three extra bar sets are converted the same way as the main rows.
        int top = x.TopBySpacing ? Cap(x.TopBar.D, x.TopSpacing, 1) : x.TopCount;
        int inner = x.InnerBySpacing ? Cap(x.InnerBar.D, x.InnerSpacing, 1) : x.InnerCount;
        int bottom = x.BottomBySpacing ? Cap(x.BottomBar.D, x.BottomSpacing, 1) : x.BottomCount;
        // Disabled extra sets get a count of zero, and every BySpacing flag is cleared, so later
        // code can test counts alone.
        return s with
        {
            Main = new(Lay(s.Main.Top), Lay(s.Main.Bottom)),
            Extra = x with
            {
                // ชั้นบน (ชุด 1 + ชุด 2) รวมเป็นรายการเดียว
                TopOn = x.TopOn || x.InnerOn, TopCount = x.TopOn ? top : 0,
                TopInnerCount = x.InnerOn ? inner : 0, TopInnerBar = x.InnerBar,
                TopInnerOn = null, TopBySpacing = false, InnerBySpacing = false,
                BottomCount = bottom, BottomBySpacing = false,
            },
        };
    }

    public static BmPlan Plan(BmLine line, BeamRebarSettings s)
    {
        // Settings are resolved here, so callers pass the raw settings.
        s = Resolve(line, s);
        var notes = new List<string>();
        var bars = new List<BmBar>();
        double d = s.Ties.Outer.D;
        var spans = line.Spans;

        // ปลายเหล็กซ้าย/ขวา: ชิดผิวคอนกรีต หรือชิดกรงเหล็กเสาเมื่อวางในกรงเสา
        double StartX(double d0) => line.Start + Pad(0) + d0 / 2;
        // Example: Start 0, side cover 40 and a 20 bar give a first bar centre at 50.
        double EndX(double d0)   => line.End - Pad(line.Supports.Count - 1) - d0 / 2;
        // Only an end support wider than 1 counts as a column for the column cage offset.
        double Pad(int supportIndex) => s.Ends.InsideColumnCage && line.Supports[supportIndex].Width > 1
            ? s.Ends.ColumnCage : line.CoverSide;

        // แต่ละชั้น จำเป็นต้องต่อทาบไหม — เส้นยาวกว่าความยาวเหล็กเส้นก็ต้องแบ่ง
        foreach (var (layer, top) in new[] { (s.Main.Top, true), (s.Main.Bottom, false) })
        {
            var zones = LapZones(line, top);
            int breaks = 0;
            // Rows are numbered from 1 because r feeds RowZ and the Row tag on each bar.
            for (int r = 1; r <= layer.Rows.Count; r++)
            {
            (int count, FtBar bar) = (layer.Rows[r - 1].Count, layer.Rows[r - 1].Bar);
            if (count <= 0) continue;
            // The leg length is passed to Pieces, which subtracts it from the stock length of the
            // end pieces.
            double d0 = bar.D, leg = s.Ends.Anchor ? s.Ends.LegD * d0 : 0;
            double lo = StartX(d0), hi = EndX(d0);
            var even = Pieces(lo, hi, zones, s.Ends.LapD * d0, s.Ends.Stock, leg, notes);
            // เว้นเส้น: เส้นเว้นเส้นถอยรอยต่อไม่ให้ตรงกับเส้นข้างเคียง
            var odd = s.Ends.Stagger && even.Count > 1
                ? Pieces(lo, hi, zones, s.Ends.LapD * d0, s.Ends.Stock, leg, notes,
                    back: StaggerLaps * s.Ends.LapD * d0)
                : even;
            // breaks keeps the largest joint count over the rows of this layer so the note is
            // added once per layer.
            breaks = Math.Max(breaks, even.Count - 1);
            int turn = 0;
            double z = RowZ(line, s, d0, top, r);
            // along moves a cranked tail toward the beam core: down for top bars, up for bottom
            // bars.
            double along = top ? -d0 : d0;
            foreach (double y in Spread(count, line.B / 2 - line.CoverSide - d - d0 / 2))
            {
                // Bars alternate between the two piece lists, so neighbouring bars have their
                // joints shifted when staggering applies.
                var list = turn++ % 2 == 1 ? odd : even;
                for (int p = 0; p < list.Count; p++)
                {
                    // The 1e-6 tolerance decides whether a piece ends at the bar limits lo or hi,
                    // and only such ends get a leg.
                    var (x0, x1) = list[p];
                    // ขางอเฉพาะปลายนอกสุดของคาน — ชุดบนงอลง ชุดล่างงอขึ้น
                    var bar3 = Bar(line, top ? BmSet.Top : BmSet.Bottom, d0, y, z, x0, x1,
                        x0 <= lo + 1e-6 ? (top ? -leg : leg) : 0,
                        x1 >= hi - 1e-6 ? (top ? -leg : leg) : 0);
                    // หักงอแบบเยื้อง: ก่อนถึงจุดเริ่มท่อนถัดไป งอเยื้องหนึ่งเส้นผ่าศูนย์กลาง
                    // จนสุดท่อน — เว้นช่องให้ท่อนถัดไปไม่ชน
                    if (s.Ends.Lap == BmLapKind.Cranked && p + 1 < list.Count)
                    {
                        // Example: the next piece starting at 5000 with a 20 bar and Crank 6 gives
                        // a bend from 4880 to 5000, after which the tail runs offset by one
                        // diameter.
                        double nx = list[p + 1].Item1, cr = Math.Max(1, s.Ends.Crank) * d0;
                        // The last point is dropped and replaced by the bend and the offset tail
                        // up to x1.
                        var pts = bar3.Points.Take(bar3.Points.Count - 1).ToList();
                        pts.Add(new(nx - cr, y, z));
                        pts.Add(new(nx, y, z + along));
                        pts.Add(new(x1, y, z + along));
                        bar3 = bar3 with { Points = pts };
                    }
                    // FromStart and ToEnd are read later by FlagCantilever to decide which ends
                    // get hooks.
                    bars.Add(bar3
                        with { FromStart = p == 0, ToEnd = p == list.Count - 1, LapsNext = p < list.Count - 1, Row = r });
                }
            }
            }
            // Stock is shown divided by 1000 with one decimal.
            if (breaks > 0) notes.Add($"เหล็ก{(top ? "บน" : "ล่าง")}ยาวเกิน {s.Ends.Stock / 1000.0:0.#} ม. — ต่อทาบ {breaks} จุด ({(top ? "กลางช่วง" : "ริมเสา")})");
        }

        // ส่วนยื่น: ที่รองรับปลายข้างหนึ่งแคบ (ไม่มีเสา) อีกข้างเป็นเสา
        var supports = line.Supports;
        // left is true when the last support is narrow and the first is at least 1 wide; right is
        // the mirror case.
        bool left = supports.Count >= 2 && supports[^1].Width < 1.0 && supports[0].Width >= 1.0;
        bool right = supports.Count >= 2 && supports[0].Width < 1.0 && supports[^1].Width >= 1.0;
        var cant = s.Cant;
        // The replacement only applies with exactly two supports and cantilever settings present.
        if (cant is not null && (left || right) && supports.Count == 2)
        {
            // ลบเหล็กหลักบน-ล่างเดิม แล้ววางใหม่จากเสาตัวในออกไปถึงปลายยื่น
            bars.RemoveAll(b => b.Set is BmSet.Top or BmSet.Bottom);
            // With two supports, pier is index 0 when left and 1 when right, always the wide
            // support.
            int pier = left ? supports.Count - 2 : 1;
            double plane = (supports[pier].From + supports[pier].To) / 2;
            // span runs from the pier centre to the outer face of the tip support.
            double span  = left ? supports[^1].To - plane : plane - supports[0].From;
            foreach (var (layer, top) in new[] { (s.Main.Top, true), (s.Main.Bottom, false) })
            {
            for (int r = 1; r <= layer.Rows.Count; r++)
            {
            (int count, FtBar bar) = (layer.Rows[r - 1].Count, layer.Rows[r - 1].Bar);
            if (count <= 0) continue;
            double d0 = bar.D;
            // จุดแรกอยู่ฝั่งเสาเสมอ: ส่วนยื่นด้านต้นคานสร้างแล้วกลับลำดับจุด
            double z = RowZ(line, s, d0, top, r);
            double endOpen = left ? EndX(d0) : StartX(d0);
            // anchorEnd is the far face of the pier, less cover, on the side away from the tip.
            double anchorEnd = left ? supports[pier].From + line.CoverSide + d0 / 2 : supports[pier].To - line.CoverSide - d0 / 2;
            double bent = cant.LdOf(d0, span);
            // With Into, bars run straight past the pier centre by the LdOf length with no leg;
            // otherwise they stop at anchorEnd and bend by that length, downward for top bars.
            double end = cant.TopRoot == BmTopRoot.Into ? plane - (left ? 1 : -1) * bent : anchorEnd;
            double end0 = cant.TopRoot == BmTopRoot.Into ? 0 : (top ? -bent : bent);
            foreach (double y in Spread(count, line.B / 2 - line.CoverSide - d - d0 / 2))
            {
                BmBar b2 = left
                    ? Bar(line, top ? BmSet.Top : BmSet.Bottom, d0, y, z, end, endOpen, end0, 0)
                    : Bar(line, top ? BmSet.Top : BmSet.Bottom, d0, y, z, endOpen, end, 0, end0);
                bars.Add(b2 with { Points = left ? b2.Points : b2.Points.Reverse().ToList(), Row = r });
            }
            }
            }
        }

        var x = s.Extra;
        var sup = line.Supports;
        // A support counts as a cantilever tip only at either end of the line and only when
        // narrower than 1; a span is a cantilever span when either of its supports is one.
        static bool Cantilever(BmLine l, int j) => l.Supports[j].Width < 1 && (j == 0 || j == l.Supports.Count - 1);
        static bool CantileverSpan(BmLine l, int i) => Cantilever(l, i) || Cantilever(l, i + 1);
        // Pos is a support's centre and Len the centre-to-centre length of span i.
        double Pos(int j) => (sup[j].From + sup[j].To) / 2;
        double Len(int i) => Pos(i + 1) - Pos(i);
        // ระยะที่เหล็กเสริมบนยื่นจากศูนย์เสาเข้าช่วง span โดยดูช่วงฝั่งตรงข้าม other
        double Reach(int span, int other)
        {
            // Next to a cantilever span, the reach is the larger of CantileverBack times that span
            // and InteriorFrac times this span; at a line end it is EndFrac times this span;
            // otherwise InteriorFrac times the longer span. Example: spans of 6000 and 4000 with
            // InteriorFrac 0.25 give 1500 on both sides.
            if (other >= 0 && other < spans.Count && CantileverSpan(line, other))
                return Math.Max(x.CantileverBack * Len(other), Len(span) * x.InteriorFrac);
            if (other < 0 || other >= spans.Count) return Len(span) * x.EndFrac;
            return Math.Max(Len(span), Len(other)) * x.InteriorFrac;
        }
        if (x.TopOn && (x.TopCount > 0 || x.InnerCount > 0))
        {
            for (int i = 0; i < sup.Count; i++)
            {
                // Cantilever tips get no extra top bars.
                if (Cantilever(line, i)) continue;
                // The first or last support, when wider than 1, uses the first extra set; every
                // other support uses the inner set.
                bool touches = (i == 0 && sup[0].Width > 1) || (i == sup.Count - 1 && sup[^1].Width > 1);
                double bar = touches ? x.TopBar.D : x.InnerBar.D;
                int n = touches ? x.TopCount : x.InnerCount;
                if (n <= 0) continue;
                double pad = s.Ends.Anchor ? s.Ends.LegD * bar : 0;
                double lo = StartX(bar);
                double hi = EndX(bar);
                // เหล็กเสริมบนคร่อมเสา ยื่นเข้าช่วงสองข้าง; ริมนอกหรือติดส่วนยื่นวิ่งถึงปลายคานแล้วงอลง
                var yy = ExtraY(line, s, n, x.TopRow, s.Main.Top, bar);
                // The row level uses the larger of the extra bar and the main top bar, so extra
                // bars line up with the main row they share.
                double z = RowZ(line, s, Math.Max(bar, s.Main.Top.Bar.D), true, x.TopRow);
                double using_, touch;
                double legN = 0, legF = 0;
                // At the first support, or beside a cantilever span, the bar runs to the beam end
                // and bends down by pad; elsewhere it stops one reach into the next span.
                if (i == 0 || CantileverSpan(line, i - 1)) { using_ = lo; legN = -pad; }
                else using_ = Pos(i) - Reach(i - 1, i);
                if (i == sup.Count - 1 || CantileverSpan(line, i)) { touch = hi; legF = -pad; }
                else touch = Pos(i) + Reach(i, i - 1);
                foreach (double yy0 in yy)
                    bars.Add(Bar(line, BmSet.TopExtra, bar, yy0, z, using_, touch, legN, legF));
            }
        }
        if (x.BottomOn && x.BottomCount > 0)
        {
            double bar = x.BottomBar.D;
            var yy = ExtraY(line, s, x.BottomCount, x.BottomRow, s.Main.Bottom, bar);
            double z = RowZ(line, s, Math.Max(bar, s.Main.Bottom.Bar.D), false, x.BottomRow);
            for (int i = 0; i < spans.Count; i++)
            {
                if (CantileverSpan(line, i)) continue;
                // Bars are cut back from each support centre by a fraction of the span, with
                // EndCutFrac at the line ends. Example: a 6000 span with CutFrac 0.15 gives a bar
                // from 900 to 5100 past the left centre.
                double using_ = Pos(i) + Len(i) * (i == 0 ? x.EndCutFrac : x.CutFrac);
                double touch  = Pos(i + 1) - Len(i) * (i + 1 == sup.Count - 1 ? x.EndCutFrac : x.CutFrac);
                // Spans whose cut-back leaves 1 or less get no bar.
                if (touch - using_ > 1) foreach (double yy0 in yy)
                    bars.Add(Bar(line, BmSet.BottomExtra, bar, yy0, z, using_, touch, 0, 0));
            }
        }

        // ---------- ปลอก ----------
        var runs = new List<BmTieRun>();
        // loop maps a tie diameter to its rectangle, so runs with different tie sizes get matching
        // shapes.
        var loop = Loop(line, s.Ties);
        var tie = s.Ties;

        // ปลายคานริมนอกใช้ S1 ยกเว้นปลายอีกข้างเป็นส่วนยื่น; เสาตัวในใช้ S2
        string Key(int j) => (j != 0 && j != line.Supports.Count - 1) || OppositeCantilever(j) ? "S2" : "S1";
        bool OppositeCantilever(int j) =>
            (j == 0 && line.Supports[^1].Width < 1) || (j == line.Supports.Count - 1 && line.Supports[0].Width < 1);
        BmTieRun Middle(int i, double start, double stop, BmTieZone z, string zone)
        {
            // In spacing mode n counts only interior ties, ceil(length / spacing) − 1, with the
            // pitch set to length / (n + 1) so no tie sits on start or stop. Example: 3000 at 200
            // gives 14 ties at 200. The 1e-9 stops exact multiples rounding up, and the spacing is
            // kept at 1 or more so it never divides by zero.
            int n = z.ByCount
                ? Math.Max(0, z.Count)
                : Math.Max(0, (int)Math.Ceiling((stop - start) / Math.Max(1, z.Spacing) - 1e-9) - 1);
            return new BmTieRun(i, zone, z.Bar.D, loop(z.Bar.D), start + (stop - start) / (n + 1), n,
                (stop - start) / (n + 1), BmSet.Ties, true) { Key = "S0" };
        }

        for (int i = 0; i < spans.Count; i++)
        {
            (double a, double b) = spans[i];
            // off is the distance from each span end to the first tie.
            double len = b - a, off = tie.FirstOffset;
            if (tie.Mode == BmTieMode.Uniform)
                runs.Add(Run(i, "กลาง", tie.S0.Bar.D, loop(tie.S0.Bar.D), a + off, Math.Max(0, len - 2 * off), tie.S0.Over(Math.Max(0, len - 2 * off))) with { Key = "S0" });
            else
            {
                // mid is the centre-to-centre span length passed to each Reach.Of together with
                // the beam depth.
                double mid = (line.Supports[i + 1].From + line.Supports[i + 1].To) / 2 - (line.Supports[i].From + line.Supports[i].To) / 2;
                string keyA = Key(i), keyB = Key(i + 1);
                var zoneA = tie.Of(keyA); var zoneB = tie.Of(keyB);
                // Each close-spaced zone is capped at half the span, and the zone at a cantilever
                // tip is zero.
                double rgA = Cantilever(line, i) ? 0 : Math.Min(zoneA.Reach.Of(mid, line.H), len / 2);
                double rgB = Cantilever(line, i + 1) ? 0 : Math.Min(zoneB.Reach.Of(mid, line.H), len / 2);
                if (rgA + rgB >= len - 1e-6 && len > 0) notes.Add($"ช่วง {i + 1} สั้นกว่าช่วงปลอกถี่สองข้างรวมกัน — ใช้ระยะถี่ทั้งช่วง");
                if (rgA > 0) runs.Add(Run(i, "ปลายซ้าย", zoneA.Bar.D, loop(zoneA.Bar.D), a + off, Math.Max(0, rgA - off), zoneA.Over(Math.Max(0, rgA - off))) with { Key = keyA });
                // Without an end zone the middle run starts one spacing before a + off, so its
                // first tie lands at a + off when the spacing divides evenly.
                double midFrom = rgA > 0 ? a + rgA : a + off - tie.S0.Spacing;
                double midTo   = rgB > 0 ? b - rgB : b - off + tie.S0.Spacing;
                if (midTo - midFrom > 1)
                {
                    var m = Middle(i, midFrom, midTo, tie.S0, "กลาง");
                    // A middle run with no ties is dropped.
                    if (m.Count > 0) runs.Add(m);
                }
                if (rgB > 0) runs.Add(Run(i, "ปลายขวา", zoneB.Bar.D, loop(zoneB.Bar.D), b - rgB, Math.Max(0, rgB - off), zoneB.Over(Math.Max(0, rgB - off))) with { Key = keyB });
            }
        }

        // The loop walks over a copy because runs is changed while it iterates.
        foreach (var run in runs.ToList())
        {
            if (tie.Of(run.Key).Pattern != BmTiePattern.Double) continue;
            var halves = Halves(line, s, run.Loop, run.D, notes);
            if (halves.Count == 0) continue;
            int at = runs.IndexOf(run);
            runs.RemoveAt(at);
            // Each double-pattern run becomes one run per half loop, with all other values kept.
            runs.InsertRange(at, halves.Select(h => run with { Loop = h }));
        }

        // A point counts as at a column when it lies within 1 of a support wider than 1.
        bool AtColumn(double at) =>
            line.Supports.Any(su => su.Width > 1 && at >= su.From - 1 && at <= su.To + 1);
        // มุมงอปลายตามชุด/แถว; เหล็กเสริมบนที่ไม่ถึงเสาใช้ค่าชุด 2 และเรียงจุดให้เริ่มฝั่งเสา
        BmBar FlagCantilever(BmBar b)
        {
            // A top extra bar with neither end at a column takes the inner set's hook angles.
            bool inner = b.Set == BmSet.TopExtra && !AtColumn(b.Points[0].X) && !AtColumn(b.Points[^1].X);
            var (start, end) = b.Set switch
            {
                BmSet.Top => RowHooks(s.Main.Top, b.Row),
                BmSet.Bottom => RowHooks(s.Main.Bottom, b.Row),
                BmSet.TopExtra => inner
                    ? (s.Extra.TopInnerStartAngle, s.Extra.TopInnerEndAngle)
                    : (s.Extra.TopStartAngle, s.Extra.TopEndAngle),
                _ => (s.Extra.BottomStartAngle, s.Extra.BottomEndAngle),
            };
            // Top extra bars are reversed when only their last point is at a column, so the column
            // end comes first.
            if (b.Set == BmSet.TopExtra && AtColumn(b.Points[^1].X) && !AtColumn(b.Points[0].X))
                b = b with { Points = b.Points.Reverse().ToList() };
            return b with
            {
                StartHook = start > 0 && b.FromStart ? start : (double?)null,
                EndHook = end > 0 && b.ToEnd ? end : (double?)null,
            };
        }
        bars = bars.Select(FlagCantilever).ToList();
        return new BmPlan(line, bars, runs, notes);
    }

    private static (double, double) RowHooks(BmLayer layer, int row)
    {
        // หัวงอของแต่ละแถว — แต่ละแถวงอคนละแบบได้ (null ตามทั้งชั้น)
        var rs = layer.Rows[Math.Clamp(row, 1, layer.Rows.Count) - 1];
        return (rs.StartAngle ?? layer.StartAngle, rs.EndAngle ?? layer.EndAngle);
    }

    // --- ปลอกคู่ — สี่เหลี่ยมสองวง เหลื่อมซ้าย-ขวา อ้อมเหล็กแกนกลาง ---
    private static List<IReadOnlyList<BmPt>> Halves(BmLine line, BeamRebarSettings s,
        IReadOnlyList<BmPt> outer, double tieD, List<string> notes)
    {
        double t = s.Ties.Outer.D;
        double bar = Math.Max(s.Main.Top.Bar.D, s.Main.Bottom.Bar.D);  // ต้องอ้อม แถวที่ใหญ่สุดใน 2 ชั้น
        int n = Math.Max(s.Main.Top.Row1, s.Main.Bottom.Row1);
        // Below 3 bars the note is added once and an empty list is returned, so the caller keeps
        // the single loop.
        if (n < 3) { if (!notes.Contains("ปลอกคู่ต้องมีเหล็กแถวละ 3 เส้นขึ้นไป — ใช้ปลอกเดี่ยว")) notes.Add("ปลอกคู่ต้องมีเหล็กแถวละ 3 เส้นขึ้นไป — ใช้ปลอกเดี่ยว"); return new(); }
        // near is the bar position closest to the centre line on the positive side; it is 0 when
        // the bar count is odd.
        double near = Spread(n, line.B / 2 - line.CoverSide - t - bar / 2).Where(v => v >= -1e-6).Min();
        double s1 = (bar + tieD) / 2;               // เผื่อระยะอ้อมเหล็กแกนกลาง
        double f0 = outer.Min(p => p.Y), f1 = outer.Max(p => p.Y);
        double z0 = outer.Min(p => p.Z), z1 = outer.Max(p => p.Z);
        IReadOnlyList<BmPt> Box(double a, double b) => new[]
        {
            new BmPt(0, a, z0), new BmPt(0, b, z0),
            new BmPt(0, b, z1), new BmPt(0, a, z1),
        };
        // The two boxes each run from one outer face to just past the middle bar, so they overlap
        // across the centre. Example: with 3 bars, near is 0 and the overlap runs from −s1 to s1.
        return [Box(f0, near + s1), Box(-near - s1, f1)];
    }

    private static double Len((double, double) span) => span.Item2 - span.Item1;

    // ระดับ z ของเหล็กแถว row (แถว 1 อยู่นอกสุด) — แถวที่ถามใช้เส้นผ่าศูนย์กลาง
    // ที่ใหญ่กว่าระหว่าง d กับเหล็กแถวนั้น
    private static double RowZ(BmLine line, BeamRebarSettings s, double d, bool top, int row)
    {
        double tie = s.Ties.Outer.D;
        var rows = (top ? s.Main.Top : s.Main.Bottom).Rows;
        // Rows past the configured count take d.
        double Dn(int k) => k == row ? Math.Max(d, k > rows.Count ? d : rows[k - 1].Bar.D) : (k > rows.Count ? d : rows[k - 1].Bar.D);
        double c = Dn(1) / 2;
        // Each row adds half the previous diameter, RowGap and half its own diameter.
        for (int k = 2; k <= row; k++) c += Dn(k - 1) / 2 + RowGap + Dn(k) / 2;
        return top
            ? line.H - line.CoverTop - tie - c - (s.Ends.TopUnder ? s.Ends.CrossD : 0)
            : line.CoverBottom + tie + c + (s.Ends.BottomOver ? s.Ends.CrossD : 0);
    }

    // ตำแหน่งแกน y ของเหล็กเสริม
    private static IReadOnlyList<double> ExtraY(BmLine line, BeamRebarSettings s, int count, int row, BmLayer main, double d)
    {
        // แถว 1 แทรกระหว่างเหล็กหลัก: เลือกตำแหน่งด้านในของการเรียงรวม แถวอื่นเรียงเต็มความกว้าง
        double outer = line.B / 2 - line.CoverSide - s.Ties.Outer.D - Math.Max(d, main.Bar.D) / 2;
        if (row != 1) return Spread(count, outer);
        // Row one places the extra bars among the combined spread of main and extra bars, skipping
        // the two outer slots. Example: 3 main and 2 extra bars give 5 slots; rounding picks slots
        // 1 and 3. Distinct can return fewer than count when the inner slots run out.
        var all = Spread(main.Row1 + count, outer);
        var inside = Enumerable.Range(1, Math.Max(0, all.Count - 2)).ToList();
        if (inside.Count == 0) return Spread(count, outer);
        return Enumerable.Range(0, count)
            .Select(k => all[inside[(int)Math.Round((k + 0.5) * inside.Count / count - 0.5)]])
            .Distinct().ToList();
    }

    // โซนที่วางรอยต่อทาบได้: บนต่อครึ่งกลางของแต่ละช่วง ล่างต่อที่แนวเสา
    // (หนึ่งในสี่ของช่วงทั้งสองข้าง)
    public static IReadOnlyList<(double, double)> LapZones(BmLine line, bool top)
    {
        // Example: supports centred at 0 and 8000 give the top zone (2000, 6000) and the bottom
        // zones (0, 2000) and (6000, 8000).
        var sup = line.Supports;
        double C(int j) => (sup[j].From + sup[j].To) / 2;
        var zones = new List<(double, double)>();
        if (top)
        {
            for (int i = 0; i + 1 < sup.Count; i++)
            {
                double span = C(i + 1) - C(i);
                zones.Add((C(i) + span / 4, C(i + 1) - span / 4));
            }
        }
        else
        {
            for (int i = 0; i < sup.Count; i++)
            {
                double before = i > 0 ? (C(i) - C(i - 1)) / 4 : 0;
                double after = i + 1 < sup.Count ? (C(i + 1) - C(i)) / 4 : 0;
                if (before + after > 0) zones.Add((C(i) - before, C(i) + after));
            }
        }
        return zones;
    }

    // แบ่งเหล็กหนึ่งเส้นเป็นท่อนตามความยาวเหล็กเส้น — รอยต่อวางไกลสุดที่ยังอยู่ในโซน
    public static IReadOnlyList<(double, double)> Pieces(double a, double b, IReadOnlyList<(double, double)> zones,
        double lap, double stock, double leg, List<string>? notes = null, double back = 0)
    {
        var outP = new List<(double, double)>();
        // A stock length of zero or less means the bar is never split.
        if (stock <= 0) return [(a, b)];
        double start = a;
        // The first piece counts two legs because it may be the whole bar; later pieces count only
        // the end leg.
        while (b - start + leg + (outP.Count == 0 ? leg : 0) > stock)
        {
            // cap is the farthest end one stock length allows from start.
            double cap = start + stock - (outP.Count == 0 ? leg : 0);   // ท่อนแรกหักความยาวขางอ
            double? pick = null; (double L, double H) pz = (0, 0);
            foreach ((double L, double H) in zones)
            {
                double reach = Math.Min(H, cap);
                // The chosen zone gives the largest end whose lap still begins inside the zone and
                // past start. Example: 0 to 20000 with stock 10000, lap 800 and zones (2000, 6000)
                // and (10000, 14000) gives the pieces (0, 6000), (5200, 14000) and (13200, 20000).
                if (reach - lap >= L - 1e-6 && reach - lap > start + 1e-6 && (pick is null || reach > pick))
                { pick = reach; pz = (L, H); }
            }
            // เว้นเส้น: ถอยรอยต่อไปอีก back ถ้ายังอยู่ในโซน
            if (back > 0 && pick is double pxe && pxe - back - lap >= pz.L - 1e-6 && pxe - back - lap > start + 1e-6)
                pick = pxe - back;
            else if (back > 0 && pick is not null && notes != null && !notes.Contains("ช่วงต่อทาบแคบเกินจะเว้นเส้น — บางจุดต่อตรงกัน"))
                notes.Add("ช่วงต่อทาบแคบเกินจะเว้นเส้น — บางจุดต่อตรงกัน");
            double e = pick ?? cap;
            if (pick is null)
            {
                if (notes != null && !notes.Contains("ต่อทาบนอกช่วงที่กำหนด — ตัดที่ความยาวเหล็กเส้น")) notes.Add("ต่อทาบนอกช่วงที่กำหนด — ตัดที่ความยาวเหล็กเส้น");
                // After a break the remaining length becomes one last piece, even when it is
                // longer than stock.
                if (e - lap <= start) break;  // เหล็กเส้นสั้นกว่าระยะทาบ — หยุดแบ่ง
            }
            outP.Add((start, e));
            // Each new piece starts one lap before the previous end.
            start = e - lap;
        }
        outP.Add((start, b));
        return outP;
    }

    // เหล็กเส้นตรง มีขางอที่ปลายตามต้องการ
    private static BmBar Bar(BmLine line, BmSet set, double d, double y, double z, double a, double b,
        double legA, double legB)
    {
        var pts = new List<BmPt>();
        // Legs are added as extra points offset in z at the bar ends, so a bar has two to four
        // points.
        if (legA != 0) pts.Add(new(a, y, z + legA));
        pts.Add(new(a, y, z));
        pts.Add(new(b, y, z));
        if (legB != 0) pts.Add(new(b, y, z + legB));
        // The span is taken from the bar's midpoint.
        return new(set, d, pts, SpanOf(line, (a + b) / 2));
    }

    /// <summary>ช่วงคานที่ x อยู่ (เลยปลายคานให้ช่วงสุดท้าย)</summary>
    public static int SpanOf(BmLine line, double x)
    {
        var spans = line.Spans;
        for (int i = 0; i < spans.Count; i++)
            if (x <= spans[i].To) return i;
        return Math.Max(0, spans.Count - 1);
    }

    // ปลอกสี่เหลี่ยมรอบหน้าตัด ตามเส้นผ่าศูนย์กลางปลอก
    private static Func<double, IReadOnlyList<BmPt>> Loop(BmLine line, BmTies ties)
    {
        // Corners lie on the tie centre line inside the covers in the y-z plane at x = 0, in the
        // order bottom-left, bottom-right, top-right, top-left.
        return t => { double y = line.B / 2 - line.CoverSide - t / 2, yb = line.CoverBottom + t / 2, yt = line.H - line.CoverTop - t / 2;
            return new[]{ new BmPt(0,-y,yb), new BmPt(0,y,yb), new BmPt(0,y,yt), new BmPt(0,-y,yt)}; };
    }

    // กระจายตำแหน่งเท่า ๆ กันจาก -half ถึง half
    public static IReadOnlyList<double> Spread(int n, double half)
    {
        if (n <= 0) return Array.Empty<double>();
        if (n == 1) return [0];
        // Example: n = 3 with half = 100 gives −100, 0 and 100.
        return Enumerable.Range(0, n).Select(i => -half + 2 * half * i / (n - 1)).ToList();
    }

    private static BmTieRun Run(int i, string k, double d, IReadOnlyList<BmPt> loop, double x0, double len, double sp)
    {
        // n counts both end ties, ceil(len / sp) + 1, spread evenly; a length of zero or less
        // gives one tie with no spacing. Example: 1000 at 150 gives 8 ties about 142.9 apart.
        int n = len <= 0 ? 1 : (int)Math.Ceiling(len / Math.Max(1, sp) - 1e-9) + 1;
        return new(i, k, d, loop, x0, n, n <= 1 ? 0 : len / (n - 1), BmSet.Ties, true);
    }
}
