using Obtalix.Core.Wiring;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// The area, the sides, the centre and the edits over a site plan — pure functions. The
/// area is the shoelace formula, exact for any simple polygon whatever way round the pins
/// were taken; the centre is the polygon's own centroid.
/// </summary>
public static class SiteGeometry
{
    /// <summary>Area of a simple polygon in m² (shoelace).</summary>
    public static double AreaM2(IReadOnlyList<SitePin> pins) =>
        Math.Abs(TwiceArea(pins)) / 2.0 / 1_000_000.0;

    /// <summary>Each side's length in metres — pin i to the next, the last back to the first.</summary>
    public static IReadOnlyList<double> SideLengthsM(IReadOnlyList<SitePin> pins) =>
        [.. pins.Select((p, i) => Distance(p.At, pins[(i + 1) % pins.Count].At) / 1000.0)];

    /// <summary>
    /// The centroid of a closed polygon's area (shoelace) — the average of the pins when the
    /// shape is degenerate (zero area).
    /// </summary>
    public static Pt Centre(IReadOnlyList<SitePin> pins)
    {
        var crossSum = 0.0;
        var cx = 0.0;
        var cy = 0.0;
        for (var i = 0; i < pins.Count; i++)
        {
            var a = pins[i].At;
            var b = pins[(i + 1) % pins.Count].At;
            var cross = a.X * b.Y - b.X * a.Y;
            crossSum += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }
        // A zero cross sum means collinear or coincident pins, where the centroid formula would
        // divide by zero.
        return Math.Abs(crossSum) < 1e-9
            ? new Pt(pins.Average(p => p.At.X), pins.Average(p => p.At.Y))
            : new Pt(cx / (3 * crossSum), cy / (3 * crossSum));
    }

    /// <summary>A point's position about a centre, the distances to it scaled by the factor.</summary>
    public static Pt Scale(Pt p, Pt centre, double factor) =>
        new(centre.X + (p.X - centre.X) * factor, centre.Y + (p.Y - centre.Y) * factor);

    public static double Distance(Pt a, Pt b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double TwiceArea(IReadOnlyList<SitePin> pins)
    {
        var sum = 0.0;
        for (var i = 0; i < pins.Count; i++)
        {
            var a = pins[i].At;
            var b = pins[(i + 1) % pins.Count].At;
            // The sign follows winding direction; AreaM2 takes the absolute value.
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum;
    }
}

/// <summary>
/// The edits made to a site plan — each returns a new plan and leaves the old one untouched,
/// so undo is just remembered copies. Pins take ascending names (หมุด 1, the next one's the
/// smallest not taken); adding a pin or taking the last one back reopens the shape.
/// </summary>
public static class SiteEdits
{
    public const string BaseName = "หมุด";

    public static SitePlanData AddPin(SitePlanData data, Pt at, string id)
    {
        // Reuses the smallest free number, so removing หมุด 2 from 1–3 makes the next pin หมุด 2
        // again.
        var n = 1;
        while (data.Pins.Any(p => p.Name == $"{BaseName} {n}")) n++;
        var pins = new List<SitePin>(data.Pins) { new(id, $"{BaseName} {n}", at) };
        // Any new pin invalidates the closed outline, so the shape must be closed again
        // explicitly.
        return data with { Pins = [.. pins], Closed = false };
    }

    public static SitePlanData UndoPin(SitePlanData data) =>
        data.Pins.Count == 0
            ? data
            : data with { Pins = [.. data.Pins.Take(data.Pins.Count - 1)], Closed = false };

    /// <summary>The closed plan (three pins or more), or null when there are too few pins to close.</summary>
    public static SitePlanData? Close(SitePlanData data) =>
        data.Pins.Count < 3 ? null : data with { Closed = true };

    public static SitePlanData Rename(SitePlanData data, string id, string name) =>
        string.IsNullOrWhiteSpace(name)
            ? data
            : Change(data, id, p => p with { Name = name.Trim() });

    public static SitePlanData MovePin(SitePlanData data, string id, Pt to) =>
        Change(data, id, p => p with { At = to });

    public static SitePlanData RemovePin(SitePlanData data, string id)
    {
        var pins = data.Pins.Where(p => p.Id != id).ToList();
        // Removing a pin keeps the shape closed only while three pins remain to form a polygon.
        return data with { Pins = pins, Closed = data.Closed && pins.Count >= 3 };
    }

    /// <summary>
    /// The shape scaled to the deed's area about its own centre, with that area recorded as
    /// the deed area; the applied scale factor and the centre ride along. Null when the shape
    /// is not closed.
    /// </summary>
    public static (SitePlanData Data, double Factor, Pt Centre)? ToDeed(SitePlanData data, double deedAreaM2)
    {
        if (!data.Closed || data.Pins.Count < 3 || deedAreaM2 <= 0) return null;
        var area = SiteGeometry.AreaM2(data.Pins);
        // Collinear pins give zero area, and dividing the deed area by it would yield an infinite
        // factor.
        if (area <= 0) return null;
        // Square root because area grows with the square of linear scale: a 400 m² shape scaled to
        // a 100 m² deed gets factor 0.5.
        var factor = Math.Sqrt(deedAreaM2 / area);
        // Scaling about the centroid keeps the shape in place on screen instead of drifting toward
        // the origin.
        var centre = SiteGeometry.Centre(data.Pins);
        var scaled = data.Pins.Select(p => p with { At = SiteGeometry.Scale(p.At, centre, factor) }).ToList();
        return (data with { Pins = scaled, DeedAreaM2 = deedAreaM2 }, factor, centre);
    }

    /// <summary>
    /// Every pin and the map frame's centre shifted together.
    /// </summary>
    public static SitePlanData Move(SitePlanData data, double dx, double dy)
    {
        var pins = data.Pins.Select(p => p with { At = new Pt(p.At.X + dx, p.At.Y + dy) }).ToList();
        // The frame moves with the pins so the outline keeps its place on the map.
        var frame = data.Frame == null
            ? null
            : data.Frame with { Centre = new Pt(data.Frame.Centre.X + dx, data.Frame.Centre.Y + dy) };
        return data with { Pins = pins, Frame = frame };
    }

    private static SitePlanData Change(SitePlanData data, string id, Func<SitePin, SitePin> change) =>
        data with { Pins = [.. data.Pins.Select(p => p.Id == id ? change(p) : p)] };
}
