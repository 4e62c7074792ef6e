using Obtalix.Core.Framing;

namespace Obtalix.Core.Truss;

/// <summary>
/// What the builder is told, and nothing more: a geometry, a section for each role, the Z model
/// and the end preparation. Everything else — which member meets which, the cuts, the bolts, the
/// piece mark — is derived from these. Every member cut is measured from the chords it lands
/// on, not from a nominal depth.
/// </summary>
public sealed record TrussSpec(
    TrussGeometry Geometry,
    TrussSection Top,
    TrussSection Bottom,
    TrussSection Vertical,
    TrussSection Diagonal,
    bool CutToChord = true,
    double GapMm = 10,
    TrussCross? Cross = null)
{
    /// <summary>Section (3) in yard terms: a third member in the face's own plane. A null cross gives the simple one.</summary>
    public TrussCross Section3 => Cross ?? TrussCross.Simple;

    /// <summary>The section chosen for a role — what the session's "type an angle next to a member" overwrites.</summary>
    public TrussSection Part(TrussRole role) => role switch
    {
        TrussRole.TopChord => Top,
        TrussRole.BottomChord => Bottom,
        TrussRole.Vertical => Vertical,
        _ => Diagonal
    };

    /// <summary>A copy with one role's section replaced.</summary>
    public TrussSpec With(TrussRole role, TrussSection s) => role switch
    {
        TrussRole.TopChord => this with { Top = s },
        TrussRole.BottomChord => this with { Bottom = s },
        TrussRole.Vertical => this with { Vertical = s },
        _ => this with { Diagonal = s }
    };

    /// <summary>The common rensavik-style spec to start from — any of it is editable.</summary>
    public static TrussSpec Default()
    {
        // Each default role takes the catalogue profile matched to a nominal section, so its name
        // and weight per metre come from the framing family rather than from the literal
        // dimensions here.
        static TrussSection S(FramingSection s) => new(FramingProfiles.Match(s));
        // A 12000 mm Pratt span, 2400 mm deep with 6 panels, lipped channel chords and square box
        // webs; the positional zeros are the geometry's other settings left at nothing.
        return new TrussSpec(
            new TrussGeometry(TrussType.Pratt, 12000, 2400, 6, null, null, 0, 0, 0, 0, 0, 0, 0, FlatLean.In),
            S(new FramingSection(FramingShape.LipChannel, 100, 50, 2.3, 20)),
            S(new FramingSection(FramingShape.LipChannel, 100, 50, 2.3, 20)),
            S(new FramingSection(FramingShape.Box, 50, 50, 2.3, 0)),
            S(new FramingSection(FramingShape.Box, 50, 50, 2.3, 0)));
    }

    /// <summary>
    /// Where a web's two ends are trimmed to. With cut-to-chord the whole member is cut to the chords.
    /// Without it each end is cut back by the gap. Chords are not trimmed.
    /// </summary>
    public (double A, double B) Cuts(TrussModel model, TrussPiece web) =>
        web.Role is TrussRole.TopChord or TrussRole.BottomChord ? (0, 0)
        : !CutToChord ? (GapMm, GapMm)
        : TrussTopology.WebCuts(model, web, Top.Section.HMm, Bottom.Section.HMm);
}
