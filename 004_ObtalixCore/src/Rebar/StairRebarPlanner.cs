namespace Obtalix.Core.Rebar;

/// <summary>
/// A flight's bars, laid out in plain coordinates: U along the flight, Z up.
/// Several bars are one set; the model spacing is its own length.
/// </summary>
public static partial class StairRebarPlanner
{
    /// <summary>
    /// Applies the type's support kinds to a flight's ends. A beam gets its
    /// depth from the rise and waist and, when not placed, a default bearing.
    /// </summary>
    public static StFlight Supported(StFlight f, StType t)
    {
        // Stepped flights measure the waist square to the steps; a sloped waist is Waist/Cos deep
        // when measured plumb.
        double off = f.Stepped ? f.Waist : f.Waist / f.Cos;
        double Deep(bool foot)
        {
            // Beam depth rounds up to 50 mm and is at least 400; for example rise 170, plumb waist
            // 170 and 150 give 490, which rounds to 500. The foot end leaves out the rise.
            return Math.Max(400, Math.Ceiling(((foot ? 0 : f.Rise) + off + 150) / 50) * 50);
        }
        StEnd As(StEnd e, StSupport? kind, bool foot)
        {
            // A landing end keeps its kind. A type's support kind replaces the end's kind only for
            // floor and beam ends.
            if (e.Support != StSupport.Landing)
            {
                // A floor replacing a beam or other end takes a 150 thickness. A floor end that is
                // already a floor keeps its own thickness.
                if (kind is StSupport b && e.Support != b)
                    return b == StSupport.Beam
                        ? new StEnd(StSupport.Beam, Deep(foot), 0, 0, 0)
                        : new StEnd(StSupport.Floor, e.Support == StSupport.Floor ? e.Thickness : 150, 0, 0, 0);
                return e;
            }
            // For a landing end, a beam kind means a beam under the landing. It is at least 250
            // deeper than the landing.
            if (kind != StSupport.Beam) return e;
            return e with { UnderBeam = Math.Max(Deep(foot), e.Thickness + 250) };
        }
        // An unplaced beam gets a 200-wide bearing that starts 100 beyond the flight's end.
        StEnd Placed(StEnd e, bool foot) =>
            e.Support == StSupport.Beam && !e.Placed
                ? e with { At = foot ? 100 : f.Run + 100, Width = 200 }
                : e;
        // Placed must run after As, because As can turn an end into a beam that has not been
        // placed yet.
        return f with { Bottom = Placed(As(f.Bottom, t.FootOf.Kind, true), true), Top = Placed(As(f.Top, t.HeadOf.Kind, false), false) };
    }

    /// <summary>
    /// Lays out the bar sets of every flight and every landing, with a note
    /// for each part that was too small to take steel.
    /// </summary>
    public static StPlan Plan(IReadOnlyList<StFlight> flights, IReadOnlyList<StLanding> landings, StType t, double cover = 25)
    {
        // Supported must run first, because every later step reads the ends' support kinds and
        // thicknesses from it.
        flights = flights.Select(f => Supported(f, t)).ToList();
        // With a support set given, the main bars' anchorage lengths come from the supports, using
        // the main bar diameter.
        if (t.FootSet is not null || t.HeadSet is not null)
            t = t with { LdBottom = t.FootOf.Ld(t.Main.Bar.D), LdTop = t.HeadOf.Ld(t.Main.Bar.D) };
        var sets = new List<StSet>();
        var notes = new List<string>();
        foreach (var f in flights)
        {
            string part = $"flight {f.No}";
            double v0 = cover, v1 = f.Width - cover;
            // Bars need at least 50 mm of width between the covers, or the flight is skipped with
            // a note.
            if (v1 - v0 < 50) { notes.Add($"ช่วง {f.No}: กว้าง {f.Width:0} มม. แคบเกินจะวางเหล็ก — ข้าม"); continue; }
            if (f.Risers < 2) { notes.Add($"ช่วง {f.No}: ขั้นน้อยเกิน — ข้าม"); continue; }
            var main = Laid(t.Main);
            // A folded flight gets only fold and fold-support bars. Every later flight layer is
            // skipped for it.
            if (f.Stepped) { sets.AddRange(FoldBars(f, t, cover, part, v0, v1)); continue; }
            if (main is not null)
            {
                var line = SmoothMain(f, t, cover, main.Bar.D);
                sets.Add(new StSet(part, f.No, t.Mark, "main", main.Bar, false, line, v0, v1, main.Spacing, 0, main.HookStart, main.HookEnd));
                var dist = Laid(t.Dist);
                if (dist is not null)
                    sets.AddRange(MainDistribution(f, cover, main.Bar.D, dist)
                        .Select(p => new StSet(part, f.No, t.Mark, "dist", dist.Bar, true, new[] { p.a, p.b }, v0, v1, dist.Spacing, p.lines, dist.HookStart, dist.HookEnd)));
            }
            if (!f.Stepped && Laid(t.TopEnd) is { } topLayer)
            {
                // TopReachMm is measured along the slope, so multiplying by Cos gives the plan
                // run. Otherwise TopReach is a fraction of the run, and 1 or more means the full
                // run.
                double reach = t.TopReachMm > 0 ? Math.Min(f.Run, t.TopReachMm * f.Cos)
                    : t.TopReach >= 1 ? f.Run : Math.Max(0, t.TopReach) * f.Run;
                foreach (var (role, line, from, to) in TopEnds(f, t, cover, topLayer.Bar.D, reach))
                {
                    sets.Add(new StSet(part, f.No, t.Mark, role, topLayer.Bar, false, line, v0, v1, topLayer.Spacing, 0, topLayer.HookStart, topLayer.HookEnd));
                    if (Laid(t.TopDist) is { } td && Along(from, to, td.Spacing) is var (da, db, dn))
                    {
                        // The top distribution sits below the top bars by half of each bar's
                        // diameter, measured plumb.
                        double dz = (topLayer.Bar.D / 2 + td.Bar.D / 2) / f.Cos;
                        sets.Add(new StSet(part, f.No, t.Mark, role + "-dist", td.Bar, true,
                            new[] { da with { Z = da.Z - dz }, db with { Z = db.Z - dz } }, v0, v1, td.Spacing, dn, td.HookStart, td.HookEnd));
                    }
                }
            }
            // When a landing is covered whole by this flight, its bottom crossing bars run the
            // landing's full width.
            if (!f.Stepped) sets.AddRange(Crossings(f, t, cover, part, v0, v1, landings.Any(l => Whole(f, l))));
            var step = !f.Stepped ? Laid(t.StepOf) : null;
            if (step is not null) sets.AddRange(StepBars(f, t, step, cover, part, v0, v1));
            // Nosing bars through each tread's lip.
            if (t.Nosing.On)
            {
                var l = t.Nosing;
                int nn = f.Risers - 1;
                // The nosing bar sits inside the step bar, so the nosing bars lie one step-bar
                // diameter deeper.
                double e = cover + (step?.Bar.D ?? 0) + l.Bar.D / 2;
                var a = new StPt(e, f.Rise - e);
                // The line runs from the first tread's nosing to the last one, so nn bars are
                // spaced one sloped going apart.
                var b = new StPt((nn - 1) * f.Going + e, nn * f.Rise - e);
                if (nn >= 1) sets.Add(new StSet(part, f.No, t.Mark, "nosing", l.Bar, true, new[] { a, b }, v0, v1, Math.Sqrt(f.Rise * f.Rise + f.Going * f.Going), nn, l.HookStart, l.HookEnd));
            }
            if (t.InnerOf.On && f.Risers > 1)
            {
                // Inside the step bars' inner corners, one tread in from the foot.
                var l = t.InnerOf;
                double e = cover + (step?.Bar.D ?? 0) / 2, m = (step?.Bar.D ?? 0) / 2 + l.Bar.D / 2;
                // At a free head the last tread has no step bar corner, so one line fewer is laid
                // there.
                int nn = f.Top.Support is StSupport.None or StSupport.Ground ? f.Risers - 2 : f.Risers - 1;
                var a = new StPt(f.Going + e + m, f.Rise - e - m);
                var b = new StPt(nn * f.Going + e + m, nn * f.Rise - e - m);
                if (nn >= 1) sets.Add(new StSet(part, f.No, t.Mark, "inner", l.Bar, true, new[] { a, b }, v0, v1, Math.Sqrt(f.Rise * f.Rise + f.Going * f.Going), nn, l.HookStart, l.HookEnd));
            }
        }
        // Support bars are laid after all flights are done, with the same skip rules as above.
        foreach (var f in flights.Where(f => f.Risers >= 2 && f.Width - 2 * cover >= 50))
            sets.AddRange(f.Stepped ? FoldSupportBars(f, t, cover, $"flight {f.No}", cover, f.Width - cover)
                : SupportBars(f, t, cover, $"flight {f.No}", cover, f.Width - cover));
        foreach (var l in landings)
        {
            string part = $"landing {l.No}";
            double v0 = cover, v1 = l.Width - cover, u0 = cover, u1 = l.Length - cover;
            if (v1 - v0 < 50 || u1 - u0 < 50) { notes.Add($"ชานพัก {l.No}: เล็กเกินจะวางเหล็ก — ข้าม"); continue; }
            // A flight that lands INTO this one contributes its climb bars here.
            bool climbedInto = flights.Any(f => f.Top.Support == StSupport.Landing && Math.Abs(f.Top.Extent - l.Length) < 2);
            var by = flights.FirstOrDefault(f => !f.Stepped && Whole(f, l));
            bool whole = by is not null;
            void Lay(SbLayer layer, SbLayer distLayer, bool top, string role)
            {
                var bars = Laid(layer);
                if (bars is null) return;
                // The bottom bar runs on into the flight's climb bars at its start, so it gets no
                // hook there.
                if (!top && climbedInto) bars = bars with { HookStart = 0 };
                double z = top ? -cover - bars.Bar.D / 2 : -l.Thickness + cover + bars.Bar.D / 2;
                // Inside a flight's footprint the landing's bottom bars are the flight's own crossing bars.
                if (!(!top && whole))
                    sets.Add(new StSet(part, l.No, t.Mark, role, bars.Bar, false, new[] { new StPt(u0, z), new StPt(u1, z) }, v0, v1, bars.Spacing, 0, bars.HookStart, bars.HookEnd));
                if (Laid(distLayer) is not { } dist) return;
                // Where a flight lands whole, the bottom distribution starts at its bend.
                double dz = z + (top ? -1 : 1) * (bars.Bar.D / 2 + dist.Bar.D / 2);
                // Distribution under a whole flight starts where the flight's bars bend.
                // BottomBend counts from the flight's foot, so the run is taken off to give
                // landing coordinates.
                if (Along(new StPt(!top && whole ? Math.Max(u0, BottomBend(by!, t, cover) - by!.Run) : u0, dz), new StPt(u1, dz), dist.Spacing) is var (a, b, n))
                    sets.Add(new StSet(part, l.No, t.Mark, role + "-dist", dist.Bar, true,
                        new[] { a, b }, v0, v1, dist.Spacing, n, dist.HookStart, dist.HookEnd));
            }
            Lay(t.LandingBottom, t.LandingBottomDist, false, "landing-bottom");
            Lay(t.LandingTop, t.LandingTopDist, true, "landing-top");
        }
        // Turned once the whole plan is laid, then clipped to the host bars and counted.
        var laid = sets.Select(x => Pulled(Turned(x, flights, landings))).ToList();
        // OnHost reads the whole turned and pulled list, so it runs only after every set has been
        // pulled.
        return new StPlan(laid.Select(x => Counted(OnHost(x, laid), t)).ToList(), notes);
    }

