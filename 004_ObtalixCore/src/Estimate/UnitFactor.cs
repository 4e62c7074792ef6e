/*
 * Works out how many line units one priced unit holds, then how many priced units to buy. Guess
 * returns 1 when the cost unit normalizes to the line unit. Otherwise, for kg, m, m² or m³, it
 * reads a positive number written before a slash in the cost name.
 */
using System.Text.RegularExpressions;

namespace Obtalix.Core.Estimate;

/// <summary>
/// ชื่อราคาที่ Excel เขียนน้ำหนักหรือความยาวต่อหน่วยไว้ แปลงอย่างอื่นไม่ได้ จึงตีความที่ชื่อได้
/// </summary>
public static class UnitFactor
{
    public static decimal? Guess(string lineUnit, string costUnit, string costName)
    {
        // lineUnit must already be in normalized form, because it is compared with Normalize's
        // output.
        if (Units.Normalize(costUnit) == lineUnit) return 1;
        // ชื่อเป็นภาษาไทย ไม่หุ้ม \b ไว้ เพราะภาษาไม่มีคั่น regex คิดเป็นคำ
        string? rule = lineUnit switch
        {
            "kg" => @"([0-9]+(?:\.[0-9]+)?)\s*(?:กก\.?|kg)\s*/",
            "m" => @"ยาว\s*([0-9]+(?:\.[0-9]+)?)\s*(?:ม\.|m)\s*/",
            "m²" => @"([0-9]+(?:\.[0-9]+)?)\s*(?:ตร\.ม\.?|m2|m²)\s*/",
            "m³" => @"([0-9]+(?:\.[0-9]+)?)\s*(?:ลบ\.ม\.?|m3|m³)\s*/",
            _ => null,
        };
        if (rule is null) return null;
        var match = Regex.Match(costName, rule, RegexOptions.IgnoreCase);
        // For example, line unit kg and cost name "เหล็ก 12 kg/เส้น" give 12. Parsing uses the
        // invariant culture, and no match or a zero value gives null.
        return match.Success && decimal.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) && f > 0
            ? f : null;
    }

    /// <summary>สั่งซื้อเต็มหน่วย เศษเกินขึ้นเป็นหนึ่ง</summary>
    public static decimal SaleQuantity(decimal lineQuantity, decimal factor) =>
        factor == 1 ? lineQuantity : factor <= 0 ? 0 : decimal.Ceiling(lineQuantity / factor);
}
