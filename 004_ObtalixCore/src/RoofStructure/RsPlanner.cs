/*
 * Gives the fixed millimetre and radian limits for roof-structure planning, plus small stateless
 * helpers: the height a 65 mm valley gutter sits above the roof, the valley groove width taken
 * from settings, bilingual role labels, and the columns forming the top storey.
 */
namespace Obtalix.Core.RoofStructure;

using Clipper2Lib;

/// <summary>Pure planning math for the roof-structure plan.</summary>
public static partial class RsPlanner
{
    public const double ShortestMm = 100, RingNearMm = 2000, SameMm = 50, ValleyGapMm = 150, TopRowGapMm = 50, GutterWingMinRad = 0.017453292519943295, GutterWingMaxRad = 1.0471975511965976, StoreyMm = 1000, UnderMm = 300, OnTopMm = 800, GapMm = 10;
    public static readonly double GutterWingDefaultRad = GutterWingMaxRad;

    /// How far the valley gutter bottom sits above the roof surface.
    public static double GutterSeatAboveBottomMm(RsSection gutter, double across, double? wingRad = null)
    {
        // Only gutter sections about 65 mm deep get a seat; any other section sits at zero.
        if (!gutter.Family.Contains("Gutter", StringComparison.OrdinalIgnoreCase) || Math.Abs(gutter.DepthMm - 65) > 1) return 0;
        // Across is clamped to the wing's reach; with the default 60° wing the range is 61.2 to
        // 120.0, so across 100 gives 32.5 + 10.8 + 38.8·tan 60° ≈ 110.5.
        double wing = wingRad ?? GutterWingDefaultRad, a = Math.Clamp(across, 61.2, 61.2 + 117.5 * Math.Cos(wing));
        return gutter.DepthMm / 2 + 10.8 + (a - 61.2) * Math.Tan(wing);
    }

    static RsPt V3Cross(RsPt u, RsPt v) => new(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
    static double V3Dot(RsPt u, RsPt v) => u.X * v.X + u.Y * v.Y + u.Z * v.Z;

    public static double Groove(RsSettings s)
    {
        var g = s.Choices.FirstOrDefault(c => c.Role == RsRole.ValleyGutter);
        // Falls back to 150 mm when there is no valley gutter choice or its value is not positive.
        return g != null && g.Value > 0 ? g.Value : ValleyGapMm;
    }

    /// The name of a role, English with the Thai in parentheses, e.g. "Purlin(แป)".
    public static string Name(RsRole role) => role switch
    {
        RsRole.Plate => "Plate(แผ่นรอง)",
        RsRole.RingBeam => "Ring Beam(อะเส)",
        RsRole.KingPost => "King Post(ดั้ง)",
        RsRole.RidgeBeam => "Ridge Beam(อกไก่)",
        RsRole.HipRafter => "Hip Rafter(ตะเฆ่สัน)",
        RsRole.ValleyRafter => "Valley Rafter(ตะเฆ่ราง)",
        RsRole.ValleyGutter => "Valley Gutter(รางน้ำตะเฆ่ราง)",
        RsRole.Rafter => "Rafter(จันทัน)",
        RsRole.Purlin => "Purlin(แป)",
        _ => "Rafter Support(เหล็กรับจันทัน)",
    };

    /// The TOP storey — the highest column ring.
    public static List<RsColumn> TopStorey(IReadOnlyList<RsColumn> columns)
    {
        var distinct = new List<RsColumn>();
        // Columns are visited highest first, so among columns within 50 mm of one plan position
        // only the tallest is kept.
        foreach (var c in columns.OrderByDescending(c => c.TopZ))
            if (!distinct.Any(h => Math.Abs(h.X - c.X) <= 50 && Math.Abs(h.Y - c.Y) <= 50)) distinct.Add(c);
        if (distinct.Count == 0) return distinct;
        double top = distinct.Max(c => c.TopZ);
        // Keeps columns whose top is within 1000 mm of the highest; a 6000 top keeps anything at
        // 5000 or above.
        return distinct.Where(c => c.TopZ >= top - StoreyMm).ToList();
    }
}