    /// <summary>
    /// Clips a distribution set to the extent of the bars it lies on, less
    /// the room their end hooks take, and recounts it.
    /// </summary>
    private static StSet OnHost(StSet x, IReadOnlyList<StSet> all)
    {
        if (!x.Across || x.Path.Count < 2) return x;
        // A role with "-dist" finds its host by dropping those last 5 characters. Roles that have
        // no host get a null host and are left unchanged.
        string host = x.Role == "dist" ? "main" : x.Role.EndsWith("-dist", StringComparison.Ordinal) ? x.Role[..^5] : null!;
        var mains = all.Where(h => !h.Across && h.Part == x.Part && h.No == x.No && h.Role == host).ToList();
        if (mains.Count == 0) return x;
        // The host's end hooks are part of its length, so a crossing bar has to clear them.
        double lo = mains.SelectMany(h => h.Path).Min(p => p.U) + mains.Max(h => h.HookStart > 0 ? 3 * h.Bar.D : 0);
        double hi = mains.SelectMany(h => h.Path).Max(p => p.U) - mains.Max(h => h.HookEnd > 0 ? 3 * h.Bar.D : 0);
        var (a0, b0) = (x.Path[0], x.Path[^1]);
        // Sets that are vertical or already inside the host are returned unchanged.
        if (b0.U - a0.U < 1e-6 || (a0.U >= lo - 1e-6 && b0.U <= hi + 1e-6)) return x;
        StPt Clip(double u) => new(u, a0.Z + (b0.Z - a0.Z) * (u - a0.U) / (b0.U - a0.U));
        var a = a0.U < lo ? Clip(lo) : a0;
        var b = b0.U > hi ? Clip(hi) : b0;
        // If nothing useful is left after clipping, a single bar is kept at the clip point.
        if (b.U - a.U < 1) return x with { Path = new[] { a, a }, Count = 1 };
        double len = Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.Z - a.Z) * (b.Z - a.Z));
        // The count is the spaced bars plus one, and it never goes above the original count. For
        // example a 1000 mm length at 200 spacing gives 6.
        int n = x.Spacing > 0 ? (int)Math.Ceiling(len / x.Spacing - 1e-6) + 1 : x.Count;
        return x with { Path = new[] { a, b }, Count = Math.Min(x.Count, Math.Max(1, n)) };
    }

    /// <summary>Bars at a flight's supports: anchored in a floor or beam, or in a beam under a landing.</summary>
    private static IEnumerable<StSet> SupportBars(StFlight f, StType t, double cover, string part, double v0, double v1)
    {
        foreach (var (support, foot) in new[] { (t.FootOf, true), (t.HeadOf, false) })
        {
            var end = foot ? f.Bottom : f.Top;
            bool underBeam = end.Support == StSupport.Landing && end.UnderBeam > 0;
            var bars = Laid(support.Bars);
            // Only floor and beam ends, or a landing with a beam under it, take support bars.
            if (bars is null || !(underBeam || end.Support is StSupport.Floor or StSupport.Beam)) continue;
            double d = bars.Bar.D, ld = support.Ld(d), reach = support.ReachOn(f);
            double dm = t.Main.On ? t.Main.Bar.D : 0;
            double dt = t.TopEnd.On ? t.TopEnd.Bar.D : 0;
            // Just inside the main bars, and just under the top bars.
            double Below(double u) => MainLine(f, cover, dm, u) + (dm / 2 + d / 2) / f.Cos;
            double Under(double u) => TopLine(f, cover, d, u) - (dt > 0 ? (dt / 2 + d / 2) / f.Cos : 0);
            var path = new List<StPt>();
            if (underBeam)
            {
                // A beam under a landing is taken as 200 wide and set against the flight's end.
                double u = foot ? -200 + cover + d / 2 : f.Run + 200 - cover - d / 2;
                double z = Below(u);
                // The bar drops by Ld, but no lower than the beam's soffit plus cover.
                double low = Math.Max(z - ld, (foot ? 0 : f.Height) - end.UnderBeam + cover + d / 2);
                double to = foot ? Math.Min(reach, f.Run) : Math.Max(0, f.Run - reach);
                path.AddRange(new[] { new StPt(u, low), new StPt(u, z), new StPt(to, Below(to)) });
            }
            else if (foot)
            {
                var far = new StPt(Math.Min(reach, f.Run), Below(Math.Min(reach, f.Run)));
                if (end.Support == StSupport.Beam)
                {
                    double u = end.Placed ? end.Inside(cover).Lo + d / 2 : cover + d / 2;
                    double z = Below(u);
                    path.AddRange(new[] { new StPt(u, Math.Max(z - ld, -end.Thickness + cover + d / 2)), new StPt(u, z), far });
                }
                else
                {
                    double z = -end.Thickness + cover + d / 2;
                    // The bend is where the main bars' inner line reaches the floor's bottom
                    // layer, and Ld runs back from there.
                    double u = (z - Below(0)) / f.Slope;
                    path.AddRange(new[] { new StPt(u - ld, z), new StPt(u, z), far });
                }
            }
            else
            {
                double z = f.Height - cover - dt - d / 2;
                // At the head, the bar bends level at the top layer. It never bends before the
                // point where its reach begins.
                double bend = Math.Max(f.Run - reach, (z - Under(0)) / f.Slope);
                var far = new StPt(Math.Max(0, f.Run - reach), Under(Math.Max(0, f.Run - reach)));
                if (end.Support == StSupport.Beam)
                {
                    double u = end.Placed ? end.Inside(cover).Hi - d / 2 : f.Run + 200 - cover - d / 2;
                    double low = Math.Max(z - ld, f.Height - end.Thickness + cover + d / 2);
                    // When the bend lies short of the beam face, the bar turns level before
                    // dropping. Otherwise it drops straight from the sloped line, at least 1 mm
                    // down.
                    if (bend < u)
                        path.AddRange(new[] { new StPt(u, low), new StPt(u, z), new StPt(bend, z), far });
                    else
                        path.AddRange(new[] { new StPt(u, Math.Min(low, Under(u) - 1)), new StPt(u, Under(u)), far });
                }
                else path.AddRange(new[] { new StPt(bend + ld, z), new StPt(bend, z), far });
            }
            yield return new StSet(part, f.No, t.Mark, foot ? "support-foot" : "support-head", bars.Bar, false, Clean(path), v0, v1, bars.Spacing, 0, bars.HookStart, bars.HookEnd);
        }
    }

    /// <summary>Support bars of a folded flight, following its soffit from the support in.</summary>
    private static IEnumerable<StSet> FoldSupportBars(StFlight f, StType t, double cover, string part, double v0, double v1)
    {
        // Cut trims a polyline at u, holding the last level, and it stops at the first segment
        // that crosses u.
        static List<StPt> Cut(IReadOnlyList<StPt> line, double u, bool fromFoot)
        {
            var cut = new List<StPt> { line[0] };
            for (int i = 1; i < line.Count; i++)
            {
                var (a, b) = (line[i - 1], line[i]);
                if (!(fromFoot ? b.U > u : b.U < u)) { cut.Add(b); continue; }
                if (Math.Abs(b.U - a.U) > 1e-6) cut.Add(new StPt(u, a.Z));
                break;
            }
            return cut;
        }
        var (g, r, w, n) = (f.Going, f.Rise, f.Waist, f.Risers);
        foreach (var (support, foot) in new[] { (t.FootOf, true), (t.HeadOf, false) })
        {
            var end = foot ? f.Bottom : f.Top;
            var bars = Laid(support.Bars);
            if (bars is null || end.Support is not (StSupport.Floor or StSupport.Beam)) continue;
            double d = bars.Bar.D, e = cover + d / 2, ld = support.Ld(d), reach = support.ReachOn(f);
            // The soffit runs along the folded underside at an inset of e. Each middle riser adds
            // a heel corner and a step corner.
            var soffit = new List<StPt> { new(e, r - w + e) };
            for (int k = 2; k < n; k++)
            {
                soffit.Add(new StPt((k - 1) * g + w - e, (k - 1) * r - w + e));
                soffit.Add(new StPt((k - 1) * g + w - e, k * r - w + e));
            }
            soffit.Add(new StPt(f.Run + w - e, (n - 1) * r - w + e));
            var path = new List<StPt>();
            if (foot)
            {
                // The reach is kept between e+1 and the run, so the cut always leaves at least one
                // segment.
                var run = Cut(soffit, Math.Min(f.Run, Math.Max(e + 1, reach)), true);
                if (end.Support == StSupport.Beam)
                {
                    double at = end.Placed ? end.Inside(cover).Lo + d / 2 : e;
                    path.Add(new StPt(at, Math.Max(run[0].Z - ld, -end.Thickness + cover + d / 2)));
                    path.AddRange(run.Select((p, i) => i == 0 ? p with { U = at } : p));
                }
                else
                {
                    double z = -end.Thickness + cover + d / 2;
                    path.AddRange(new[] { new StPt(e - ld, z), new StPt(e, z) });
                    path.AddRange(run);
                }
            }
            else
            {
                // The head works on the reversed soffit, so run[0] is the head end.
                var run = Cut(soffit.AsEnumerable().Reverse().ToList(), Math.Max(0, f.Run - Math.Max(1, reach)), false);
                var first = run[0];
                if (end.Support == StSupport.Beam)
                {
                    double at = Math.Max(first.U, end.Placed ? end.Inside(cover).Hi - d / 2 : f.Run + 200 - e);
                    double low = Math.Max(first.Z - ld, f.Height - end.Thickness + cover + d / 2);
                    path.AddRange(new[] { new StPt(at, low), new StPt(at, first.Z) });
                    // The first run point is dropped when the beam face coincides with it, so the
                    // bar does not get a zero-length leg.
                    path.AddRange(run.Skip(at > first.U + 1 ? 0 : 1));
                }
                else
                {
                    double z = Math.Max(first.Z, f.Height - end.Thickness + cover + d / 2);
                    path.AddRange(new[] { new StPt(first.U + ld, z), new StPt(first.U, z) });
                    path.AddRange(run);
                }
            }
            yield return new StSet(part, f.No, t.Mark, foot ? "support-foot" : "support-head", bars.Bar, false, Clean(path), v0, v1, bars.Spacing, 0, bars.HookStart, bars.HookEnd);
        }
    }

    /// <summary>A layer that is on and has a count or a spacing; otherwise null.</summary>
    private static SbLayer? Laid(SbLayer l) => l.On && (l.ByCount ? l.Count > 0 : l.Spacing > 0) ? l : null;

    /// <summary>
    /// For layers laid by count, crossing sets take the count itself. Other sets have their spacing
    /// rederived over the width, so that c bars span V0 to V1.
    /// </summary>
    private static StSet Counted(StSet x, StType t)
    {
        var layer = x.Role switch
        {
            "main" => t.Main,
            "dist" or "fold-tie" or "fold-link" => t.Dist,
            "top-foot" or "top-head" or "top-full" => t.TopEnd,
            "top-foot-dist" or "top-head-dist" or "top-full-dist" => t.TopDist,
            "landing-bottom" or "landing-cross-bottom" => t.LandingBottom,
            "landing-bottom-dist" => t.LandingBottomDist,
            "landing-top" or "landing-cross-top" => t.LandingTop,
            "landing-top-dist" => t.LandingTopDist,
            "step" => t.StepOf,
            "support-foot" => t.FootOf.Bars,
            "support-head" => t.HeadOf.Bars,
            _ => null
        };
        if (layer?.ByCount != true) return x;
        int c = Math.Max(1, layer.Count);
        return x.Across
            ? x with { Count = c }
            : x with { Spacing = c <= 1 ? Math.Max(1, x.V1 - x.V0 + 1) : (x.V1 - x.V0) / (c - 1) };
    }

    private static bool Whole(StFlight f, StLanding l) =>
        f.Top.Support == StSupport.Landing && Math.Abs(f.Top.Extent - l.Length) < 2 && f.Width >= l.Width - 2;

    /// <summary>
    /// Where the head landing's bottom bars meet the flight's soffit line,
    /// measured along the flight.
    /// </summary>
    private static double BottomBend(StFlight f, StType t, double cover)
    {
        double d = t.LandingBottom.Bar.D;
        double dt = t.TopEnd.On ? t.TopEnd.Bar.D : 0;
        // The landing's bottom layer sits under the top bars. The bend is where that bar line
        // meets the landing's bottom level.
        return Meet(f, (cover + dt + d / 2) / f.Cos, f.Height - f.Top.Thickness + cover + d / 2);
    }

    /// <summary>
    /// Landing bars that cross into the flight: the head landing's bottom
    /// bars bend down into the soffit, the foot landing's top bars run on
    /// into the waist.
    /// </summary>
    private static IEnumerable<StSet> Crossings(StFlight f, StType t, double cover, string part, double v0, double v1, bool whole = false)
    {
        double dm = t.Main.On ? t.Main.Bar.D : 0;
        double dt = t.TopEnd.On ? t.TopEnd.Bar.D : 0;
        if (f.Top.Support == StSupport.Landing && Laid(t.LandingBottom) is { } lb)
        {
            double db = lb.Bar.D, e = (cover + dt + db / 2) / f.Cos;
            double z = f.Height - f.Top.Thickness + cover + db / 2;
            double bend = BottomBend(f, t, cover);
            double end = f.Run + f.Top.Extent - cover;
            // A kink lap back down the flight from the bend.
            double from = Math.Max(cover, bend - KinkLap(db) * f.Cos);
            if (end - bend > 1 && bend - from > 1)
                yield return new StSet(part, f.No, t.Mark, "landing-cross-bottom", lb.Bar,
                    false, new[] { new StPt(from, f.Slope * from - e), new StPt(bend, z), new StPt(end, z) }, whole ? v0 : Math.Min(v1, v0 + lb.Spacing / 2), v1, lb.Spacing, 0, lb.HookStart, lb.HookEnd);
        }
        if (f.Bottom.Support == StSupport.Landing && Laid(t.LandingTop) is { } lt)
        {
            double dl = lt.Bar.D;
            double off = (f.Waist - cover - dm - dl / 2) / f.Cos, z = -cover - dl / 2;
            double back = Meet(f, off, z);
            // The top bar starts one kink lap before the flight's foot or its meeting point,
            // whichever comes first. It stays inside the landing's far edge.
            double from = Math.Max(-f.Bottom.Extent + cover, Math.Min(0, back) - KinkLap(dl));
            if (back - from > 1) // kink lap
                yield return new StSet(part, f.No, t.Mark, "landing-cross-top", lt.Bar,
                    false, new[] { new StPt(from, z), new StPt(back, z) }, Math.Min(v1, v0 + lt.Spacing / 2), v1, lt.Spacing, 0, lt.HookStart, lt.HookEnd);
        }
    }

    /// <summary>
    /// Sets the side each end of a set turns its hook to: up where the end
    /// lies nearer the underside of its concrete, down where nearer the top.
    /// </summary>
    private static StSet Turned(StSet s, IReadOnlyList<StFlight> flights, IReadOnlyList<StLanding> landings)
    {
        static StPt Unit(double u, double z)
        {
            double len = Math.Sqrt(u * u + z * z);
            return len < 1e-9 ? default : new StPt(u / len, z / len);
        }
        // The 1 mm tolerance keeps a bar that ends on the support's face counted as inside it.
        static bool InPlace(StEnd e, double u) => e.Placed && u >= e.At - e.Width / 2 - 1 && u <= e.At + e.Width / 2 + 1;
        Func<StPt, bool>? upAt = null;
        if (s.Part.StartsWith("flight", StringComparison.Ordinal) && flights.FirstOrDefault(x => x.No == s.No) is { } f)
        {
            upAt = p =>
            {
                // A point lies in a support if it is past the flight's end at a supported end, or
                // inside a placed bearing.
                bool foot = (p.U < 0 && f.Bottom.Support is StSupport.Floor or StSupport.Beam or StSupport.Landing) || InPlace(f.Bottom, p.U);
                bool head = (p.U > f.Run && f.Top.Support is StSupport.Floor or StSupport.Beam or StSupport.Landing) || InPlace(f.Top, p.U);
                // The concrete around the point: the support at either end, else the waist.
                double lo = foot ? -f.Bottom.Thickness : head ? f.Height - f.Top.Thickness : f.Slope * p.U - f.Waist / f.Cos;
                double hi = foot ? 0 : head ? f.Height : p.U < 0 ? 0 : p.U > f.Run ? f.Height : f.Slope * p.U;
                // Up means the point is at or nearer the concrete's underside than its top.
                return p.Z - lo <= hi - p.Z;
            };
        }
        else if (landings.FirstOrDefault(x => x.No == s.No) is { } l)
            upAt = p => p.Z < -l.Thickness / 2;
        if (upAt is null || s.Path.Count < 2) return s;
        if (s.Across)
        {
            var (p0, p1) = (s.Path[0], s.Path[^1]);
            var n = Unit(-(p1.Z - p0.Z), p1.U - p0.U); // side normal of the bar's line
            if (n == default) n = new StPt(0, 1);
            // One side for the whole bar, read at its first end.
            if ((n.Z < 0) == upAt(p0)) n = new StPt(-n.U, -n.Z);
            return s with { InStart = n, InEnd = n };
        }
        // mid is the mean U of the path, used to turn vertical end legs inward.
        double mid = s.Path.Average(p => p.U);
        return s with { InStart = Side(s.Path[0], s.Path[1]), InEnd = Side(s.Path[^1], s.Path[^2]) };

        // A near-vertical end segment turns toward the middle of the bar.
        StPt Side(StPt end, StPt next)
        {
            var n = Unit(-(next.Z - end.Z), next.U - end.U);
            if (n == default) return default;
            // A normal with Z under 0.3 means the end segment is close to vertical.
            if (Math.Abs(n.Z) < 0.3)
                return n.U * (mid - end.U) >= 0 ? n : new StPt(-n.U, -n.Z);
            return (n.Z > 0) == upAt(end) ? n : new StPt(-n.U, -n.Z);
        }
    }

    private static (StPt a, StPt b, int n)? Along(StPt a, StPt b, double spacing)
    {
        double len = Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.Z - a.Z) * (b.Z - a.Z));
        // Lines under 1 mm give null. Without a spacing a line gives a single bar.
        if (spacing <= 0 || len < 1) return len >= 1 ? (a, b, 1) : null;
        // There are n lines including both ends. The 1e-6 stops an exact multiple from adding an
        // extra bar.
        int n = (int)Math.Ceiling(len / spacing - 1e-6) + 1;
        return (a, b, n);
    }

    private static double MainLine(StFlight f, double cover, double d, double u) =>
        f.Slope * u - (f.Waist - cover - d / 2) / f.Cos;

    private static double TopLine(StFlight f, double cover, double d, double u) =>
        f.Slope * u - (cover + d / 2) / f.Cos;

    /// <summary>
    /// Lap for a straight-into-a-kink bar: 500 up to d 9, 600 up to d 12,
    /// 800 up to d 16, 50d beyond.
    /// </summary>
    public static double KinkLap(double d) => d <= 9 ? 500 : d <= 12 ? 600 : d <= 16 ? 800 : 50 * d;

    /// <summary>Along-the-flight run to the point where the bar's centreline is at height z.</summary>
    private static double Meet(StFlight f, double offset, double z) => (z + offset) / f.Slope;

    /// <summary>
    /// The flight's main bars: anchored at the foot by its support, along the
    /// soffit, and ended at the head by its support.
    /// </summary>
    private static List<StPt> SmoothMain(StFlight f, StType t, double cover, double d)
    {
        StPt At(double u) => new(u, MainLine(f, cover, d, u));
        // dw is the main bar's plumb depth below the nosing line.
        double dw = (f.Waist - cover - d / 2) / f.Cos;       // cover face below the C/L at square
        var line = new List<StPt>();
        if (f.Flat is { } flat)
        {
            // A level soffit: the bar runs level along it and turns up the waist.
            double z = flat + cover + d / 2;
            double start = f.Bottom.Placed ? Math.Max(cover + d / 2, f.Bottom.Inside(cover).Lo + d / 2) : cover + d / 2;
            if (f.Bottom.Support is StSupport.Floor or StSupport.Beam)
                line.Add(new StPt(start, z - (f.Bottom.Placed ? Math.Max(0, Math.Min(t.LdBottom, z + f.Bottom.Thickness - cover - d / 2)) : t.LdBottom)));
            line.Add(new StPt(start, z));
            // At least 1 mm past the start, so the level leg never collapses.
            line.Add(new StPt(Math.Max(start + 1, Meet(f, dw, z)), z));
        }
        else switch (f.Bottom.Support)
        {
            case StSupport.Floor or StSupport.Beam when f.Bottom.Placed && f.Bottom.Inside(cover).Hi - d / 2 > 0:
            {
                // A placed support marks the bend; the bar drops into it by Ld at most.
                var (lo, hi) = f.Bottom.Inside(cover);
                // The bend is kept inside the support's inner faces and never goes past u 0.
                var pb = At(Math.Max(lo + d / 2, Math.Min(hi - d / 2, 0)));
                double back = Math.Max(0, Math.Min(t.LdBottom, pb.Z + f.Bottom.Thickness - cover - d / 2));
                line.Add(pb with { Z = pb.Z - back });
                line.Add(pb);
                break;
            }
            case StSupport.Floor when !f.Bottom.Placed:
                // Level along the floor's bottom, Ld back from the bend.
                double z = -f.Bottom.Thickness + cover + d / 2, bear = Meet(f, dw, z);
                // The level leg starts Ld before the bend, or before u 0 if that comes earlier.
                line.Add(new StPt(Math.Min(0, bear) - t.LdBottom, z));
                line.Add(new StPt(bear, z));
                break;
            case StSupport.Floor or StSupport.Beam:
                // Otherwise the bar runs back down its own line, Ld at most.
                line.Add(At(f.Bottom.Placed ? Math.Max(-t.LdBottom * f.Cos, Math.Min(0, f.Bottom.Inside(cover).Lo + d / 2)) : -t.LdBottom * f.Cos));
                break;
            case StSupport.Landing:
                // Level along the landing's bottom, out to its far edge.
                double lz = -f.Bottom.Thickness + cover + d / 2, lbear = Meet(f, dw, lz);
                // The bar runs at least to 1 mm before the bend, even on a short landing.
                line.Add(new StPt(Math.Min(-f.Bottom.Extent + cover, lbear - 1), lz));
                line.Add(new StPt(lbear, lz));
                break;
            default:
                line.Add(At(cover));
                break;
        }
        switch (f.Top.Support)
        {
            case StSupport.Floor when !f.Top.Placed && t.LdTop > 0:
            case StSupport.Landing:
                // The main bar passes under the larger of the top bars and the landing top bars.
                double top = f.Height - cover - Math.Max(t.TopEnd.On ? t.TopEnd.Bar.D : 0, t.LandingTop.On ? t.LandingTop.Bar.D : 0) - d / 2;
                double meet = Meet(f, dw, top);
                // Into a landing the bar laps by the kink lap. Into a floor it anchors by LdTop.
                double ld = f.Top.Support == StSupport.Landing ? KinkLap(d) : t.LdTop;
                double end = f.Top.Support == StSupport.Landing ? f.Run + Math.Max(0, f.Top.Extent) - cover : meet + ld;
                // If the end is at or behind the meeting point, the bar stops on its slope without
                // a level leg.
                if (meet >= end) line.Add(At(end));
                else
                { line.Add(new StPt(meet, top)); line.Add(new StPt(Math.Min(end, meet + ld), top)); }
                break;
            case StSupport.Floor:
            case StSupport.Beam:
                if (t.LdTop > 0)
                    line.Add(At(f.Top.Placed ? Math.Min(f.Run + t.LdTop * f.Cos, Math.Max(f.Run, f.Top.Inside(cover).Hi - d / 2)) : f.Run + t.LdTop * f.Cos));
                else goto default;
                break;
            default:
                line.Add(At(f.Run - cover - d / 2));
                break;
        }
        return Clean(line);
    }

    private static IEnumerable<StSet> StepBars(StFlight f, StType t, SbLayer step, double cover, string part, double v0, double v1)
    {
        double d = step.Bar.D;
        double e = cover + d / 2;
        double dm = t.Main.On ? t.Main.Bar.D : 0;
        // deep is the step bars' plumb depth, taken inside the main bars.
        double deep = (f.Waist - cover - dm - d / 2) / f.Cos;
        bool climbs = f.Top.Support is StSupport.None or StSupport.Ground;
        // The step bars' lowest line: inside the main bars, and above a level soffit where there is one.
        double Soffit(double u)
        {
            // Where there is a level soffit, the bars stay above it until the sloped line rises
            // past it.
            double level = f.Flat is { } fl && u < Meet(f, deep, fl + cover + dm + d / 2) ? fl + cover + dm + d / 2 : double.MinValue;
            return Math.Max(f.Slope * u - deep, level);
        }
        if (t.StepShape == StStepShape.Crossed)
        {
            for (int k = 1; k < f.Risers; k++)
            {
                var a = new StPt((k - 1) * f.Going + e, k * f.Rise - e);  // on the tread's nosing line
                var b = new StPt(a.U, Soffit(a.U));                        // its lowest point, down at the waist
                var back = Meet(f, deep, a.Z);
                var c = new StPt(climbs ? Math.Min(back, f.Run - e) : back, a.Z); // level back to the waist
                // Treads too small for a corner are skipped, and skipped steps keep their k
                // number.
                if (a.Z - b.Z < 1 || c.U - a.U < 1) continue;
                var path = new List<StPt> { b, a, c };
                // Tails along the waist at both ends, short of the head.
                if (t.StepTail > 0)
                {
                    // The foot tail is capped by how far the waist runs back from b to the cover.
                    // It is measured along the slope.
                    double pivot = Math.Min(t.StepTail, Math.Max(0, b.U - e) / f.Cos);
                    // At a free head the tail stops at the cover of the run's end.
                    double far = climbs ? Math.Min(t.StepTail, Math.Max(0, f.Run - e - c.U) / f.Cos) : t.StepTail;
                    if (f.Top.Placed) far = Math.Min(far, Math.Max(0, f.Top.Inside(cover).Hi - step.Bar.D / 2 - c.U) / f.Cos);
                    if (pivot > 1) path.Insert(0, new StPt(b.U - pivot * f.Cos, b.Z - pivot * f.Cos * f.Slope));
                    if (far > 1) path.Add(new StPt(c.U + far * f.Cos, c.Z + far * f.Cos * f.Slope));
                }
                yield return new StSet(part, f.No, t.Mark, "step", step.Bar, false, path, v0, v1, step.Spacing, 0, step.HookStart, step.HookEnd) { Step = k };
            }
            yield break;
        }
        double lean = StepLean(d);
        var line = new List<StPt> { new(e, Soffit(e)) };   // from the lowest point
        for (int k = 1; k < f.Risers; k++)
        {
            line.Add(new StPt((k - 1) * f.Going + e, k * f.Rise - e));
            // Each tread gets a leaned corner, except the last one at a free head.
            if (k < f.Risers - 1 || !climbs) line.Add(new StPt(k * f.Going + e + lean, k * f.Rise - e - lean));
        }
        if (climbs) line.Add(new StPt(f.Run - e, (f.Risers - 1) * f.Rise - e));
        else
        {
            // At a supported head the bar runs level at the top cover line, so it is called ld
            // here.
            double ld = f.Height - e;
            line.Add(new StPt(f.Run + e, ld));
            // Into the head support by Ld, no further than a landing's edge.
            double far = f.Top.Support == StSupport.Landing ? Math.Min(t.LdTop, Math.Max(0, f.Top.Extent - cover - e)) : t.LdTop;
            if (far > 1) line.Add(new StPt(f.Run + e + far, ld));
        }
        yield return new StSet(part, f.No, t.Mark, "step", step.Bar, false, Clean(line), v0, v1, step.Spacing, 0, step.HookStart, step.HookEnd);
    }

    /// <summary>
    /// Folded stairs: one hoop bar along the folded profile or a closed link
    /// per zone, and diagonal bars along each row of the hoops' corners.
    /// </summary>
    private static IEnumerable<StSet> FoldBars(StFlight f, StType t, double cover, string part, double v0, double v1)
    {
        var (g, r, w, n) = (f.Going, f.Rise, f.Waist, f.Risers);
        double run = f.Run, head = (n - 1) * r;
        // If the distribution layer is off, no hoops are laid, but the diagonal bars can still be
        // placed.
        var hoopLayer = Laid(t.Dist); // the hoops wear the distribution layer
        var diag = t.Main.On ? t.Main : null;
        double hoopD = hoopLayer?.Bar.D ?? 0, diagD = diag?.Bar.D ?? 0;
        // Hoops sit at the cover line. Diagonals sit inside the hoops.
        double m = cover + hoopD / 2, e = cover + hoopD + diagD / 2;
        // Corners the diagonal bars run through.
        var corners = new List<StPt>();
        if (t.FoldShape == StFoldShape.Links)
        {
            // A closed link around each tread's flight zone and each riser's landing zone.
            var runs = new List<(double, double, double, double)>();
            // The flight zone runs from a tread's start to one waist past its riser, and is never
            // longer than the run.
            for (int k = 1; k < n; k++) runs.Add(((k - 1) * g, Math.Min(k * g + w, run), k * r - w, k * r));   // flight zone
            for (int k = 2; k < n; k++) runs.Add(((k - 1) * g, (k - 1) * g + w, (k - 1) * r - w, k * r));      // landing zone
            foreach (var (lo, hi, bot, top) in runs)
            {
                // Zones too small to hold two corners are skipped.
                if (hi - lo < 2 * e + 1 || top - bot < 2 * e + 1) continue;
                // Closed links have no end hooks. Hooked gives them tails instead.
                if (hoopLayer is not null) yield return new StSet(part, f.No, t.Mark, "fold-link", hoopLayer.Bar, false, new[] { new StPt(lo + m, top - m), new StPt(lo + m, bot + m), new StPt(hi - m, bot + m), new StPt(hi - m, top - m), new StPt(lo + m, top - m) }, v0, v1, hoopLayer.Spacing, 0, 0, 0) { Closed = true };
                corners.AddRange(new[] { new StPt(lo + e, bot + e), new StPt(hi - e, bot + e), new StPt(hi - e, top - e), new StPt(lo + e, top - e) });
            }
        }
        else
        {
            // One hoop bar along the whole folded profile.
            if (hoopLayer is not null)
                yield return new StSet(part, f.No, t.Mark, "fold-tie", hoopLayer.Bar, false, Clean(Ring(m)), v0, v1, hoopLayer.Spacing, 0, hoopLayer.HookStart, hoopLayer.HookEnd);
            corners.AddRange(Ring(e));
        }
        if (diag is null) yield break;
        double slope = r / g;
        // gap is the intercept used to split the upper diagonal rows from the lower ones.
        double gap = (r - w * slope - w) / 2;
        // Corners are de-duplicated to the nearest millimetre, so shared corners count once.
        var pts = corners.DistinctBy(p => (Math.Round(p.U), Math.Round(p.Z))).ToList();
        // Corners on one line at the flight's slope, a going apart, make one diagonal bar.
        foreach (var row in pts.GroupBy(p => Math.Round(p.Z - p.U * slope)))
        {
            var gp = row.OrderBy(p => p.U).ToList();
            int s = 0;
            for (int i = 1; i <= gp.Count; i++)
            {
                // A row breaks wherever a corner is not one going after the one before it, within
                // 1 mm.
                if (i < gp.Count && Math.Abs(gp[i].U - gp[i - 1].U - g) < 1) continue;
                var pa = gp[s]; var pb = gp[i - 1];
                var kind = pa.Z - pa.U * slope > gap ? "fold-top" : "fold-bottom";
                // There is one bar per corner in the run, spaced one sloped going apart.
                yield return new StSet(part, f.No, t.Mark, kind, diag.Bar, true, new[] { pa, pb }, v0, v1, Math.Sqrt(g * g + r * r), i - s, diag.HookStart, diag.HookEnd);
                s = i;
            }
        }

        StPt Nose(int k, double c) => new((k - 1) * g + c, k * r - c);
        // The first heel sits at the foot. Later heels sit one waist in from the riser below.
        StPt Heel(int k, double c) => k == 1 ? new StPt(c, r - w + c) : new StPt((k - 1) * g + w - c, (k - 1) * r - w + c);
        // The folded profile, c in from the concrete, in plan order.
        List<StPt> Ring(double c)
        {
            var ring = new List<StPt>();
            for (int k = 1; k < n; k++)
            {
                ring.Add(Heel(k, c));
                ring.Add(Nose(k, c));
            }
            // The profile closes at the head with its bottom and top corners.
            ring.Add(new StPt(run - c, head - w + c));
            ring.Add(new StPt(run - c, head - c));
            return ring;
        }
    }

    /// <summary>The step bar's lean along each tread: 2d, at least 20 mm.</summary>
    public static double StepLean(double d) => Math.Max(2 * d, 20);

    /// <summary>
    /// The distribution over the main bars, from the foot (or where a level
    /// soffit turns up) to the head.
    /// </summary>
    private static IEnumerable<(StPt a, StPt b, int lines)> MainDistribution(StFlight f, double cover, double dm, SbLayer dist)
    {
        double dz = (dm / 2 + dist.Bar.D / 2) / f.Cos;
        // Over a level soffit, the distribution starts where the main bars turn up from it.
        double lo = f.Flat is { } fl ? Math.Max(cover, Meet(f, (f.Waist - cover - dm / 2) / f.Cos, fl + cover + dm / 2)) : cover;
        double hi = f.Run;
        var ab = Along(new StPt(lo, MainLine(f, cover, dm, lo) + dz), new StPt(hi, MainLine(f, cover, dm, hi) + dz), dist.Spacing);
        if (ab is { } p) yield return p;
    }

    /// <summary>The top bars at each end; where they reach past half the run, one bar the full length.</summary>
    private static IEnumerable<(string role, List<StPt> line, StPt from, StPt to)> TopEnds(StFlight f, StType t, double cover, double d, double reach)
    {
        var ends = Ends(f, t, cover, d, reach).ToList();
        // A reach of half the run, less 1 mm, makes the two ends one bar from the foot anchor to
        // the head anchor.
        if (reach >= f.Run / 2 - 1 && ends.Count == 2)
        {
            var foot = ends[0];
            var head = ends[1];
            var line = new List<StPt> { foot.line[0] };
            line.AddRange(head.line.Skip(1));
            yield return ("top-full", Clean(line), foot.from, head.to);
            yield break;
        }
        foreach (var e in ends) yield return e;
    }

    private static IEnumerable<(string role, List<StPt> line, StPt from, StPt to)> Ends(StFlight f, StType t, double cover, double d, double reach)
    {
        double up = (cover + d / 2) / f.Cos;
        StPt P(double u) => new(u, TopLine(f, cover, d, u));

        // The foot end.
        if (reach > 0 && f.Bottom.Support is StSupport.Floor or StSupport.Beam or StSupport.Landing)
        {
            var a = P(Math.Min(reach, f.Run));
            if (f.Bottom.Support == StSupport.Floor && !f.Bottom.Placed)
            {
                // Down into the floor and level along its bottom by Ld.
                double z0 = -f.Bottom.Thickness + cover + (t.Main.On ? t.Main.Bar.D : 0) + d / 2;
                // The top bar drops along its own line until it reaches the floor's bottom layer,
                // above the main bars.
                double back = Meet(f, up, z0);
                yield return ("top-foot",
                    Clean([new StPt(Math.Min(0, back) - t.LdBottom, z0), new StPt(back, z0), a]),
                    P(Math.Max(cover, 0)), a);
            }
            else if (f.Bottom.Placed)
            {
                // Down into the placed support, at least 50 short of the bar's far end.
                double back = Math.Min(Math.Max(f.Bottom.Inside(cover).Lo + d / 2, -t.LdBottom * f.Cos), Math.Min(reach, f.Run) - 50);
                var seat = new StPt(back, -f.Bottom.Thickness + cover + d / 2);
                yield return ("top-foot", Clean([seat, P(back), a]), P(Math.Max(cover, 0)), a);
            }
            else
            {
                // At a landing the bar runs back to where it meets the landing's bottom cover, but
                // no further than the landing's far edge.
                double back = f.Bottom.Support == StSupport.Landing ? Math.Max(-f.Bottom.Extent + cover, Meet(f, up, -f.Bottom.Thickness + cover + d / 2))
                    : -t.LdBottom * f.Cos;
                yield return ("top-foot", Clean([P(back), a]), P(Math.Max(cover, 0)), a);
            }
        }
        else if (reach > 0 && f.Bottom.Support is StSupport.None or StSupport.Ground)
        {
            var a = P(Math.Min(reach, f.Run));
            double from = f.Flat is { } fl ? Math.Max(cover + d / 2, Meet(f, up, fl + cover + d / 2)) : cover + d / 2;
            if (a.U - from > 1)
                yield return ("top-foot", new List<StPt> { P(from), a }, P(from), a);
        }

        // The head end.
        if (reach > 0 && f.Top.Support is StSupport.Floor or StSupport.Beam or StSupport.Landing)
        {
            double zTop = f.Height - cover - d / 2, meet = Meet(f, up, zTop);
            var a = P(Math.Max(0, f.Run - reach));
            if (f.Top.Placed)
            {
                // Out to the placed support's far face and down into it, Ld at most.
                double under = f.Top.Inside(cover).Hi - d / 2;
                double floor = f.Height - f.Top.Thickness + cover + d / 2;
                double Drop(double from) => Math.Max(0, Math.Min(t.LdTop, from - floor));
                // The drop is at least 50 past the start of the bar.
                var at = P(Math.Max(a.U + 50, under));
                List<StPt> path;
                // The bar runs level to a support face that lies past the meeting point. Otherwise
                // it drops from its slope.
                if (under > meet)
                    path = new List<StPt> { a, new StPt(meet, zTop), new StPt(under, zTop), new StPt(under, zTop - Drop(zTop)) };
                else
                    path = new List<StPt> { a, at, at with { Z = at.Z - Drop(at.Z) } };
                // from and to cover only the sloped part, which the distribution bars clip to.
                yield return ("top-head", Clean(path), a, P(Math.Min(f.Run, Math.Min(meet, under))));
            }
            else
            {
                // At a landing the bar runs at least 1 mm past the meeting point. At a floor it
                // runs LdTop past it.
                double far = f.Top.Support == StSupport.Landing ? Math.Max(meet + 1, f.Run + Math.Max(0, f.Top.Extent) - cover) : meet + t.LdTop;
                yield return ("top-head", Clean([a, new StPt(meet, zTop), new StPt(far, zTop)]), a, P(Math.Min(f.Run, meet)));
            }
        }
        else if (reach > 0 && f.Top.Support is StSupport.None or StSupport.Ground)
        {
            var a = P(Math.Max(0, f.Run - reach));
            double inside = f.Run - cover - d / 2;
            if (inside - a.U > 1)
                yield return ("top-head", new List<StPt> { a, P(inside) }, a, P(inside));
        }
    }

    /// <summary>
    /// Every bar of a set as a 3D polyline: crossing bars spread along their
    /// line, the others spread across the width with their hooks.
    /// </summary>
    public static IEnumerable<IReadOnlyList<FrPt>> Bars(StSet s, int most = 200)
    {
        if (s.Across)
        {
            var (a, b) = (s.Path[0], s.Path[^1]);
            // At most most bars are returned, and always at least one.
            int n = Math.Min(most, Math.Max(1, s.Count));
            for (int k = 0; k < n; k++)
            {
                double at = n == 1 ? 0 : (double)k / (n - 1);
                double u = a.U + (b.U - a.U) * at, z = a.Z + (b.Z - a.Z) * at;
                yield return new[] { new FrPt(u, s.V0, z), new FrPt(u, s.V1, z) };
            }
            yield break;
        }
        // s.Bars is the count across the width. It is capped by most.
        int count = Math.Min(most, s.Bars);
        var path = Hooked(s);
        for (int i = 0; i < count; i++)
        {
            double v = count == 1 ? s.V0 : s.V0 + (s.V1 - s.V0) * i / (count - 1);
            yield return path.Select(p => new FrPt(p.U, v, p.Z)).ToList();
        }
    }

    /// <summary>
    /// A set's path with its hooks: a closed link gets two tails into its
    /// first corner, an open bar the hooks at its ends.
    /// </summary>
    public static List<StPt> Hooked(StSet s)
    {
        static StPt Unit(double v, double z)
        {
            double w = Math.Sqrt(v * v + z * z);
            return w < 1e-9 ? default : new StPt(v / w, z / w);
        }
        var path = s.Path.ToList();
        if (s.Across || path.Count < 2) return path;
        if (s.Closed && path.Count >= 4)
        {
            var c = path[0];
            var g = Unit(path[1].U - c.U, path[1].Z - c.Z);
            var h = Unit(path[^2].U - c.U, path[^2].Z - c.Z);
            var diag = Unit(g.U + h.U, g.Z + h.Z);
            // The tails are 6d, at least 75, and run along the corner's bisector. They are set
            // 1.5d off on each side.
            double tail = Math.Max(6 * s.Bar.D, 75), off = 1.5 * s.Bar.D;
            StPt Tail(StPt side) => new(c.U + side.U * off + diag.U * tail, c.Z + side.Z * off + diag.Z * tail);
            return [Tail(g), .. path, Tail(h)];
        }
        var start = Hook(s.HookStart, path[0], path[1], s.InStart, s.Bar.D);
        var end = Hook(s.HookEnd, path[^1], path[^2], s.InEnd, s.Bar.D);
        // The start hook is reversed, and its shared point is dropped so the bar joins without a
        // repeat.
        start.Reverse();
        var hooked = new List<StPt>();
        hooked.AddRange(start.Take(Math.Max(0, start.Count - 1)));
        hooked.AddRange(path);
        hooked.AddRange(end.Skip(1));
        return hooked;
    }

    /// <summary>
    /// One end's hook as points from the bar's end: the bend (2.5d, as in <see cref="HookReach"/>)
    /// turning by the angle toward <paramref name="side"/>, then the extension, 8d and at least 60.
    /// No angle, no length or no side gives the end alone.
    /// </summary>
    private static List<StPt> Hook(double angle, StPt end, StPt before, StPt side, double d)
    {
        var hook = new List<StPt> { end };
        double len = Math.Sqrt((end.U - before.U) * (end.U - before.U) + (end.Z - before.Z) * (end.Z - before.Z));
        if (angle <= 0 || len < 1e-9 || side == default) return hook;
        double uu = (end.U - before.U) / len, uz = (end.Z - before.Z) / len;
        double bend = 2.5 * d, extension = Math.Max(8 * d, 60), rad = angle * Math.PI / 180;
        var turned = new StPt(end.U + uu * bend * Math.Sin(rad) + side.U * bend * (1 - Math.Cos(rad)),
                              end.Z + uz * bend * Math.Sin(rad) + side.Z * bend * (1 - Math.Cos(rad)));
        hook.Add(turned);
        hook.Add(new StPt(turned.U + (uu * Math.Cos(rad) + side.U * Math.Sin(rad)) * extension,
                          turned.Z + (uz * Math.Cos(rad) + side.Z * Math.Sin(rad)) * extension));
        return hook;
    }

    /// <summary>Pulls each hooked end back along its bar by the hook's reach.</summary>
    private static StSet Pulled(StSet s)
    {
        static StPt Back(StPt end, StPt before, double by)
        {
            double len = Math.Sqrt((end.U - before.U) * (end.U - before.U) + (end.Z - before.Z) * (end.Z - before.Z));
            // Ends shorter than the hook plus 1 mm are not pulled back.
            if (by <= 0 || len < by + 1) return end;
            return new StPt(end.U + (before.U - end.U) * by / len, end.Z + (before.Z - end.Z) * by / len);
        }
        if (s.Across || s.Path.Count < 2) return s;
        var path = s.Path.ToList();
        path[0] = Back(path[0], path[1], HookReach(s.HookStart, s.Bar.D));
        path[^1] = Back(path[^1], path[^2], HookReach(s.HookEnd, s.Bar.D));
        return s with { Path = path };
    }

    /// <summary>How far a hook of the given angle reaches past the bar's end.</summary>
    public static double HookReach(double angle, double d)
    {
        if (angle <= 0) return 0;
        // The bend is 2.5d and the extension is 8d, at least 60. From 90° up, only the bend
        // reaches past the end.
        double bend = 2.5 * d, extension = Math.Max(8 * d, 60);
        double rad = angle * Math.PI / 180;
        return (angle >= 90 ? bend : bend * Math.Sin(rad) + extension * Math.Cos(rad)) + d / 2;
    }

    private static List<StPt> Clean(List<StPt> path)
    {
        var p = new List<StPt>();
        foreach (var x in path)
            if (p.Count == 0 || Math.Abs(x.U - p[^1].U) + Math.Abs(x.Z - p[^1].Z) > .5) p.Add(x);
        return p;
    }

    /// <summary>The flight's concrete section with its end supports, as a closed polyline.</summary>
    public static IReadOnlyList<StPt> Concrete(StFlight f, double floorRun = 700, double band = 120, bool footLanding = true)
    {
        double off = f.Stepped ? 0 : f.Waist / f.Cos; // soffit line below the nosing line
        var pieces = new List<(double from, double to, Func<double, double> z)>();
        double footFar = 0, headFar = f.Run;
        void End(StEnd end, bool foot)
        {
            double z = foot ? 0 : f.Height;
            var (a, b) = end.Support switch
            {
                StSupport.Floor or StSupport.Beam => (foot ? -floorRun : f.Run, foot ? 0 : f.Run + floorRun),
                StSupport.Landing => (foot ? -Math.Max(1, end.Extent) : f.Run, foot ? 0 : f.Run + Math.Max(1, end.Extent)),
                _ => (0.0, 0.0)
            };
            if (b - a < 1) return;
            // A beam is drawn only as a band. Other supports are drawn at least 60 thick.
            double thick = end.Support == StSupport.Beam ? band : Math.Max(60, end.Thickness); // beam depth is the band
            if (end.Placed)
            {
                double at = end.At - end.Width / 2, to = end.At + end.Width / 2;
                pieces.Add((at, to, _ => z - Math.Max(thick, end.Thickness)));   // the placed support, full depth
                a = Math.Min(a, at); b = Math.Max(b, to);
            }
            else if (end.Support == StSupport.Beam)
            {
                // An unplaced beam stands just beyond the flight's end.
                var (at, to) = foot ? (0.0, 200.0) : (f.Run, f.Run + 200);
                pieces.Add((at, to, _ => z - Math.Max(300, end.Thickness)));
            }
            pieces.Add((a, b, _ => z - thick));                                  // band along the bearing line
            if (end.Support == StSupport.Landing && end.UnderBeam > 0)           // beam standing under the landing
                pieces.Add(foot ? (-200, 0, _ => z - end.UnderBeam) : (f.Run, f.Run + 200, _ => z - end.UnderBeam));
            // On a folded flight, the landing slab is drawn on to the waist's width.
            if (f.Stepped) pieces.Add(foot                                       // the landing slab onto the waist
                ? (0, f.Waist, _ => z - thick)
                : (f.Run, f.Run + f.Waist, _ => (f.Risers - 1) * f.Rise - f.Waist));
            if (foot) footFar = Math.Min(footFar, a); else headFar = Math.Max(headFar, b);
        }
        double Under(double u)
        {
            if (f.Stepped) return StepUnder(f, u);
            double line = f.Slope * u - off;
            return f.Flat is { } fl ? Math.Max(fl, line) : line; // a level soffit where there is one
        }
        if (footLanding || f.Bottom.Support != StSupport.Landing) End(f.Bottom, true);
        End(f.Top, false);
        // The soffit runs at least to the piece at the head.
        double floor = Math.Max(pieces.Where(p => p.to > f.Run + 1)
            .Select(p => p.z(f.Run)).DefaultIfEmpty(f.Height).Max(), f.Height);
        double headU = f.Stepped ? f.Run : Math.Max(f.Run, Math.Min(headFar, (floor + off) / f.Slope));
        if (f.Top.Placed && !f.Stepped) headU = Math.Min(headU, Math.Max(f.Run, f.Top.At + f.Top.Width / 2));
        pieces.Add((0, headU, Under));
        var us = pieces.SelectMany(p => new[] { p.from, p.to }).ToList();
        foreach (var p in pieces)
        {
            double mid = p.z((p.from + p.to) / 2);
            // Where a level piece meets the soffit line.
            if (Math.Abs(p.z(p.from) - p.z(p.to)) < 1e-6) us.Add((mid + off) / f.Slope);
        }
        if (f.Flat is { } fl) us.Add((fl + off) / f.Slope); // where the level soffit meets the sloped one
        if (f.Stepped) for (int k = 1; k < f.Risers; k++) us.Add((k - 1) * f.Going + f.Waist);
        // Breakpoints are kept within the supports and rounded to 6 places, so that matching ones
        // merge.
        us = us.Where(u => u >= footFar - 1e-6 && u <= headFar + 1e-6).Select(u => Math.Round(u, 6)).Distinct().OrderBy(u => u).ToList();
        var pts = new List<StPt>();
        if (footFar < 0) pts.Add(new(footFar, 0));                               // support beyond the foot
        pts.Add(new(0, f.Stepped && footFar >= 0 ? f.Rise - f.Waist : 0));
        for (int k = 1; k < f.Risers; k++) { pts.Add(new((k - 1) * f.Going, k * f.Rise)); pts.Add(new(k * f.Going, k * f.Rise)); }
        if (!f.Stepped || headFar > f.Run) pts.Add(new(f.Run, f.Height));
        if (headFar > f.Run) pts.Add(new(headFar, f.Height));
        for (int k = us.Count - 1; k > 0; k--)
        {
            double a = us[k - 1], b = us[k], mid = (a + b) / 2;
            // At each interval the lowest piece sets the underside. Gaps with no piece are left
            // open.
            var z = pieces.Where(p => mid >= p.from && mid <= p.to).OrderBy(p => p.z(mid)).Select(p => p.z).FirstOrDefault();
            // The soffit is walked from the head back to the foot, to close the polygon. Folded
            // profiles are level in each interval.
            if (z is not null) { pts.Add(new(b, f.Stepped ? z(mid) : z(b))); pts.Add(new(a, f.Stepped ? z(mid) : z(a))); }
        }
        return Clean(pts);
    }

    private static double StepUnder(StFlight f, double u)
    {
        // Stepped flights get their underside from the riser that a point falls under. Everything
        // before going plus waist belongs to riser 1.
        double i = u < f.Going + f.Waist ? 1 : Math.Min(f.Risers - 1, (int)Math.Floor((u - f.Waist) / f.Going) + 1);
        return i * f.Rise - f.Waist;
    }

    /// <summary>The flight's own outline: treads, head cut and soffit.</summary>
    public static IReadOnlyList<StPt> Outline(StFlight f)
    {
        if (f.Stepped)
        {
            double w = f.Waist;
            var pts = new List<StPt> { new(0, f.Rise - w), new(0, f.Rise) };                       // the foot
            for (int k = 1; k < f.Risers; k++)
            {
                pts.Add(new(k * f.Going, k * f.Rise));                                             // across a tread, up a riser
                if (k < f.Risers - 1) pts.Add(new(k * f.Going, (k + 1) * f.Rise));
            }
            pts.Add(new(f.Run, (f.Risers - 1) * f.Rise - w));                                      // head bottom edge
            for (int k = f.Risers - 1; k >= 2; k--) { pts.Add(new((k - 1) * f.Going + w, k * f.Rise - w)); pts.Add(new((k - 1) * f.Going + w, (k - 1) * f.Rise - w)); }
            return Clean(pts);
        }
        var outline = new List<StPt> { new(0, 0) };                                                 // the foot
        for (int k = 1; k < f.Risers; k++) { outline.Add(new((k - 1) * f.Going, k * f.Rise)); outline.Add(new(k * f.Going, k * f.Rise)); }
        outline.Add(new(f.Run, f.Height));
        double d = f.Waist / f.Cos;
        // The head is cut plumb at the waist's depth.
        outline.Add(new(f.Run, f.Slope * f.Run - d));                                               // head cut at the waist depth
        if (f.Flat is { } top)
        {
            // The meeting point never goes past the run.
            double cut = Math.Min(f.Run, (top + d) / f.Slope);
            outline.Add(new(cut, top));                                                             // where the soffit meets the level
            outline.Add(new(0, top));                                                               // the level soffit back to the foot
        }
        else outline.Add(new(0, -d));
        return outline;
    }

    /// <summary>Design checks on a flight's bar spacing and top landing length.</summary>
    public static IReadOnlyList<string> Checks(StFlight f, StType t)
    {
        var notes = new List<string>();
        foreach (var (name, layer) in new[] { ("เหล็กหลัก", t.Main), ("เหล็กบนปลายช่วง", t.TopEnd) })
            if (layer.On && layer.Spacing > Math.Min(3 * f.Waist, 450))
                notes.Add($"ช่วง {f.No} {name} @{layer.Spacing:0} เกิน 3t ({3 * f.Waist:0}) / 450 มม.");
        // A zero extent is left out of the check.
        if (f.Top.Support == StSupport.Landing && f.Top.Extent > 0 && f.Top.Extent < t.LdTop)
            notes.Add($"ช่วง {f.No} ชานพักยาว {f.Top.Extent:0} สั้นกว่า Ld {t.LdTop:0} — เหล็กหลักจบที่ขอบชานพัก");
        return notes;
    }
}
