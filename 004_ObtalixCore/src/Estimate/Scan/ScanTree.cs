/*
 * Turns a model scan into category rows, each holding type rows. It applies the user's filter and
 * free-text search, and attaches added, changed and removed counts taken from a ScanDiff. Level,
 * phase and hidden-element lists for the filter controls come from the whole scan, whatever filter
 * is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtalix.Core.Estimate.Scan;

/// <summary>
/// One category row in the tree.
/// </summary>
public sealed record ScanCategoryNode(
    ScanCategoryInfo Category,
    ScanTotals Totals,
    IReadOnlyList<ScanTypeNode> Types,
    int Added,
    int Changed,
    int Removed);

/// <summary>
/// Groups the scan into the category/type tree.
/// </summary>
public static class ScanTree
{
    /// <summary>
    /// Categories appear in the order of ScanCategories.All. A category with no element left after
    /// filtering gets no row, even if the diff has removals in it. Elements whose category is not
    /// in that list are dropped.
    /// </summary>
    public static IReadOnlyList<ScanCategoryNode> Build(ModelScan scan, ScanFilter filter, ScanDiff diff)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(diff);

        // The search text and each searched field are squashed the same way, so "Wall 200" and
        // "wall200" match each other. An empty squashed search turns the search off.
        var search = Squash(filter.Search);

        // The OnlyChanged test relies on Of returning null for an unchanged element, so added and
        // changed elements are kept and removed ones are never present.
        var filtered = scan.Elements
            .Where(e =>
                (filter.Categories == null || filter.Categories.Contains(e.Category))
                && (filter.Level == null || e.LevelName == filter.Level)
                && (filter.Phase == null || e.Phase == filter.Phase)
                && (filter.ShowDemolished || !e.Demolished)
                && (filter.ShowLinks || e.Link == null)
                && (!filter.OnlyChanged || diff.Of(e.UniqueId) != null)
                && (search.Length == 0 || Matches(e, search)))
            .GroupBy(e => e.Category)
            .ToDictionary(g => g.Key, g => g.ToList());

        var nodes = new List<ScanCategoryNode>();
        foreach (var cat in ScanCategories.All)
        {
            if (!filtered.TryGetValue(cat.Key, out var elements))
            {
                continue;
            }

            var types = elements
                .GroupBy(e => e.TypeKey, StringComparer.Ordinal)
                .Select(g =>
                {
                    // Sorting by elevation, then level name, mark and UniqueId makes the element
                    // order stable. That order decides which element supplies the family and type
                    // names, and the order of the Levels list.
                    var all = g
                        .OrderBy(e => e.LevelElevation)
                        .ThenBy(e => e.LevelName, StringComparer.CurrentCulture)
                        .ThenBy(e => e.Mark, StringComparer.CurrentCulture)
                        .ThenBy(e => e.UniqueId, StringComparer.Ordinal)
                        .ToList();
                    var first = all[0];
                    // all[0] exists because every group has at least one element. Assembly code,
                    // type mark and description come from the first element in sorted order whose
                    // value is not empty, or an empty string when none has one.
                    return new ScanTypeNode(
                        TypeKey: g.Key,
                        FamilyName: first.FamilyName,
                        TypeName: first.TypeName,
                        AssemblyCode: all.Select(e => e.AssemblyCode).FirstOrDefault(c => c.Length > 0) ?? string.Empty,
                        Levels: all.Select(e => e.LevelName).Distinct().ToList(),
                        Totals: ScanTotals.Of(all),
                        Elements: all,
                        Added: all.Count(e => diff.Of(e.UniqueId)?.Kind == ScanChangeKind.Added),
                        Changed: all.Count(e => diff.Of(e.UniqueId)?.Kind == ScanChangeKind.Changed),
                        Demolished: all.Count(e => e.Demolished),
                        Linked: all.Count(e => e.Link != null),
                        TypeMark: all.Select(e => e.TypeMark).FirstOrDefault(m => m.Length > 0) ?? string.Empty,
                        Description: all.Select(e => e.Description).FirstOrDefault(d => d.Length > 0) ?? string.Empty,
                        Nested: all.Count(e => e.Host != null));
                })
                .OrderBy(t => t.TypeName, StringComparer.CurrentCulture)
                .ThenBy(t => t.FamilyName, StringComparer.CurrentCulture)
                .ToList();

            // Added and Changed count only the filtered elements. Removed comes straight from the
            // diff for the whole category, so the filter does not reduce it.
            nodes.Add(new ScanCategoryNode(
                Category: cat,
                Totals: ScanTotals.Of(elements),
                Types: types,
                Added: types.Sum(t => t.Added),
                Changed: types.Sum(t => t.Changed),
                Removed: diff.RemovedIn(cat.Key)));
        }

        return nodes;
    }

    /// <summary>
    /// Levels in elevation order, lowest first.
    /// </summary>
    public static IReadOnlyList<string> Levels(ModelScan scan)
    {
        // Levels are grouped by name and ordered by the lowest elevation found under that name,
        // with ties broken by name.
        return scan.Elements
            .GroupBy(e => e.LevelName)
            .OrderBy(g => g.Min(e => e.LevelElevation))
            .ThenBy(g => g.Key, StringComparer.CurrentCulture)
            .Select(g => g.Key)
            .ToList();
    }

    /// <summary>
    /// Distinct phase names, sorted.
    /// </summary>
    public static IReadOnlyList<string> Phases(ModelScan scan)
    {
        // Elements with an empty phase are left out.
        return scan.Elements
            .Select(e => e.Phase)
            .Where(p => p.Length > 0)
            .Distinct()
            .Order(StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Demolished + hidden-in-link counts for the header strip.
    /// </summary>
    public static ScanCounts Hidden(ModelScan scan)
    {
        // Counted over the whole scan, so an element that is both demolished and linked adds to
        // both counts.
        var demolished = scan.Elements.Count(e => e.Demolished);
        var links = scan.Elements.Count(e => e.Link != null);
        return new ScanCounts(demolished, links);
    }

    /// <summary>
    /// Search matches the type/family/mark names, the description and the element id.
    /// </summary>
    private static bool Matches(ScanElement e, string search)
    {
        // Text fields match on a squashed substring, but the element id has to equal the search
        // exactly: "12345" finds id 12345, while "1234" does not.
        return Squash(e.TypeName).Contains(search, StringComparison.Ordinal)
            || Squash(e.FamilyName).Contains(search, StringComparison.Ordinal)
            || Squash(e.Mark).Contains(search, StringComparison.Ordinal)
            || Squash(e.TypeMark).Contains(search, StringComparison.Ordinal)
            || Squash(e.Description).Contains(search, StringComparison.Ordinal)
            || e.ElementId.ToString(CultureInfo.InvariantCulture) == search;
    }

    private static string Squash(string text)
    {
        // Removes all whitespace, then lower-cases with invariant rules.
        return new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }
}
