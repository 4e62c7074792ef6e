using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>Where a name goes on a line, and how a name stays with its item when the item moves.</summary>
public static class MapLabels
{
    /// <summary>
    /// The middle of the line by length, and the direction of the line there, turned so the text
    /// never reads upside down (between -90° and 90°).
    /// </summary>
    public static (Pt At, double AngleDeg) Place(IReadOnlyList<Pt> points)
    {
        if (points.Count == 0) return (new Pt(0, 0), 0);
        if (points.Count == 1) return (points[0], 0);
        var half = Enumerable.Range(1, points.Count - 1).Sum(i => MapGeometry.Distance(points[i - 1], points[i])) / 2;
        for (var i = 1; i < points.Count; i++)
        {
            var (a, b) = (points[i - 1], points[i]);
            var length = MapGeometry.Distance(a, b);
            if (length < half && i < points.Count - 1)
            {
                half -= length;
                continue;
            }
            var t = length == 0 ? 0 : Math.Min(1, half / length);
            return (new Pt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t), Readable(a, b));
        }
        return (points[^1], 0);
    }

    /// <summary>
    /// The item after its points moved: a name the user never moved is placed afresh from the new
    /// points; a name the user put on a line stays on it, at its nearest point.
    /// </summary>
    public static MapItem Follow(MapItem item)
    {
        if (item.Label is not { } label) return item;
        if (!label.Moved) return item with { Label = null };
        if (item.IsSymbol || item.Points.Count < 2) return item;
        return item with { Label = label with { At = MapGeometry.NearestOnLine(label.At, item.Points) } };
    }

    private static double Readable(Pt a, Pt b)
    {
        var angle = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
        if (angle > 90) angle -= 180;
        else if (angle <= -90) angle += 180;
        return angle;
    }
}
