using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

/// <summary>
/// The codes a model's types carry, measured against the catalog,
/// with the match each one is answered to.
/// </summary>
public static class ClientCodes
{
    /// <summary>
    /// Everything in the model that isn't demolished and carries a
    /// code the catalog doesn't know — grouped by that code, with the
    /// families and types under it, sorted the way a specifier reads.
    /// </summary>
    public static IReadOnlyList<ClientCode> Found(ModelScan scan, IReadOnlyList<UniFormatCode> catalog)
    {
        // Catalog codes compare ordinally, so case and spacing differences make a code unknown;
        // model codes are trimmed before comparing.
        var known = catalog.Select(c => c.Code).ToHashSet(StringComparer.Ordinal);

        // Demolished elements and those with a blank code never appear. Types within a code are
        // grouped by TypeKey, taking category and names from the first element met.
        return scan.Elements
            .Where(e => !e.Demolished && e.AssemblyCode.Trim().Length > 0 && !known.Contains(e.AssemblyCode.Trim()))
            .GroupBy(e => e.AssemblyCode.Trim(), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new ClientCode(
                g.Key, g.Count(),
                g.GroupBy(e => e.TypeKey, StringComparer.Ordinal)
                    .Select(t => new ClientCodeType(
                        t.Key, t.First().Category, t.First().FamilyName, t.First().TypeName, t.Count()))
                    .OrderBy(t => t.TypeName, StringComparer.CurrentCulture)
                    .ToList()))
            .ToList();
    }

    /// <summary>The code a row builds by: the client's own, unless they corrected it.</summary>
    public static string Resolve(string code, IReadOnlyDictionary<string, string> matched) =>
        matched.GetValueOrDefault(code.Trim()) is { Length: > 0 } m ? m : code;

    /// <summary>The key a type match is saved under — apart from a category's own.</summary>
    public static string TypeMatch(string typeKey) => "type:" + typeKey;

    /// <summary>
    /// The code a type is answered to by: the match for this type
    /// alone, if there is one, else the one every type of the code
    /// shares. A family's own key carries "type:", so the two
    /// cannot reach the same entry.
    /// </summary>
    public static string? MatchOf(string typeKey, string code, IReadOnlyDictionary<string, string>? matched)
    {
        if (matched == null)
            return null;
        // A match saved for this type alone takes precedence over the one shared by its code. An
        // empty string counts as no match.
        if (matched.GetValueOrDefault(TypeMatch(typeKey)) is { Length: > 0 } own)
            return own;
        // A blank code never looks up the shared table, so an uncoded type only answers to its own
        // type match.
        return code.Trim().Length > 0 ? matched.GetValueOrDefault(code.Trim()) is { Length: > 0 } m ? m : null : null;
    }

