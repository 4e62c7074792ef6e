using System.Globalization;

namespace Obtalix.Core.Truss;

public static class TrussTopology
{
    public static bool FixedPanels(TrussType type) => type is TrussType.Fink or TrussType.KingPost;

    /// <summary>Trusses with a middle: it breaks where you point it (near the middle by default).</summary>
    public static bool HasApex(TrussType type) =>
        type is TrussType.Howe or TrussType.Pratt or TrussType.Scissors or TrussType.Gable;

    public static TrussModel Build(TrussGeometry g)
    {
        // The rise is settled from the pitch first, so nodes and checks work on the same resolved
        // values.
        g = Resolve(g);
        var issues = Check(g);
        // An invalid geometry yields an empty model carrying only the issues.
        if (issues.Count > 0) return new TrussModel(g, [], [], issues);

        var nodes = new List<TrussNode>();
        var members = new List<TrussMember>();
        var counters = new Dictionary<TrussRole, int>();
        string Node(string id, double x, double y) { nodes.Add(new TrussNode(id, x, y)); return id; }
        void Member(string a, string b, TrussRole role)
        {
            // Members are undirected: a repeat in either direction or a loop onto one node is
            // dropped before a number is used, so the numbering stays gap-free.
            if (a == b || members.Any(m => m.A == a && m.B == b || m.A == b && m.B == a)) return;
            // Numbering runs per role (TC1, TC2…, D1…), in the order members are added.
            var n = counters[role] = counters.GetValueOrDefault(role) + 1;
            var prefix = role switch
            {
                TrussRole.TopChord => "TC",
                TrussRole.BottomChord => "BC",
                TrussRole.Vertical => "V",
                _ => "D",
            };
            members.Add(new TrussMember(prefix + n.ToString(CultureInfo.InvariantCulture), a, b, role));
        }
        void Chain(IReadOnlyList<string> ids, TrussRole role)
        {
            for (var i = 0; i + 1 < ids.Count; i++) Member(ids[i], ids[i + 1], role);
        }

        var span = g.SpanMm;
        var rise = g.RiseMm;

        // Fink: fixed panels, two diagonals from each third point of the bottom chord
        if (g.Type == TrussType.Fink)
        {
            var bottom = new[] { Node("B0", 0, 0), Node("B1", span / 3, 0), Node("B2", 2 * span / 3, 0), Node("B3", span, 0) };
            var top = new[] { bottom[0], Node("T1", span / 4, rise / 2), Node("T2", span / 2, rise), Node("T3", 3 * span / 4, rise / 2), bottom[3] };
            Chain(top, TrussRole.TopChord);
            Chain(bottom, TrussRole.BottomChord);
            Member(bottom[1], top[1], TrussRole.Diagonal);
            Member(bottom[1], top[2], TrussRole.Diagonal);
            Member(bottom[2], top[2], TrussRole.Diagonal);
            Member(bottom[2], top[3], TrussRole.Diagonal);
            return new TrussModel(g, nodes, members, []);
        }

        // King post: a vertical under the apex and a brace to each quarter point of the top chord
        if (g.Type == TrussType.KingPost)
        {
            var bottom = new[] { Node("B0", 0, 0), Node("B1", span / 2, 0), Node("B2", span, 0) };
            var top = new[] { bottom[0], Node("T1", span / 4, rise / 2), Node("T2", span / 2, rise), Node("T3", 3 * span / 4, rise / 2), bottom[2] };
            Chain(top, TrussRole.TopChord);
            Chain(bottom, TrussRole.BottomChord);
            Member(bottom[1], top[2], TrussRole.Vertical);
            Member(bottom[1], top[1], TrussRole.Diagonal);
            Member(bottom[1], top[3], TrussRole.Diagonal);
            return new TrussModel(g, nodes, members, []);
        }

        var xs = Stations(g);
        var d = xs.Count - 1;

        // An arch: the bottom chord on a circle through the supports, the top chord on a wider one; the wings stand at the walls
        if (g.Type == TrussType.Arch)
        {
            var (level, radius, half) = ArchOf(g);
            var depth = TrussDepth(g);
            var centre = g.OverhangAMm + g.BetweenSupportsMm / 2;
            // At least two arch panels, so there is always an inner node between the two support
            // nodes.
            var hang = Math.Max(2, g.InnerPanels);
            var phi = new List<double>();
            if (g.OverhangAMm > 0)
                phi.Add(-Math.Asin(Math.Min(1, (g.BetweenSupportsMm / 2 + g.OverhangAMm) / radius)));
            for (var i = 0; i <= hang; i++) phi.Add(-half + 2 * half * i / hang);
            if (g.OverhangBMm > 0) phi.Add(Math.Asin(Math.Min(1, (g.BetweenSupportsMm / 2 + g.OverhangBMm) / radius)));
            var first = g.OverhangAMm > 0 ? 1 : 0;
            var last = first + hang;
            var bottom = new List<string>();
            var top = new List<string>();
            for (var i = 0; i < phi.Count; i++)
            {
                var s = Math.Sin(phi[i]);
                var c = Math.Cos(phi[i]);
                if (i < first || i > last)
                {
                    var wallX = i < first ? 0.0 : span;
                    bottom.Add(Node("B" + I(i), wallX, 0));
                    // Wing top nodes lie on the outer circle at the wall; a wall beyond that
                    // circle's reach is held to the level line by the Max(0, …).
                    top.Add(Node("T" + I(i), wallX, level + Math.Sqrt(Math.Max(0, (radius + depth) * (radius + depth) - (wallX - centre) * (wallX - centre)))));
                    continue;
                }
                // The ends of the bottom arc sit on the supports; in between it follows the circle
                var (bx, by) = i == first ? (g.OverhangAMm, 0.0) : i == last ? (g.OverhangAMm + g.BetweenSupportsMm, 0.0) : (centre + radius * s, level + radius * c);
                bottom.Add(Node("B" + I(i), bx, by));
                top.Add(Node("T" + I(i), centre + (radius + depth) * s, level + (radius + depth) * c));
            }
            Chain(top, TrussRole.TopChord);
            Chain(bottom, TrussRole.BottomChord);
            for (var i = 0; i < phi.Count; i++)
                Member(bottom[i], top[i], i < first || i > last ? TrussRole.TopChord : TrussRole.Vertical);
            for (var i = 0; i + 1 < phi.Count; i++)
                if (phi[i] + phi[i + 1] < 0) Member(top[i], bottom[i + 1], TrussRole.Diagonal);
                else Member(bottom[i], top[i + 1], TrussRole.Diagonal);
            return new TrussModel(g, nodes, members, []);
        }

        if (g.Type == TrussType.Warren)
        {
            var bottom = Enumerable.Range(0, d + 1).Select(i => Node("B" + I(i), xs[i], 0)).ToList();
            var top = Enumerable.Range(0, d).Select(i => Node("T" + I(i), (xs[i] + xs[i + 1]) / 2, rise)).ToList();
            Chain(top, TrussRole.TopChord);
            Chain(bottom, TrussRole.BottomChord);
            for (var i = 0; i < d; i++)
            {
                Member(bottom[i], top[i], TrussRole.Diagonal);
                Member(top[i], bottom[i + 1], TrussRole.Diagonal);
            }
            return new TrussModel(g, nodes, members, []);
        }

        var apex = Apex(g, xs);
        var ax = xs[apex];

        // How the top chord and the bottom chord are shaped over the span: a triangle through the apex
        // on top and a straight bottom chord, unless the type says otherwise
        Func<double, double> TopAt = TriangleBy;
        Func<double, double> BottomAt = _ => 0;
        switch (g.Type)
        {
            // Scissors: the bottom chord is a lower triangle through the same apex station
            case TrussType.Scissors:
            {
                var low = g.BottomRiseMm > 0 ? g.BottomRiseMm : 0.45 * rise;
                BottomAt = x => TriangleBy(x) * low / rise;
                break;
            }
            // One circle through the ends and the apex (radius computed from rise and half span)
            case TrussType.Bowstring:
            {
                var half = span / 2;
                // The circle through both ends and the apex: for a 10000 mm span with 2000 mm
                // rise, (25e6 + 4e6) / 4000 = 7250 mm.
                var radius = (half * half + rise * rise) / (2 * rise);
                TopAt = x => Math.Sqrt(Math.Max(0, radius * radius - (x - half) * (x - half))) - (radius - rise);
                break;
            }
            // Two hip rafters breaking at the flat top's ends
            case TrussType.Hip:
            {
                var (left, right) = HipBreaks(g, xs);
                // Piecewise: it rises to the left break, runs level at the rise, then falls to the
                // far end. The breaks stay off the ends, so neither division is by zero.
                TopAt = x => x < xs[left] ? rise * x / xs[left] : x > xs[right] ? rise * (span - x) / (span - xs[right]) : rise;
                break;
            }
            // A shed: the top chord rises evenly from one end to the other
            case TrussType.Mono:
                TopAt = MonoRise;
                break;
            // Flat: the top chord runs level at the rise
            case TrussType.Flat:
                TopAt = FlatRise;
                break;
            // Parallel chords: the bottom chord follows the triangle up to a flat, the top chord stays a depth above it
            case TrussType.Parallel:
            {
                // The flat sits at the lower of the two triangle heights one station either side
                // of the apex, so the bottom chord's flat covers at least those panels.
                var flat = Math.Min(TriangleBy(xs[Math.Max(0, apex - 1)]), TriangleBy(xs[Math.Min(d, apex + 1)]));
                var deep = TrussDepth(g);
                BottomAt = x => Math.Min(TriangleBy(x), flat);
                TopAt = x => TriangleBy(x) + deep;
                break;
            }
        }

        var topIds = new List<string>();
        var bottomIds = new List<string>();
        for (var i = 0; i <= d; i++)
        {
            var chord = BottomAt(xs[i]);
            var t = TopAt(xs[i]);
            bottomIds.Add(Node("B" + I(i), xs[i], chord));
            // Where the chords meet (ends of a triangle, the apex of a scissors) both lists share
            // one node, so no zero-length vertical or chord is built there.
            topIds.Add(t - chord > 1e-6 ? Node("T" + I(i), xs[i], t) : bottomIds[i]);
        }
        Chain(topIds, TrussRole.TopChord);
        Chain(bottomIds, TrussRole.BottomChord);

        // The verticals: wherever the top and the bottom chord have separate nodes
        for (var i = 0; i <= d; i++) if (topIds[i] != bottomIds[i]) Member(bottomIds[i], topIds[i], TrussRole.Vertical);

        // The diagonals: on each side of the apex they run down towards it; a Howe truss and an outward-leaning
        // flat one run the other way. A gable truss gets none.
        if (g.Type != TrussType.Gable)
            for (var i = 0; i < d; i++)
            {
                // Mono and one-way flat trusses slope the same way across the whole span; the
                // others switch sides at the apex station.
                var leftSlope = g.Type is TrussType.Mono || (g.Type is TrussType.Flat && g.Lean == FlatLean.OneWay) || i < apex;
                var pitches = g.Type is TrussType.Howe || (g.Type is TrussType.Flat && g.Lean == FlatLean.Out);
                var (a, b) = (leftSlope, pitches) switch
                {
                    (true, false) => (topIds[i], bottomIds[i + 1]),
                    (true, true) => (bottomIds[i], topIds[i + 1]),
                    (false, false) => (bottomIds[i], topIds[i + 1]),
                    (false, true) => (topIds[i], bottomIds[i + 1]),
                };
                Member(a, b, TrussRole.Diagonal);
            }

        // Chord member won't also be a web under another name
        var chordPairs = members.Where(m => m.Role is TrussRole.TopChord or TrussRole.BottomChord).Select(m => Key(m.A, m.B)).ToHashSet();
        // At a shared end node a diagonal can fall on the same two nodes as a chord; the chord
        // name is kept.
        members.RemoveAll(m => m.Role == TrussRole.Diagonal && chordPairs.Contains(Key(m.A, m.B)));
        return new TrussModel(g, nodes, members, []);

        // Station 0 and station d are never the apex, so ax and span − ax are both over 0.
        double TriangleBy(double x) => x <= ax ? rise * x / ax : rise * (span - x) / (span - ax);
        double MonoRise(double x) => rise * x / span;
        double FlatRise(double a) => rise;
    }

