using System;
using System.Linq;
using Obtalix.Core.Framing;

namespace Obtalix.Core.Truss;

/// <summary>A truss column's size and make-up: geometry, then section, then lacing.
/// Leg, Rung and Brace override a role's section where it must differ; Shape/Angle
/// and ByMax/MaxPanelMm/Panels describe the lacing.</summary>
public sealed record TrussColumnSpec(
    TrussShape Shape = TrussShape.Rectangle, double WidthMm = 400, double DepthMm = 400, double AngleDeg = 0,
    TrussLacing Lacing = TrussLacing.Zigzag, bool ByMax = true, double MaxPanelMm = 600, int Panels = 8,
    double LegTopMm = 200, double LegBottomMm = 200, string? BaseLevel = null, string? TopLevel = null,
    double BaseOffsetMm = 0, double TopOffsetMm = 0,
    TrussSection? Leg = null, TrussSection? Rung = null, TrussSection? Brace = null,
    bool CutToChord = true, TrussStep Step = TrussStep.None)
{
    // Default round pipe section matched from the framing profiles.
    static TrussSection Pipe(double d, double t) => new(FramingProfiles.Match(new FramingSection(FramingShape.Round, d, d, t, 0, null)), false);

    /// <summary>The leg's override, else its pipe.</summary>
    public TrussSection LegPart => Leg ?? Pipe(60.5, 3.2);
    /// <summary>The rung's override, else its pipe.</summary>
    public TrussSection RungPart => Rung ?? Pipe(34, 2.3);
    /// <summary>The brace's override, else its pipe.</summary>
    public TrussSection BracePart => Brace ?? Pipe(34, 2.3);

    /// <summary>The member section one role names: chords take the legs, verticals the
    /// rung, everything else the brace.</summary>
    public TrussSection Part(TrussRole role) => role switch
    {
        TrussRole.TopChord or TrussRole.BottomChord => LegPart,
        TrussRole.Vertical => RungPart,
        _ => BracePart,
    };

    /// <summary>A copy with one role's section replaced.</summary>
    public TrussColumnSpec With(TrussRole role, TrussSection s) => role switch
    {
        TrussRole.TopChord or TrussRole.BottomChord => this with { Leg = s },
        TrussRole.Vertical => this with { Rung = s },
        _ => this with { Brace = s },
    };

    /// <summary>The column as a flat truss: the legs as both chords, the rung and brace
    /// as its lacing, at the spec's depth (at least 1).</summary>
    public TrussSpec AsTruss() =>
        new(new TrussGeometry(TrussType.Flat, 1000, Math.Max(1, DepthMm), 1, null, null, 0, 0, 0, 0, 0, 0, 0, FlatLean.In),
            LegPart, LegPart, RungPart, BracePart, CutToChord, 10, null);
}
