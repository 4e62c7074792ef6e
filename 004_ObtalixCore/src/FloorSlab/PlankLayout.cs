using System;
using System.Collections.Generic;

namespace Obtalix.Core.FloorSlab;

/// <summary>
/// One run of planks, in the plan: where the planks lie, how long the overhang is and
/// how wide they are, and the support beams the planks rest on.
///
/// Pure geometry, in millimetres.
///
/// <see cref="Span"/> is the direction the planks span across the room;
/// <see cref="Across"/> is the direction at right angles to it, along which the
/// planks are laid side by side.
/// </summary>
public sealed record PlankLayout(
    SlabPoint Span,
    SlabPoint Across,
    double ClearSpanMm,      // in the span, room face to room face
    double WidthMm,          // across the span
    IReadOnlyList<Plank> Planks,
    double OverhangStartMm,  // past the room's own start
    double OverhangEndMm,    // past the room's own end
    SlabPoint ArrowFrom,     // the floor's own span arrow, in the floor's plane
    SlabPoint ArrowTo,
    IReadOnlyList<string> StartBeams,  // ids, at the start of the span
    IReadOnlyList<string> EndBeams,    // ids, at the end of the span
    double BeamTopMm,        // top of the support beams
    double BottomMm,
    double TopMm,
    string Problem)          // non-null: nothing planned, and why
{
    /// <summary>The length of a single plank, in mm.</summary>
    public double LengthMm => Planks.Count > 0 ? Planks[0].LengthMm : 0;

    /// <summary>
    /// Total overhang across both ends. Adding the clear span gives the room the planks must cover,
    /// so with a clear span of 4200, a start overhang of 100 and an end overhang of 150, this is
    /// 250. It is zero only when both ends sit flush with the room faces.
    /// </summary>
    public double OverhangMm => OverhangStartMm + OverhangEndMm;

    /// <summary>
    /// Whether the span runs mainly along X rather than along Y.
    /// </summary>
    public bool AlongX => Math.Abs(Span.X) >= Math.Abs(Span.Y);
}