    private static string Key(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    private static string I(int i) => i.ToString(CultureInfo.InvariantCulture);

    /// <summary>The arch: a circle through the supports whose top is the rise above them</summary>
    public static (double Level, double Radius, double Half) ArchOf(TrussGeometry g)
    {
        var half = g.BetweenSupportsMm / 2;
        // The rise is capped at the half-span: past it the circle would climb back down
        var rise = Math.Min(g.RiseMm, half);
        // With half span 3000 and rise 1000, the radius is (9e6 + 1e6) / 2000 = 5000 and the
        // centre's level is 1000 − 5000 = −4000.
        var radius = (half * half + rise * rise) / (2 * rise);
        // Half is the half-angle the supports subtend from the centre; Min(1, …) guards Asin
        // against rounding past 1.
        return (rise - radius, radius, Math.Asin(Math.Min(1, half / radius)));
    }

    /// <summary>The widest an arch's wing can be: past it the top chord would come down below the supports' level</summary>
    public static double ArchWingMaxMm(TrussGeometry g)
    {
        var (level, radius, _) = ArchOf(g);
        var outer = radius + TrussDepth(g);
        // The x where the outer circle crosses y = 0, less the half span between supports.
        return Math.Sqrt(Math.Max(0, outer * outer - level * level)) - g.BetweenSupportsMm / 2;
    }

    public static double TrussDepth(TrussGeometry g) => g.DepthMm > 0 ? g.DepthMm : 600;

    /// <summary>Panel lines: explicit spacings, or split by OverhangAMm / BetweenSupportsMm / InnerPanels</summary>
    public static IReadOnlyList<double> Stations(TrussGeometry g)
    {
        var xs = new List<double> { 0 };
        var given = g.SpacingsMm;
        if (given is { Count: > 0 })
        {
            // With given spacings the overhang and inner-panel fields are ignored for the
            // stations.
            foreach (var s in given) xs.Add(xs[^1] + s);
        }
        else
        {
            var hasHang = g.OverhangAMm > 0;
            var hasRight = g.OverhangBMm > 0;
            var n = g.InnerPanels;
            if (hasHang) xs.Add(g.OverhangAMm);
            for (var i = 1; i <= n; i++) xs.Add(g.OverhangAMm + g.BetweenSupportsMm * i / n);
            if (hasRight) xs.Add(g.SpanMm);
        }
        xs[^1] = g.SpanMm; // floating-point rounding won't leave the last panel marked short
        return xs;
    }

    /// <summary>The apex panel: as close to the middle as possible, or wherever the truss says it breaks</summary>
    public static int Apex(TrussGeometry g, IReadOnlyList<double> xs)
    {
        var d = xs.Count - 1;
        // An apex station asked for is pulled into 1…d−1 so that neither slope has zero run.
        if (HasApex(g.Type) && g.ApexStation is { } a) return Math.Clamp(a, 1, d - 1);
        // On a tie the lower station wins, so an even split gives the same apex every time. Ends 0
        // and d are never picked.
        return Enumerable.Range(1, Math.Max(1, d - 1)).OrderBy(i => Math.Abs(xs[i] - g.SpanMm / 2)).ThenBy(i => i).First();
    }

    /// <summary>Where a hip truss's chord turns down: the flat part is as long as asked, but at least a panel from each end</summary>
    public static (int LeftStation, int RightStation) HipBreaks(TrussGeometry g, IReadOnlyList<double> xs)
    {
        var d = xs.Count - 1;
        // The flat part is capped at 90% of the span so the rafters still take a pitch
        var flat = g.FlatMm > 0 ? Math.Min(g.FlatMm, g.SpanMm * 0.90) : 0.40 * g.SpanMm;
        // Example: a 10000 mm span with the default 40% flat gives the left break at 3000 mm and
        // the right at 7000 mm.
        var left = (g.SpanMm - flat) / 2;
        var leftStation = Enumerable.Range(1, Math.Max(1, d - 1)).OrderBy(i => Math.Abs(xs[i] - left)).First();
        var rightStation = Enumerable.Range(1, Math.Max(1, d - 1)).OrderBy(i => Math.Abs(xs[i] - (g.SpanMm - left))).First();
        // On a short flat the breaks meet in the middle: swap so the stations stay in order
        return leftStation > rightStation ? (rightStation, leftStation) : (leftStation, rightStation);
    }

    /// <summary>When a pitch is given, the rise follows from it over the run up to the apex, so a truss never
    /// reaches Check with the two contradicting each other.</summary>
    public static TrussGeometry Resolve(TrussGeometry g)
    {
        // Left as given when no usable pitch is set, when the type takes its rise from elsewhere,
        // or when the span can't hold a run.
        if (g.SlopeDeg is <= 0 or >= 89 || g.Type is TrussType.Warren or TrussType.Bowstring or TrussType.Arch or TrussType.Flat
            || double.IsNaN(g.SpanMm) || g.SpanMm <= 0) return g;
        // The run the pitch rises over: the whole span for a mono, otherwise up to the apex or the hip break
        var half = g.SpanMm / 2;
        if (g.Type == TrussType.Mono) half = g.SpanMm;
        else if (!FixedPanels(g.Type) && g.InnerPanels >= 1 && (g.SpacingsMm == null || Math.Abs(g.SpacingsMm.Sum() - g.SpanMm) <= 1))
        {
            var xs = Stations(g);
            if (xs.Count > 2) half = g.Type == TrussType.Hip ? xs[HipBreaks(g, xs).LeftStation] : HasApex(g.Type) ? xs[Apex(g, xs)] : half;
        }
        // For a 30° pitch over a 4000 mm run the rise is tan 30° × 4000 ≈ 2309 mm.
        return g with { RiseMm = Math.Tan(g.SlopeDeg * Math.PI / 180) * half };
    }

    public static IReadOnlyList<TrussIssue> Check(TrussGeometry g)
    {
        bool Bad(double v) => double.IsNaN(v) || double.IsInfinity(v) || v <= 0;
        // Check is public, so it resolves too; resolving again gives the same result.
        g = Resolve(g);
        var issues = new List<TrussIssue>();
        if (Bad(g.SpanMm)) issues.Add(new TrussIssue("INVALID_DIMENSION", "span", "The span must be over 0"));
        if (Bad(g.RiseMm)) issues.Add(new TrussIssue("INVALID_DIMENSION", "rise", "The rise must be over 0"));
        // Later checks divide by or build on span and rise, so they stop here.
        if (issues.Count > 0) return issues;

        if (g.OverhangAMm < 0 || g.OverhangBMm < 0 || double.IsNaN(g.OverhangAMm) || double.IsNaN(g.OverhangBMm))
            issues.Add(new TrussIssue("INVALID_DIMENSION", "overhang", "Overhangs can't be negative"));
        else if (g.BetweenSupportsMm <= 0)
            issues.Add(new TrussIssue("INVALID_DIMENSION", "overhang", "The overhangs together must be shorter than the truss"));
        if (issues.Count > 0) return issues;

        if (g.Type == TrussType.Arch)
        {
            // Past this the top chord comes down below the supports' level
            var max = ArchWingMaxMm(g);
            if (Math.Max(g.OverhangAMm, g.OverhangBMm) >= max)
                issues.Add(new TrussIssue("INVALID_DIMENSION", "overhang", $"An arch wing can run at most {Math.Floor(max):#,0} mm (the top chord comes down to the supports' level)"));
        }
        // Fink and king post have fixed panels, so panel counts and spacings don't apply to them.
        if (FixedPanels(g.Type)) return issues;

        // Given spacings set the panel count; otherwise InnerPanels does.
        var d = g.SpacingsMm is { Count: > 0 } list ? list.Count : g.InnerPanels;
        if (g.MaxPanelMm < 0 || double.IsNaN(g.MaxPanelMm)) issues.Add(new TrussIssue("INVALID_DIMENSION", "maxPanel", "The max spacing must be over 0"));
        if (d < 2 || d > 60) issues.Add(new TrussIssue("PANEL_COUNT", "panels", "Panels: 2–60"));
        if (g.SpacingsMm is { Count: > 0 } ls)
        {
            if (ls.Any(Bad)) issues.Add(new TrussIssue("INVALID_DIMENSION", "spacings", "Every panel must be wider than 0"));
            else if (Math.Abs(ls.Sum() - g.SpanMm) > 1) issues.Add(new TrussIssue("PANEL_SUM_MISMATCH", "spacings", $"The panels add up to {ls.Sum():#,0.#}, not the {g.SpanMm:#,0.#} mm span"));
        }
        if (g.Type == TrussType.Scissors && g.BottomRiseMm >= g.RiseMm)
            issues.Add(new TrussIssue("BOTTOM_RISE", "bottomRise", "The bottom chord's middle must be under the apex"));
        return issues;
    }

    /// <summary>Chord members next to each other and in line become one piece, so the cuts get one length:
    /// the model's members are split at every station and are merged back into whole chords here</summary>
    public static IReadOnlyList<TrussPiece> Pieces(TrussModel model)
    {
        var pieces = new List<TrussPiece>();
        foreach (var role in new[] { TrussRole.TopChord, TrussRole.BottomChord })
        {
            TrussPiece? run = null;
            // Members are sorted by left end so that in-line neighbours meet end to start.
            foreach (var p in model.Members.Where(m => m.Role == role).Select(m => Ordered(model, m)).OrderBy(p => p.Ax))
            {
                if (run is not null && Math.Abs(run.Bx - p.Ax) < 1e-6 && Math.Abs(run.By - p.Ay) < 1e-6
                    && Math.Abs(Math.Atan2(run.By - run.Ay, run.Bx - run.Ax) - Math.Atan2(p.By - p.Ay, p.Bx - p.Ax)) < 1e-9)
                    run = run with { Bx = p.Bx, By = p.By, Members = [.. run.Members, .. p.Members] };
                else
                {
                    if (run is not null) pieces.Add(run);
                    run = p;
                }
            }
            if (run is not null) pieces.Add(run);
        }
        // A bowstring's top chord is one bent piece, lifted at the apex
        if (model.Geometry.Type == TrussType.Bowstring && pieces.Count(p => p.Role == TrussRole.TopChord) > 1)
        {
            var chords = pieces.Where(p => p.Role == TrussRole.TopChord).OrderBy(p => p.Ax).ToList();
            // The highest node is taken as the lift point of the bent chord.
            var apex = model.Nodes.OrderByDescending(n => n.Y).First();
            pieces.RemoveAll(p => p.Role == TrussRole.TopChord);
            pieces.Insert(0, new TrussPiece(chords[0].Id, TrussRole.TopChord, chords[0].Ax, chords[0].Ay, chords[^1].Bx, chords[^1].By,
                [.. chords.SelectMany(p => p.Members)], Mx: apex.X, My: apex.Y));
        }
        // An arch chord is one bent piece between the supports, together with the wing pieces joining its ends;
        // the far ends of those wing pieces are kept so the bend can be told from the straight parts
        if (model.Geometry.Type == TrussType.Arch)
        {
            foreach (var role in new[] { TrussRole.TopChord, TrussRole.BottomChord })
            {
                var from = model.Geometry.OverhangAMm - 1e-6;
                var to = model.Geometry.OverhangAMm + model.Geometry.BetweenSupportsMm + 1e-6;
                // The top chord's vertical wing uprights (zero x-extent) are left out; bottom
                // chord runs are kept to those within the supports.
                var run = pieces.Where(p => p.Role == role && (role == TrussRole.TopChord ? Math.Abs(p.Bx - p.Ax) > 1e-6 : p.Ax >= from && p.Bx <= to))
                    .OrderBy(p => p.Ax).ToList();
                if (run.Count < 2) continue;
                var rise = Math.Min(model.Geometry.RiseMm, model.Geometry.BetweenSupportsMm / 2);
                var liftY = role == TrussRole.TopChord ? rise + TrussDepth(model.Geometry) : rise;
                pieces.RemoveAll(run.Contains);
                var first = run[0];
                var last = run[^1];
                // Lead and tail are the wing pieces touching the arch's ends; they are folded into
                // the one bent piece.
                var lead = pieces.FirstOrDefault(p => p.Role == role && (TOuter(p.Ax, p.Ay, first.Ax, first.Ay) || TOuter(p.Bx, p.By, first.Ax, first.Ay)));
                var tail = pieces.FirstOrDefault(p => p.Role == role && p != lead && (TOuter(p.Ax, p.Ay, last.Bx, last.By) || TOuter(p.Bx, p.By, last.Bx, last.By)));
                pieces.RemoveAll(p => p == lead || p == tail);
                pieces.Insert(0, new TrussPiece(first.Id, role, first.Ax, first.Ay, last.Bx, last.By, [.. (lead?.Members ?? []), .. run.SelectMany(p => p.Members), .. (tail?.Members ?? [])],
                    model.Geometry.OverhangAMm + model.Geometry.BetweenSupportsMm / 2, liftY,
                    lead is null ? null : Bend(lead, first.Ax, first.Ay), tail is null ? null : Bend(tail, last.Bx, last.By)));
            }
        }
        // Webs stay one piece per member
        foreach (var m in model.Members.Where(m => m.Role is TrussRole.Vertical or TrussRole.Diagonal))
        {
            var a = model.Node(m.A);
            var b = model.Node(m.B);
            pieces.Add(new TrussPiece(m.Id, m.Role, a.X, a.Y, b.X, b.Y, [m.Id]));
        }
        return pieces;
    }

    private static TrussPiece Ordered(TrussModel model, TrussMember m)
    {
        var a = model.Node(m.A);
        var b = model.Node(m.B);
        if (a.X > b.X) (a, b) = (b, a);
        return new TrussPiece(m.Id, m.Role, a.X, a.Y, b.X, b.Y, [m.Id]);
    }

    /// <summary>How far each end of a web reaches into the chords it meets: half the chord's depth over the sine
    /// of the angle between them, never more than 45% of the web's length</summary>
    public static (double Top, double Bottom) WebCuts(TrussModel model, TrussPiece web, double chordDepthTop, double chordDepthBottom)
    {
        double At(double x, double y, double ox, double oy)
        {
            var node = model.Nodes.FirstOrDefault(n => Math.Abs(n.X - x) < 1e-6 && Math.Abs(n.Y - y) < 1e-6);
            // A web end that isn't on a node gets no cut.
            if (node is null) return 0;
            var dx = ox - x;
            var dy = oy - y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            var gain = 0.0;
            foreach (var c in model.Members.Where(m => m.Role is TrussRole.TopChord or TrussRole.BottomChord && (m.A == node.Id || m.B == node.Id)))
            {
                var other = model.Node(c.A == node.Id ? c.B : c.A);
                var (ex, ey) = (other.X - x, other.Y - y);
                var cl = Math.Sqrt(ex * ex + ey * ey);
                // Cross product over both lengths gives the sine of the angle between web and
                // chord; a web along the chord gives 0 and is skipped, which also avoids dividing
                // by it.
                var sin = Math.Abs(dx * ey - dy * ex) / (length * cl);
                if (sin < 1e-6) continue;
                var depth = c.Role == TrussRole.TopChord ? chordDepthTop : chordDepthBottom;
                // The deepest reach over all chords at the node wins. Example: a 150 mm chord met
                // at 30° (sin 0.5) gives 75 / 0.5 = 150 mm.
                gain = Math.Max(gain, depth / 2 / sin);
            }
            return Math.Min(gain, length * 0.45); // never so much that there's no cut left
        }
        // Returns (cut at A end, cut at B end); the names Top and Bottom hold only when A is the
        // top end of the web.
        return (At(web.Ax, web.Ay, web.Bx, web.By), At(web.Bx, web.By, web.Ax, web.Ay));
    }

    // Whether two points coincide, and the end of a piece lying away from a given point
    internal static bool TOuter(double x, double y, double px, double py) => Math.Abs(x - px) < 1e-6 && Math.Abs(y - py) < 1e-6;
    internal static (double X, double Y) Bend(TrussPiece p, double x, double y) => TOuter(p.Ax, p.Ay, x, y) ? (p.Bx, p.By) : (p.Ax, p.Ay);
}
