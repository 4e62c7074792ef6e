using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>What a click on the map means: the item it lands on, and the point of a line nearest to it.</summary>
public static class MapPick
{
    /// <summary>
    /// The item nearest the click within <paramref name="tolerance"/> — a line by its nearest
    /// stretch, a pin by its point — or null when none is that close; the earlier item wins a tie.
    /// </summary>
    public static string? Nearest(MapData map, Pt at, double tolerance) =>
        map.Items.Where(item => item.Points.Count > 0)
            .Select(item => (item.Id, Distance: MapGeometry.DistanceToLine(at, item.Points)))
            .Where(hit => hit.Distance <= tolerance)
            .OrderBy(hit => hit.Distance)
            .Select(hit => hit.Id)
            .FirstOrDefault();

    /// <summary>The index of the item's point nearest <paramref name="near"/>; the earlier one wins a tie.</summary>
    public static int NearestPoint(MapItem item, Pt near) =>
        item.Points.Select((point, index) => (index, Distance: MapGeometry.Distance(point, near)))
            .OrderBy(hit => hit.Distance)
            .First().index;
}
