using Obtalix.Core.Views;

namespace Obtalix.Core.Colorizer;

/// <summary>The palettes by name, their colours, and how groups are given colours from them.</summary>
public static class ColorPalettes
{
    public static IReadOnlyList<(ColorPalette Id, string Name)> Names { get; } =
    [
        (ColorPalette.Soft, "พาสเทล"), (ColorPalette.Vivid, "สด"), (ColorPalette.Earth, "โทนดิน"), (ColorPalette.Cool, "โทนเย็น"),
    ];

    /// <summary>A palette's colours in the order groups take them.</summary>
    public static IReadOnlyList<Rgb> Colors(ColorPalette palette) => (palette switch
    {
        ColorPalette.Vivid => new[] { "#E6194B", "#3CB44B", "#FFE119", "#4363D8", "#F58231", "#911EB4", "#46F0F0", "#F032E6", "#BCF60C", "#008080" },
        ColorPalette.Earth => new[] { "#8C6D46", "#B5895B", "#D9B382", "#6B8E4E", "#A3B18A", "#7F5539", "#C9A227", "#5E503F", "#B08968", "#DDB892" },
        ColorPalette.Cool => new[] { "#4C72B0", "#55A8A8", "#64B5CD", "#8172B2", "#3B8BBA", "#2A9D8F", "#9AB3D5", "#5D7CA6", "#7FB7BE", "#A1C9E0" },
        _ => new[] { "#A8D5BA", "#F6C6A8", "#B5C7F2", "#F2E2A0", "#D9B8E8", "#F4B6C2", "#B8E0E6", "#D5E8A8", "#E8C9A8", "#C4C4E8" },
    }).Select(Rgb.Parse).ToList();

    /// <summary>
    /// A colour for every group: one kept from before when there is one, otherwise the palette's
    /// next, round again when it runs out. Keys are the groups' own.
    /// </summary>
    public static Dictionary<string, Rgb> Paint(IReadOnlyList<ColorizeCategory> categories, ColorPalette palette,
        IReadOnlyDictionary<string, Rgb>? kept = null)
    {
        var colours = Colors(palette);
        var painted = new Dictionary<string, Rgb>(StringComparer.Ordinal);
        var next = 0;
        foreach (var group in categories.SelectMany(c => c.Groups))
            painted[group.Key] = kept is not null && kept.TryGetValue(group.Key, out var before)
                ? before
                : colours[next++ % colours.Count];
        return painted;
    }

    /// <summary>
    /// The colours a group's elements were given last time, as the view's record holds them, so a
    /// value keeps its colour between runs.
    /// </summary>
    public static IReadOnlyDictionary<string, Rgb> Kept(IEnumerable<ColorizeItem> items, ColorizeRecord record, string field)
    {
        var applied = record.Entries.GroupBy(e => e.ElementGlobalId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Applied, StringComparer.Ordinal);
        var kept = new Dictionary<string, Rgb>(StringComparer.Ordinal);
        foreach (var item in items)
            if (item.Value(field) is { } value && applied.TryGetValue(item.ElementGlobalId, out var colour))
                kept.TryAdd(item.CategoryKey + "|" + value, colour);
        return kept;
    }
}
