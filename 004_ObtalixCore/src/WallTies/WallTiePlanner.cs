namespace Obtalix.Core.WallTies;

/// <summary>
/// Sizing/placement standard for ring beams ("คานเอ็น") and wall columns
/// ("เสาเอ็น") on masonry walls — a standard structural idiom, not a
/// personal value. Dimensions mirror Thai residential practice; the
/// per-building profile may override any of them.
/// </summary>
public static class WallTiePlanner
{
    /// <summary>Thinnest wall thickness the standard covers.</summary>
    public const double ThinnestWallMm = 50;

    /// <summary>Opening-free stretches at least this long get a mid-wall column.</summary>
    public const double ShortWallMm = 3000;

    /// <summary>Standard length limit for one wall panel. Longer walls are
    /// flagged, not auto-split — splitting is a building decision.</summary>
    public const double LongestWallMm = 6000;

    const double Tolerance = 0.5;
    const double Shortest = 10;

    /// <summary>
    /// Deterministic tie layout for one wall: lintel and sill bands, jamb and
    /// mid-wall columns, plus notes for anything the standard cannot place.
    /// </summary>
    public static TiePlan Plan(TieWall wall, TieProfile profile)
    {
        ArgumentNullException.ThrowIfNull(wall);
        ArgumentNullException.ThrowIfNull(profile);

        var members = new List<TieMember>();
        var notes = new List<TieNote>();
        // A disabled profile returns an empty plan with no notes, not even the long-wall warning.
        if (!profile.Use) return new(members, notes);
        double d = profile.DepthMm;
        double L = wall.LengthMm, H = wall.HeightMm;
        var openings = wall.Openings.OrderBy(o => o.LeftMm).ToList();

        if (L > LongestWallMm + Tolerance)
            Note($"ผนังยาว {L / 1000:0.00} ม. เกินมาตรฐาน 6.00 ม. — ควรแบ่งช่วงผนังหรือเพิ่มเสาเอ็นเอง", problem: true);

        // Horizontal bands accumulate their runs here; each band emits one
        // member per run left over once the openings it crosses are removed.
        var bands = new List<(TieKind Kind, string Key, double Y0, double Y1, List<(double From, double To)> Runs)>();
        var columns = new List<(string Key, double Left, double Right, double Bottom, double Top)>();

        // Lintel band above the highest opening head (or the profile's
        // solid-wall level); a wall too short for it gets a note instead.
        double openingTop = openings.Count > 0 ? openings.Max(o => o.TopMm) : profile.SolidLintelMm;
        // With the head at 2000 and d = 200, the lintel needs H of at least 1999.5.
        bool lintelFits = openingTop + d <= H + Tolerance;
        if (lintelFits)
            AddBand(TieKind.Lintel, "lintel", openingTop, openingTop + d, 0, L);
        else
            Note(openings.Count > 0
                ? "หัวช่องเปิดชิดยอดผนัง — ใส่คานทับหลังไม่ได้"
                : $"ผนังเตี้ยกว่าระดับคานทับหลัง ({openingTop + d:0} มม.)", problem: true);

        if (openings.Count > 0)
        {
            foreach (var o in openings)
            {
                // Lower openings get their own lintel band, capped at the
                // main lintel.
                if (lintelFits && o.TopMm < openingTop - Tolerance)
                    AddBand(TieKind.Lintel, $"lintel@{o.TopMm:0}", o.TopMm, Math.Min(o.TopMm + d, openingTop), 0, L);

                // For two openings sharing a jamb, the first opening's right column is placed
                // first, so the second's left column is skipped as already covered.
                Column("col-left:" + o.Id, o.LeftMm - d, o.LeftMm, o.BottomMm, o.TopMm);
                Column("col-right:" + o.Id, o.RightMm, o.RightMm + d, o.BottomMm, o.TopMm);

                if (o.Kind == OpeningKind.Window)
                {
                    // A sill below floor level by more than Tolerance cannot be placed; e.g.
                    // bottom 100 with d = 150 gives -50.
                    if (o.BottomMm - d < -Tolerance)
                        Note("ธรณีหน้าต่างต่ำเกินกว่าจะใส่คานใต้หน้าต่าง", problem: true);
                    else
                        AddBand(TieKind.Sill, $"sill@{o.BottomMm:0}", o.BottomMm - d, o.BottomMm, 0, L);
                }
            }
        }

        // Mid-wall column at every opening-free stretch of at least 3 m.
        if (profile.MidColumns)
        {
            var gaps = Subtract(new() { (0, L) }, Union(openings.Select(o => (o.LeftMm, o.RightMm)))).ToList();
            foreach (var (from, to) in gaps.Where(s => s.Item2 - s.Item1 >= ShortWallMm - Tolerance))
            {
                double mid = (from + to) / 2;
                var before = openings.LastOrDefault(o => o.RightMm <= from + Tolerance);
                // The key names the opening to the left of the stretch, or "start" before the
                // first opening, so it stays stable across runs.
                string key = openings.Count == 0 ? "col-mid" : "col-mid:" + (before?.Id ?? "start");
                // A mid-wall column landing on a jamb column is dropped rather than shifted.
                if (!CoveredByExisting(mid - d / 2, mid + d / 2))
                    columns.Add((key, mid - d / 2, mid + d / 2, 0, H));
            }
        }

        // One member per maximal horizontal segment: merge each band's runs
        // and subtract every opening the band crosses.
        var beams = new List<TieMember>();
        foreach (var (kind, key, y0, y1, runs) in bands)
        {
            var blocked = openings
                .Where(o => y0 < o.TopMm - Tolerance && y1 > o.BottomMm + Tolerance)
                .Select(o => (o.LeftMm, o.RightMm)).ToList();
            int n = 0;
            // Runs are merged before the openings the band crosses are cut out; fragments shorter
            // than Shortest are dropped, so #n counts only the emitted pieces.
            foreach (var (start, end) in Subtract(Union(runs), blocked))
                if (end - start >= Shortest)
                    beams.Add(new TieMember($"{wall.Id}:{key}#{n++}", kind, start, end, y0, y1));
        }
        members.AddRange(beams);

        // Columns are emitted left to right regardless of whether they are jamb or mid-wall
        // columns, keeping member order deterministic.
        foreach (var (key, left, right, bottom, top) in columns.OrderBy(c => c.Left))
        {
            // Columns stop at any beam they cross, so the two never overlap.
            var overlapping = beams.Where(p => left < p.EndMm - Tolerance && right > p.StartMm + Tolerance)
                .Select(p => (p.BottomMm, p.TopMm)).ToList();
            int n = 0;
            // Each beam a column crosses cuts out its depth, so a column beside a window with a
            // lintel and a sill may come out as up to three pieces, each keyed #0, #1, #2.
            foreach (var (start, end) in Subtract(new() { (bottom, top) }, overlapping))
                if (end - start >= Shortest)
                    members.Add(new TieMember($"{wall.Id}:{key}#{n++}", TieKind.Column, left, right, start, end));
        }

        return new TiePlan(members, notes);
        static List<(double, double)> Union(IEnumerable<(double, double)> spans)
        {
            var result = new List<(double, double)>();
            foreach (var s in spans.OrderBy(s => s.Item1))
            {
                // Spans touching or within Tolerance of the previous end merge, so two openings
                // 0.3 mm apart count as one blocked stretch.
                if (result.Count > 0 && s.Item1 <= result[^1].Item2 + Tolerance)
                    result[^1] = (result[^1].Item1, Math.Max(result[^1].Item2, s.Item2));
                else result.Add(s);
            }
            return result;
        }

        static IEnumerable<(double, double)> Subtract(List<(double at, double to)> spans, List<(double at, double to)> blocks)
        {
            foreach (var s in spans)
            {
                var pieces = new List<(double at, double to)> { s };
                foreach (var (a, b) in blocks)
                    pieces = pieces.SelectMany(p => b <= p.at + Tolerance || a >= p.to - Tolerance
                        ? new[] { p }
                        : new[] { (p.at, Math.Min(p.to, a)), (Math.Max(p.at, b), p.to) }.Where(q => q.Item2 - q.Item1 > Tolerance)).ToList();
                foreach (var p in pieces) yield return p;
            }
        }

        void Note(string text, bool problem) => notes.Add(new(wall.Id, text, problem));

        void AddBand(TieKind kind, string key, double y0, double y1, double from, double to)
        {
            // Bands match on kind and both levels within Tolerance, so a lintel and a sill at the
            // same height stay separate bands.
            var hit = bands.FirstOrDefault(b => b.Kind == kind && Math.Abs(b.Y0 - y0) < Tolerance && Math.Abs(b.Y1 - y1) < Tolerance);
            // A default tuple has null Runs, which is how "no band yet" is detected.
            if (hit.Runs is null) bands.Add((kind, key, y0, y1, new() { (from, to) }));
            else hit.Runs.Add((from, to));
        }

        // Whether a span overlaps a column already placed in this plan.
        bool CoveredByExisting(double a, double b) => columns.Any(c => a < c.Right - Tolerance && b > c.Left + Tolerance);
        // Whether a span overlaps an opening.
        bool AdjacentToOpening(double a, double b) => openings.Any(o => a < o.RightMm - Tolerance && b > o.LeftMm + Tolerance);

        // Jamb column, skipped when it falls outside the wall or is already
        // covered; one that would cut into an opening gets a note instead.
        void Column(string key, double a, double b, double y0, double y1)
        {
            // A jamb column that would stick past either wall end is silently skipped; only a
            // clash with an opening produces a note.
            if (a < -Tolerance || b > L + Tolerance || CoveredByExisting(a, b)) return;
            if (AdjacentToOpening(a, b))
                Note("ช่องเปิดชิดกันเกินกว่าจะใส่เสาเอ็นข้างช่อง", problem: true);
            else columns.Add((key, a, b, y0, y1));
        }
    }
}
