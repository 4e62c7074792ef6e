using System.Globalization;

namespace Obtalix.Core.SitePlan;

/// <summary>How the site plan's lengths and areas read on screen.</summary>
public static class SitePlanText
{
    /// <summary>A boundary side in metres, two decimals: "12.35 ม.".</summary>
    public static string SideLabel(double metres) => metres.ToString("#,##0.00", CultureInfo.InvariantCulture) + " ม.";

    /// <summary>An area as the deed reads it: "1 ไร่ 2 งาน 35.5 ตร.วา", leaving out zero rai and ngan.</summary>
    public static string AreaOnScreen(double squareMetres)
    {
        var area = ThaiArea.FromSquareMetres(squareMetres);
        var parts = new List<string>();
        if (area.Rai > 0) parts.Add(area.Rai.ToString("N0", CultureInfo.InvariantCulture) + " ไร่");
        if (area.Ngan > 0) parts.Add(area.Ngan.ToString(CultureInfo.InvariantCulture) + " งาน");
        parts.Add((area.WaTenths / 10.0).ToString("0.#", CultureInfo.InvariantCulture) + " ตร.วา");
        return string.Join(" ", parts);
    }

    /// <summary>An area in square metres, two decimals with grouping.</summary>
    public static string SquareMetres(double squareMetres) => squareMetres.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
