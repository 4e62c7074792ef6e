/*
 * Holds the user's choices for one column type as immutable records: splice, cover and dowels,
 * gathered in ColumnRebarSettings with the main bars and ties. ColumnRebarSettings keeps Splice
 * and Cover optional and, when either is null, reads the value from its static Default instance.
 * DowelBar takes the main bar when SameAsMain is set, so Dowels.Bar is ignored in that case.
 */
namespace Obtalix.Core.Rebar;

/// <summary>Main-bar splice: lap length, crank, placement and kind.</summary>
public sealed record CrSplice(double LapD,
                              double Crank = 6,
                              CrSpliceMode Mode = CrSpliceMode.AtFloor,
                              CrLapKind Kind = CrLapKind.Cranked,
                              string? Coupler = null);

/// <summary>Concrete cover: side, top and bottom.</summary>
public sealed record CrCover(string? Side, string? Top, string? Bottom);

/// <summary>Footing-top dowels.</summary>
public sealed record CrDowels(bool On,
                              FtBar Bar,
                              double IntoFooting,
                              double LapD,
                              double LegD = 12,
                              bool SameAsMain = true,
                              CrDowelLeg Leg = CrDowelLeg.Straight,
                              double Hook = 0);

/// <summary>Everything the user decides for one column type. No coordinates, no 3D.</summary>
public sealed record ColumnRebarSettings(CrMain Main,
                                         CrTies Ties,
                                         CrDowels Dowels,
                                         CrSplice? Splice = null,
                                         CrCover? Cover = null)
{
    /// <summary>
    /// Fills every optional record, including Splice and a Cover whose three fields are null, so
    /// the Lap and Covers fallbacks always find a non-null value here. Dowels start switched off,
    /// and both tie zone pairs repeat the same values.
    /// </summary>
    public static ColumnRebarSettings Default { get; } = new(
        new CrMain(new FtBar("DB", 16), 3, 3, 6, "M_00",
                   CrEnd.Lap, 45,
                   CrEnd.Cover, 12, 500),
        new CrTies("M_T1", "Stirrup/Tie Seismic - 135 deg.", CrTieMode.Zoned,
                   new CrTieZone(0,   150, CrTiePattern.Single, new FtBar("RB", 9)),
                   new CrTieZone(450, 100, CrTiePattern.Single, new FtBar("RB", 9)),
                   new CrTieZone(0,   150, CrTiePattern.Single, new FtBar("RB", 9)),
                   new CrTieZone(450, 100, CrTiePattern.Single, new FtBar("RB", 9))),
        new CrDowels(false, new FtBar("DB", 16), 600, 45, 12, true,
                     CrDowelLeg.Straight, 0),
        new CrSplice(45, 6, CrSpliceMode.AtFloor, CrLapKind.Cranked, null),
        new CrCover(null, null, null));

    /// <summary>Defaults for the two optional records — one source of truth.</summary>
    public CrSplice Lap => Splice ?? Default.Splice!;
    /// <summary>
    /// Default.Covers returns Default's own Cover because it is non-null, so the fallback stops
    /// after one step; Default's Cover must stay non-null or this call would recurse without end.
    /// </summary>
    public CrCover  Covers => Cover ?? Default.Covers;

    /// <summary>The bar the dowels are emitted from.</summary>
    public FtBar DowelBar => Dowels.SameAsMain ? Main.Bar : Dowels.Bar;
}
