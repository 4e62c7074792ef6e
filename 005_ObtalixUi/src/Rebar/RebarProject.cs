using Obtalix.Core.Rebar;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Obtalix.Ui.Rebar;

// ── One tube in the scene: a FrPt polyline swept at radius D ──────────────
// Closed=true: the polyline loops back to its start (a link/hoop).
public sealed record RebarTube(IReadOnlyList<FrPt> Path, double D, bool Closed, Color Colour);

// ── One box in the scene: an axis-aligned (scene-frame) bounding box ───────
public sealed record RebarBox(FrPt A, FrPt B, Color Colour, bool Edges = false);

// ── One extruded polygon prism in the scene (framework member cross-section) ─
// Outline is a closed cross-section polygon; the member is extruded from Y0 to Y1.
// When Place is set, Outline is in the platform's local frame and is mapped to world by
// Place. Plan mode projects the section flat on the XZ plane.
public sealed record RebarPrism(IReadOnlyList<FrPt> Outline, double Y0, double Y1,
                                Color Colour, bool Edges = true, StPlace Place = null, bool Plan = false)
{
    // A local point mapped to world through Place, or taken as-is without one.
    public FrPt At(double x, double y, double z) => Place?.World(x, y, z) ?? new FrPt(x, y, z);

    // Outline in the drawing frame: flattened onto XZ for Plan, else as modelled.
    public IReadOnlyList<FrPt> Section => Plan
        ? Outline.Select(p => new FrPt(p.X, 0, p.Y)).ToList()
        : Outline;

    // A face point at cross-section (x, z) on elevation `level`; Plan swaps the level into Z.
    public FrPt Point(double x, double level, double z)
        => Plan ? At(x, z, level) : At(x, level, z);
}

// ── Full scene snapshot: one frame of animation ───────────────────────────
public sealed record RebarScene(
    IReadOnlyList<RebarTube>   Tubes,
    IReadOnlyList<RebarBox>    Boxes,
    FrPt                       FrameMin,
    FrPt                       FrameMax,
    IReadOnlyList<RebarPrism>? Prisms = null,
    IReadOnlyList<(FrPt A, FrPt B, FrPt C, Color Colour)>? Facets = null,
    IReadOnlyList<(FrPt At, string Text, Color Colour)>?    Labels = null); // 3D text at a model point