    /// <summary>
    /// Project beats set. Overlaying rather than replacing keeps
    /// a code only the set answers.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Merge(
        IReadOnlyDictionary<string, string> project, IReadOnlyDictionary<string, string>? set)
    {
        // With nothing in the set the project dictionary itself is returned, not a copy.
        if (set == null || set.Count == 0)
            return project;
        // The set is copied before the project is laid over it, so neither input dictionary is
        // changed and project entries win on any shared key.
        var rows = new Dictionary<string, string>(set, StringComparer.Ordinal);
        foreach (var (code, assembly) in project)
            rows[code] = assembly;
        return rows;
    }

    /// <summary>
    /// Every type's code once its match lands — the first match found
    /// for each type key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> TypeCodes(
        ModelScan scan, IReadOnlyDictionary<string, string> matched)
    {
        var codes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in scan.Elements)
        {
            var code = MatchOf(element.TypeKey, element.AssemblyCode, matched);
            if (code != null)
                codes.TryAdd(element.TypeKey, code);
        }
        return codes;
    }

    /// <summary>
    /// The scan's own, unlinked types as the readiness engine reads them.
    /// </summary>
    public static ModelSnapshot Snapshot(ModelScan scan) => new(
        scan.Elements.Where(e => e.Link == null).GroupBy(e => (e.Category, e.TypeKey))
            .Select(g => new ModelType(
                ScanCategories.Of(g.Key.Category).BuiltIn, ScanCategories.Of(g.Key.Category).Label,
                g.First().FamilyName, g.First().TypeName, g.First().AssemblyCode,
                g.Select(e => new ModelElement(e.UniqueId, 1, e.LevelName.Length > 0, e.Demolished, false)).ToList()))
            .ToList(),
        null, new HashSet<string>(), []);

    /// <summary>
    /// One row per code the uncoded types carry that the catalog
    /// doesn't know and can't resolve — and one per remaining uncoded
    /// type, so the people with the codes can say where each goes.
    /// </summary>
    public static IReadOnlyList<MatchRow> Rows(
        ReadinessReport report,
        IReadOnlyList<UniFormatCode> catalog,
        IReadOnlyDictionary<string, string> project,
        IReadOnlyDictionary<string, string>? set,
        Func<string, AiCode> ai)
    {
        var known = catalog.Select(c => c.Code).ToHashSet(StringComparer.Ordinal);
        var types = report.Categories.SelectMany(c => c.Types)
            .Where(t => !t.Coded)
            .ToList();
        var out_ = new List<MatchRow>();

        // Codes on the model that aren't in the catalog and don't
        // resolve to one in it: each code once, for every type that
        // carries it.
        foreach (var g in types.Where(Unknown).GroupBy(t => t.Type.AssemblyCode.Trim(), StringComparer.Ordinal)
                                .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            out_.Add(Row(g.Key, g.Key,
                string.Join(" · ", g.Select(t => t.Type.TypeName)), g.ToList()));
        }

        // Every other type, one by one.
        foreach (var t in types.Where(t => !Unknown(t))
            .OrderBy(t => t.Type.CategoryName, StringComparer.CurrentCulture)
            .ThenBy(t => t.Type.TypeName, StringComparer.CurrentCulture))
        {
            // Per-type rows are keyed "type:" plus family and type name, which keeps them apart
            // from a code row keyed by the bare code, so a saved answer for one never answers the
            // other.
            out_.Add(Row(TypeMatch(t.Type.FamilyName + ": " + t.Type.TypeName),
                t.Type.AssemblyCode.Trim(), t.Type.FamilyName + ": " + t.Type.TypeName, [t]));
        }

        return out_;

        // A code counts as unknown only if it is neither in the catalog nor resolvable through
        // UniFormat.InCatalog; a blank code is never unknown, so uncoded blanks fall through to
        // the per-type rows.
        bool Unknown(Readiness.TypeCheck t)
        {
            var code = t.Type.AssemblyCode.Trim();
            return code.Length > 0 && !known.Contains(code)
                   && UniFormat.InCatalog(code, known.Contains) == null;
        }

        // One row, and where its match comes from: the project's, the
        // set's, then the AI's, then the suggestion.
        MatchRow Row(string key, string code, string label,
            IReadOnlyList<Readiness.TypeCheck> checks)
        {
            string? matched;
            MatchSource from;
            string how;
            // Order matters: a saved project match outranks the set's, which outranks the AI,
            // which outranks a suggestion. Only non-empty strings count, so a blank saved entry
            // falls through to the next source.
            if (project.GetValueOrDefault(key) is { Length: > 0 } saved)
                (matched, from, how) = (saved, MatchSource.Saved, "");
            else if (set?.GetValueOrDefault(key) is { Length: > 0 } remembered)
                (matched, from, how) = (remembered, MatchSource.Remembered, "");
            else if (checks.Select(c => ai(AiClassify.KeyOf(c.Type))).FirstOrDefault(a => a?.Code?.Length > 0) is { } a)
                (matched, from, how) = (a.Code, MatchSource.Ai, a.Confidence);
            else if (checks.Select(c => c.Suggestion).FirstOrDefault(s => s != null) is { } s)
                (matched, from, how) = (s.Code, MatchSource.Guess, "");
            else
                (matched, from, how) = (null, MatchSource.None, "");
            // checks always holds at least one entry here, because each group and each single type
            // passes one or more, so checks[0] is present.
            return new MatchRow(key, code, label, checks[0].Type.CategoryName,
                checks.Count, checks.Sum(c => c.ElementIds.Count), matched, from, how, checks);
        }
    }

    /// <summary>
    /// The first catalog code suggested for any of the code's types,
    /// or null where none is.
    /// </summary>
    public static UniFormatCode? Suggestion(ClientCode code, IReadOnlyList<UniFormatCode> catalog) =>
        code.Types.Select(t => Suggest.For(ScanCategories.Of(t.Category).BuiltIn, t.FamilyName, t.TypeName, catalog))
            .FirstOrDefault(s => s != null);
}

/// <summary>
/// A tick on one recipe item of a code: which item, and whether it's on.
/// </summary>
/// <param name="Code">The code being built.</param>
/// <param name="ItemId">The recipe item.</param>
/// <param name="On">Whether it's taken in.</param>
public sealed record CodePick(string Code, string ItemId, bool On)
{
    /// <summary>
    /// The recipe with each picked item switched on or off; where an
    /// item is picked more than once, the last pick wins.
    /// </summary>
    public static IReadOnlyList<RecipeItem> Apply(
        IReadOnlyList<RecipeItem> recipe, IEnumerable<CodePick> picks)
    {
        // Last() follows the enumeration order of picks, so a later pick for the same item
        // overrides an earlier one.
        var on = picks.GroupBy(p => p.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().On, StringComparer.Ordinal);
        // With no picks the recipe instance is handed back unchanged.
        if (on.Count == 0)
            return recipe;
        // Items with no pick keep their own On; picks naming an item absent from the recipe are
        // ignored.
        return recipe.Select(i => on.TryGetValue(i.Id, out var v) ? i with { On = v } : i).ToList();
    }

    /// <summary>
    /// The picks where a set of ticks departs from the recipe's own.
    /// Only those need saving — an item left as the recipe has it is
    /// nobody's pick.
    /// </summary>
    public static IReadOnlyList<CodePick> Of(
        string code, IReadOnlyList<RecipeItem> recipe, IReadOnlySet<string> ticked) =>
        recipe.Where(i => ticked.Contains(i.Id) != i.On)
            .Select(i => new CodePick(code, i.Id, ticked.Contains(i.Id))).ToList();
}
