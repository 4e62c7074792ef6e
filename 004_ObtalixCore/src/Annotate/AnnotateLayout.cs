using Obtalix.Core.Dimensions;

namespace Obtalix.Core.Annotate;

/// <summary>
/// One label as the renderer hands it over: its aligned box, so placement reads and moves text through the
/// same transform the renderer uses.
/// </summary>
/// <param name="Id">Matched against dimension line ids so a label is not kept clear of its own line.</param>
/// <param name="Centre">Where the label is anchored.</param>
/// <param name="Along">Unit vector along its reading direction; the normal is that rotated a quarter-turn.</param>
/// <param name="HalfLength">Half the label's along-extent.</param>
/// <param name="HalfHeight">Half its across-extent.</param>
/// <param name="From">Start of the span the label measures. Together with <c>To</c> this sets how far the
/// label may slide along itself.</param>
/// <param name="To">End of the span the label measures.</param>
public sealed record DimText(string Id, Point2 Centre, Point2 Along, double HalfLength, double HalfHeight, double From, double To);

/// <summary>
/// One dimension line that labels are kept clear of.
/// </summary>
/// <param name="Id">Matched against label ids, so a label is not kept clear of its own line.</param>
/// <param name="Start">Where it starts.</param>
/// <param name="End">Where it ends.</param>
public sealed record DimLine(string Id, Point2 Start, Point2 End);

/// <summary>
/// Decides where annotations sit across a drawing, working in one shared space. It is deliberately not the
/// renderer: callers describe what they want placed — labels, dimension lines — expressed as boxes and
/// segments, and this answers with where each one ended up.
/// </summary>
/// <remarks>
/// A label is tried where it stands first, then at growing distances along its reading direction,
/// alternating forward and back, and takes the first spot that clears everything.
/// </remarks>
public static class AnnotateLayout
{
    private const double Eps = 1e-6;

    /// <summary>Where a quantity's figure is anchored: the polygon's centroid, or the average of its vertices
    /// where the polygon has no area.</summary>
    public static Point2 Centre(IReadOnlyList<Point2> polygon)
    {
        double area = 0, cx = 0, cy = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            Point2 p = polygon[i], q = polygon[(i + 1) % polygon.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            area += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }
        // A degenerate polygon (collinear, or fewer than three points) has about zero signed area,
        // and dividing by it would give infinities. An empty polygon throws here.
        if (Math.Abs(area) < Eps) return new(polygon.Average(p => p.X), polygon.Average(p => p.Y));
        // The shoelace sums hold twice the signed area, so dividing by 3 * area gives the usual
        // divide by 6A. Clockwise winding flips both signs, so the result is the same.
        return new(cx / (3 * area), cy / (3 * area));
    }

    /// <summary>Where a wall-scale mark — a door/window size or a label — reads: the middle of the first of the
    /// longest stretches of wall not occupied by a door or window. A wall fully covered by openings marks at its
    /// middle.</summary>
    public static double WallTagAlong(double length, IEnumerable<(double, double)> openings) => WallTagAlongs(length, openings, 0.8)[0];

    /// <summary>
    /// Every place a wall-scale mark would read: the middle of the longest stretch of wall free of doors and
    /// windows, plus that of any other stretch at least <paramref name="share"/> of its length. With no opening
    /// the whole length is one candidate.
    /// </summary>
    /// <param name="share">How long a gap must be, as a share of the longest, to take a tag.</param>
    public static IReadOnlyList<double> WallTagAlongs(double length, IEnumerable<(double, double)> openings, double share = 0.8)
    {
        // Openings may come in either order and may run past the wall; each is normalised and
        // clipped to 0..length, and any left empty is dropped.
        List<(double, double)> blocks = openings
            .Select(o => (Math.Max(0, Math.Min(o.Item1, o.Item2)), Math.Min(length, Math.Max(o.Item1, o.Item2))))
            .Where(o => o.Item2 > o.Item1).OrderBy(o => o.Item1).ToList();
        List<(double, double)> free = [];
        double cursor = 0;
        foreach ((double, double) block in blocks)
        {
            if (block.Item1 > cursor) free.Add((cursor, block.Item1));
            // Taking the max keeps overlapping or nested openings merged, so the cursor never
            // moves back.
            cursor = Math.Max(cursor, block.Item2);
        }
        if (length > cursor) free.Add((cursor, length));
        // No wall left for anything to mark across at all — fall back to the wall's middle rather than nothing.
        if (free.Count == 0) return [length / 2];
        double longest = free.Max(s => s.Item2 - s.Item1);
        // For example, with gaps of 3, 2.5 and 1 and a share of 0.8, the cut is 2.4, so the first
        // two take tags. Eps keeps a gap at exactly the cut from being lost to rounding.
        return free.Where(s => s.Item2 - s.Item1 >= longest * share - Eps).Select(s => (s.Item1 + s.Item2) / 2).ToList();
    }

