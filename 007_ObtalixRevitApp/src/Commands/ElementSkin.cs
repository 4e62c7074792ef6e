using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Color = System.Windows.Media.Color;

namespace Obtalix.Revit.App.Commands;

/// <summary>The faded, lit surface of an element as coloured triangles: every solid face is
/// triangulated, turned to face outward, lifted slightly along its normal (<see cref="Off"/>) and
/// shaded by a fixed soft sun.</summary>
internal sealed class ElementSkin
{
    /// <summary>How far each triangle is lifted along its normal, in feet (8 mm), so the skin does
    /// not flicker against the element's own surface.</summary>
    private const double Off = 0.026246719160104987;
    /// <summary>Triangles measured once per element.</summary>
    private readonly Dictionary<ElementId, List<(XYZ, XYZ, XYZ, XYZ)>> _known = new();
    /// <summary>Each triangle with its colour: <paramref name="fade"/> lifts each colour channel that
    /// fraction of the way toward white, and the sun lights it by a constant 0.72 + 0.28·|n·d|.</summary>
    public IEnumerable<(XYZ, XYZ, XYZ, ColorWithTransparency)> Of(Element e, Color c, double fade)
    {
        // The direction is normalized so |n·d| stays in 0..1, keeping the light factor between
        // 0.72 and 1.0.
        XYZ sun = new XYZ(0.35, -0.5, 0.8).Normalize();
        foreach ((XYZ a, XYZ b, XYZ cc, XYZ n) in Triangles(e))
        {
            // Abs makes a face turned away from the sun shade the same as one facing it; with fade
            // 0.5 a channel of 100 becomes 177.5, then ×0.72 ≈ 127 at the darkest.
            double lit = 0.72 + 0.28 * Math.Abs(n.DotProduct(sun));
            yield return (a, b, cc, new ColorWithTransparency(Brush(c.R, fade, lit), Brush(c.G, fade, lit), Brush(c.B, fade, lit), 0));
        }
    }
    /// <summary>
    /// The cache is keyed only by element id, so it must be cleared once geometry may have changed
    /// or a different document is in play.
    /// </summary>
    public void Clear() => _known.Clear();
    private List<(XYZ, XYZ, XYZ, XYZ)> Triangles(Element e)
    {
        // A stair's runs and landings are cached under their own ids too, so they are measured
        // once even when reached through the stair.
        if (_known.TryGetValue(e.Id, out List<(XYZ, XYZ, XYZ, XYZ)> measured)) return measured;
        List<(XYZ, XYZ, XYZ, XYZ)> list = new();
        // A stair's geometry lives in its runs and landings, so those are triangulated instead.
        if (e is Autodesk.Revit.DB.Architecture.Stairs stairs)
        {
            // GetElement can return null for a stale id; OfType drops those.
            foreach (Element child in stairs.GetStairsRuns().Concat(stairs.GetStairsLandings()).Select(e.Document.GetElement).OfType<Element>()) list.AddRange(Triangles(child));
        }
        else Disassemble(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Medium }), Transform.Identity, list);
        _known[e.Id] = list;
        return list;
    }
    /// <summary>
    /// Fade moves the channel toward 255 before lighting scales it; the clamp keeps the cast within
    /// a byte's range.
    /// </summary>
    private static uint Brush(byte v, double fade, double lit) => (uint)Math.Clamp((v + (255 - v) * fade) * lit, 0, 255);
    /// <summary>Its solid faces, turned to face outward and lifted along that normal
    /// (<see cref="Off"/>).</summary>
    private static void Disassemble(GeometryElement geometry, Transform at, List<(XYZ, XYZ, XYZ, XYZ)> list)
    {
        foreach (GeometryObject g in geometry ?? Enumerable.Empty<GeometryObject>()) switch (g)
        {
            // Solids with no volume yield faces that would draw nothing, so they are skipped.
            case Solid s when s.Volume > 1e-9:
                foreach (Face f in s.Faces)
                {
                    // The triangulation level is fixed at 0.3, trading detail for a smaller
                    // triangle count.
                    Mesh m = f.Triangulate(0.3);
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        MeshTriangle t = m.get_Triangle(i);
                        XYZ a = at.OfPoint(t.get_Vertex(0)), b = at.OfPoint(t.get_Vertex(1)), c = at.OfPoint(t.get_Vertex(2));
                        XYZ n = (b - a).CrossProduct(c - a);
                        // Degenerate (zero-area) triangles have no normal and are dropped before
                        // Normalize.
                        if (n.GetLength() < 1e-12) continue;
                        n = n.Normalize();
                        // Only planar faces carry a normal to check winding against; other faces
                        // keep the winding Triangulate gives.
                        if (f is PlanarFace pf && at.OfVector(pf.FaceNormal).DotProduct(n) < 0) { (b, c, n) = (c, b, -n); }
                        // Vertices are already in model space, so the lift uses the transformed
                        // normal.
                        list.Add((a + n * Off, b + n * Off, c + n * Off, n));
                    }
                }
                break;
            case GeometryInstance inst:
                // Nested instances compose transforms so symbol geometry lands where the instance
                // places it.
                Disassemble(inst.GetSymbolGeometry(), at.Multiply(inst.Transform), list);
                break;
        }
    }
}
