namespace Obtalix.Core.Rebar;

/// <summary>One rebar AREA (slab 底版鉄筋 OR cylinder 筒体鉄筋). Mesh per area:
/// bottom major + bottom minor, and optionally top major + top minor; the
/// wire flags mark the bottom and top levels separately.</summary>
public sealed record SbArea(int Bay, string Mark, string Role, IReadOnlyList<SbPt> Outline,
    bool MajorAlongX, SbLayer BottomMajor, SbLayer BottomMinor, SbLayer? TopMajor, SbLayer? TopMinor,
    double HookLeg = 0, bool WireBottom = false, bool WireTop = false,
    SbLevel MeshAt = SbLevel.Bottom, bool Cross = false);

/// <summary>AXIS-LINE rebar: one drawn line = one length × N identical bars
/// (間隔 Step, 本数 Count), with optional hooks at both ends.
/// The line IS the BBS row's layout.</summary>
public sealed record SbLine(int Bay, string Mark, string Role, FtBar Bar, bool Top,
    SbPt A, SbPt B, int Count, SbPt Step)
{
    /// <summary>
    /// Hook legs are extra bar length at each end and are not included in Length; the run's
    /// straight length comes only from A and B.
    /// </summary>
    public double HookStart { get; init; }
    public double HookEnd { get; init; }
    /// <summary>
    /// Straight distance from A to B, e.g. A (0,0) and B (3,4) gives 5. Coincident points give 0.
    /// </summary>
    public double Length => Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));
};

/// <summary>Independent Structural-Bar model — pure data, no renderer dependency.</summary>
public sealed record SbPlan(
    IReadOnlyList<SbArea> Areas, IReadOnlyList<string> Notes,
    IReadOnlyList<SbLine>? Lines = null)
{
    // Consumers iterate Bars uniformly; a missing Lines list reads as empty.
    public IReadOnlyList<SbLine> Bars => Lines ?? [];
}
