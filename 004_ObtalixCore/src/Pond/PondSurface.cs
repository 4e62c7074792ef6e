using Obtalix.Core.Estimate;

namespace Obtalix.Core.Pond;

/// <summary>What to build from: the model's own surface, sampled the way every
/// other fit is — terrain rings plus a scatter — and never a triangle through
/// the contour lines.</summary>
public static class PondSurface
{
    /// <summary>The quantity table's place for this work.</summary>
    public const string EarthworkWbs = "01010200";

    public static List<TerrainPoint> Points(HeightGrid surface, PondDesign pond, double spacing)
    {
        var points = new List<TerrainPoint>();

        // Every break of the profile as a ring, sampled at the scatter's
        // spacing and set at the break's own level wherever the surface has
        // a return.
        var rings = new List<IReadOnlyList<PondPoint>>();

        foreach (var item in pond.Profile.Breaks)
        {
            var ring = pond.Ring(item.Offset);
            rings.Add(ring);

            for (var i = 0; i < ring.Count; i++)
            {
                var (a, b) = (ring[i], ring[(i + 1) % ring.Count]);
                // Segments per edge: a 10 m edge at 3 m spacing gives 4, so no gap exceeds the
                // spacing; a zero-length edge still gets one.
                var n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) / spacing));

                for (var s = 0; s < n; s++)
                {
                    var (x, y) = (a.X + (b.X - a.X) * s / n, a.Y + (b.Y - a.Y) * s / n);
                    // Ring points take the design level of their break, not the ground's; the
                    // ground value only decides whether the point exists.
                    if (surface.At(x, y) is { } z) points.Add(new TerrainPoint(x, y, item.Level));
                }
            }
        }

        // The scatter keeps a third of the spacing clear of every ring, so a
        // sample beside a break does not pull against the break's own level.
        var clear = spacing / 3;

        // Scatter covers whole spacings of the grid's extent; a trailing part narrower than one
        // spacing is not sampled.
        for (var iy = 0; iy < (int)Math.Floor(surface.Ny * surface.Cell / spacing); iy++)
        for (var ix = 0; ix < (int)Math.Floor(surface.Nx * surface.Cell / spacing); ix++)
        {
            var x = surface.X0 + (ix + 0.5) * spacing;
            var y = surface.Y0 + (iy + 0.5) * spacing;
            if (surface.At(x, y) is not { } z) continue;

            var offset = pond.Offset(x, y);
            // Example: at spacing 3 a sample within 1 m of any break offset is skipped.
            if (pond.Profile.Breaks.Any(b => Math.Abs(offset - b.Offset) < clear)) continue;

            points.Add(new TerrainPoint(x, y, z));
        }

        return points;
    }

    /// <summary>Stations from the centroid along the normal of the longest
    /// edge, each with its existing ground level and design level, so the
    /// viewer can lay the two profiles one above the other. Levels are where
    /// the terrain has a return; a station off its model reads blank rather
    /// than inventing a height.</summary>
    public static List<SectionPoint> Section(HeightGrid existing, PondDesign pond)
    {
        var outline = pond.Outline;
        var (cx, cy) = (outline.Average(p => p.X), outline.Average(p => p.Y));

        var i = Enumerable.Range(0, outline.Count).MaxBy(i =>
            Dist(outline[i], outline[(i + 1) % outline.Count]));
        var (a, b) = (outline[i], outline[(i + 1) % outline.Count]);
        var length = Dist(a, b);
        // Perpendicular to the longest edge, pointing out of the anticlockwise outline.
        var (ux, uy) = ((b.Y - a.Y) / length, -(b.X - a.X) / length);

        // Out to the farthest the outer slope can reach at either extreme of
        // the terrain, or the end of the profile when the terrain has no range.
        var (gmin, gmax) = existing.Range();
        // NaN marks a grid with no heights; the section then stops at the profile's end.
        var floor = double.IsNaN(gmin) ? pond.Profile.End : Math.Max(pond.Reach(gmin), pond.Reach(gmax));

        // How deep the centroid lies inside the outline; stations count from it.
        var back = -Math.Max(0, -pond.Offset(cx, cy));

        var sections = new List<SectionPoint>();

        // Runs 3 m past the farthest reach in half-metre steps; the small tolerance keeps the last
        // step despite summed rounding.
        for (var s = back; s <= floor + 3 + 1e-9; s += 0.5)
        {
            var (x, y) = (cx + ux * (s - back), cy + uy * (s - back));

            var ground = existing.At(x, y);
            var design = ground is { } g ? pond.Level(x, y, g) : null;

            // Along is measured from the centroid, so the first station is always zero.
            sections.Add(new SectionPoint(s - back, ground, design, pond.Offset(x, y)));
        }

        return sections;
    }

    /// <summary>The pond's earthwork toe, round it ("ตีเส้น"): for each station
    /// around the rim, walking outward, the first point where the planned
    /// surface no longer meets the ground, or the last point on the ground's
    /// model.</summary>
    public static List<PondPoint> Daylight(HeightGrid existing, PondDesign pond, double spacing, double step = 0.25)
    {
        var end = pond.Profile.End;
        var rim = pond.Ring(end);   // the rim, where the ruler's reading starts
        var over = pond.Ring(end + 1);
        var (gmin, gmax) = existing.Range();
        // Walk stops at the farthest reach either ground extreme could need.
        var reach = double.IsNaN(gmin) ? end : Math.Max(pond.Reach(gmin), pond.Reach(gmax));

        // One profile outward from the rim, up to the farthest reach.
        PondPoint Toe(PondPoint start, double dx, double dy)
        {
            var last = start;

            // Run counts from the rim, so the bound adds the profile end back before comparing
            // with reach.
            for (var run = 0.0; end + run <= reach + step; run += step)
            {
                var q = new PondPoint(start.X + dx * run, start.Y + dy * run);
                var ground = existing.At(q.X, q.Y);
                if (ground is not { } g) return last;   // off the ground's model

                // The first point where the design no longer meets the ground is the toe.
                if (pond.Level(q.X, q.Y, g) is null) return q;
                last = q;
            }

            return last;
        }

        var points = new List<PondPoint>();

        for (var i = 0; i < rim.Count; i++)
        {
            var (p, q) = (rim[i], rim[(i + 1) % rim.Count]);

            // At a corner the toe runs along the rings' own bisector, which
            // moves a metre off both edges per metre of offset.
            points.Add(Toe(p, over[i].X - p.X, over[i].Y - p.Y));

            var (px, py) = (q.X - p.X, q.Y - p.Y);
            var length = Math.Sqrt(px * px + py * py);
            var (dx, dy) = (py / length, -px / length);
            // Corners are added by the outer loop, so middle stations run from 1 to n-1.
            var n = Math.Max(1, (int)Math.Ceiling(length / spacing));

            // Between corners the edge offsets parallel: every middle
            // station shares the normal of its own edge.
            for (var s = 1; s < n; s++)
                points.Add(Toe(new PondPoint(p.X + px * s / n, p.Y + py * s / n), dx, dy));
        }

        return points;
    }

    /// <summary>Cut and fill as the BOQ's two lines, priced separately.</summary>
    public static IReadOnlyList<ManualLine> BoqLines(string pondId, string pondName, double cut, double fill)
        => new[]
        {
            new ManualLine($"{pondId}:cut",  EarthworkWbs, "", "ขุดดิน " + pondName,  "ลบ.ม.", Math.Round((decimal)cut, 2),  0m, 0m, 0m, "Pond (บ่อน้ำ)"),
            new ManualLine($"{pondId}:fill", EarthworkWbs, "", "ถมดิน " + pondName, "ลบ.ม.", Math.Round((decimal)fill, 2), 0m, 0m, 0m, "Pond (บ่อน้ำ)"),
        };

    private static double Dist(PondPoint a, PondPoint b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}
