/*
 * Builds the summary texts shown after cleanup. Headline gives the deleted count broken down by
 * group, then the purge and cascade totals, and always ends with the sheet count. Details lists
 * skipped items, the number of purge misses and the undo hint.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Cleanup;

/// <summary>ข้อความสรุปหลังล้าง</summary>
/// <remarks>
/// ตัวเลข "คงเหลือ" อยู่ที่<b>การยืนยันหลังลบจริง</b> (Sheet อยู่ครบ) เท่านั้น — ไม่เอายอดก่อนล้าง
/// เพราะ Revit ลบชิ้นงานในวิวตามไปด้วยอีกหลายร้อย ตัวนั้น<b>เราไม่รู้และแปะชื่อผิดไม่ได้</b>
/// </remarks>
public static class CleanupReport
{
    /// <summary>
    /// Sets the group order in the headline. Deleted items of groups not listed here still count in
    /// the total but get no label of their own.
    /// </summary>
    private static readonly (CleanupGroup Group, string Name)[] Names =
    {
        (CleanupGroup.View, "วิว"),
        (CleanupGroup.ScheduleLegend, "ตาราง/Legend"),
        (CleanupGroup.Template, "Template"),
        (CleanupGroup.Filter, "Filter"),
    };

    public static string Headline(IReadOnlyList<CleanupItem> deleted, int alongWith, int purged, int sheets)
    {
        var kept = $"ทุก Sheet ({sheets}) อยู่ครบ";
        // When nothing was deleted or purged, the cascade count is not shown even if it is
        // positive.
        if (deleted.Count == 0 && purged == 0)
            return $"ไม่มีอะไรถูกลบ · {kept}";

        var parts = new List<string>();
        if (deleted.Count > 0)
        {
            var groups = Names
                .Select(n => (Label: n.Name, Count: deleted.Count(item => item.Group == n.Group)))
                .Where(g => g.Count > 0)
                .Select(g => $"{g.Label} {g.Count}");
            parts.Add($"ลบ {deleted.Count} รายการ ({string.Join(" · ", groups)})");
        }
        if (purged > 0) parts.Add($"Purge {purged}");
        if (alongWith > 0) parts.Add($"Revit ลบของในวิวตามไป {alongWith}");
        parts.Add(kept);
        return string.Join(" · ", parts);
    }

    /// <summary>รายการที่ต้องบอกเป็นพิเศษ — ไม่บอก ผู้ใช้จะคิดว่าลบครบ แล้ว Export หลุดเงียบ ๆ</summary>
    public static IReadOnlyList<string> Details(CleanupRun run, IReadOnlyCollection<string> purged)
    {
        var details = run.Skipped.Select(item => $"ข้าม {item.Name} — ตอนกดล้าง รายการนี้ต้องเก็บแล้ว (โมเดลเปลี่ยนหลังวิเคราะห์)").ToList();
        // Counts planned purge items whose Id is missing from the set that was actually purged.
        var missed = run.Purge.Count(item => !purged.Contains(item.Id));
        if (missed > 0) details.Add($"Purge ข้าม {missed} รายการ — ยังถูกใช้อยู่หลังลบวิว");
        // This line is always added, so Details is never empty.
        details.Add("Ctrl+Z ครั้งเดียวย้อนการล้างได้ทั้งชุด");
        return details;
    }
}
