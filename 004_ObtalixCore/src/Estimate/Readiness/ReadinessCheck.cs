/*
 * Checks how ready a model's types are for costing by grouping types by category, skipping
 * categories with no estimable entry, filtering each type's elements and then judging the type's
 * assembly code against the catalog and WBS links. Per-element problems go into shared lists that
 * become the report's data issues, while each type gets a status, a note and its WBS list. Types
 * and categories are then sorted so the weakest come first.
 */
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate.Readiness;

public static class ReadinessCheck
{
    public static ReadinessReport Run(
        ModelSnapshot model,
        IReadOnlyList<UniFormatCode> catalog,
        IReadOnlyDictionary<string, IReadOnlyList<string>> links,
        IReadOnlyDictionary<string, string>? matched = null)
    {
        // A code the catalog lists twice keeps its first entry; keys are matched
        // case-sensitively.
        var codes = CodeWrites.ByCode(catalog);

        var noQuantity = new List<string>();
        var noLevel = new List<string>();
        var demolished = new List<string>();
        var secondary = new List<string>();
        var categories = new List<CategoryCheck>();

        foreach (var grp in model.Types.GroupBy(t => t.Category))
        {
            var estimable = Estimables.For(grp.Key);
            if (estimable is null) continue;

            var types = new List<TypeCheck>();

            foreach (var type in grp)
            {
                var kept = new List<ModelElement>();
                var lost = 0;

                foreach (var e in type.Elements)
                {
                    // Demolished and secondary-option elements are only recorded as issues; they
                    // are not kept and do not add to lost.
                    if (e.Demolished) { demolished.Add(e.UniqueId); continue; }
                    if (e.SecondaryOption) { secondary.Add(e.UniqueId); continue; }
                    kept.Add(e);

                    var bad = false;
                    // A missing quantity matters only when the category is not measured by count;
                    // an element lacking both quantity and level appears in both lists but adds
                    // just one to lost.
                    if (e.Quantity <= 0 && estimable.Measure != Measure.Count) { noQuantity.Add(e.UniqueId); bad = true; }
                    if (!e.HasLevel) { noLevel.Add(e.UniqueId); bad = true; }
                    if (bad) lost++;
                }

                // A type whose elements were all demolished or secondary gets no TypeCheck at all.
                if (kept.Count == 0) continue;

                // Where a client code is adopted, judge the type with that code;
                // the type itself stays reported as it is in the model.
                var key = ClientCodes.MatchOf($"{type.FamilyName}: {type.TypeName}", type.AssemblyCode, matched);
                var adopted = key is null ? type : type with { AssemblyCode = key };

                var (status, note, wbs) = Judge(adopted, estimable, codes, links, model.TableKeys);
                if (key is not null)
                    note = $"จับคู่ → {key} · {note}";
                // Suggestions are built only for Guess and Wrong results, and they use the model's
                // own names and category rather than the adopted code.
                var invalid = status is TypeStatus.NoWbs or TypeStatus.Ready ? null : Suggest.For(type.Category, type.FamilyName, type.TypeName, catalog);
                var quantity = kept.Sum(e => e.Quantity);

                types.Add(new TypeCheck(
                    type,
                    status,
                    note,
                    invalid,
                    wbs,
                    quantity,
                    [.. kept.Select(e => e.UniqueId)],
                    lost,
                    key));
            }

            if (types.Count == 0) continue;

            // Orders by the status enum's order, then larger quantity first, then type name in the
            // current culture.
            types = [.. types.OrderBy(t => t.Status).ThenByDescending(t => t.Quantity).ThenBy(t => t.Type.TypeName, StringComparer.CurrentCulture)];

            categories.Add(new CategoryCheck(
                estimable,
                types,
                types.Sum(t => t.Quantity),
                types.Where(t => t.Coded).Sum(t => t.Quantity),
                types.Sum(t => t.ElementIds.Count)));
        }

        // Categories with the lowest score come first, and ties put those with more elements
        // first.
        return new ReadinessReport(
            [.. categories.OrderBy(c => c.Score).ThenByDescending(c => c.Elements)],
            SetOf(model.TableKeys, catalog),
            model.TablePath,
            [
                new DataIssue(IssueKind.NoQuantity, noQuantity),
                new DataIssue(IssueKind.NoLevel, noLevel),
                new DataIssue(IssueKind.Demolished, demolished),
                new DataIssue(IssueKind.SecondaryOption, secondary),
                new DataIssue(IssueKind.Linked, model.LinkedModels),
            ]);
    }

