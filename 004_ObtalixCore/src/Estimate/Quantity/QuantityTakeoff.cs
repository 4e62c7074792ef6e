/*
 * Turns a scanned model into per-category quantity tables. Compute walks each category in
 * ScanCategories.All and drops demolished elements. It evaluates the category's rules per element
 * in declaration order, against an environment seeded with raw variables, the element's fixed
 * measures and its extra measures. It then groups elements by type key and aggregates column
 * values, openings and variables per type. Evaluate reruns the same rule chain for one group from
 * hand-edited raw values, and AllOf, Openings and Gather are the per-type aggregation helpers
 * Compute relies on.
 */
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate.Quantity;


public static class QuantityTakeoff
{
    /// <summary>
    /// Compute per-category quantities from a scanned model and the rules to apply.
    /// Categories with no standing elements are skipped.
    /// </summary>
    public static IReadOnlyList<QuantityCategory> Compute(
        ModelScan scan, IReadOnlyList<QuantityRule> rules)
    {
        // A null scan or rule list throws before any category is examined.
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(rules);

        var result = new List<QuantityCategory>();

        foreach (ScanCategoryInfo category in ScanCategories.All)
        {
            List<ScanElement> inCategory = scan.Elements
                .Where(e => e.Category == category.Key)
                .ToList();
            // Demolished elements are dropped here but still counted, so Demolished
            // reports how many were left out.
            List<ScanElement> elements = inCategory
                .Where(e => !e.Demolished)
                .ToList();
            // A category with no remaining elements yields no entry, so the result can be shorter
            // than ScanCategories.All.
            if (elements.Count == 0)
                continue;

            // Holds inactive rules as well, because their results still feed later formulas; only
            // the active indices in shown reach the output.
            var all = rules
                .Where(r => r.Category == category.Key)
                .ToList();
            // Carry an unresolvable formula as a null column instead of losing
            // the whole category: one typo must not blank LENGTH/AREA/VOLUME.
            List<string?> problems = all.Select(r => QuantityRules.Validate(r, rules)).ToList();
            // A rule that failed validation gets no formula, so its cell stays null for every
            // element.
            List<Formula?> parsed = all
                .Select((r, i) => problems[i] is null ? Formula.Parse(r.Formula) : null)
                .ToList();
            // Output columns are positions in this index list, so Values[column] belongs to rule
            // all[shown[column]].
            var shown = Enumerable.Range(0, all.Count)
                .Where(i => all[i].IsActive)
                .ToList();

            IReadOnlyList<RawVariable> raws = QuantityRules.RawVariables(category.Key);

            // Evaluate once per element, keyed by identity.
            var values = new Dictionary<ScanElement, double?[]>();
            var every = new Dictionary<ScanElement, Dictionary<string, double>>();
            foreach (ScanElement element in elements)
            {
                // Case-insensitive keys let a formula match names regardless of case; raw
                // variables start at zero so a formula naming one the element lacks still
                // evaluates.
                var environment = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (RawVariable raw in raws)
                    environment[raw.Name] = 0;
                environment["LENGTH"] = element.LengthM;
                environment["AREA"] = element.AreaM2;
                environment["VOLUME"] = element.VolumeM3;
                environment["COUNT"] = 1;
                // Extra measures are applied last and override the four fixed entries when a name
                // collides.
                foreach ((string name, double value) in element.Measures ?? new Dictionary<string, double>())
                    environment[name] = value;

                var cells = new double?[all.Count];
                for (int i = 0; i < all.Count; i++)
                {
                    if (parsed[i] is null)
                        continue;
                    try
                    {
                        // Each result is written back under the rule's Variable so later rules can
                        // use it, which makes rule order significant; NaN or infinity is stored as
                        // 0.
                        double value = parsed[i]!.Evaluate(environment);
                        cells[i] = double.IsFinite(value) ? value : 0;
                        environment[all[i].Variable] = cells[i]!.Value;
                    }
                    catch (FormulaException ex)
                    {
                        // The cell stays null for this element, and only the first error message
                        // across all elements is kept.
                        problems[i] ??= ex.Message;
                    }
                }
                values[element] = cells;
                every[element] = environment;
            }

            // Group by the exact stored Revit type name.
            var types = elements
                .GroupBy(e => e.TypeKey, StringComparer.Ordinal)
                .Select(g =>
                {
                    List<ScanElement> group = g.ToList();
                    // GroupBy never yields an empty group, so the first element supplies the
                    // family and type names for the row.
                    ScanElement first = group[0];
                    return new QuantityTypeRow(
                        TypeKey: g.Key,
                        FamilyName: first.FamilyName,
                        TypeName: first.TypeName,
                        Count: group.Count,
                        Values: shown
                            .Select(i => Gather(all[i].Aggregate, group
                                .Select(e => values[e][i])))
                            .ToList(),
                        ElementIds: group.Select(e => e.UniqueId).Order(StringComparer.Ordinal).ToList(),
                        Levels: group
                            .OrderBy(e => e.LevelElevation)
                            .Select(e => e.LevelName)
                            .Distinct()
                            .ToList(),
                        Openings: Openings(group),
                        All: AllOf(group.Select(e => every[e]).ToList(), all));
                })
                .OrderBy(t => t.TypeName, StringComparer.CurrentCulture)
                .ThenBy(t => t.FamilyName, StringComparer.CurrentCulture)
                .ToList();

            // Only Sum columns with at least one non-null type value get a total; for types
            // holding 2.5, null and 1.0 the total is 3.5. Demolished is the number of elements
            // removed earlier.
            result.Add(new QuantityCategory(
                Category: category,
                Rules: shown.Select(i => all[i]).ToList(),
                Problems: shown.Select(i => problems[i]).ToList(),
                Types: types,
                Totals: shown
                    .Select((i, column) => all[i].Aggregate != QuantityAggregate.Sum
                        || !types.Any(t => t.Values[column] is not null)
                            ? (double?)null : types.Sum(t => t.Values[column] ?? 0))
                    .ToList(),
                Demolished: inCategory.Count - elements.Count));
        }

        return result;
    }

