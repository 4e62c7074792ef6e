namespace Obtalix.Core.Rebar;

public static class FdFit
{
    // The scales the user can land on, whole numbers only.
    public static readonly IReadOnlyList<int> Scales = [20, 25, 30, 40, 50, 75, 100];

    // Plan, long section and section share a scale.
    public static readonly IReadOnlySet<FrSheetPart> Locked = new HashSet<FrSheetPart>
    {
        FrSheetPart.Plan, FrSheetPart.LongSection, FrSheetPart.Section
    };

    public const double MarginMm = 5;
    public const double TitleMm = 14;
    // Past this share of its room a view counts as full.
    public const double FullAt = 0.92;

    // What a view is allowed: the page less its title block.
    public static FrSlot Holds(FrSlot slot) => new(slot.X, slot.Y, slot.W, slot.H - TitleMm);

    // What a view may stand in: the page less its margins and its title block.
    public static FrSlot Usable(FrSlot slot)
        => new(slot.X + MarginMm, slot.Y + MarginMm, slot.W - 2 * MarginMm, slot.H - TitleMm - 2 * MarginMm);

    // The finest scale the whole of a part fits into: not reported, chosen.
    public static int Scale(FdExtent extent, FrSlot room)
        => Scales.FirstOrDefault(s => Fill(extent, s, room) <= 1 + 1e-9, Scales[^1]);

    // How much of `room` a scale needs, as the widest share; past 1 and it will
    // not fit at all.
    public static double Fill(FdExtent extent, int scale, FrSlot room)
    {
        // A room with no width or height gives infinity, so a view never fits it.
        var (w, h) = extent.At(scale);
        return Math.Max(room.W > 0 ? w / room.W : double.PositiveInfinity,
                        room.H > 0 ? h / room.H : double.PositiveInfinity);
    }

    public static FdFitState State(double fill)
        => fill > 1 + 1e-9 ? FdFitState.Over
         : fill > FullAt   ? FdFitState.Full
         :                   FdFitState.Fits;

    // One scale per part. Locked parts take the largest of them, so that each
    // of them still fits its room.
    public static IReadOnlyDictionary<FrSheetPart, int> Choose(
        IReadOnlyDictionary<FrSheetPart, FdExtent> extents,
        IReadOnlyDictionary<FrSheetPart, FrSlot> rooms,
        bool locked = true)
    {
        // Parts without a room are dropped from the result, not given a default scale.
        var chosen = extents.Where(e => rooms.ContainsKey(e.Key))
                            .ToDictionary(e => e.Key, e => Scale(e.Value, rooms[e.Key]));
        if (!locked) return chosen;
        // The largest number is the coarsest scale, so every locked part fits its own room at it.
        // With no locked parts the 0 from DefaultIfEmpty is never used.
        int group = chosen.Where(o => Locked.Contains(o.Key)).Select(o => o.Value).DefaultIfEmpty().Max();
        return chosen.ToDictionary(o => o.Key, o => Locked.Contains(o.Key) ? group : o.Value);
    }

    // One notch along the ladder; past the ends it stays put.
    public static int Step(int scale, int direction) =>
        direction <= 0
            ? Scales.LastOrDefault(s => s < scale, Scales[0])
            : Scales.FirstOrDefault(s => s > scale, Scales[^1]);

    // Before the sheets are drawn there is nothing to measure; guess from the
    // member.
    public static IReadOnlyDictionary<FrSheetPart, FdExtent> Guess(
        double widthMm, double lengthMm, double thicknessMm, double groundMm)
    {
        double span = Math.Max(widthMm, lengthMm);
        double a = span * 0.25 + 300;
        double section = thicknessMm + groundMm + 300 + 600;
        // The isometric size is the member's bounding box projected with the usual √½, √⅙ and √⅔
        // factors.
        double iso = widthMm + lengthMm + 400;
        return new Dictionary<FrSheetPart, FdExtent>
        {
            [FrSheetPart.Plan] = new(widthMm + 2 * a, lengthMm + 2 * a, 48.4, 48.4),
            [FrSheetPart.LongSection] = new(lengthMm + 2 * a, section, 45, 6),
            [FrSheetPart.Section] = new(widthMm + 2 * a, section, 45, 6),
            [FrSheetPart.Iso] = new(iso * Math.Sqrt(.5),
                                    iso * Math.Sqrt(1d / 6) + (thicknessMm + 900) * Math.Sqrt(2d / 3), 6, 6),
        };
    }

    // The grid cells a part covers, in grid steps measured from the origin.
    public static IReadOnlyList<(int Col, int Row)> Cells(FrSlot part, double step, double originX, double originY)
    {
        var cells = new List<(int, int)>();
        // The epsilons keep an edge lying exactly on a grid line from claiming the cell beyond it.
        // A part of zero width or height covers no cells.
        int c0 = (int)Math.Floor((part.X - originX) / step + 1e-9);
        int c1 = (int)Math.Ceiling((part.X + part.W - originX) / step - 1e-9);
        int r0 = (int)Math.Floor((part.Y - originY) / step + 1e-9);
        int r1 = (int)Math.Ceiling((part.Y + part.H - originY) / step - 1e-9);
        for (int c = c0; c < c1; c++)
            for (int r = r0; r < r1; r++)
                cells.Add((c, r));
        return cells;
    }

    // Snaps a part's centre to the nearest slot or usable-room centre, or so
    // that one of its edges meets such an edge, if within `tolerance`.
    public static (double X, double Y) Snap(
        double x, double y, double w, double h,
        IEnumerable<FrSlot> slots, double tolerance)
    {
        var all = slots.ToList();
        var rooms = all.Select(Usable).ToList();

        // Both the whole slots and their usable rooms act as magnets, so a part can sit flush with
        // a page edge or with a margin.
        var xWalls = all.Select(s => (s.X, S: s.X + s.W))
            .Concat(rooms.Select(u => (u.X, S: u.X + u.W)));
        var yWalls = all.Select(s => (s.Y, S: s.Y + s.H))
            .Concat(rooms.Select(u => (u.Y, S: u.Y + u.H)));

        return (Magnet(x, w / 2, xWalls), Magnet(y, h / 2, yWalls));

        // One axis: the closest of each span's centre and its two edges.
        double Magnet(double centre, double half, IEnumerable<(double Lo, double Hi)> spans)
        {
            // The extra 1e-9 lets a candidate exactly at `tolerance` still snap. With nothing in
            // reach, the centre stays where it was.
            double best = centre, gap = tolerance + 1e-9;
            foreach (var (lo, hi) in spans)
            {
                Try((lo + hi) / 2);
                Try(lo + half);
                Try(hi - half);
            }
            return best;

            void Try(double want)
            {
                // The comparison is strict, so on a tie the candidate found first is kept.
                if (Math.Abs(want - centre) < gap) { gap = Math.Abs(want - centre); best = want; }
            }
        }
    }
}
