using System;
using System.Collections.Generic;

namespace Obtalix.Core.Framing;

/// <summary>
/// Immutable outline + openings in panel (U-from-left, V-up) coordinates, inches.
/// Isolated from the kitchen pipeline; consumed only by the framing generators.
/// </summary>
public readonly record struct PanelPt(double U, double V);

/// <summary>
/// Outline and openings share PanelPt coordinates, U from the left and V up, in inches; each
/// opening is its own point list.
/// </summary>
public sealed record FramingPanel(
    IReadOnlyList<PanelPt> Outline,
    IReadOnlyList<IReadOnlyList<PanelPt>> Openings);

/// <summary>
/// One straight framing member in panel coords. Role decides the layer/color
/// at emit time (Stud/Rail).
/// </summary>
public sealed record FramingMember(
    FramingRole Role,
    PanelPt A,
    PanelPt B,
    PanelPt Open = default)   // opening centre, Top header only; default otherwise
{
    /// <summary>
    /// Euclidean distance from A to B, so orientation never matters: (0,0) to (3,4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt(
        (B.U - A.U) * (B.U - A.U) + (B.V - A.V) * (B.V - A.V));
}
