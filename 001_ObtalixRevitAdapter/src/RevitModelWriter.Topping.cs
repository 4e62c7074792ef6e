using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>
    /// The program's topping floor type of this thickness: one concrete layer, found by name or
    /// duplicated from a floor type the file has.
    /// </summary>
    public ElementId LorrivanToppingType(double thicknessMm)
    {
        string name = $"{ToppingTypePrefix}_{thicknessMm:0}mm";
        var types = new FilteredElementCollector(_document).OfClass(typeof(FloorType)).Cast<FloorType>().Where(t => !t.IsFoundationSlab).ToList();
        // An existing type with the program's name is reused and restamped instead of duplicated.
        var existing = types.FirstOrDefault(t => LorrivanNames.Is(t.Name, name));
        if (existing is not null)
        {
            StampLorrivanAssemblyCode(existing, existing.FamilyName);
            return existing.Id;
        }

        var own = types.FirstOrDefault()
            ?? throw new InvalidOperationException("ไฟล์นี้ไม่มี Floor Type ให้คัดลอก");
        var made = (FloorType)own.Duplicate(name);
        var structure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, Units.ToFeet(thicknessMm), TieMaterial());
        structure.EndCap = EndCapCondition.None;
        structure.StructuralMaterialIndex = 0;
        made.SetCompoundStructure(structure);
        made.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.Set(name);
        StampMadeType(made, made.FamilyName);
        return made.Id;
    }

    /// <summary>
    /// The program's slab edge type for planks this thick under a topping this thick: its profile
    /// (a type of the add-in's SlabEdge family) is the edge strip's width by the depth from the
    /// topping's top to the plank's underside. Without the family file the type keeps the profile
    /// of the type it was copied from, and <paramref name="warning"/> says so; with no slab edge
    /// type in the file to copy there is none (an invalid id).
    /// </summary>
    public ElementId LorrivanSlabEdgeType(double wideMm, double thicknessMm, ref string? warning)
    {
        string name = $"{SlabEdgeFamilyPrefix}_{wideMm:0}mm ({thicknessMm:0})";
        string family = SlabEdgeFamilyPrefix;
        var types = new FilteredElementCollector(_document).OfClass(typeof(SlabEdgeType)).Cast<SlabEdgeType>().ToList();
        var existing = types.FirstOrDefault(t => LorrivanNames.Is(t.Name, name));
        if (existing is not null) return existing.Id;
        if (types.Count == 0)
        {
            warning = "ไฟล์นี้ไม่มี Slab Edge Type ให้คัดลอก — ไม่ได้ใส่ขอบพื้น";
            return ElementId.InvalidElementId;
        }

        var made = (SlabEdgeType)types[0].Duplicate(name);
        Family? profiles = new FilteredElementCollector(_document).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(f => LorrivanNames.Is(f.Name, family));
        if (profiles is null)
        {
            try { profiles = LoadAddinFamily(family); }
            catch (InvalidOperationException e) { warning = e.Message + " — ขอบพื้นใช้โปรไฟล์ของ Slab Edge Type เดิม"; }
        }

        if (profiles is not null && Profile(family, ToppingPlanner.EdgeWidthMm, wideMm + thicknessMm) is { } profile)
            made.get_Parameter(BuiltInParameter.SLAB_EDGE_PROFILE_PARAM)?.Set(profile.Id);
        StampMadeType(made, family);
        return made.Id;
    }

    /// <summary>
    /// The profile type of the family at this width and depth, by name, or a copy of the family's
    /// first type sized by its width and depth parameters.
    /// </summary>
    private FamilySymbol? Profile(string family, double widthMm, double depthMm)
    {
        var symbols = new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => LorrivanNames.Is(s.FamilyName, family)).ToList();
        string name = $"{widthMm:0}x{depthMm:0}mm";
        if (symbols.FirstOrDefault(s => s.Name == name) is { } found) return found;
        if (symbols.Count == 0) return null;

        var sized = (FamilySymbol)symbols[0].Duplicate(name);
        void Size(double mm, params string[] names)
        {
            // The first length parameter the family has, of the usual names, takes the size.
            var parameter = names.Select(sized.LookupParameter)
                .FirstOrDefault(p => p is { StorageType: StorageType.Double, IsReadOnly: false });
            parameter?.Set(Units.ToFeet(mm));
        }
        Size(widthMm, "b", "Width", "B");
        Size(depthMm, "h", "Depth", "Height", "H");
        return sized;
    }

    /// <summary>
    /// One topping piece: a structural floor of the topping type over the loops (the first the
    /// outline, the rest holes), its top the thickness above the plank top; then, with an edge
    /// type, a slab edge along each top edge of the floor lying on one of the listed beam edges.
    /// Edges Revit refuses are counted in the note, the floor stays.
    /// </summary>
    public ToppingMade PlaceTopping(IReadOnlyList<IReadOnlyList<SlabPoint>> loops, IReadOnlyList<(SlabPoint A, SlabPoint B)> edges,
        ElementId typeId, ElementId? edgeTypeId, Level level, double bottomMm, double thicknessMm)
    {
        var z = level.ProjectElevation;
        var floor = Floor.Create(_document, loops.Select(loop => Loop(loop, z)).ToList(), typeId, level.Id, true, null, 0);
        // The offset parameter takes feet relative to the level, as in PlaceSlab.
        floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Units.ToFeet(bottomMm + thicknessMm) - z);
        if (edges.Count == 0 || edgeTypeId is null || _document.GetElement(edgeTypeId) is not SlabEdgeType edgeType)
            return new ToppingMade(floor.Id, 0, null!);

        _document.Regenerate();
        var solidEdges = (floor.get_Geometry(new Options { ComputeReferences = true }) ?? Enumerable.Empty<GeometryObject>())
            .OfType<Solid>().SelectMany(solid => solid.Edges.Cast<Edge>())
            .Select(edge => (Edge: edge, A: edge.AsCurve().GetEndPoint(0), B: edge.AsCurve().GetEndPoint(1)))
            .ToList();
        if (solidEdges.Count == 0) return new ToppingMade(floor.Id, 0, null!);

        // Slab edges go on the top edges only; the bottom ones lie on the same sides in plan.
        var top = solidEdges.Max(e => Math.Max(e.A.Z, e.B.Z));
        int made = 0, refused = 0;
        foreach (var (edge, a, b) in solidEdges)
        {
            if (Math.Abs(a.Z - top) > 1e-6 || Math.Abs(b.Z - top) > 1e-6) continue;
            if (!edges.Any(side => OnSide(side, a) && OnSide(side, b))) continue;
            try
            {
                if (_document.Create.NewSlabEdge(edgeType, edge.Reference) is not null) made++;
                else refused++;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                refused++;
            }
        }

        return new ToppingMade(floor.Id, made, refused > 0 ? $"ขอบพื้น {refused} ด้าน Revit ไม่ยอมวาง" : null!);
    }

    /// <summary>
    /// Whether the model point (feet) lies on the side (millimetres) in plan, within a millimetre,
    /// ends included.
    /// </summary>
    private static bool OnSide((SlabPoint A, SlabPoint B) side, XYZ point)
    {
        double x = Units.ToMillimetres(point.X), y = Units.ToMillimetres(point.Y);
        double dx = side.B.X - side.A.X, dy = side.B.Y - side.A.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-9) return Math.Abs(x - side.A.X) <= 1 && Math.Abs(y - side.A.Y) <= 1;
        double along = ((x - side.A.X) * dx + (y - side.A.Y) * dy) / length;
        double across = Math.Abs((x - side.A.X) * dy - (y - side.A.Y) * dx) / length;
        return across <= 1 && along >= -1 && along <= length + 1;
    }
}
