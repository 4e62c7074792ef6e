/*
 * Builds bill-of-quantities rows from a quantity takeoff. Each taken-off type is joined by type
 * key to the scan's non-demolished elements to pick up an assembly code and the elements' lengths.
 * ByLevel splits the scan into one subset per level and reruns QuantityTakeoff.Compute on each, so
 * quantities are never summed across levels. It then tags each row with the level name and its
 * position.
 */
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

public static class BoqTypes
{
    public static IReadOnlyList<BoqType> From(IReadOnlyList<QuantityCategory> takeoff, ModelScan scan)
    {
        // Demolished elements are dropped here, so they add no codes or lengths. Keys are compared
        // ordinally, so type keys that differ only in case stay separate.
        var live = scan.Elements.Where(e => !e.Demolished).GroupBy(e => e.TypeKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // A type's code is the first non-empty AssemblyCode among its live elements, in scan
        // order. If every element's code is empty, the code is "".
        var codes = live.ToDictionary(p => p.Key,
            p => p.Value.Select(e => e.AssemblyCode).FirstOrDefault(c => c.Length > 0) ?? "",
            StringComparer.Ordinal);
        // A takeoff type with no live elements gets an empty code and a null list of lengths.
        return takeoff.SelectMany(c => c.Types.Select(t => new BoqType(
            c.Category.Key, t.TypeKey, t.FamilyName, t.TypeName,
            codes.GetValueOrDefault(t.TypeKey) ?? "", t.Count,
            t.All ?? new Dictionary<string, double>(), t.Levels, t.ElementIds,
            "", 0,
            live.GetValueOrDefault(t.TypeKey)?.Select(e => e.LengthM).ToList())))
            .ToList();
    }

    /// <summary>คิดและรวมแยกต่อชั้น ปริมาตรตัดกันไม่ทบกันข้ามชั้น</summary>
    public static IReadOnlyList<BoqType> ByLevel(ModelScan scan, IReadOnlyList<QuantityRule> rules)
    {
        var levels = ScanTree.Levels(scan);
        var result = new List<BoqType>();
        // The loop index becomes LevelOrder, so rows keep the order of ScanTree.Levels.
        for (int i = 0; i < levels.Count; i++)
        {
            var sub = scan with { Elements = scan.Elements.Where(e => e.LevelName == levels[i]).ToList() };
            result.AddRange(From(QuantityTakeoff.Compute(sub, rules), sub)
                .Select(t => t with { Level = levels[i], LevelOrder = i }));
        }
        return result;
    }
}
