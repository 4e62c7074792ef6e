using System.Collections.Generic;

namespace Obtalix.Core.WallCornice;

public sealed record CorniceOpening(string Id, double LeftMm, double RightMm, double BottomMm, double TopMm,
    CorniceOpeningKind Kind);

/// <summary>
/// A run of one band profile along a sweep face, from <see cref="StartU"/> to <see cref="EndU"/> in the keyed
/// face's unrolled U, at heights <see cref="StartV"/> through <see cref="EndV"/>. <see cref="Vertical"/> selects
/// the profile's band orientation.
/// </summary>
public sealed record CornicePiece(string OpeningId, double StartU, double StartV, double EndU, double EndV,
    bool Vertical);

/// <summary>
/// Joins two runs by their indices in the plan's piece list.
/// </summary>
public sealed record CorniceJoin(int A, int B);

/// <summary>
/// A mitred corner between runs <see cref="A"/> and <see cref="B"/>; <see cref="AtEndA"/>/<see cref="AtEndB"/>
/// tell which end of each run is cut.
/// </summary>
public sealed record CorniceMiter(int A, bool AtEndA, int B, bool AtEndB);

/// <summary>
/// The pieces of one race together with their joins, mitres and per-opening lengths.
/// </summary>
public sealed record CornicePlan(IReadOnlyList<CornicePiece> Pieces, IReadOnlyList<CorniceJoin> Joins,
    IReadOnlyDictionary<string, double> Lengths)
{
    /// <summary>
    /// Empty unless set; Plan hands races through with only Pieces replaced, so Miters from
    /// SweepPlanner pass through unchanged.
    /// </summary>
    public IReadOnlyList<CorniceMiter> Miters { get; init; } = System.Array.Empty<CorniceMiter>();

    /// <summary>
    /// Length recorded for the given opening, or zero if it has none.
    /// </summary>
    public double LengthMm(string openingId) => Lengths.GetValueOrDefault(openingId);
}
