using Obtalix.Core.Naming;

namespace Obtalix.Core.Families;

/// <summary>
/// Steel section catalogue for structural families: each row holds family, type,
/// height, width and catalogue code.
/// </summary>
public static partial class LorrivanSteelSections
{
    public static IReadOnlyList<string> Families =>
        All.Select(s => s.Family).Distinct().ToList();

    /// <summary>Look up the LORRIVAN code for a given family + type, with prefix-agnostic matching.</summary>
    public static string? CodeOf(string family, string type)
    {
        var group = Group(family);
        if (group is null) return null;
        // Text up to the last ")_" is dropped, so only the trailing section name is compared with
        // the catalogue type.
        var section = type.Contains(")_", StringComparison.Ordinal)
            ? type[(type.LastIndexOf(")_", StringComparison.Ordinal) + 2)..]
            : type;
        // A row whose Type matches but whose Code is null falls back to the group. The lookup
        // assumes All holds a value type, so an unmatched lookup yields a default row with a null
        // Code and also falls back to the group.
        return All.FirstOrDefault(s => LorrivanNames.Is(family, s.Family) && s.Type == section).Code ?? group;
    }

    /// <summary>
    /// Resolve the LORRIVAN code-group for a family: the most common 5-character code prefix
    /// among the family's rows.
    /// </summary>
    public static string? Group(string family)
    {
        // Every code must be at least 5 characters, or Substring throws.
        var codes = All.Where(s => LorrivanNames.Is(family, s.Family)).Select(s => s.Code.Substring(0, 5));
        // Ties on count keep the first prefix in catalogue order, because OrderByDescending is
        // stable.
        var group = codes.GroupBy(c => c).OrderByDescending(g => g.Count()).FirstOrDefault();
        return group?.Key;
    }
}
