/*
 * Builds the text and selections shown by a quick structure picker: chosen grids, chips for member
 * types and levels, a grid summary, the members a plan would add, level heights in metres and a
 * base offset. Added compares two plans by member key, and Adds builds on it by dropping skipped
 * members before counting them by kind. The other helpers are independent and work directly on the
 * settings, grids, plans or levels they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.QuickStructure;

/// <summary>
/// Quick ช่วยเลือกกริดด้วยมือ โดยไม่ต้องใช้กรอบวาด และสรุปสิ่งที่จะสร้าง
/// (ดู <c>quick.py</c> · <c>_quick_…</c> และ <c>quick_plan_bldg</c>)</summary>
public static class QsQuick
{
    /// <summary>เพิ่มกริด (คลิกแล้วพอ ไม่ต้องวาดกรอบ)</summary>
    public static QsSettings WithGrids(
        QsSettings settings, IReadOnlyCollection<string> gridIds)
        => settings with { GridIds = gridIds.ToList() };

    /// <summary>ข้อความในแถว · เช่น "0.4×0.4×0.6" หรือ "ปิด"</summary>
    public static string Chip(QsKind kind, QsType? type)
        => type is null
            ? "ปิด"
            : kind == QsKind.Footing
                ? $"{type.WidthMm:0}×{type.LengthMm:0}×{type.HeightMm:0}"
                : kind == QsKind.Column
                    ? $"{type.WidthMm:0}×{type.LengthMm:0}"
                    : $"{type.WidthMm:0}×{type.HeightMm:0}";

    /// <summary>ข้อความในแถวชั้น</summary>
    public static string LevelsChip(IEnumerable<QsLevelChoice> levels)
    {
        // Counts only choices switched on; zero gives the not-yet-chosen text.
        var on = levels.Count(l => l.On);
        return on > 0 ? $"{on} ชั้น" : "ยังไม่เลือก";
    }

    /// <summary>สรุป "กริด …" ใต้ตัวอย่าง</summary>
    public static string Summary(
        IReadOnlyList<QsGrid> picked, QsPlan plan)
    {
        // Names are sorted with the current culture, so the order follows the user's locale.
        string Names(IEnumerable<QsGrid> gs)
            => string.Join(", ", gs.Select(g => g.Name)
                .OrderBy(n => n, StringComparer.CurrentCulture));

        // An empty pick returns early, so the grouping below always has at least one grid.
        if (picked.Count == 0) return "ยังไม่ได้เลือกกริด";

        // A grid whose X extent is larger goes to xGrids, and any other grid, ties included, goes
        // to yGrids. For example, (0,0)-(10000,0) has dx 10000 > dy 0, so it lands in xGrids.
        var xGrids = picked
            .Where(g => Math.Abs(g.X2 - g.X1) > Math.Abs(g.Y2 - g.Y1)).ToList();
        var yGrids = picked
            .Where(g => Math.Abs(g.X2 - g.X1) <= Math.Abs(g.Y2 - g.Y1)).ToList();

        // The "Y × X" form is used only when both directions are present; otherwise all picked
        // names are joined in one list.
        var grids = xGrids.Count > 0 && yGrids.Count > 0
            ? Names(yGrids) + " × " + Names(xGrids)
            : Names(picked);

        return $"กริด {grids} · {plan.Points.Count} จุด";
    }

    /// <summary>
    /// องค์อาคารที่จะถูกสร้าง เทียบกับที่เลือกอยู่แล้ว
    /// (← <c>_quick_added</c>)
    /// <para>
    /// เลือกจากแผนที่รับกริด มิฉะนั้นเทียบอะไรก็จะถือว่า "เพิ่ม" หมด
    /// เพราะแผนของ Quick ถูกสร้างใหม่จากลูกบิด
    /// </para>
    /// </summary>
    public static IReadOnlyList<QsMember> Added(QsPlan picked, QsPlan with)
    {
        // Keys go into a set, so duplicate keys in the picked plan collapse and each lookup is a
        // hash check.
        var keys = picked.Members.Select(m => m.Key).ToHashSet();
        return with.Members.Where(m => !keys.Contains(m.Key)).ToList();
    }

    /// <summary>
    /// ข้อความสีเขียว "+ ฐาน 5 · คาน 3" (← <c>_quick_cover_html</c>)
    /// ส่วนจุดที่ข้ามเพราะทับที่เดิม <see cref="QsMember.Skipped"/>
    /// <b>ไม่นับเป็น</b> "+" — Python จะนับ จะทำให้บอกให้สร้าง
    /// ในขณะที่ตัวคำนวณถือว่าข้ามไป
    /// </summary>
    public static string Adds(QsPlan picked, QsPlan with)
    {
        // Skipped members are removed here, so they are never counted as additions.
        var added = Added(picked, with)
            .Where(m => !m.Skipped)
            .ToList();
        // No additions gives an empty string rather than a bare "+".
        if (added.Count == 0) return "";

        // Only the three listed kinds are counted, in this fixed order, and kinds with zero are
        // left out. For example, 5 footings, 0 columns and 3 beams give "+ ฐานราก 5 · คาน 3".
        var parts = new[]
        {
            (QsKind.Footing, Label: "ฐานราก"),
            (QsKind.Column,  Label: "เสา"),
            (QsKind.Beam,    Label: "คาน"),
        }
        .Select(k => (Label: k.Label, Count: added.Count(m => m.Kind == k.Item1)))
        .Where(p => p.Count > 0)
        .Select(p => $"{p.Label} {p.Count}");

        return "+ " + string.Join(" · ", parts);
    }

    /// <summary>
    /// ระดับในรูปเมตร เช่น "+3.600" · "−2.000" (← <c>_quick_elev_text</c>)
    /// </summary>
    public static string Height(QsLevel level)
    {
        // The millimetre value is rounded to a whole millimetre before scaling, so 3600.4 becomes
        // 3.6 and is printed as "+3.600". Math.Round rounds midpoints to even.
        var v = Math.Round(level.ElevationMm) / 1000.0;
        // After rounding, only 0 mm falls below the threshold, so a value like 0.4 mm prints
        // "±0.000" with no sign.
        if (Math.Abs(v) < 0.0005) return "±0.000";
        var sign = v > 0 ? "+" : "-";
        return sign + Math.Abs(v).ToString("0.000",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ยกฐานฝั่งล่าง: ระดับต่ำสุดของทุกชั้น ลบระดับต่ำสุดของชั้นที่เลือก
    /// (← <c>_quick_base_on_lowest</c>)
    /// </summary>
    public static double BaseOnLowest(
        IReadOnlyList<QsLevel> levels,
        IEnumerable<QsLevelChoice> choices)
    {
        // With no levels there is no lowest elevation, so the offset is 0.
        if (levels.Count == 0) return 0;

        var min = levels.Min(l => l.ElevationMm);
        // Choices that are on but whose LevelId matches no level come back null from
        // FirstOrDefault and are dropped by OfType.
        var others = choices
            .Where(c => c.On)
            .Select(c => levels.FirstOrDefault(l => l.Id == c.LevelId))
            .OfType<QsLevel>()
            .ToList();
        // If no chosen level matches, the result is also 0.
        if (others.Count == 0) return 0;

        // The overall minimum can never be above the chosen minimum, so the result is 0 or
        // negative. For example, with levels at -2000, 0 and 3600 and only 0 and 3600 chosen, the
        // result is -2000 - 0 = -2000.
        return min - others.Min(l => l.ElevationMm);
    }
}