    /// <summary>
    /// Checks run in order: a blank code gives Guess; a code missing from the catalog gives Wrong,
    /// with a note saying whether the loaded table holds it; a group outside the category gives
    /// Wrong unless the family owns that code; otherwise the result is Ready with its WBS, or NoWbs
    /// when no WBS is linked.
    /// </summary>
    static (TypeStatus, string, IReadOnlyList<string>) Judge(ModelType type, Estimable estimable, Dictionary<string, UniFormatCode> codes, IReadOnlyDictionary<string, IReadOnlyList<string>> links, IReadOnlySet<string> table)
    {
        var code = type.AssemblyCode.Trim();
        if (code.Length == 0)
            return (TypeStatus.Guess, @"ไม่มีรหัส — BOQ เดาจาก Category", Array.Empty<string>());

        // The code may be replaced by the catalog form that UniFormat.InCatalog returns before the
        // lookup.
        if (UniFormat.InCatalog(code, codes.ContainsKey) is { } project)
            code = project;

        if (!codes.TryGetValue(code, out var found))
        {
            return table.Contains(code)
                ? (TypeStatus.Wrong, $"รหัส {code} อยู่ในตารางที่โหลด แต่ไม่ใช่ Thai UniFormat", Array.Empty<string>())
                : (TypeStatus.Wrong, $"รหัส {code} ไม่อยู่ในตารางที่โมเดลโหลด", Array.Empty<string>());
        }

        var group = GroupOf(found, codes);
        // A code whose group is null (a level outside 2 to 4, or no catalog entry for its prefix)
        // skips this check.
        if (group is not null
            && !estimable.Groups.Contains(group.Code)
            && !Families.LorrivanAssemblyCodes.Owns(type.FamilyName, type.TypeName, code))
            return (TypeStatus.Wrong, $"รหัส {code} เป็น{group.NameTh} ไม่ตรงกับหมวด{estimable.NameTh}", Array.Empty<string>());

        var wbs = UniFormat.WbsOf(code, links);
        return wbs.Count != 0
            ? (TypeStatus.Ready, $"พร้อม · WBS {string.Join(", ", wbs)}", wbs)
            : (TypeStatus.NoWbs, $"รหัสถูก ยังไม่ผูก WBS", wbs);
    }

    // Level 2 is its own group; levels 3 and 4 belong to their 2nd-level prefix; `null` otherwise.
    static UniFormatCode? GroupOf(UniFormatCode code, Dictionary<string, UniFormatCode> codes) => code.Level switch
    {
        2 => code,
        3 or 4 => codes.GetValueOrDefault(code.Code[..3]),
        _ => null,
    };

    static CodeSet SetOf(IReadOnlySet<string> keys, IReadOnlyList<UniFormatCode> catalog)
    {
        // A model with no table keys reports None.
        if (keys.Count == 0) return CodeSet.None;
        var groups = catalog.Where(c => c.Level == 2).ToList();
        // The result is Thai when at least 90% of the catalog's level-2 codes are among the keys;
        // with 20 groups that takes 18. With no level-2 codes and some keys, 0 >= 0 also gives
        // Thai.
        return groups.Count(g => keys.Contains(g.Code)) >= groups.Count * 0.9 ? CodeSet.Thai : CodeSet.Other;
    }
}