    /// <summary>
    /// Evaluate wiring and the rules that follow a hand-edited cell, for one
    /// group only.
    /// </summary>
    public static IReadOnlyDictionary<string, double> Evaluate(
        ScanCategory category,
        IReadOnlyDictionary<string, double> raw,
        IReadOnlyList<QuantityRule> rules)
    {
        var environment = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (RawVariable variable in QuantityRules.RawVariables(category))
        {
            // Raw variables missing from the edit default to 0; unlike Compute, LENGTH, AREA,
            // VOLUME and COUNT are not seeded here.
            environment[variable.Name] = raw.GetValueOrDefault(variable.Name);
        }

        // Declaration order, like Compute.
        var produced = new Dictionary<string, double>(StringComparer.Ordinal);
        // Rules that fail validation or throw are skipped, so their codes are absent from the
        // result rather than zero.
        foreach (QuantityRule rule in rules.Where(r => r.Category == category))
        {
            if (QuantityRules.Validate(rule, rules) is not null)
                continue;
            try
            {
                double value = Formula.Parse(rule.Formula).Evaluate(environment);
                // Results are keyed by Code for the caller but stored under Variable, so later
                // rules see earlier outputs.
                produced[rule.Code] = environment[rule.Variable] = double.IsFinite(value) ? value : 0;
            }
            catch (FormulaException)
            {
                // the scan reports this
            }
        }

        return produced;
    }

    static IReadOnlyDictionary<string, double> AllOf(
        IReadOnlyList<Dictionary<string, double>> elements,
        IReadOnlyList<QuantityRule> rules)
    {
        // One value per VARIABLE of the type, whichever element had it.
        // The rule says whether the type sums or averages; without a rule,
        // sizes average and everything else sums.
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Every element's environment carries its raw variables and rule outputs, so nearly all
        // names appear on all elements.
        foreach (string name in elements.SelectMany(e => e.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            List<double> among = elements.Where(e => e.ContainsKey(name)).Select(e => e[name]).ToList();
            // When several rules write the same variable, the last one decides. Without any rule,
            // HEIGHT values 3.0 and 2.8 average to 2.9, while a LENGTH of 3.0 and 2.8 sums to 5.8.
            QuantityRule? rule = rules.LastOrDefault(r => r.Variable.Equals(name, StringComparison.OrdinalIgnoreCase));
            bool averaged = rule is not null
                ? rule.Aggregate == QuantityAggregate.Average
                : Sizes.Contains(name);
            // The list is never empty, because the name came from at least one element.
            values[name] = averaged ? among.Average() : among.Sum();
        }
        return values;
    }

    static readonly HashSet<string> Sizes =
        new(StringComparer.OrdinalIgnoreCase) { "WIDTH", "DEPTH", "HEIGHT", "THICKNESS" };

    /// <summary>
    /// Size-bearing openings, identical openings summed together.
    /// </summary>
    static IReadOnlyList<OpeningGroup> Openings(IEnumerable<ScanElement> elements)
    {
        // Openings match on kind, type name, and width and height rounded to 3 decimals, so 0.9004
        // m and 0.9 m merge. Hole areas are summed, and a null opening list counts as none.
        return elements
            .SelectMany(e => e.Openings ?? Array.Empty<ScanOpening>())
            .GroupBy(o => (o.Kind, o.TypeName, Width: Math.Round(o.WidthM, 3), Height: Math.Round(o.HeightM, 3)))
            .Select(g => new OpeningGroup(
                Kind: g.Key.Kind,
                TypeName: g.Key.TypeName,
                WidthM: g.Key.Width,
                HeightM: g.Key.Height,
                Count: g.Count(),
                HoleM2: g.Sum(o => o.HoleM2)))
            .OrderBy(o => o.Kind, StringComparer.CurrentCulture)
            .ThenBy(o => o.TypeName, StringComparer.CurrentCulture)
            .ToList();
    }

    static double? Gather(QuantityAggregate aggregate, IEnumerable<double?> values)
    {
        // Null cells are ignored. If all cells are null the result is null, not 0, which keeps
        // "unknown" distinct from zero. For Average, the values 2, null and 4 give 3.
        List<double> present = values.Where(v => v is not null).Select(v => v!.Value).ToList();
        if (present.Count == 0)
            return null;
        // Any aggregate other than Average sums.
        return aggregate == QuantityAggregate.Average ? present.Average() : present.Sum();
    }
}
