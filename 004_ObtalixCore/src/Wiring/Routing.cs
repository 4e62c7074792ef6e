namespace Obtalix.Core.Wiring;

/// <summary>An arc segment from Start to End through Mid.</summary>
public sealed record WiringArc(Pt Start, Pt End, Pt Mid) : WiringPiece;

/// <summary>A place the automatic routing could not resolve cleanly.</summary>
public sealed record WiringConflict(Pt At, string Reason);

/// <summary>Tunables for automatic wire routing. Lengths are in model millimetres.</summary>
public sealed record WiringOptions(
    double HopRadiusMm,                        // hop radius = paper diameter/2 × view scale
    IReadOnlyList<WiringSegment> Existing,
    IReadOnlyList<Pt>? Devices = null,         // device points a wire keeps clear of
    double ClearanceMm = 200,                  // keep clear of devices by at least this
    WiringShape Shape = WiringShape.Linear,    // how corners are shaped
    double ArcDegrees = 90)                    // arc angle for rounded corners
{
    /// <summary>Hop radius from the drawing scaling: paper-cut diameter ×0.5 × view
    /// scale.</summary>
    public static double HopRadius(double paperDiameterMm, int viewScale)
        => paperDiameterMm / 2 * viewScale;
}

/// <summary>The result of routing one route: its final path, metrics, and conflicts.</summary>
public sealed record WiringRoute(
    int Number,
    string Name,
    IReadOnlyList<WiringPiece> Pieces,
    double LengthMm,
    int Bends,
    int Hops,
    IReadOnlyList<WiringConflict> Conflicts);
