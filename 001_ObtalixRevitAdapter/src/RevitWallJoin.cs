using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Obtalix.Core.WallJoins;

namespace Obtalix.Revit.Adapter;

/// <summary>The outcome of joining, as typed never as exceptions.</summary>
public sealed record WallJoinOutcome(
    int Joined, int Switched, IReadOnlyList<string> Failed);

/// <summary>Reads the offered walls and, through the Revit API,
/// applies joins.</summary>
public static class RevitWallJoin
{
    private const double Mm = 304.8; // 1 ft = 304.8 mm.

    /// <summary>The identifier as text, for the serialised list.</summary>
    public static string Id(ElementId id)
        => id.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Back to an identifier, for the join itself.</summary>
    public static ElementId Id(string text)
        => new(long.Parse(text, CultureInfo.InvariantCulture));

    /// <summary>Is this wall the kind we can join and cut (18.7)?
    /// A basic wall laid as a straight line; not curtain, not stacked,
    /// not as-a-family.</summary>
    public static bool Offered(Element element)
    {
        if (element is not Wall wall) return false;
        if (wall.WallType?.Kind != WallKind.Basic) return false;
        // Only a straight line counts; arcs and other curves are not offered.
        if (element.Location is not LocationCurve { Curve: Line }) return false;
        return !wall.IsStackedWallMember;
    }

    /// <summary>Every wall we offer, as neutral descriptions.</summary>
    public static IReadOnlyList<JoinWall> Read(Document document)
    {
        var walls = new List<JoinWall>();
        foreach (var wall in new FilteredElementCollector(document)
                     .OfClass(typeof(Wall))
                     .WhereElementIsNotElementType()
                     .Cast<Wall>()
                     .Where(Offered))
        {
            // Walls with no bounding box are skipped, since their height range cannot be given.
            var box = wall.get_BoundingBox(null);
            if (box is null) continue;
            var line = (Line)((LocationCurve)wall.Location).Curve;

            // The wall's centreline offset to the exterior face, the
            // same way as in wall measurement (18.2).
            var xyz = wall.Orientation * Offset(wall, line);
            var start = line.GetEndPoint(0) + xyz;
            var end = line.GetEndPoint(1) + xyz;
            // Any insert found in the wall marks it as cut.
            var cut = wall.FindInserts(
                true, false,
                true, false
            ).Count > 0;

            // Revit works in feet; every length is multiplied by 304.8 here, so 10 ft becomes 3048
            // mm.
            walls.Add(new JoinWall(
                Id(wall.Id), start.X * Mm, start.Y * Mm, end.X * Mm, end.Y * Mm,
                wall.Width * Mm, box.Min.Z * Mm, box.Max.Z * Mm, cut));
        }
        return walls;
    }

    private static double Offset(Wall wall, Line line)
    {
        try
        {
            foreach (var reference in HostObjectUtils.GetSideFaces(
                         wall, ShellLayerType.Exterior))
            {
                if (wall.GetGeometryObjectFromReference(
                        reference) is PlanarFace face)
                {
                    // Distance from the start point to the exterior face along the orientation,
                    // less half the width. Example: face 0.5 ft out on a 0.6 ft wall gives 0.2 ft.
                    return (face.Origin - line.GetEndPoint(0))
                            .DotProduct(wall.Orientation)
                           - wall.Width / 2.0;
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // No geometry to read.
        }
        // With no planar exterior face, the centreline is used unchanged.
        return 0;
    }

    /// <summary>The existing joins between two of the offered walls, as
    /// the identifiers the computed plan names.</summary>
    public static IReadOnlyList<(string HostId, string OtherId)> Joined(
        Document document, IEnumerable<JoinWall> walls)
    {
        var offered = walls.Select(w => w.Id).ToHashSet();
        var joins = new List<(string, string)>();
        // Each pair is found from both walls, so a join between A and B is listed as (A, B) and
        // (B, A).
        foreach (var id in offered)
        {
            var element = document.GetElement(Id(id));
            if (element is null) continue;
            foreach (var other in JoinGeometryUtils.GetJoinedElements(
                         document, element))
            {
                var otherId = Id(other);
                // Joins to elements outside the offered set are left out.
                if (offered.Contains(otherId)) joins.Add((id, otherId));
            }
        }
        return joins;
    }

    /// <summary>Joins and cuts the offered pairs that need it, saying
    /// what happened. A pair already joined, which Revit never reverses,
    /// is the outcome it was asked for.</summary>
    public static WallJoinOutcome Join(
        Document document, IEnumerable<JoinPair> pairs)
    {
        var joined = 0;
        var switched = 0;
        var failed = new List<string>();

        void Try(ElementId host, ElementId other, string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
            {
                failed.Add($"{name}: {e.Message}");
            }
        }

        // Pairs the plan marks as joined are skipped; missing elements below are passed over
        // without a message.
        foreach (var pair in pairs.Where(p => !p.Joined))
        {
            var first = document.GetElement(Id(pair.HostId));
            var second = document.GetElement(Id(pair.OtherId));
            if (first is null || second is null) continue;

            Try(first.Id, second.Id, $"{first.Name} + {second.Name}", () =>
            {
                // A pair can be joined without the plan knowing, so joining again is skipped
                // rather than left to raise.
                if (!JoinGeometryUtils.AreElementsJoined(
                        document, first, second))
                    JoinGeometryUtils.JoinGeometry(document, first, second);
                // The first element of the pair must cut the second, so the order is flipped only
                // when it is not already the cutter.
                if (!JoinGeometryUtils.IsCuttingElementInJoin(
                        document, first, second))
                {
                    // Only counted when the order had to change, so Switched never exceeds Joined.
                    JoinGeometryUtils.SwitchJoinOrder(document, first, second);
                    switched++;
                }
                joined++;
            });
        }
        return new WallJoinOutcome(joined, switched, failed);
    }
}