    /// <summary>Clears each text of anything it sits over — other text or a dimension line — returning where
    /// each one ended up. <paramref name="fixedTexts"/> is treated as already placed and is never moved.
    /// Each text is tried where it is first, then in steps of a quarter its length out along itself, alternating
    /// forward and back, and takes the first spot that neither crosses a line nor overlaps a placed text. Texts
    /// placed earlier count as obstacles for later ones. A label with no clear spot in reach keeps where it is.</summary>
    /// <returns>Each of <paramref name="texts"/>' chosen positions, in order.</returns>
    public static IReadOnlyList<Point2> Clear(IReadOnlyList<DimText> texts, IReadOnlyList<DimLine> lines, IReadOnlyList<DimText>? fixedTexts = null)
    {
        List<(DimText Text, Point2 Centre)> placed = (fixedTexts ?? []).Select(t => (t, t.Centre)).ToList();
        int obstacles = placed.Count;
        foreach (DimText text in texts)
        {
            // The step is never below one unit, so a tiny or zero-length label still gets a
            // bounded number of tries. For example, HalfLength 6 and span 0 to 40 give step 3,
            // reach 20 + 24 = 44, and tries 0, ±3, ... ±42.
            double step = Math.Max(text.HalfLength / 2, 1);
            // Half the measured span, plus two lengths of the text itself.
            double reach = (text.To - text.From) / 2 + 4 * text.HalfLength;
            List<double> runs = [0];
            // Offsets alternate forward and back, so the nearest clear spot wins and a tie goes to
            // the forward side.
            for (int i = 1; i * step <= reach; i++) { runs.Add(i * step); runs.Add(-i * step); }
            // Where no offset is clear, the label stays at its anchor even if it still overlaps.
            Point2 found = text.Centre;
            foreach (double along in runs)
            {
                Point2 c = new(text.Centre.X + text.Along.X * along, text.Centre.Y + text.Along.Y * along);
                DimText box = text with { Centre = c };
                // Not judged against its own dimension line.
                if (!lines.Any(l => l.Id != text.Id && Hits(box, l)) && !placed.Any(check => Overlap(box, check.Text with { Centre = check.Centre })))
                {
                    found = c;
                    break;
                }
            }
            // Each placed label becomes an obstacle for the later ones, so the order of the texts
            // decides which label keeps its spot.
            placed.Add((text, found));
        }
        // Fixed texts sit at the front of the list and are skipped, leaving one result per input
        // text, in order.
        return placed.Skip(obstacles).Select(p => p.Centre).ToList();
    }

    /// <returns>Whether <paramref name="line"/> passes through <paramref name="box"/>.</returns>
    private static bool Hits(DimText box, DimLine line)
    {
        // Slab against an axis-aligned box, clipping the segment to the part inside it.
        var (ax, ay) = Local(box, line.Start); var (bx, by) = Local(box, line.End);
        double t0 = 0, t1 = 1;
        bool Clip(double p, double q)
        {
            // A segment parallel to this slab edge (p near zero) never crosses it, so it is inside
            // only if its offset q is non-negative; dividing would blow up.
            if (Math.Abs(p) < 1e-12) return q >= 0;
            double r = q / p;
            // p < 0 means the segment enters through this edge, so r can only raise the entry t0;
            // p > 0 means it leaves, so r can only lower the exit t1. Entry past exit means no
            // part lies inside.
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        double dx = bx - ax, dy = by - ay;
        // The four clips are the left, right, bottom and top edges of the box in its own frame, so
        // a rotated label is tested as if axis-aligned. Clipping starts from t0 = 0 and t1 = 1, so
        // only the segment itself counts, not the infinite line.
        return Clip(-dx, ax + box.HalfLength) && Clip(dx, box.HalfLength - ax)
            && Clip(-dy, ay + box.HalfHeight) && Clip(dy, box.HalfHeight - ay) && t0 <= t1;
    }

    /// <returns>Whether the two boxes overlap: no axis of either separates them. Boxes that only touch do
    /// not count.</returns>
    private static bool Overlap(DimText a, DimText b)
    {
        Point2 across = new(-a.Along.Y, a.Along.X), bc = new(-b.Along.Y, b.Along.X);
        // Two rectangles are disjoint exactly when one of the four edge normals separates them;
        // checking both boxes' axes covers every rotation.
        foreach (Point2 axis in new[] { a.Along, across, b.Along, bc })
        {
            var (la, ha) = Spread(a, axis);
            var (lb, hb) = Spread(b, axis);
            // Strict comparison: boxes whose spreads only touch are separated, so two labels
            // placed edge to edge do not count as overlapping.
            if (ha <= lb || hb <= la) return false;
        }
        return true;
    }

    /// <returns>The box's extent along the axis: its centre's projection and how far either end strays from
    /// there once rotated.</returns>
    private static (double, double) Spread(DimText box, Point2 axis)
    {
        Point2 across = new(-box.Along.Y, box.Along.X);
        double centre = box.Centre.X * axis.X + box.Centre.Y * axis.Y;
        double cover = box.HalfLength * Math.Abs(box.Along.X * axis.X + box.Along.Y * axis.Y)
            + box.HalfHeight * Math.Abs(across.X * axis.X + across.Y * axis.Y);
        return (centre - cover, centre + cover);
    }

    /// <returns>The point expressed along and across the text's own reading direction.</returns>
    private static (double, double) Local(DimText box, Point2 p)
    {
        double dx = p.X - box.Centre.X, dy = p.Y - box.Centre.Y;
        return (dx * box.Along.X + dy * box.Along.Y, dx * -box.Along.Y + dy * box.Along.X);
    }
}
