/*
 * Builds the rows of the scan Excel sheet: a header row, then one row per element, in the order
 * ScanTree.Build returns categories, types and elements under ScanFilter.All with the diff
 * applied. Quantities are rounded as decimals and left null where the category does not measure
 * them. Widths gives one width for each of the 16 header columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtalix.Core.Estimate.Scan;

/// <summary>รูป Excel ของผลสแกน</summary>
public static class ScanSheet
{
    /// <summary>element ต่อ 1 แถว — ไม่สรุป (ข้อมูลดิบ ไว้กรองทำของเอง)</summary>
    public static IReadOnlyList<IReadOnlyList<object?>> Rows(ModelScan scan, ScanDiff diff)
    {
        List<IReadOnlyList<object?>> rows =
        [
            ["หมวด", "Family", "Type", "Mark", "Element Id", "Level", "Phase", "Workset", "วัสดุ",
                "Assembly Code", "ความยาว (m)", "พื้นที่ (m²)", "ปริมาตร (m³)", "สถานะ", "เทียบครั้งก่อน", "UniqueId"]
        ];

        foreach (var category in ScanTree.Build(scan, ScanFilter.All, diff))
            foreach (var type in category.Types)
                foreach (var e in type.Elements)
                    rows.Add(
                    [
                        category.Category.NameTh, e.FamilyName, e.TypeName, e.Mark, e.ElementId.ToString(CultureInfo.InvariantCulture),
                        e.LevelName, e.Phase, e.Workset, e.Material, e.AssemblyCode,
                        category.Category.Length ? Round(e.LengthM, 3) : (object?)null,
                        category.Category.Area ? Round(e.AreaM2, 2) : (object?)null,
                        category.Category.Volume ? Round(e.VolumeM3, 3) : (object?)null,
                        Status(e), Change(diff.Of(e.UniqueId)), e.UniqueId
                    ]);

        return rows;
    }

    /// <summary>
    /// Joins the flags that are present with " · "; an element with neither flag gives an empty
    /// string.
    /// </summary>
    public static string Status(ScanElement e)
        => string.Join(" · ", new[]
        {
            e.Demolished ? "รื้อถอน" : null,
            e.Link is null ? null : "ลิงก์ " + e.Link
        }.Where(s => s is not null));

    /// <summary>
    /// No change gives an empty cell; Changed lists what changed.
    /// </summary>
    public static string Change(ScanChange? change) => change?.Kind switch
    {
        ScanChangeKind.Added => "ใหม่",
        ScanChangeKind.Changed => string.Join(" · ", change.What),
        _ => string.Empty
    };

    /// <summary>
    /// Casting to decimal first avoids binary drift, and AwayFromZero rounds 0.125 at two places to
    /// 0.13.
    /// </summary>
    private static decimal Round(double value, int places) => Math.Round((decimal)value, places, MidpointRounding.AwayFromZero);

    public static IReadOnlyList<double> Widths { get; } = [14, 26, 30, 10, 12, 16, 18, 14, 22, 14, 12, 12, 12, 12, 36, 40];
}
