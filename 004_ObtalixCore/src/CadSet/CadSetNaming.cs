/*
 * Builds names in C# before AutoCAD runs. OutputFileName finds a .dwg file name that does not
 * collide with existing files. LayoutNames turns sheet numbers into layout names that are cleaned,
 * at most 255 characters and unique. Both compare names case-insensitively and add " (2)", " (3)"
 * and so on until a name is free.
 */
using Obtalix.Core.Export;

namespace Obtalix.Core.CadSet;

/// <summary>
/// เตรียมชื่อไฟล์และชื่อ layout ก่อนเข้า AutoCAD — ทำฝั่ง C#
/// ไม่ต้องมี AutoCAD.
/// </summary>
public static class CadSetNaming
{
    /// <summary>นามสกุลไฟล์ AutoCAD นำหน้าด้วย <c>.</c>.</summary>
    public const string Extension = ".dwg";

    /// <summary>ความยาว layout สูงสุด.</summary>
    private const int LayoutMaxLength = 255;

    /// <summary>
    /// ชื่อไฟล์ <c>.dwg</c> ที่ยังไม่ชนใน <paramref name="existingFileNames"/>
    /// (เทียบไม่สนตัวเล็ก-ใหญ่).
    /// ชนแล้วต่อ <c>(2)</c> <c>(3)</c> ….
    /// รับ <paramref name="baseName"/> มี/ไม่มีนามสกุลก็ได้.
    /// </summary>
    public static string OutputFileName(string baseName, IEnumerable<string> existingFileNames)
    {
        ArgumentNullException.ThrowIfNull(existingFileNames);

        // A null base name is treated as empty and ends in the ArgumentException below.
        var stem = baseName ?? string.Empty;
        if (stem.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            // Stripping the extension here keeps "Plan.dwg" from becoming "Plan.dwg.dwg";
            // "Plan.dwg" and "Plan" both yield "Plan.dwg".
            stem = stem[..^Extension.Length];
        }

        stem = ExportNaming.Sanitize(stem);
        if (stem.Length == 0)
        {
            throw new ArgumentException("ชื่อไฟล์ว่างอยู่ — ใส่ชื่อก่อนส่งออก", nameof(baseName));
        }

        var existing = new HashSet<string>(existingFileNames, StringComparer.OrdinalIgnoreCase);
        var name = stem + Extension;
        // For example, with "Plan.dwg" and "plan (2).dwg" already present, the loop tries "Plan
        // (2).dwg", which collides regardless of case, and returns "Plan (3).dwg".
        for (var copy = 2; existing.Contains(name); copy++)
        {
            name = $"{stem} ({copy}){Extension}";
        }

        return name;
    }

    /// <summary>
    /// ชื่อ layout ของแต่ละแผ่น ตามลำดับเดิม ล้างให้ใช้เป็นชื่อ layout
    /// ได้ (ห้าม <c>&lt; &gt; / \ " : ; ? * | , = `</c> และตัวควบคุม)
    /// ยาวไม่เกิน 255 ซ้ำกันเติม <c>(2)</c> <c>(3)</c> ….
    /// </summary>
    public static IReadOnlyList<string> LayoutNames(IReadOnlyList<string> sheetNumbers)
    {
        ArgumentNullException.ThrowIfNull(sheetNumbers);

        // One set is shared across all sheets, so each new name is checked against every earlier
        // name, ignoring case.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(sheetNumbers.Count);
        for (var i = 0; i < sheetNumbers.Count; i++)
        {
            var clean = CleanLayout(sheetNumbers[i]);
            if (clean.Length == 0)
            {
                // ไม่มีหมายเลข — ใช้ลำดับแผ่นแทน
                clean = $"ชีต {i + 1}";
            }

            var name = clean;
            // Add returns false for a taken name. For example, the sheet numbers ["A1", "a1",
            // "A1"] become "A1", "a1 (2)" and "A1 (3)", because "A1 (2)" clashes with "a1 (2)".
            for (var copy = 2; !taken.Add(name); copy++)
            {
                name = $"{clean} ({copy})";
            }

            result.Add(name);
        }

        return result;
    }

    private static readonly HashSet<char> LayoutInvalid = new()
    {
        '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`',
    };

    private static string CleanLayout(string number)
    {
        if (string.IsNullOrWhiteSpace(number))
        {
            return string.Empty;
        }

        // Each forbidden or control character becomes '_', so "A/1" becomes "A_1".
        var cleaned = new string(
            number.Trim()
                .Select(c => LayoutInvalid.Contains(c) || char.IsControl(c) ? '_' : c)
                .ToArray());
        // The length cap applies after replacement and before any " (n)" suffix is added.
        return cleaned.Length > LayoutMaxLength ? cleaned[..LayoutMaxLength] : cleaned;
    }
}
