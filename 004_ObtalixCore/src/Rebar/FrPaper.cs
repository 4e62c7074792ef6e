namespace Obtalix.Core.Rebar;

/// <summary>
/// หนึ่งตัว<b>กระดาษ</b>ของแคตตาล็อกกระดาษ — <b>ข้อมูลล้วน ไม่มี WinForms</b>
/// </summary>
public sealed record FrPaper(
    string Size,
    double WidthMm,
    double HeightMm
)
{
    /// <summary>
    /// ชื่อตระกูลของกระดาษ — <c>Paper A4(กระดาษ A4)</c>
    /// </summary>
    public string Family => $"Paper {Size}(กระดาษ {Size})";
}

/// <summary>
/// หนึ่ง<b>ตำแหน่ง</b>บนหน้า — มุมกับขนาดของช่อง
/// </summary>
/// <param name="X">ตำแหน่งแนวนอน</param>
/// <param name="Y">ตำแหน่งแนวตั้ง</param>
/// <param name="W">ความกว้าง</param>
/// <param name="H">ความสูง</param>
public readonly record struct FrSlot(double X, double Y, double W, double H);
