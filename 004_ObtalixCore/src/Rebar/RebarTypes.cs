/*
 * Defines the shared vocabulary for rebar modelling and drawing: enums naming choices such as bar
 * sets, layout and spacing rules, tie modes, lap kinds and drawing parts, plus two static classes
 * of zone labels held as strings. None of these types carries state or behaviour; other code
 * selects a member or compares a label.
 */
namespace Obtalix.Core.Rebar;

/// <summary>
/// Members have no explicit values, so each takes its position from zero; inserting or reordering
/// members shifts the numbers of every later member and changes the result of any integer cast.
/// </summary>
public enum BdPart
{
    Elevation,
    Sections,
    Iso,
    Shape,
    Schedule,
    Other
}

public enum BmKind
{
    Single,
    Continuous,
    Cantilever
}

public enum BmLapKind
{
    Straight,
    Cranked
}

public enum BmLd
{
    D40,
    Quarter,
    Fixed
}

public enum BmLenKind
{
    TwoH,
    Fraction,
    Fixed
}

public enum BmRoot
{
    Column,
    Beam,
    Midspan
}

public enum BmSet
{
    Top,
    Bottom,
    TopExtra,
    BottomExtra,
    Ties,
    SpecialTies
}

public enum BmTieMode
{
    Uniform,
    Zoned
}

public enum BmTiePattern
{
    Single,
    Double
}

public enum BmTopRoot
{
    Bend,
    Into
}

/// <summary>
/// Zones are string constants rather than an enum, so matching them relies on exact text equality;
/// the Middle constant here holds the same text as CrZones.Middle, so a plain string comparison
/// cannot tell the two apart.
/// </summary>
public static class BmZones
{
    public const string Left = "ปลายซ้าย";
    public const string Middle = "กลาง";
    public const string Right = "ปลายขวา";
}

public enum CdPart
{
    Elevation,
    Sections,
    Iso,
    Schedule
}

public enum CrDowelLeg
{
    Straight,
    Diagonal,
    Tangent
}

public enum CrEnd
{
    Cover,
    Lap,
    Bend
}

public enum CrLapKind
{
    Straight,
    Cranked,
    Coupler
}

public enum CrSet
{
    Main,
    Ties,
    Cross,
    Dowels
}

public enum CrShape
{
    Rect,
    Round
}

public enum CrSpliceMode
{
    Continuous,
    AtFloor,
    MidSpan
}

public enum CrTieMode
{
    Uniform,
    Zoned
}

public enum CrTiePattern
{
    Single,
    TwoTies,
    Diamond
}

public static class CrZones
{
    public const string Bottom = "ล่าง";
    public const string Middle = "กลาง";
    public const string Top = "บน";
    public const string All = "ตลอด";
    public const string Footing = "ฐาน";
}

public enum CutGoal
{
    FewestBars,
    LeastScrap,
    OffcutsFirst
}

/// <summary>
/// Fits is member zero, so default(FdFitState) and any unassigned field of this type read as Fits.
/// </summary>
public enum FdFitState
{
    Fits,
    Full,
    Over
}

/// <summary>
/// UpToDate is member zero, so an unassigned FdStatus reads as UpToDate, not Unknown.
/// </summary>
public enum FdStatus
{
    UpToDate,
    BarsChanged,
    AnchorGone,
    Unknown
}

public enum FoEnd
{
    ToFace,
    Leg,
    Straight
}

public enum FoKind
{
    Rectangular,
    Triangular
}

public enum FoPattern
{
    Parallel,
    Fan
}

public enum FrDir
{
    Short,
    Long
}

public enum FrInk
{
    Concrete,
    Bar,
    Hidden,
    Thin
}

public enum FrLayout
{
    MaximumSpacing,
    Single,
    FixedNumber,
    NumberWithSpacing,
    MinimumClearSpacing
}

public enum FrSet
{
    Bottom,
    Top,
    Tie,
    Dowel,
    Longitudinal,
    TransverseCorner
}

public enum FrSheetPart
{
    Plan,
    Section,
    Shape,
    Iso,
    CutList,
    LongSection
}

public enum FtAlong
{
    Short,
    Long,
    PileLine,
    AcrossPileLine,
    Edge1,
    Edge2,
    Edge3
}

public enum FtKind
{
    Mesh,
    Parallel,
    Fan,
    Ring
}

public enum FtLegs
{
    None,
    TopCover
}

public enum FtPlan
{
    Rectangle,
    Triangle
}

public enum FtRule
{
    MaximumSpacing,
    FixedNumber,
    Single
}

public enum FtSpan
{
    CoverToCover,
    AboveBottomBars
}

public enum SbEdge
{
    Beam,
    Free
}

public enum SbKind
{
    OnBeams,
    OnGround,
    Topping,
    Cantilever
}

/// <summary>
/// Middle is member zero, so an unassigned SbLevel means Middle rather than Top or Bottom.
/// </summary>
public enum SbLevel
{
    Middle,
    Top,
    Bottom
}

public enum SdPart
{
    Plan,
    Section,
    Schedule
}

public enum StFoldShape
{
    Zigzag,
    Links
}

public enum StKind
{
    Straight,
    Landing,
    Stepped
}

public enum StStepShape
{
    Crossed,
    Continuous
}

/// <summary>
/// None is member zero, so an unassigned StSupport reads as None.
/// </summary>
public enum StSupport
{
    None,
    Floor,
    Beam,
    Landing,
    Ground
}

public enum TdPart
{
    Sections,
    Plan,
    Schedule
}
