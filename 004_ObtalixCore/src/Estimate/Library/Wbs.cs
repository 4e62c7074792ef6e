/*
 * Validates, ranks and edits eight-digit WBS codes, where each two-digit pair is one level and a
 * code's level is its last pair that is not 00. Parent, Prefix, IsUnder and NextChild all rest on
 * that rule, and Problem checks a heading against the existing list.
 */
using System.Globalization;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// หมวดงาน WBS — 4 ระดับ ระดับละ 2 หลัก รวม 8 หลัก
/// </summary>
public sealed record WbsCode(string Code, string Name, string Unit, string Color, bool Active = true)
{
    /// <summary>ระดับ 1-4 ของรหัส — 0 ถ้ารหัสไม่ถูกต้อง</summary>
    public int Level => Wbs.Level(Code);
}

/// <summary>แถวหนึ่งบนต้นไม้หมวดงาน</summary>
public sealed record WbsRow(WbsCode Item, int Depth, bool HasChildren, bool Expanded);

public static class Wbs
{
    public static bool IsValid(string? code) => code is { Length: 8 } && code.All(char.IsAsciiDigit);

    /// <summary>ระดับจากคู่หลักท้ายที่เป็น 00 — รหัสไม่ถูกต้องได้ 0</summary>
    public static int Level(string? code)
    {
        if (!IsValid(code)) return 0;
        // Checks pairs from the fourth back to the second: 37070000 gives 2, 37010501 gives 4, a
        // gap like 37000500 still gives 3, and 00000000 gives 1.
        for (var l = 4; l >= 2; l--) if (code![((l - 1) * 2)..(l * 2)] is not "00") return l;
        return 1;
    }

    /// <summary>รหัสแม่ของรหัสหมวดโครง WBS</summary>
    public static string? Parent(string code)
    {
        var level = Level(code);
        // Keeps the pairs above the code's level and pads with zeros, so 37010501 becomes
        // 37010500; level-1 or invalid codes get null.
        return level <= 1 ? null : code[..((level - 1) * 2)].PadRight(8, '0');
    }

    /// <summary>คำนำหน้าที่ใช้ตีเป็น<em>ช่วง</em>: 37000000 → "37", 37070000 → "3707", 37010501 → "37010501"</summary>
    public static string Prefix(string code) => code[..(Math.Max(1, Level(code)) * 2)];

    /// <summary>
    /// ค้นหาหัวเรื่อง — ยุบจุด/วรรคทิ้งก่อน รหัสที่พิมพ์มาเป็น "37 03 05 81" จึงเทียบได้
    /// </summary>
    public static bool Matches(WbsCode heading, string query)
    {
        // Drops whitespace and dots and lowercases, so query 37.03 matches codes beginning 3703;
        // an empty query matches every heading.
        static string Squash(string text) =>
            new string(text.Where(c => !char.IsWhiteSpace(c) && c != '.').ToArray()).ToLowerInvariant();
        var q = Squash(query);
        return q.Length == 0 || heading.Code.StartsWith(q, StringComparison.Ordinal)
                             || Squash(heading.Name).Contains(q, StringComparison.Ordinal);
    }

    public static string Dotted(string code) => IsValid(code)
        ? $"{code[..2]} · {code[2..4]} · {code[4..6]} · {code[6..]}"
        : code;

    /// <summary>รหัสอยู่ใต้ <paramref name="ancestor"/> หรือเป็นรหัสเดียวกัน</summary>
    public static bool IsUnder(string code, string ancestor) =>
        IsValid(code) && IsValid(ancestor) && code.StartsWith(Prefix(ancestor), StringComparison.Ordinal)
        && Level(code) >= Level(ancestor);

    /// <summary>รหัสลูกแรกที่ยังว่างใต้ <paramref name="parent"/> — null ถ้าครบ 99 หรือแม่เป็นระดับ 4</summary>
    public static string? NextChild(string? parent, IEnumerable<string> existing)
    {
        var used = existing.ToHashSet(StringComparer.Ordinal);
        var level = parent is null ? 0 : Level(parent);
        if (level >= 4) return null;
        var prefix = parent is null ? string.Empty : parent[..(level * 2)];
        // Children start at 01 because pair 00 would repeat the parent, so for 37070000 the tries
        // are 37070100, 37070200 and on; top level starts at 00.
        for (var n = parent is null ? 0 : 1; n <= 99; n++)
        {
            var code = (prefix + n.ToString("00", CultureInfo.InvariantCulture)).PadRight(8, '0');
            if (!used.Contains(code)) return code;
        }
        return null;
    }

    public static string? Problem(string code, string name, IReadOnlyCollection<WbsCode> all, string? editing)
    {
        if (!IsValid(code)) return "รหัสต้องเป็นตัวเลข 8 หลัก";
        if (string.IsNullOrWhiteSpace(name)) return "ใส่ชื่อหมวด";
        // The first failing check wins; the code being edited is not its own duplicate, and
        // level-1 codes need no parent.
        if (!string.Equals(code, editing, StringComparison.Ordinal) && all.Any(w => w.Code == code))
            return "รหัส " + code + " มีอยู่แล้ว";
        var parent = Parent(code);
        return parent is not null && all.All(w => w.Code != parent) ? "ยังไม่มีหมวดแม่ " + parent : null;
    }
}
