using System.Globalization;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Views;

/// <summary>ขอบเขตการตัด — ระหว่างชั้นที่เราอยู่กับชั้นถัดไป</summary>
public sealed record CutRange(double Bottom, double Top, string Label)
{
    public double Height => Top - Bottom;
}

/// <summary>
/// Cut Range ของ 3D View ตามชั้น — ตัดจากชั้นนั้นถึงชั้นถัดไป บวกระยะ L / U
/// </summary>
public static class View3DCut
{
    public const double FallbackHeight = 3.0;   // ไม่มีชั้นถัดและยอดโมเดล = สูง 3 ม. (ป้าย +3.00 ม.)
    public const double Thinnest = 0.1;         // ความหนาต่ำสุดของช่วงตัด
    private const double Tolerance = 0.0001;    // ระดับต่าง < นี้ = ชั้นเดียวกัน

    /// <summary>ช่วงตัดของชั้นหนึ่ง — bottomOffset/topOffset คือ L / U</summary>
    public static CutRange Range(IReadOnlyList<CutLevel> levels, CutLevel level,
                                 double? modelTop, double bottomOffset, double topOffset)
    {
        var next = Next(levels, level);
        double top;
        string label;
        if (next is not null)
        {
            top = next.Elevation;
            label = next.Name;
        }
        else if (modelTop is { } mt && mt > level.Elevation + Thinnest)
        {
            top = mt;                // ชั้นบนสุด = ถึงยอดโมเดล
            label = "ยอดโมเดล";
        }
        else
        {
            top = level.Elevation + FallbackHeight;
            label = "+" + FallbackHeight.ToString("0.00",
                CultureInfo.InvariantCulture) + " ม.";
        }

        var bottom = level.Elevation + bottomOffset;     // L 0 = ที่ชั้นนั้น
        top += topOffset;                                // U = ระยะเพิ่มจากขอบบน
        // Keeps the range at least Thinnest thick. Example: floor 0, L 2, next floor 3, U -1.5
        // gives bottom 2, top 1.5, raised to 2.1.
        if (top < bottom + Thinnest) top = bottom + Thinnest;
        return new CutRange(Math.Round(bottom, 6), Math.Round(top, 6),
            level.Name + " → " + label);
    }

    /// <summary>
    /// ชั้นถัดไป — ถ้ามีระดับที่เป็น "ชั้น" ใช้แค่ชั้น
    /// ระดับที่ไม่ใช่ชั้นไม่นับเป็น "ชั้นถัดไป"
    /// ชั้นบนสุด = null
    /// </summary>
    public static CutLevel? Next(IReadOnlyList<CutLevel> levels, CutLevel level)
    {
        // When any level is marked as a story, non-story levels are ignored entirely; only when
        // none are stories does every level count.
        var pool = levels.Any(l => l.IsStory) ? levels.Where(l => l.IsStory) : levels;
        // Levels within Tolerance of this one count as the same floor. MinBy on an empty pool
        // gives null, which marks the top floor.
        return pool.Where(l => l.Elevation > level.Elevation + Tolerance)
                   .MinBy(l => l.Elevation);
    }

    /// <summary>
    /// ชื่อ View 3D ต่อชั้น — 3D_ชั้น - ลำดับสามหลัก
    /// </summary>
    public static string ViewName(string level, IEnumerable<string> existing)
    {
        var stem = "3D_" + Clean(level) + " - ";
        // Suffixes that fail to parse count as 0. NumberStyles.None rejects signs and spaces.
        // Example: "3D_L1 - 007" existing gives "3D_L1 - 008"; no match gives "001".
        var n = existing
            .Where(n => n.StartsWith(stem, StringComparison.OrdinalIgnoreCase))
            .Select(n => int.TryParse(n[stem.Length..], NumberStyles.None,
                CultureInfo.InvariantCulture, out var i) ? i : 0)
            .DefaultIfEmpty(0).Max();
        // Above 999 the number simply grows past three digits.
        return stem + (n + 1).ToString("000", CultureInfo.InvariantCulture);
    }

    // อักขระที่ Revit ห้ามใน View Name
    private static string Clean(string name) =>
        Regex.Replace(Regex.Replace(name, @"[\\:{}\[\]|;<>?`~]", ""), @"\s+", " ").Trim();
}
