using System;

namespace Obtalix.Core.Information;

/// <summary>
/// สี่เหลี่ยมในพิกัดจอ — ขอบซ้าย บน ขวา ล่าง
/// </summary>
public readonly record struct ScreenRect(double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;
    public double Height => Bottom - Top;
}

public static class TagPlacement
{
    /// <summary>ระยะจาก element ถึงขอบการ์ด</summary>
    public const double Gap = 24;

    /// <summary>ระยะจากขอบการ์ดถึงขอบ viewport</summary>
    public const double Margin = 8;

    /// <summary>
    /// ตำแหน่งซ้ายบน — วางขวาของ element ถ้าพอดี ไม่งั้นซ้าย ไม่งั้นชิดขวาของ
    /// viewport <paramref name="area"/>
    ///
    /// แนวตั้ง: ยกขึ้นจากขอบบนของ element แล้วบีบให้อยู่ใน <paramref name="area"/>
    /// </summary>
    public static (double X, double Y) Place(
        ScreenRect element, double width, double height, ScreenRect area)
    {
        double x;
        // Example: element.Right 500, width 200, area.Right 800 gives 500+24+200=724 ≤ 792, so
        // x=524.
        if (element.Right + Gap + width <= area.Right - Margin)
        {
            x = element.Right + Gap;
        }
        else if (element.Left - Gap - width >= area.Left + Margin)
        {
            x = element.Left - Gap - width;
        }
        else
        {
            // Fallback pins the card to the right edge even if it overlaps the element.
            x = area.Right - width - Margin;
        }

        // เริ่มเหนือขอบบนของ element แล้วบีบไม่ให้พ้นขอบล่างหรือขอบบนของ area
        var y = element.Top - 40;
        // Bottom clamp runs before top clamp, so when the card is taller than the area the top
        // margin wins.
        y = Math.Min(y, area.Bottom - height - Margin);
        y = Math.Max(y, area.Top + Margin);

        // Keeps the left edge inside the area when the card is wider than the space the fallback
        // allows.
        return (Math.Max(x, area.Left + Margin), y);
    }
}
