/*
 * Spells a decimal money amount out in Thai words as baht and satang, and defines the records that
 * make up a BOQ report: rows, WBS divisions, outline items and per-product totals. Of rounds and
 * splits the amount, and the recursive Read spells each integer part. A division's money is the
 * sum of its headings' material and labour amounts.
 */
namespace Obtalix.Core.Estimate;

/// <summary>อ่านจำนวนเงินเป็นตัวอักษรไทย (บาท/สตางค์/ถ้วน)</summary>
public static class BahtText
{
    private static readonly string[] Digits = ["ศูนย์","หนึ่ง","สอง","สาม","สี่","ห้า","หก","เจ็ด","แปด","เก้า"];
    private static readonly string[] Places = ["","สิบ","ร้อย","พัน","หมื่น","แสน","ล้าน"];

    public static string Of(decimal amount)
    {
        // The sign is dropped, so a negative amount reads the same as a positive one, and the
        // amount is rounded to two places, so 12.345 becomes 12.35.
        amount = decimal.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var baht = (long)Math.Floor(amount);
        var satang = (int)decimal.Round((amount - baht) * 100, MidpointRounding.AwayFromZero);
        if (satang >= 100) { baht += satang / 100; satang %= 100; }
        if (baht == 0 && satang == 0) return "ศูนย์บาทถ้วน";
        // If there are no baht, only the satang words are written; if there are no satang, the
        // text ends with ถ้วน instead.
        return (baht > 0 ? Read(baht) + "บาท" : string.Empty) + (satang > 0 ? Read(satang) + "สตางค์" : "ถ้วน");
    }

    private static string Read(long n)
    {
        if (n == 0) return string.Empty;
        // Millions recurse, so 2,500,000 becomes Read(2) + ล้าน + Read(500000), and the remainder
        // never needs a place beyond แสน.
        if (n >= 1_000_000) return Read(n / 1_000_000) + "ล้าน" + Read(n % 1_000_000);
        var s = string.Empty;
        var str = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        for (var i = 0; i < str.Length; i++)
        {
            var d = str[i] - '0';
            var place = str.Length - i - 1;
            if (d == 0) continue;
            // In a number with more than one digit, a final 1 reads เอ็ด, so 21 gives ยี่สิบเอ็ด.
            // A tens digit of 2 reads ยี่สิบ, a tens digit of 1 reads just สิบ, and zero digits
            // add nothing.
            if (place == 0 && d == 1 && str.Length > 1) s += "เอ็ด";
            else if (place == 1 && d == 2) s += "ยี่" + Places[place];
            else if (place == 1 && d == 1) s += Places[place];
            else s += Digits[d] + Places[place];
        }
        return s;
    }
}

/// <summary>
/// แถวรายงานสรุป BOQ: รหัส WBS, ชื่อ, ระดับชั้น และยอดเงิน
/// </summary>
public sealed record BoqReportRow(string Wbs, string Name, int Level, LineMoney Money);

/// <summary>
/// หมวดงานตาม WBS ที่รวมหัวข้อย่อย — ยอดเงินคือผลรวมค่าวัสดุและค่าแรงของทุกหัวข้อ
/// </summary>
public sealed record BoqDivision(string Wbs, string Name, IReadOnlyList<BoqHeading> Headings)
{
    /// <summary>
    /// Material and labour are summed separately over the headings, and a division with no headings
    /// gives zeros.
    /// </summary>
    public LineMoney Money => new(Headings.Sum(h => h.Money.Mat), Headings.Sum(h => h.Money.Lab));
}

/// <summary>รายการ outline ของรายงาน: แถวแม่กับหัวข้อ</summary>
public sealed record BoqOutlineItem(BoqReportRow Parent, BoqHeading Heading);

/// <summary>
/// ยอดรวมต่อสินค้า: รหัส, ชื่อ, หน่วย, ปริมาณ และราคาต่อหน่วยค่าวัสดุ/ค่าแรง
/// </summary>
public sealed record BoqProductTotal(
    string Code, string Name, string Unit, decimal Qty, decimal MatRate, decimal LabRate);
