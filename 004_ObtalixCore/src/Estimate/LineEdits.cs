using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

/// <summary>
/// The shared rules behind the cost and the line editors.
///
/// A project edit changes only this project. A library edit produces the new
/// library copy of the cost item or of the recipe.
/// </summary>
public static class LineEdits
{
    /// The library recipe's own items - the companion boxes open against it.
    public static IReadOnlyList<RecipeItem> ItemsOf(IReadOnlyList<RecipeItem> recipe, string costCode)
        => costCode.Length == 0
            ? new List<RecipeItem>()
            : recipe.Where(i => i.Base != RecipeBase.PercentOfMaterial
                                && i.CostCode == costCode).ToList();

    /// The draft a library item starts from.
    public static LineDraft DraftOf(CostItem cost, RecipeItem item,
        ScanCategory category, IReadOnlyList<QuantityRule> rules)
        => new(cost.Name, cost.Unit,
               Recipes.FormulaOf(item, category, rules),
               cost.MatRate, cost.LabRate,
               item.RoundUp, item.ByLength, item.WastePct);

    /// <summary>
    /// Save a line for this project alone.
    /// Returns the cost override plus, when the draft differs from the
    /// resolved library recipe, a line formula (or null if they match).
    /// </summary>
    public static (CostEdit Cost, LineFormula? Formula) ForProject(
        string code, CostItem libraryCost, RecipeItem? libraryItem,
        LineDraft draft, ScanCategory category, IReadOnlyList<QuantityRule> rules)
    {
        LineFormula? formula = null;
        if (libraryItem != null)
        {
            var trimmed = draft.Formula.Trim();
            var resolved = Recipes.FormulaOf(libraryItem, category, rules);
            // The draft is trimmed before comparing, so surrounding spaces alone never count as a
            // change.
            var diffFormula = trimmed != resolved ? trimmed : string.Empty;
            var diffRoundUp = draft.RoundUp != libraryItem.RoundUp ? draft.RoundUp : (decimal?)null;
            var diffLength = draft.ByLength != libraryItem.ByLength ? draft.ByLength : (bool?)null;
            var diffWaste = draft.WastePct != libraryItem.WastePct ? draft.WastePct : (decimal?)null;
            // Only fields that differ from the library item are carried: an unchanged formula
            // becomes an empty string and unchanged settings become null, so the override holds
            // the project's changes alone.
            var overriden = new LineFormula(code, libraryItem.Id, diffFormula, diffRoundUp, diffLength, diffWaste);
            // When nothing differs, no formula is stored, and the line keeps following the library
            // recipe.
            formula = overriden.IsEmpty ? null : overriden;
        }
        return (CostEdit.Of(libraryCost, draft), formula);
    }

    /// The library copy of a line, or null when nothing changed.
    public static CostItem? CostForLibrary(CostItem library, LineDraft draft, DateOnly today)
    {
        // The library copy is produced only when the same comparison that drives a project edit
        // finds a difference, so both paths agree on "changed".
        if (CostEdit.Of(library, draft).IsEmpty)
            return null;

        // The price date and source move only when a rate changes; a rename or unit change keeps
        // the old price date.
        var rateChanged = draft.MatRate != library.MatRate || draft.LabRate != library.LabRate;
        return library with
        {
            Name = draft.Name.Trim(),
            Unit = draft.Unit.Trim(),
            MatRate = draft.MatRate,
            LabRate = draft.LabRate,
            PriceDate = rateChanged ? today : library.PriceDate,
            Source = rateChanged ? "กรอกเอง" : library.Source,
        };
    }

    /// The library recipe with this project's changes of the recipe shape.
    /// Null when nothing changed.
    public static IReadOnlyList<RecipeItem>? RecipeForLibrary(IReadOnlyList<RecipeItem> owner,
        string itemId, string formula, decimal roundUp, ScanCategory category,
        IReadOnlyList<QuantityRule> rules, bool? byLength = null, decimal? wastePct = null)
    {
        var index = owner.ToList().FindIndex(i => i.Id == itemId);
        if (index < 0)
            return null;

        // The formula is compared against its resolved form, so a stored formula that resolves to
        // the same text is kept as stored rather than replaced.
        var sameFormula = formula.Trim() == Recipes.FormulaOf(owner[index], category, rules);
        // A null byLength or wastePct keeps the library value; roundUp has no such default and is
        // always applied.
        var newByLength = byLength ?? owner[index].ByLength;
        var newWaste = wastePct ?? owner[index].WastePct;
        if (sameFormula && roundUp == owner[index].RoundUp
            && newByLength == owner[index].ByLength && newWaste == owner[index].WastePct)
            return null;

        // A fresh list is returned and the owner list is left as it was.
        var items = owner.ToList();
        items[index] = items[index] with
        {
            Formula = sameFormula ? items[index].Formula : formula.Trim(),
            RoundUp = roundUp,
            ByLength = newByLength,
            WastePct = newWaste,
        };
        return items;
    }

    /// What is wrong with the draft before it is saved, or null when it is fine.
    public static string? Problem(LineDraft draft, ScanCategory category,
        IReadOnlyList<QuantityRule> rules, bool formulaEditable)
    {
        if (draft.Name.Trim().Length == 0) return "ใส่ชื่อรายการ";
        if (draft.Unit.Trim().Length == 0) return "ใส่หน่วย";
        if (draft.MatRate < 0 || draft.LabRate < 0) return "ราคาต้องไม่ติดลบ";
        if (draft.WastePct < 0) return "ค่าเผื่อต้องไม่ติดลบ";
        // Name, unit, rate and waste checks run first, so they apply even when the formula is
        // locked.
        if (!formulaEditable)
            // A line without an editable formula has no formula to check.
            return null;
        if (draft.Formula.Trim().Length == 0)
            return "ใส่สูตร เช่น PRIMARY * 4";
        // Checked untrimmed here; only the emptiness test trims.
        return Recipes.CheckFormula(draft.Formula, category, rules);
    }
}
