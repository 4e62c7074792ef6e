using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The Revit <b>adapter</b> for footing rebar: it is where <c>Autodesk.Revit.DB.*</c> is allowed.
/// Reads a footing's extents and cover settings, the host's bar types and the bars a footing holds.
/// </summary>
public static class RevitFootingRebarReader
{
    private static double Mm(double feet) => Units.ToMillimetres(feet);

    /// <summary>The footings only — a custom selection filter on the structural foundation category.</summary>
    public sealed class FootingsOnly : ISelectionFilter
    {
        public bool AllowElement(Element e) =>
            e is FamilyInstance && e.Category is { } c && c.BuiltInCategory == BuiltInCategory.OST_StructuralFoundation;

        /// <summary>
        /// Only whole elements may be picked; faces, edges and points are refused.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>
    /// One picked footing, read along with its frame: the extents of its solids measured in the
    /// instance's own axes, and a frame with those axes whose origin is the minimum corner.
    /// Null when the footing has no geometry or no solid with volume.
    /// </summary>
    public static (FrFooting, Transform)? Read(FamilyInstance footing)
    {
        var tSketch = footing.GetTransform();
        var min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
        var max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
        var found = false;

        void Take(Solid s, Transform toLocal)
        {
            // Solids with no volume, such as empty solids in the geometry, are skipped so they
            // cannot stretch the extents.
            if (s.Volume <= 1e-9)
                return;
            foreach (Edge edge in s.Edges)
            {
                // Tessellated edge points are used, so curved edges add their intermediate points
                // and the extents follow arcs rather than only their end vertices.
                foreach (var p in edge.Tessellate())
                {
                    // Extents are gathered in the footing's own axes so that a rotated footing
                    // gives its true length and width rather than a model-axis bounding box.
                    var q = toLocal.OfPoint(p);
                    min = new XYZ(Math.Min(min.X, q.X), Math.Min(min.Y, q.Y), Math.Min(min.Z, q.Z));
                    max = new XYZ(Math.Max(max.X, q.X), Math.Max(max.Y, q.Y), Math.Max(max.Z, q.Z));
                    found = true;
                }
            }
        }

        var geometry = footing.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false });
        if (geometry is null)
            return null;
        foreach (var obj in geometry)
        {
            if (obj is GeometryInstance instance)
            {
                foreach (var solid in instance.GetSymbolGeometry().OfType<Solid>())
                    Take(solid, tSketch.Inverse.Multiply(instance.Transform));
                continue;
            }
            if (obj is Solid s)
                Take(s, tSketch.Inverse);
        }
        if (!found)
            return null;

        var frame = Transform.Identity;
        // The minimum corner was found in local coordinates, so it is mapped back to model
        // coordinates to become the frame origin; the frame's axes match the footing's.
        frame.Origin = tSketch.OfPoint(min);
        frame.BasisX = tSketch.BasisX;
        frame.BasisY = tSketch.BasisY;
        frame.BasisZ = tSketch.BasisZ;
        // Size is in feet along the local axes; for example 6.5616 ft across X gives about 2000.0
        // mm after rounding to 0.1 mm.
        var size = max - min;

        var f = footing.Symbol;
        return (
            new FrFooting(footing.UniqueId, f.Name,
                footing.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                Math.Round(Mm(size.X), 1), Math.Round(Mm(size.Y), 1), Math.Round(Mm(size.Z), 1))
            {
                HostCover = Cover(footing),
            },
            frame);
    }

    /// <summary>The element's rebar cover (top, bottom, other faces) in millimetres, with
    /// 50/75/75 mm as the fallback where a face has no cover type.</summary>
    public static FrCover Cover(Element footing)
    {
        double Distance(BuiltInParameter p, double fallback) =>
            footing.get_Parameter(p)?.AsElementId() is { } id && footing.Document.GetElement(id) is RebarCoverType coverType
                ? Math.Round(Mm(coverType.CoverDistance), 1)
                : fallback;

        return new FrCover(
            Distance(BuiltInParameter.CLEAR_COVER_TOP, 50d),
            Distance(BuiltInParameter.CLEAR_COVER_BOTTOM, 75d),
            Distance(BuiltInParameter.CLEAR_COVER_OTHER, 75d));
    }

    /// <summary>Whether the element can host rebar.</summary>
    public static bool CanHost(Element footing) => RebarHostData.IsValidHost(footing);

    /// <summary>All bar types in the current host document, by diameter then name.</summary>
    public static IReadOnlyList<FrBar> Bars(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .Select(b => new FrBar(b.Name, Math.Round(Mm(b.BarModelDiameter), 2)))
            .OrderBy(b => b.DiameterMm).ThenBy(b => b.Name).ToList();

    /// <summary>Every structural foundation instance of the footing's own type, by element id.</summary>
    public static IReadOnlyList<FamilyInstance> SameType(FamilyInstance footing) =>
        new FilteredElementCollector(footing.Document).OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_StructuralFoundation).Cast<FamilyInstance>()
            .Where(f => f.Symbol.Id == footing.Symbol.Id)
            .OrderBy(f => f.Id.Value).ToList();

    /// <summary>The rebar hosted by the footing that this program placed for it.</summary>
    public static IReadOnlyList<Rebar> Owned(FamilyInstance footing) =>
        new FilteredElementCollector(footing.Document).OfClass(typeof(Rebar)).Cast<Rebar>()
            .Where(r =>
            {
                // A rebar counts only when it is hosted here, its stored record marks it as
                // footing rebar for this footing, and the record's id matches the rebar itself, so
                // a copied element carrying another bar's record is excluded.
                if (r.GetHostId() == footing.Id)
                {
                    var record = ManagedElementStorage.Read(r);
                    if (record is not null && record.Purpose == "footing-rebar" && record.Source == footing.UniqueId)
                        return record.RevitUniqueId == r.UniqueId;
                }
                return false;
            })
            .ToList();

    /// <summary>The number of rebar elements hosted by the footing.</summary>
    public static int HostedCount(FamilyInstance footing) =>
        RebarHostData.GetRebarHostData(footing)?.GetRebarsInHost().Count ?? 0;
}
