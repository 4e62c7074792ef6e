using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate;

/// <summary>
/// A per-type edit on a central recipe line's Opt / Qty / Formula / code.
///
/// The key records only what differs and is empty when there is nothing to record:
/// storing `null` rather than an empty one lets a type edited and then put back
/// clean up after itself instead of leaving behind a record of no effect.
/// </summary>
public sealed record TypeOverride(
    string TypeKey,
    string ItemId,
    bool? On = null,
    decimal? Factor = null,
    string? Formula = null,
    string? CostCode = null)
{
    /// <summary>
    /// When this is true, Of produced a record with no effect. It should be stored as null rather
    /// than kept.
    /// </summary>
    public bool IsEmpty => On is null && Factor is null && Formula is null && CostCode is null;

    /// <summary>
    /// The line as a type actually uses it: the central recipe with the edit laid over it.
    /// A null edit is the central line itself, so a type with nothing of its own reads the
    /// central assembly and one without it builds no different an estimate than before it existed.
    /// </summary>
    public static RecipeItem Apply(RecipeItem item, TypeOverride? edit)
        => edit is null
            ? item
            : item with
            {
                On = edit.On ?? item.On,
                Factor = edit.Factor ?? item.Factor,
                Formula = edit.Formula ?? item.Formula,
                CostCode = edit.CostCode ?? item.CostCode,
            };

    /// <summary>
    /// A line's Remark with its coefficients brought in line with the ones the type uses.
    /// It was written with the central recipe's values, so where this type uses its own
    /// it is the text that does not answer the calculation.
    ///
    /// A coefficient that cannot be matched on its own is left as the author wrote it:
    /// changing the wrong number in the text is a worse defect than leaving a stale one.
    /// </summary>
    public static string RemarkOf(RecipeItem central, RecipeItem used)
    {
        var remark = central.Remark;
        // An empty Remark has nothing to bring in line, so the pairing work is skipped.
        if (remark.Length == 0)
        {
            return remark;
        }

        var pairs = new List<(string Central, string Used)>();

        // only where neither line is custom: there the factor is the line's own value,
        // the one the Remark was written with.
        if (!central.Custom && !used.Custom && used.Factor != central.Factor)
        {
            // Text() normalises both sides, so the Remark is matched on "1.15" and not on
            // "1.1500". A Remark written with trailing zeros is left unmatched.
            pairs.Add((Text(central.Factor), Text(used.Factor)));
        }

        // a custom line's formula is plain arithmetic a type is free to rewrite; left with
        // the central's numbers its Remark answers a different calculation. Only where
        // both hold as many numbers: otherwise the Remark is kept as written rather than
        // have numbers paired up that do not belong together.
        if (central.Custom && used.Custom && used.Formula.Trim() != central.Formula.Trim())
        {
            var sourced = Numbers(central.Formula);
            var owned = Numbers(used.Formula);
            // Equal counts are no proof of alignment. A formula that drops one number and adds
            // another still pairs them by position.
            if (sourced.Count == owned.Count)
            {
                // Pairs are taken by position. Numbers that are equal are dropped, so a Remark is
                // only touched where the formula's value actually changed.
                pairs.AddRange(sourced.Zip(owned).Where(p => p.First != p.Second));
            }
        }

        // a coefficient not glued to other digits and not the fraction part of another
        // number, so 1.15 is not matched by 15.
        foreach (var (from, to) in pairs)
        {
            // Each pair is applied in turn to the already rewritten text, so a later pair's
            // central value can also match a number an earlier pair just wrote in.
            remark = Regex.Replace(
                remark,
                $@"(?<![\d.]){Regex.Escape(from)}(?![\d]|\.\d)",
                to);
        }

        return remark;
    }

    /// <summary>
    /// Locale-free and decimal-place-tolerant: "5.00" and "5" read as the same value,
    /// which a string comparison would have called an edit.
    /// </summary>
    static string Text(decimal value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// The numbers in a formula in order, read with the invariant culture so the
    /// machine's locale does not change how a decimal point is read.
    /// </summary>
    static List<string> Numbers(string formula) =>
        Regex
            .Matches(formula, @"\d+(?:\.\d+)?")
            .Select(m => Text(decimal.Parse(m.Value, CultureInfo.InvariantCulture)))
            .ToList();

    /// <summary>
    /// The edit that turns <paramref name="recipe"/> into <paramref name="edited"/> — what
    /// a type saves after editing a line. Only what differs from the central recipe is
    /// kept, so a one-off edit stores a single field rather than a copy of the whole line:
    /// the point of the type scope is that most lines stay aligned with central, and the
    /// store should say that directly.
    /// </summary>
    public static TypeOverride Of(string typeKey, RecipeItem recipe, RecipeItem edited) =>
        new(
            typeKey,
            recipe.Id,
            On: edited.On == recipe.On ? null : edited.On,
            Factor: edited.Factor == recipe.Factor ? null : edited.Factor,
            Formula: edited.Formula.Trim() != recipe.Formula.Trim() ? edited.Formula.Trim() : null,
            CostCode: edited.CostCode != recipe.CostCode ? edited.CostCode : null);
}
