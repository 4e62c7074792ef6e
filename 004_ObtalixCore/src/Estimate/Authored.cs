namespace Obtalix.Core.Estimate;

using Obtalix.Core.Estimate.Library;

/// <summary>
/// Sparse edits to one master cost — the persisted form of <i>the estimator's own</i> cost
/// data, as opposed to <i>the blessed library</i>. The edits are overlaid onto the library
/// costs rather than written back into them.
/// </summary>
/// <remarks>
/// *Sparse* because an overlay holds only what the user changed — a <c>null</c> field means
/// "keep whatever the base says", which is what lets one file serve as an update to another
/// and lets the library improve underneath an estimate without overwriting the rates the
/// estimator typed over.
///
/// <para>
/// Value semantics, which the sparse form depends on: <see cref="CostEdit.Of"/> reduces a
/// draft to this and <see cref="Apply(CostItem)"/> puts it back. An editor session holds
/// drafts, a file holds overlays, and the two must agree without the caller diffing anything.
/// </para></remarks>
public sealed record CostEdit(string CostCode, string? Name = null, string? Unit = null, decimal? MatRate = null, decimal? LabRate = null)
{
    /// <summary>Nothing overridden — the edit is a row that names a cost and overrides none of it.</summary>
    public bool IsEmpty => Name is null && Unit is null && MatRate is null && LabRate is null;

    // `with`, not `new`: the record says which fields a base can supply, so adding one fails
    // to compile here rather than silently keeping 0.

    /// <summary>This edit over the base cost the library shipped with — null falls back to it, field by field.</summary>
    public CostItem Apply(CostItem cost) => cost with
    {
        Name = Name ?? cost.Name,
        Unit = Unit ?? cost.Unit,
        MatRate = MatRate ?? cost.MatRate,
        LabRate = LabRate ?? cost.LabRate,
    };

    /// <summary>
    /// <paramref name="costs"/> with the edits applied — codes no edit names are returned
    /// as-is, not copied, and with no edit that overrides anything the list itself comes back.
    /// </summary>
    /// <remarks>
    /// An edit later in the collection wins a duplicated code, so a file carrying one still
    /// resolves to one cost. A code no master carries is ignored rather than an error: overlays
    /// outlive the master they were written against, and one that names a deleted cost must not
    /// fail the whole load.
    /// </remarks>
    public static IReadOnlyList<CostItem> Apply(IReadOnlyList<CostItem> costs, IEnumerable<CostEdit> edits)
    {
        // Edits that override nothing are dropped before grouping, so an empty later edit for a
        // code cannot displace an earlier real one. A null edits sequence counts as no edits.
        var byCode = (edits ?? Array.Empty<CostEdit>())
            .Where(e => !e.IsEmpty)
            .GroupBy(e => e.CostCode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        // With no effective edit the caller's list itself comes back, so reference equality with
        // the input tells a caller nothing was overlaid.
        if (byCode.Count == 0) return costs;
        // Order and length follow the master list; each code is looked up once, and a code absent
        // from the masters simply never matches.
        var overlaid = costs
            .Select(c => byCode.TryGetValue(c.Code, out var edit) ? edit.Apply(c) : c)
            .ToList();
        return overlaid;
    }

    /// <summary>
    /// The edit that turns <paramref name="library"/> back into <paramref name="draft"/> —
    /// which is what lets an open estimate be a copy of a library row plus the user's overrides
    /// rather than an independently drifting copy of the whole of it. Each field floats on
    /// its own, so the rate one budgeter hand-typed stops at that row while the colleague still
    /// on the blessed figure keeps following the library.
    /// </summary>
    public static CostEdit Of(CostItem library, LineDraft draft)
    {
        // Name and unit are compared trimmed but only on the draft side, so a library value
        // carrying stray spaces never matches and is always stored as an override.
        var name = draft.Name.Trim() == library.Name ? null : draft.Name.Trim();
        var unit = draft.Unit.Trim() == library.Unit ? null : draft.Unit.Trim();
        // Rates compare by decimal value, so 12.0 and 12.00 count as equal and leave the field
        // floating on the library.
        decimal? mat = draft.MatRate == library.MatRate ? null : draft.MatRate;
        decimal? lab = draft.LabRate == library.LabRate ? null : draft.LabRate;
        // When every field matches, the result is an edit for which IsEmpty holds, which the list
        // Apply then skips, so saving an untouched draft changes nothing.
        return new CostEdit(library.Code, name, unit, mat, lab);
    }
}

/// <summary>
/// Sparse overrides to one master recipe — the estimator's own rows within it, keyed by the
/// stable row id rather than by position. <see cref="Code"/> names the master this refines.
/// </summary>
/// <remarks>The recipe-side twin of <see cref="CostEdit"/>; everything about sparseness there
/// holds here, over the four fields the picker and the per-row panel can change. Quantity is
/// not one of them — it is the block's, not the unit's.</remarks>
public sealed record LineFormula(string Code, string ItemId, string Formula, decimal? RoundUp = null, bool? ByLength = null, decimal? WastePct = null)
{
    /// <summary>Nothing overridden — the edit is a row that names a recipe row and overrides none of it.</summary>
    public bool IsEmpty => Formula.Trim().Length == 0 && RoundUp is null && ByLength is null && WastePct is null;

    /// <summary>
    /// <paramref name="recipe"/> with the edits applied, keyed by row id — rows no edit names
    /// are returned as-is. As with costs, a last duplicate wins and an id no row carries is
    /// ignored.
    /// </summary>
    public static IReadOnlyList<RecipeItem> Apply(IReadOnlyList<RecipeItem> recipe, IEnumerable<LineFormula> formulas)
    {
        // Unlike the cost overlay, empty edits are not filtered out here, so a later edit that
        // overrides nothing still wins a duplicated id and hides an earlier one that did.
        var byId = formulas.GroupBy(f => f.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        // No edits at all returns the recipe list itself, not a copy.
        if (byId.Count == 0) return recipe;
        // Only RoundUp, ByLength and WastePct fall back on null; Formula falls back on blank,
        // since it is never null in the record, and the stored formula is the trimmed text.
        return recipe.Select(i => byId.TryGetValue(i.Id, out var edit) ? i with
        {
            // A blank cell reverts to the official formula rather than sticking as "" — a line
            // that stopped computing areas would be an edit nobody asked for and nothing shows.
            Formula = edit.Formula.Trim() is { Length: > 0 } f ? f : i.Formula,
            RoundUp = edit.RoundUp ?? i.RoundUp,
            ByLength = edit.ByLength ?? i.ByLength,
            WastePct = edit.WastePct ?? i.WastePct,
        } : i).ToList();
    }
}

/// <summary>
/// Everything an estimator can type on one budget line — name, unit, formula and rates,
/// gathered in one place so an add and an edit validate and persist the same row and the
/// values cross as a value rather than as eight positional arguments of which two are a
/// decimal and a bool.
/// </summary>
/// <remarks>
/// <paramref name="Formula"/> is the recipe line's, not the unit line's — it lives in the
/// recipe, which is shared by every add of the same cost even within one estimate.
/// <paramref name="RoundUp"/>, <paramref name="ByLength"/> and <paramref name="WastePct"/>
/// are its bounds and waste, and travel the same way.
/// </remarks>
public sealed record LineDraft(string Name, string Unit, string Formula, decimal MatRate, decimal LabRate,
    decimal RoundUp = 0, bool ByLength = false, decimal WastePct = 0);
