/*
 * Validates, classifies and formats 7-digit MasterFormat codes split as XX|YYY|ZZ, deriving each
 * code's level and parent from its digits alone. IsValid gates Level, and Level in turn drives
 * Parent, Prefix and NextChild, so a malformed string is level 0 with no parent or children.
 * Problem combines these checks before a new category joins a list, and NextChild proposes a free
 * code under a parent.
 */
namespace Obtalix.Core.Estimate.Library;

/// <summary>รหัส CSI MasterFormat ใน 7 หลัก — "หมวดของการก่อสร้าง"</summary>
public sealed record MasterFormatCode(string Code, string Name)
{
    /// <summary>1 = กลุ่มใหญ่ "03" · 2 = งาน "03 30 00" · 3 = งานย่อย "03 30 53"</summary>
    public int Level => MasterFormat.Level(Code);

    public string Display => MasterFormat.Display(Code);
}

/// <summary>ยี่ห้อ/ผู้ผลิต — ใส่แบบเดียว ทุกโปรแกรม ทุกเครื่อง เห็นรหัสเดียวกัน</summary>
public sealed record Brand(string Code, string Name);

/// <summary>
/// รหัส MasterFormat 7 หลัก เรียงเป็นลำดับชั้น XX|YYY|ZZ
/// ZZ≠00 งานย่อย · YYY≠000 งาน · นอกนั้นกลุ่มใหญ่
/// รหัสไม่ใช่แค่ข้อมูล — โครงสร้างของมันคือประเภทของข้อมูล
/// </summary>
public static class MasterFormat
{
    /// <summary>
    /// Only exactly seven ASCII digits pass; null, spaces or non-ASCII digits give false.
    /// </summary>
    public static bool IsValid(string? code) =>
        code is { Length: 7 } && code.All(char.IsAsciiDigit);

    /// <summary>ระดับความละเอียด — ไม่ต้องห้อยระดับแยก รู้จากตัวรหัสเอง</summary>
    public static int Level(string? code) => IsValid(code) switch
    {
        false => 0,
        _ when code![5..] == "00" => code[2..5] == "000" ? 1 : 2,
        _ => 3
    };

    /// <summary>หมวดแม่ · "03 30 53" → "03 30 00" · "03 30 00" → "03 00 00" · กลุ่มใหญ่ไม่มีแม่</summary>
    public static string? Parent(string? code) => Level(code) switch
    {
        2 => code![..2] + "00000",
        3 => code![..5] + "00",
        _ => null
    };

    /// <summary>
    /// คำนำหน้า ใช้ดึงทั้งหมวด · กลุ่มใหญ่ 2 หลัก · งาน 5 หลัก · งานย่อยทั้งรหัส
    /// </summary>
    public static string Prefix(string code) => Level(code) switch
    {
        1 => code[..2],
        2 => code[..5],
        _ => code
    };

    /// <summary>
    /// Splits as XX YYY ZZ, so "0330053" shows as "03 300 53"; an invalid or null code comes back
    /// unchanged.
    /// </summary>
    public static string? Display(string? code) =>
        IsValid(code) ? $"{code![..2]} {code[2..5]} {code[5..]}" : code;

    /// <summary>รหัสขึ้นต้นด้วยคำค้น หรือชื่อมีคำค้น (ไม่สนช่องว่าง จุด และตัวพิมพ์)</summary>
    public static bool Matches(MasterFormatCode category, string query)
    {
        // Drops whitespace and dots and lowercases, so the query "03 30." becomes "0330" and
        // matches code "0330000" by prefix.
        static string Squash(string text) => new string(text.Where(c => !char.IsWhiteSpace(c) && c != '.').ToArray()).ToLowerInvariant();

        var q = Squash(query);
        // An empty query, including one made only of spaces or dots, matches every category.
        return q.Length == 0
            || category.Code.StartsWith(q, StringComparison.Ordinal)
            || Squash(category.Name).Contains(q, StringComparison.Ordinal);
    }

    /// <summary>ลูกคนถัดไปที่ยังว่างจากรหัสที่มีอยู่ · งานย่อยไม่มีลูก</summary>
    public static string? NextChild(string parent, IEnumerable<string> existing)
    {
        var taken = existing.ToHashSet(StringComparer.Ordinal);

        switch (Level(parent))
        {
            case 1:
                // Works step by ten from 010 to 990, and the first unused one wins: under
                // "0300000" with "0301000" taken the answer is "0302000", so gaps are refilled
                // before higher numbers.
                for (var group = 10; group <= 990; group += 10)
                {
                    var candidate = $"{parent[..2]}{group.ToString("000", System.Globalization.CultureInfo.InvariantCulture)}00";
                    if (!taken.Contains(candidate))
                    {
                        return candidate;
                    }
                }

                return null;
            case 2:
                // Sub-works count 01 to 99 after the work's first five digits, so "0330000" first
                // yields "0330001".
                for (var work = 1; work <= 99; work++)
                {
                    var candidate = $"{parent[..5]}{work.ToString("00", System.Globalization.CultureInfo.InvariantCulture)}";
                    if (!taken.Contains(candidate))
                    {
                        return candidate;
                    }
                }

                return null;
            default:
                // A level-3 code or an invalid parent has no children.
                return null;
        }
    }

    /// <summary>เหตุผลที่สร้างหมวดแบบนี้ไม่ได้ (null = ได้)</summary>
    public static string? Problem(string code, string name, IReadOnlyCollection<MasterFormatCode> all)
    {
        // Checks run in this order and only the first failure is reported: format, name, duplicate
        // code, then missing parent.
        if (!IsValid(code))
        {
            return "รหัสหมวดต้องเป็นตัวเลข 7 หลักพอดี";
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return "ใส่ชื่อหมวด";
        }

        var clash = all.FirstOrDefault(m => m.Code == code);
        if (clash is not null)
        {
            return $"รหัส {Display(code)} มีอยู่แล้ว ({clash.Name})";
        }

        // Level-1 codes have no parent and pass this check; any other code needs the code returned
        // by Parent, e.g. "0330000" for "0330053", already in the list.
        var parent = Parent(code);
        if (parent is not null && all.All(m => m.Code != parent))
        {
            return $"ยังไม่มีหมวดแม่ {Display(parent)}";
        }

        return null;
    }
}
