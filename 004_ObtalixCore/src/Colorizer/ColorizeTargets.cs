using Obtalix.Core.Views;

namespace Obtalix.Core.Colorizer;

/// <summary>One element to colour and its colour.</summary>
public sealed record ColorizeTarget(string ElementGlobalId, Rgb Colour);

/// <summary>Which elements a request colours.</summary>
public static class ColorizeTargets
{
    /// <summary>
    /// Every element in scope whose group — its category and its value of <paramref name="field"/>
    /// — has a colour, each once.
    /// </summary>
    public static IReadOnlyList<ColorizeTarget> For(IEnumerable<ColorizeItem> items, IReadOnlyDictionary<string, Rgb> colours,
        ColorizeScope scope, string field) =>
        ColorizeGroups.Build(items, scope, field)
            .SelectMany(c => c.Groups)
            .Where(g => colours.ContainsKey(g.Key))
            .SelectMany(g => g.ElementIds.Select(id => new ColorizeTarget(id, colours[g.Key])))
            .DistinctBy(t => t.ElementGlobalId, StringComparer.Ordinal)
            .ToList();
}
