/*
 * Builds and checks 17-digit catalog codes made of a MasterFormat code, a 4-digit brand and a
 * 6-digit sequence, and numbers and orders brands. Next and NextBrand both take the highest number
 * present plus one, so gaps are never refilled. Ordered puts the general brand first, then the
 * unknown-maker brand, then the rest by name.
 */
using System.Globalization;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// รหัสสินค้าในแค็ตตาล็อก 17 หลัก = MasterFormat (7) + แบรนด์ (4) + ลำดับ (6)
/// แบรนด์ 0000 คือทั่วไป
/// </summary>
public static class ProductCode
{
    /// <summary>
    /// Also serves NextBrand as the numeric format string, padding brand numbers to four digits:
    /// codes 0000 and 0007 give "0008", no brands give "0001".
    /// </summary>
    public const string GeneralBrand = "0000";

    /// <summary>ชื่อแบรนด์ที่ไม่ระบุผู้ผลิต</summary>
    public const string UnknownBrandName = "ไม่ระบุผู้ผลิต";

    public static bool IsValid(string? code) =>
        code is { Length: 17 } && code.All(char.IsAsciiDigit);

    /// <summary>
    /// Example: "03300530012000042" shows as "03 300 53 · 0012 · 000042".
    /// </summary>
    public static string? Display(string? code) =>
        IsValid(code)
            ? $"{MasterFormat.Display(code![..7])} · {code[7..11]} · {code[11..]}"
            : code;

    /// <summary>หน้าตาที่จะได้ ระหว่างยังกรอกไม่ครบ</summary>
    public static string Preview(string masterFormat, string brand) =>
        $"{MasterFormat.Display(masterFormat)} · {brand} · XXXXXX";

    /// <summary>
    /// ลำดับถัดไป = สูงสุดที่เห็น + 1
    /// ห้ามนับ <c>Count + 1</c> เพราะชุดที่โหลดเพียงบางส่วนจะออกรหัสซ้ำได้ง่าย
    /// </summary>
    public static string Next(string masterFormat, string brand, IEnumerable<string> existing)
    {
        if (!MasterFormat.IsValid(masterFormat))
        {
            throw new ArgumentException("MasterFormat ต้องเป็นตัวเลข 7 หลัก", nameof(masterFormat));
        }

        // Brand must be four ASCII digits; both checks throw ArgumentException before any existing
        // code is read.
        if (brand is not { Length: 4 } || !brand.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("รหัสแบรนด์ต้องเป็นตัวเลข 4 หลัก", nameof(brand));
        }

        // Every valid 17-digit code passed counts, whatever its prefix, so the caller chooses the
        // scope; with codes ending "000041" and "000007" the result ends "000042", and with none
        // it ends "000001".
        var max = existing.Where(IsValid)
            .Select(c => int.Parse(c[11..], CultureInfo.InvariantCulture))
            .DefaultIfEmpty(0)
            .Max();

        return masterFormat + brand + (max + 1).ToString("000000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// แบรนด์ 0000 มาก่อนเสมอ ตามด้วย "ไม่ระบุผู้ผลิต" แล้วค่อยเรียงตามชื่อ
    /// </summary>
    public static IReadOnlyList<Brand> Ordered(IEnumerable<Brand> brands) =>
        brands.OrderBy(b => b.Code == GeneralBrand ? 0 : b.Name == UnknownBrandName ? 1 : 2)
            .ThenBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>รหัสแบรนด์ถัดไป (ต้องไม่ชนรหัสที่มี)</summary>
    public static string NextBrand(IEnumerable<Brand> brands) =>
        (brands.Select(b => int.TryParse(b.Code, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1)
        .ToString(GeneralBrand, CultureInfo.InvariantCulture);
}
