/*
 * Builds the estimable categories and their units from the scan category list, and looks them up
 * by category or by group.
 */
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate.Readiness;

// หมวดที่ประเมินราคาก่อสร้างได้ พร้อมหน่วยวัด
public sealed record Estimable(string Category, string NameTh, Measure Measure, IReadOnlyList<string> Groups)
{
    /// <summary>
    /// Any measure other than volume, area or length is counted per set.
    /// </summary>
    public string Unit => Measure switch
    {
        Measure.Volume => "m³", Measure.Area => "m²", Measure.Length => "m", _ => "ชุด",
    };
}

public static class Estimables
{
    // มาจากลิสต์หมวดเดียวกับการสแกน
    public static readonly IReadOnlyList<Estimable> All = [.. ScanCategories.All
        .Select(c => new Estimable(c.BuiltIn, c.NameTh, c.Measure, c.Groups))];

    public static Estimable? For(string category) => All.FirstOrDefault(e => e.Category == category);

    /// <summary>
    /// Only each entry's first group is matched, so a group listed later returns null.
    /// </summary>
    public static string? CategoryOf(string group) => All.FirstOrDefault(e => e.Groups[0] == group)?.Category;
}
