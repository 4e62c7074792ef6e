namespace Obtalix.Core.VicinityMap;

/// <summary>
/// What a map edit asks to be drawn again: whether the merged road area is redrawn, the items
/// drawn again, and the drawing sources cleared first.
/// </summary>
public sealed record MapChangeList(bool RedrawRoads, IReadOnlyList<string> RedrawItems, IReadOnlyList<string> ClearItems);

/// <summary>The difference between two versions of a map, item by item.</summary>
public static class MapChanges
{
    /// <summary>
    /// Items added or changed are drawn again, items changed or removed are cleared. The roads are
    /// one merged area, so any road change redraws them all, and the bridges with them, since a
    /// bridge's ends sit on the road as it is drawn.
    /// </summary>
    public static MapChangeList Between(MapData before, MapData after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var old = before.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        var now = after.Items.Select(i => i.Id).ToHashSet();

        var changed = after.Items.Where(i => !old.TryGetValue(i.Id, out var was) || !Same(was, i)).ToList();
        var removed = before.Items.Where(i => !now.Contains(i.Id)).ToList();
        var roads = changed.Concat(removed).Any(i => i.IsRoad);

        var redraw = changed.Select(i => i.Id).ToList();
        var clear = changed.Where(i => old.ContainsKey(i.Id)).Concat(removed).Select(i => i.Id).ToList();
        if (roads)
        {
            foreach (var bridge in after.Items.Where(i => i.Kind == MapKind.Bridge && !redraw.Contains(i.Id)))
            {
                redraw.Add(bridge.Id);
                if (old.ContainsKey(bridge.Id)) clear.Add(bridge.Id);
            }
        }
        return new MapChangeList(roads, redraw, clear.Distinct().ToList());
    }

    /// <summary>Records compare the point list by reference, so the points are compared one by one here.</summary>
    private static bool Same(MapItem a, MapItem b) =>
        a with { Points = [] } == b with { Points = [] } && a.Points.SequenceEqual(b.Points);
}
