namespace Obtalix.Core.Rebar;

/// <summary>จุดบนรูปตัดบันได พิกัด <c>U</c>, <c>Z</c></summary>
public readonly record struct StPt(double U, double Z);

/// <summary>ปลายบันได</summary>
public sealed record StEnd(
    StSupport Support,
    double Thickness = 150, double Extent = 0, double At = 0, double Width = 0)
{
    /// <summary>
    /// ปลายเป็นคานและรู้ความกว้าง (<see cref="Width"/> &gt; 0)
    /// </summary>
    public bool Placed => Support == StSupport.Beam && Width > 0;

    /// <summary>
    /// Stored as given; nothing here derives it from the other values.
    /// </summary>
    public double UnderBeam { get; init; }

    /// <summary>ช่วงภายในความกว้างปลาย หักระยะหุ้มสองข้าง</summary>
    public (double Lo, double Hi) Inside(double cover)
        => (At - Width / 2 + cover, At + Width / 2 - cover);
}

/// <summary>
/// ช่วงบันไดหนึ่งช่วง
/// </summary>
/// <param name="Rise">ความสูงลูกตั้ง mm</param>
/// <param name="Going">ความยาวลูกนอน mm</param>
/// <param name="Waist">ความหนาท้องบันได mm</param>
public sealed record StFlight(
    int No,
    double Rise,
    double Going,
    int Risers,
    double Waist,
    double Width,
    bool Stepped,
    StEnd Bottom,
    StEnd Top,
    double? Seat = null)
{
    /// <summary>
    /// <see cref="Seat"/> เมื่อไม่เป็นขั้น ปลายล่างไม่ใช่ลาน และเกิน -Waist/Cos + 1 มิฉะนั้น null
    /// </summary>
    public double? Flat => !Stepped && Bottom.Support != StSupport.Landing
        && Seat is double s && s > -Waist / Cos + 1 ? s : null;

    /// <summary>ความสูง</summary>
    public double Height => Rise * Risers;

    /// <summary>ความยาวราบ</summary>
    public double Run => Going * Math.Max(0, Risers - 1);

    /// <summary>ลาดเทียบราบ</summary>
    public double Slope => Rise / Math.Max(1e-6, Going);

    /// <summary>โคไซน์ของมุมลาด</summary>
    public double Cos => Going / Math.Sqrt(Rise * Rise + Going * Going);
}
