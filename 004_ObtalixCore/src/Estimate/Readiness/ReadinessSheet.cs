/*
 * Flattens a ReadinessReport into a header row followed by one row per Type, walking categories
 * and their Types in report order. Each row has ten cells matching the header and Widths. The
 * count stays an int and the quantity a decimal, so the writer receives numbers rather than text.
 */
namespace Obtalix.Core.Estimate.Readiness;

/// <summary>
/// The readiness report as plain rows — one row per Type — for the xlsx writer
/// and for the client. Column text is Thai.
/// </summary>
public static class ReadinessSheet
{
    /// <summary>
    /// There are ten widths, one per column, in the same order as the header and row cells.
    /// </summary>
    public static readonly IReadOnlyList<double> Widths = [18, 36, 18, 22, 44, 16, 40, 10, 12, 8];

    public static IReadOnlyList<IReadOnlyList<object>> Rows(ReadinessReport report)
    {
        var rows = new List<IReadOnlyList<object>>
        {
            new object[] { "หมวด", "Type", "Assembly Code ตอนนี้", "ผลตรวจ", "เหตุผล",
                           "รหัสที่น่าจะใช่", "ชื่อรหัสที่น่าจะใช่", "ชิ้นงาน", "ปริมาณ", "หน่วย" },
        };
        // An empty FamilyName shows the TypeName alone; otherwise the cell reads "family : type".
        // Quantity is rounded to 3 decimals, so 12.34567 becomes 12.346.
        foreach (var category in report.Categories)
            foreach (var type in category.Types)
                rows.Add(new object[]
                {
                    category.Category.NameTh,
                    type.Type.FamilyName.Length > 0 ? type.Type.FamilyName + " : " + type.Type.TypeName : type.Type.TypeName,
                    type.Type.AssemblyCode,
                    StatusText(type.Status),
                    type.Reason,
                    type.Suggestion?.Code ?? string.Empty,
                    type.Suggestion?.NameTh ?? string.Empty,
                    type.ElementIds.Count,
                    Math.Round((decimal)type.Quantity, 3),
                    category.Category.Unit,
                });
        return rows;
    }

    /// <summary>
    /// Any TypeStatus other than the three named here falls through to the last text.
    /// </summary>
    public static string StatusText(TypeStatus status) => status switch
    {
        TypeStatus.Ready => "พร้อม",
        TypeStatus.NoWbs => "รหัสถูก ยังไม่ผูก WBS",
        TypeStatus.Guess => "เดาจาก Category",
        _ => "ไม่มีรหัส / ผิดชุด",
    };
}
