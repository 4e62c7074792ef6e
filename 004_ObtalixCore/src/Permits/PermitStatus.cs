using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Core.Permits;

/// <summary>
/// What is still missing before the permit is ready to hand over — rolled up by section so
/// the list can say where to go next rather than listing hundreds of fields.
///
/// A field is missing when at least one form asks for it and the project has no value: three
/// forms asking for the same field count it once.
/// </summary>
public static class PermitStatus
{
    public static IReadOnlyDictionary<string, int> MissingBySection(PermitData data, ProjectInfoValues project)
    {
        // Every section starts at zero so sections with nothing missing still appear in the
        // result.
        var counts = PermitFields.All.Select(f => f.Section).Distinct().ToDictionary(s => s, _ => 0);
        // Deduplicating by field key after mapping slots means a field asked by several forms, or
        // in several slots, counts once.
        var missing = PermitForms.All
            .SelectMany(form => FormFill.Missing(FormFill.Plan(form, data, project)))
            .Select(item => PermitFields.For(item.Slot.Source))
            .DistinctBy(field => field.Key);
        foreach (var field in missing)
            counts[field.Section]++;
        return counts;
    }

    /// <summary>
    /// Which fields the forms still need — the same field asked on two forms is named once.
    /// </summary>
    public static IReadOnlySet<string> MissingKeys(PermitData data, ProjectInfoValues project) =>
        PermitForms.All
            .SelectMany(form => FormFill.Missing(FormFill.Plan(form, data, project)))
            .Select(item => PermitFields.For(item.Slot.Source).Key)
            .ToHashSet();
}
