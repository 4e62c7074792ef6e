using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>Brings OpenStreetMap features into a map, and cuts lines to the map's frame.</summary>
public static class OsmImport
{
    /// <summary>
    /// The map with each feature added as an item of its kind; a feature without a name gets the
    /// next automatic name, as one drawn by hand would.
    /// </summary>
    public static MapData AddTo(MapData map, IReadOnlyList<OsmFeature> features, Func<OsmFeature, string> newId)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(newId);
        foreach (var feature in features)
            map = MapEdits.Add(map, feature.Kind, feature.Name, feature.Points, newId(feature), feature.Landmark);
        return map;
    }

    /// <summary>
    /// The pieces of a polyline inside the rectangle from <paramref name="min"/> to
    /// <paramref name="max"/> (edges included), each segment cut where it crosses the border.
    /// </summary>
    public static IEnumerable<IReadOnlyList<Pt>> Clip(IReadOnlyList<Pt> line, Pt min, Pt max)
    {
        var pieces = new List<IReadOnlyList<Pt>>();
        List<Pt>? piece = null;
        for (var i = 1; i < line.Count; i++)
        {
            if (Segment(line[i - 1], line[i], min, max) is not var (a, b))
            {
                Close();
                continue;
            }
            if (piece is null || piece[^1] != a)
            {
                Close();
                piece = [a];
            }
            piece.Add(b);
            // A segment that leaves the rectangle ends the piece.
            if (b != line[i]) Close();
        }
        Close();
        return pieces;

        void Close()
        {
            if (piece is { Count: >= 2 }) pieces.Add(piece);
            piece = null;
        }
    }

    /// <summary>Liang–Barsky: the part of segment a→b inside the rectangle, or null.</summary>
    private static (Pt A, Pt B)? Segment(Pt a, Pt b, Pt min, Pt max)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
        foreach (var (p, q) in new[] { (-dx, a.X - min.X), (dx, max.X - a.X), (-dy, a.Y - min.Y), (dy, max.Y - a.Y) })
        {
            if (p == 0)
            {
                if (q < 0) return null;
                continue;
            }
            var r = q / p;
            if (p < 0) t0 = Math.Max(t0, r);
            else t1 = Math.Min(t1, r);
            if (t0 > t1) return null;
        }
        return (t0 == 0 ? a : new Pt(a.X + t0 * dx, a.Y + t0 * dy),
                t1 == 1 ? b : new Pt(a.X + t1 * dx, a.Y + t1 * dy));
    }
}
