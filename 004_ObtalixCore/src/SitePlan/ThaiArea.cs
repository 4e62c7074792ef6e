using System.Globalization;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// A land area in the deed's units: rai, ngan and square wa (1 rai = 4 ngan = 400 square wa =
/// 1,600 m²), the wa kept in tenths as the deed writes it.
/// </summary>
public readonly record struct ThaiArea(int Rai, int Ngan, int WaTenths)
{
    public const double SquareMetresPerWa = 4, SquareMetresPerNgan = 400, SquareMetresPerRai = 1600;

    public double SquareMetres => Rai * SquareMetresPerRai + Ngan * SquareMetresPerNgan + WaTenths / 10.0 * SquareMetresPerWa;

    /// <summary>The area in whole rai and ngan and the rest in tenths of a wa, rounded to the nearest tenth.</summary>
    public static ThaiArea FromSquareMetres(double squareMetres)
    {
        var tenths = (long)Math.Round(Math.Max(0, squareMetres) / SquareMetresPerWa * 10);
        var rai = tenths / 4000;
        var ngan = tenths % 4000 / 1000;
        return new ThaiArea((int)rai, (int)ngan, (int)(tenths % 1000));
    }

    /// <summary>
    /// Reads the three boxes; a blank box counts as 0. Fails, with the reason, on a value that is
    /// not a number, is negative, or is all zero.
    /// </summary>
    public static bool TryParse(string rai, string ngan, string wa, out ThaiArea area, out string error)
    {
        area = default;
        if (!Read(rai, out var r) || !Read(ngan, out var n) || !Read(wa, out var w))
        {
            error = "เนื้อที่ต้องเป็นตัวเลข (ไร่ งาน ตร.วา)";
            return false;
        }
        if (r < 0 || n < 0 || w < 0)
        {
            error = "เนื้อที่ต้องไม่ติดลบ";
            return false;
        }
        area = FromSquareMetres(r * SquareMetresPerRai + n * SquareMetresPerNgan + w * SquareMetresPerWa);
        if (area.SquareMetres <= 0)
        {
            error = "ใส่เนื้อที่ตามโฉนดก่อน";
            return false;
        }
        error = string.Empty;
        return true;

        static bool Read(string text, out double value)
        {
            value = 0;
            return string.IsNullOrWhiteSpace(text)
                || double.TryParse(text.Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
