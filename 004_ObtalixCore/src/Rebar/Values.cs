namespace Obtalix.Core.Rebar;

/// <param name="Shape">Rect/Round</param>
/// <param name="B">Rect -> width, Round = diameter</param>
/// <param name="H">Rect -> depth Round's not used</param>
/// <param name="Height">(m) Distance from floor to the bottom </param>
/// <param name="CoverSide">side cover(mm)</param>
/// <param name="CoverTop">top cover(mm)</param>
/// <param name="CoverBottom">bottom cover (mm)  (measured to buttom of main bar)</param>
public sealed record CrColumn
(
    CrShape Shape,
    double B, double H,
    double Height,
    double CoverSide,
    double CoverTop,
    double CoverBottom
)
{
    /// <summary>
    /// Smallest cross-section dimension of the column. For Round only B, the diameter, is read, so
    /// whatever H holds is ignored. For Rect it is the smaller of width and depth, e.g. B = 300, H
    /// = 500 gives 300, and a square 400 x 400 gives 400. No unit conversion or cover deduction is
    /// applied, so the result is in whatever unit B and H carry.
    /// </summary>
    public double Least => Shape == CrShape.Round ? B : Math.Min(B, H);
}

/// <summary>
/// A rebar group's place in the column's vertical body.
/// Stacked when Above is not null or Below is true.
/// </summary>
/// <param name="Below">Starts at the floor, clear of base setting-out bars.</param>
/// <param name="Above">Centerline Y beneath the group above, so main bars match up.</param>
/// <param name="StackTop">Assembly top centerline Y, used to continue the stirrup stack.</param>
public sealed record CrPlace(bool Below, double? Above, double StackTop, double? Footing = null)
{
    /// <summary>Free-standing column: fills the whole body.</summary>
    public static CrPlace Alone(CrColumn c) => new(false, null, c.Height);
}

/// <summary>A column's vertical main bars.</summary>
/// <param name="Bar">Main bar size</param>
/// <param name="Nb">Main bars across the width</param>
/// <param name="Nh">Main bars across the depth</param>
/// <param name="Count">Main bar count</param>
/// <param name="Shape">Straight/L</param>
/// <param name="Top">Top end: Lap/Mech/Weld, single-sided</param>
/// <param name="TopD">Top splice length</param>
/// <param name="Bottom">Bottom end: Lap/Mech/Weld, double-sided</param>
/// <param name="BottomD">Bottom splice length / weld length</param>
/// <param name="BottomDepth">Bottom splice/Lap(u-factor considered)= 15Db heat formed/ straight = 50Db </param>
public sealed record CrMain
(
    FtBar Bar,
    int Nb, int Nh, int Count,
    string Shape,
    CrEnd Top, double TopD,
    CrEnd Bottom, double BottomD,
    double BottomDepth = 500
);

/// <summary>One tie boundary: how far from a column end, spaced how, and with what bar.</summary>
/// <param name="Length">Length from fixed column end (split) or from pattern boundaryt (Single)</param>
/// <param name="Pattern">Spacing direction from the level</param>
public sealed record CrTieZone(double Length, double Spacing, CrTiePattern Pattern, FtBar Bar);

/// <summary>
/// Ties, either one schedule or three per-section schedules (Top/Middle/Bottom).
/// Divider positions are expressed as distance from the floor (bottom of foundation)
/// </summary>
/// <param name="Shape">"single" or "divede"</param>
public sealed record CrTies
(
    string Shape,
    string Hook,
    CrTieMode Mode,
    CrTieZone All,
    CrTieZone Top,
    CrTieZone Middle,
    CrTieZone Bottom
    )
{
    /// <summary>
    /// Section's own values, falling back to the whole-column One for other sections.
    /// "ฐาน" is the foundation = bottom section when sectioned, whole column when not.
    /// </summary>
    public CrTieZone Of(string zone) => zone switch
    {
        "ล่าง" => Bottom,
        "กลาง" => Middle,
        "บน" => Top,
        "ฐาน" => Mode == CrTieMode.Uniform ? All : Bottom,
        _ => All
    };

    /// <summary>Tie bar for the column's outer loop: the biggest across the whole height.</summary>
    public FtBar Outer => Mode == CrTieMode.Uniform
        ? All.Bar
        : new[] { Bottom, Middle, Top }.MaxBy(z => z.Bar.D)!.Bar;
}
