using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Counter;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>Turns a kitchen spec into Revit elements: every cabinet a family instance,
/// the top and the slab as floors, the partitions as walls, all grouped per kitchen.</summary>
internal static class CounterBuilder
{
    /// <summary>FEET per MILLIMETRE — the length conversion from the spec to Revit.</summary>
    private const double FT = 1 / 304.8;

    /// <summary>Result of one build.</summary>
    public sealed record Result(int Cabinets, int Floors, int Walls, int Families, string? Group = null);

    /// <summary>One cabinet piece: CORE frame, mm, local to its own cabinet.</summary>
    private sealed record Piece(PartRole Role, double X0, double X1, double Y0, double Y1,
        double Z0, double Z1, string Material, IReadOnlyList<(double X, double Y)>? Shape = null);

    /// <summary>One row to build: a CORE CABINET plus where it stands in the wall.</summary>
    private sealed record Unit(string Id, string Family, string Type, CabinetLayer Layer,
        IReadOnlyList<Piece> Pieces, double OriginX, double OriginY, double AxisX, double AxisY);

    /// <summary>The cabinet families a build needs, one per distinct cabinet name, loaded into
    /// <paramref name="document"/>. Missing ones are made from the template.</summary>
    public static Dictionary<string, FamilySymbol> Families(Document document, KitchenSpec spec,
        KitchenPlace place, out int made)
    {
        made = 0;
        var symbols = new Dictionary<string, FamilySymbol>();
        foreach (var unit in Units(spec, place))
        {
            // Cabinets with the same family name share one family, and the first unit with that
            // name decides its geometry. The name carries size, section heights and materials.
            if (symbols.ContainsKey(unit.Family))
            {
                continue;
            }

            // A family already loaded under this name is reused as it stands; its geometry is not
            // rebuilt.
            var family = new FilteredElementCollector(document).OfClass(typeof(Family))
                .Cast<Family>().FirstOrDefault(f => f.Name == unit.Family);
            if (family is null)
            {
                // Make opens its own transaction on document, so Families has to run while no
                // transaction is open there, before the one Build works in.
                family = Make(document, unit);
                made++;
            }

            symbols[unit.Family] = (FamilySymbol)document.GetElement(family.GetFamilySymbolIds().First());
        }

        return symbols;
    }

    /// <summary>Place each cabinet's family instance, then the top and the
    /// partition as floors/walls — all in the caller's transaction.</summary>
    public static Result Build(Document document, KitchenSpec spec, KitchenPlace place,
        IReadOnlyDictionary<string, FamilySymbol> symbols)
    {
        var level = place.Level;
        var cabinets = 0;
        var floors = 0;
        var walls = 0;

        // Every instance, slab, top and wall the build creates, grouped at the end.
        var members = new List<ElementId>();

        foreach (var unit in Units(spec, place))
        {
            // Throws when symbols came from a different spec or place than this build.
            var symbol = symbols[unit.Family];
            // A symbol must be active before an instance of it can be placed.
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            // The bucket stamp on the cabinet's type.
            Stamp(symbol, symbol.FamilyName);

            var origin = World(place, unit.OriginX, unit.OriginY, 0);
            // Inserted at the level's elevation rather than the corner's Z, so the extrusions
            // carry all of the height.
            var instance = document.Create.NewFamilyInstance(
                new XYZ(origin.X, origin.Y, level.ProjectElevation), symbol, level,
                StructuralType.NonStructural);
            // Some families have no writable free host offset. The elevation parameter is the
            // fallback, and either may be missing.
            var offset = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            if (offset is not null && !offset.IsReadOnly)
            {
                offset.Set(0d); // Z lives in the extrusion, not in the host
            }
            else
            {
                instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)?.Set(0d);
            }

            // Turn the instance so its local +X follows the cabinet's axis.
            var heading = place.AlongA * unit.AxisX + place.IntoRoom * unit.AxisY;
            // Atan2 gives the turn in radians in (-π, π]. A heading along +X gives none, and the
            // rotation is skipped.
            var turn = Math.Atan2(heading.Y, heading.X);
            if (Math.Abs(turn) > 1e-9)
            {
                ElementTransformUtils.RotateElement(document, instance.Id,
                    Line.CreateUnbound(new XYZ(origin.X, origin.Y, level.ProjectElevation), XYZ.BasisZ),
                    turn);
            }

            instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                ?.Set($"{spec.Name} · {unit.Id}");
            members.Add(instance.Id);
            cabinets++;
        }

        // The top's upper face sits at spec.Height, and its outline reaches Depth plus TopOverhang
        // from the back wall.
        if (spec.BaseOn && spec.TopOn)
        {
            // The top's own parts make up the outline itself; only the sink cut-outs are openings.
            var holes = KitchenGeometry.Parts(spec).Where(p => p.Role == PartRole.SinkCut)
                .Select(p => p.Box).ToList();
            var metal = KitchenMaterials.Find(spec.TopMaterial);
            var topType = FloorType(document, $"CounterTop(ท็อปเคาน์เตอร์) {spec.TopThickness:0}mm {metal.Key}",
                spec.TopThickness, Material(document, "Countertop", metal.Key,
                    new Color(metal.R, metal.G, metal.B)));
            members.Add(Slab(document, spec, place, KitchenGeometry.Outline(spec, spec.Depth + spec.TopOverhang),
                holes, topType, spec.Height, spec.Name).Id);
            floors++;
        }

        if (spec.BaseOn && spec.Build == CounterBuild.Masonry)
        {
            var concrete = Material(document, "Masonry", "Plaster", new Color(216, 210, 200));
            var slabType = FloorType(document, $"CounterSlab(พื้นเคาน์เตอร์) {spec.SlabThickness:0}mm",
                spec.SlabThickness, concrete);
            // A top offset equal to its thickness puts the slab's underside on the level.
            members.Add(Slab(document, spec, place, KitchenGeometry.Outline(spec, spec.Depth), [], slabType,
                spec.SlabThickness, spec.Name).Id);
            floors++;

            var partitionType = WallType(document, $"CounterPartition(ผนังเคาน์เตอร์) {spec.PartitionThickness:0}mm",
                spec.PartitionThickness, concrete);
            foreach (var partition in KitchenGeometry.Parts(spec).Where(p => p.Role == PartRole.Partition))
            {
                var box = partition.Box;
                XYZ start; XYZ end; Wall wall;
                // The wall runs along the longer side of the box, through its middle. A square box
                // runs along Y.
                if (box.X1 - box.X0 > box.Y1 - box.Y0)
                {
                    var a = World(place, box.X0, (box.Y0 + box.Y1) / 2, 0);
                    var b = World(place, box.X1, (box.Y0 + box.Y1) / 2, 0);
                    start = a; end = b;
                }
                else
                {
                    var a = World(place, (box.X0 + box.X1) / 2, box.Y0, 0);
                    var b = World(place, (box.X0 + box.X1) / 2, box.Y1, 0);
                    start = a; end = b;
                }

                // Height is the box's Z span and the base offset is Z0 above the level; the wall
                // is neither flipped nor structural.
                wall = Wall.Create(document, Line.CreateBound(
                        new XYZ(start.X, start.Y, level.ProjectElevation),
                        new XYZ(end.X, end.Y, level.ProjectElevation)),
                    partitionType, level.Id, (box.Z1 - box.Z0) * FT, box.Z0 * FT,
                    false, false);
                // Capped ends: a partition joins no other wall.
                WallUtils.DisallowWallJoinAtEnd(wall, 0);
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
                // 0 puts the location line on the wall centreline, where the line through the
                // box's middle was drawn.
                wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.Set(0);
                wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(spec.Name);
                members.Add(wall.Id);
                walls++;
            }
        }

        // One group per build, named after the kitchen and numbered when the name is taken.
        string? group = null;
        // A build with a single element stays ungrouped and reports no group.
        if (members.Count > 1)
        {
            var created = document.Create.NewGroup(members);
            var taken = new FilteredElementCollector(document).OfClass(typeof(GroupType))
                .Select(g => g.Name).ToHashSet();
            var wanted = $"Kitchen(ชุดครัว) {spec.Name}";
            // Stops at a free name or at the new group type's own name. The first kitchen of a
            // name keeps it plain, and the next becomes " (2)", then " (3)".
            for (var n = 2; taken.Contains(wanted) && wanted != created.GroupType.Name; n++)
            {
                wanted = $"Kitchen(ชุดครัว) {spec.Name} ({n})";
            }

            created.GroupType.Name = wanted;
            group = wanted;
        }

        // Families counts every symbol passed in, not only those placed.
        return new Result(cabinets, floors, walls, symbols.Count, group);
    }

    /// <summary>
    /// Millimetres become feet along the place's axes; x = 304.8 moves exactly 1 ft along AlongA.
    /// </summary>
    private static XYZ World(KitchenPlace place, double x, double y, double z)
        => place.Corner + place.AlongA * (x * FT) + place.IntoRoom * (y * FT) + XYZ.BasisZ * (z * FT);

    /// <summary>Every cabinet to build, cut into its pieces : core frames, mm, local.</summary>
    private static IEnumerable<Unit> Units(KitchenSpec spec, KitchenPlace place)
    {
        // The parts drawn into cabinets: the slab, partition and top are not.
        KitchenPart[] cutters =
        [
            .. KitchenGeometry.Parts(spec)
                .Where(p => p.Role is not (PartRole.Slab or PartRole.Partition
                    or PartRole.Top)),
        ];

        // The solids drawn into cabinets: all of them.
        KitchenSolid[] witnesses =
        [
            .. KitchenGeometry.Solids(spec),
        ];

        // Which way the place's axes turn: a cabinet whose run turns the other way is mirrored.
        var rightHanded = place.AlongA.X * place.IntoRoom.Y - place.AlongA.Y * place.IntoRoom.X < 0;

        // Owners come from both parts and solids, each once.
        foreach (var owner in cutters.Select(p => p.Owner)
                     .Concat(witnesses.Select(x => x.Owner))
                     .Distinct())
        {
            var cabinet = spec.Cabinets.FirstOrDefault(c => c.Id == owner);
            // Parts or solids whose owner is not a cabinet of the spec build nothing.
            if (cabinet is null)
            {
                continue;
            }

            // Back wall at Y=0, into the room +Y, START end at X=0: the cabinet's run.
            var (ox, oy, dx, dy, fx, fy) = KitchenGeometry.Frame(spec, cabinet.Run);
            // Mirrored when the run's frame turns the other way from the place's axes. Pieces are
            // then measured back from u1, so local X still starts at 0. Example: with u0 = 600 and
            // u1 = 1200, a piece at u 700–900 gets local X 100–300, or 300–500 when flipped.
            var flip = dx * fy - dy * fx < 0 != rightHanded;
            // Box corners are projected onto the run, S along (dx, dy) and T across (fx, fy). Min
            // and max are taken because a negative axis swaps the ends.
            var mine = cutters.Where(p => p.Owner == owner)
                .Select(p => (Part: p,
                    S0: (p.Box.X0 - ox) * dx + (p.Box.Y0 - oy) * dy,
                    S1: (p.Box.X1 - ox) * dx + (p.Box.Y1 - oy) * dy,
                    T0: (p.Box.X0 - ox) * fx + (p.Box.Y0 - oy) * fy,
                    T1: (p.Box.X1 - ox) * fx + (p.Box.Y1 - oy) * fy))
                .Select(l => (l.Part, Math.Min(l.S0, l.S1), Math.Max(l.S0, l.S1), Math.Min(l.T0, l.T1),
                    Math.Max(l.T0, l.T1))).ToList();
            var solids = witnesses.Where(x => x.Owner == owner)
                .Select(x => (Solid: x, Outline: x.Outline.Select(q =>
                    ((q.X - ox) * dx + (q.Y - oy) * dy, (q.X - ox) * fx + (q.Y - oy) * fy)).ToList()))
                .ToList();
            // Never empty, since every owner comes from at least one part or solid.
            var u0 = solids.SelectMany(x => x.Outline.Select(q => q.Item1))
                .Concat(mine.SelectMany(l => new[] { l.Item2, l.Item3 })).Min();
            var u1 = solids.SelectMany(x => x.Outline.Select(q => q.Item1))
                .Concat(mine.SelectMany(l => new[] { l.Item2, l.Item3 })).Max();

            // Every piece in the cabinet's own frame: mirrored when flipped, rounded to 0.1 mm.
            var pieces = mine.Select(l => new Piece(
                l.Part.Role,
                flip ? u1 - l.Item3 : l.Item2 - u0, flip ? u1 - l.Item2 : l.Item3 - u0,
                l.Item4, l.Item5, l.Part.Box.Z0, l.Part.Box.Z1,
                PieceMaterial(spec, cabinet, l.Part.Role)))
                .Select(p => p with
                {
                    X0 = Math.Round(p.X0, 1), X1 = Math.Round(p.X1, 1),
                    Y0 = Math.Round(p.Y0, 1), Y1 = Math.Round(p.Y1, 1),
                    Z0 = Math.Round(p.Z0, 1), Z1 = Math.Round(p.Z1, 1),
                })
                .Concat(solids.Select(x =>
                {
                    // The outline gets the same mirror and rounding as the boxes, and its own
                    // extent becomes the piece's box.
                    var outline = x.Outline.Select(q => (U: Math.Round(flip ? u1 - q.Item1 : q.Item1 - u0, 1),
                        V: Math.Round(q.Item2, 1))).ToList();
                    return new Piece(
                        x.Solid.Role,
                        outline.Min(q => q.Item1), outline.Max(q => q.Item1),
                        outline.Min(q => q.Item2), outline.Max(q => q.Item2),
                        Math.Round(x.Solid.Z0, 1), Math.Round(x.Solid.Z1, 1),
                        PieceMaterial(spec, cabinet, x.Solid.Role), outline);
                })).ToList();

            // origin = the world point of (min, 0); axes = the +u direction there.
            var localOX = flip ? u1 : u0;
            // The origin sits at local X 0, which is u1 when flipped. The axis is reversed with
            // it, so the pieces still grow along the instance's +X.
            var originX = ox + dx * localOX;
            var originY = oy + dy * localOX;
            var axisX = flip ? -dx : dx;
            var axisY = flip ? -dy : dy;

            var (name, type) = Name(spec, cabinet, pieces, flip);
            yield return new Unit(cabinet.Id, name, type,
                cabinet.Layer, pieces, originX, originY, axisX, axisY);
        }
    }

    /// <summary>
    /// Front, wall front and filler take the cabinet's own material when set. Plinth, handle and
    /// recess use fixed names, and an appliance's other parts use "Appliance".
    /// </summary>
    private static string PieceMaterial(KitchenSpec spec, Cabinet cabinet, PartRole role) => role switch
    {
        PartRole.Front or PartRole.WallFront or PartRole.Filler => cabinet.Material ?? spec.FrontMaterial,
        PartRole.Plinth => "Plinth",
        PartRole.Handle => "Handle",
        PartRole.Recess => "Recess",
        _ when cabinet.Kind == CabinetKind.Appliance => "Appliance",
        _ => spec.Material,
    };

    /// <summary>The cabinet's family name — layer, kind, corner hand, size, bottom elevation,
    /// section heights, materials and handle — and its type name, the size in mm.</summary>
    private static (string Name, string Type) Name(KitchenSpec spec, Cabinet cabinet,
        IReadOnlyList<Piece> pieces, bool flip)
    {
        // WIDTH = the span along the cabinet's axis, DEPTH = the span across it.
        var width = pieces.Max(p => p.X1) - pieces.Min(p => p.X0);
        var depth = pieces.Max(p => p.Y1) - pieces.Min(p => p.Y0);

        // The cabinet's bottom elevation and its overall height above it.
        var height = pieces.Min(p => p.Z0);
        // The overall height above the bottom, for example 720 for a base cabinet standing on the
        // level.
        var max = pieces.Max(p => p.Z1) - height;

        var hands = spec.Build == CounterBuild.Masonry && cabinet.Layer == CabinetLayer.Base
            ? "CounterFront(บานเคาน์เตอร์)"
            : cabinet.Layer == CabinetLayer.Wall ? "CounterWall(ตู้บน)" : "CounterBase(ตู้ล่าง)";
        // For example, 600 wide, 560 deep and 720 high gives "600x560x720".
        var size = $"{Millimetres(width)}x{Millimetres(depth)}x{Millimetres(max)}";
        var layers = (cabinet.Material ?? spec.FrontMaterial) + "-" + spec.Material;
        // Distinct piece heights in piece order, so two cabinets differing only in drawer split
        // get different families.
        var sections = string.Join("-", pieces.Select(p => Millimetres(p.Z1 - p.Z0)).Distinct());
        var angle = "";
        if (cabinet.Kind == CabinetKind.Corner)
        {
            // The deepest piece is taken as the corner's side. Its shape's deepest point, or else
            // its middle, sets the hand: left of half the width is _L.
            var side = pieces.MaxBy(p => p.Y1)!;
            var leg = side.Shape?.MaxBy(q => q.Y)!.X ?? (side.X0 + side.X1) / 2;
            angle = (leg < width / 2 ? "_L" : "_R")
                    + (cabinet.Layer == CabinetLayer.Base
                        ? $"_{spec.CornerBuilt}{Millimetres(spec.CornerSize)}" : "");
        }

        return ($"{hands}_{cabinet.Kind}{angle}_{size}_Z{Millimetres(height)}_{sections}_{layers}_{spec.Handle}",
            size + "mm");
    }

    /// <summary>One cabinet family in metric, axis along local +X, every piece an extrusion.
    /// Built ONCE per cabinet name and placed per instance with only the transform.</summary>
    private static Family Make(Document document, Unit unit)
    {
        var app = document.Application;
        // The Casework template is tried first and Generic Model is the fallback; the error names
        // the Casework path.
        var template = new[] { "Metric Casework.rft", "Metric Generic Model.rft" }
                           .Select(t => Path.Combine(app.FamilyTemplatePath, t)).FirstOrDefault(File.Exists)
                       ?? throw new FileNotFoundException(
                           "ไม่พบแม่แบบ Metric Casework.rft ของ Revit — สร้างตู้ไม่ได้",
                           Path.Combine(app.FamilyTemplatePath, "Metric Casework.rft"));

        var path = Path.Combine(Path.GetTempPath(), "OBTALIX", "Counter");
        Directory.CreateDirectory(path);
        // Characters that are invalid in file names become '_'.
        var fileName = string.Concat(unit.Family.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var rfa = Path.Combine(path, fileName + ".rfa");

        var document2 = app.NewFamilyDocument(template);
        try
        {
            using var transaction = new Transaction(document2, "Cabinet");
            transaction.Start();
            // A template of another category, such as the Generic Model fallback, is switched to
            // Casework.
            if (document2.OwnerFamily.FamilyCategory?.Id.Value != (long)BuiltInCategory.OST_Casework)
            {
                document2.OwnerFamily.FamilyCategory =
                    document2.Settings.Categories[BuiltInCategory.OST_Casework];
            }

            // The origin-defining reference planes' distance from the origin, in mm: the
            // pieces are drawn relative to them.
            var offX = 0d; var offY = 0d;
            foreach (var plane in new FilteredElementCollector(document2).OfClass(typeof(ReferencePlane))
                         .Cast<ReferencePlane>()
                         .Where(r => r.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.AsInteger() == 1))
            {
                var normal = plane.Normal;
                // BubbleEnd · normal is the plane's signed distance from the origin in feet;
                // divided by FT it is in mm. Every profile point is shifted by it.
                var to = plane.BubbleEnd.DotProduct(normal) / FT;
                if (Math.Abs(normal.X) > .9)
                {
                    offX = to * Math.Sign(normal.X);
                }
                else if (Math.Abs(normal.Y) > .9)
                {
                    offY = to * Math.Sign(normal.Y);
                }
            }

            // One family material per distinct piece material.
            var materials = new Dictionary<string, ElementId>();
            foreach (var piece in unit.Pieces)
            {
                // Pieces under 1 mm in any direction are skipped.
                if (piece.X1 - piece.X0 < 1 || piece.Y1 - piece.Y0 < 1 || piece.Z1 - piece.Z0 < 1)
                {
                    continue;
                }

                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, piece.Z0 * FT));
                var curves = new CurveArray();

                // One extrusion profile per piece: its rectangle, or its shape's point list.
                // Points closer than the short-curve tolerance are dropped, the closing one too.
                XYZ Point(double x, double y) => new XYZ((x + offX) * FT, (y + offY) * FT, piece.Z0 * FT);
                var outline = piece.Shape is null
                    ? new List<XYZ>
                    {
                        Point(piece.X0, piece.Y0), Point(piece.X1, piece.Y0),
                        Point(piece.X1, piece.Y1), Point(piece.X0, piece.Y1),
                    }
                    : piece.Shape.Select(q => Point(q.X, q.Y)).ToList();
                var points = new List<XYZ>();
                foreach (var p in outline)
                {
                    // Points within twice ShortCurveTolerance of the last kept one are dropped,
                    // since Revit rejects lines shorter than its short curve tolerance.
                    if (points.Count == 0 || points[^1].DistanceTo(p) > app.ShortCurveTolerance * 2)
                    {
                        points.Add(p);
                    }
                }

                if (points.Count > 2 && points[^1].DistanceTo(points[0]) <= app.ShortCurveTolerance * 2)
                {
                    points.RemoveAt(points.Count - 1);
                }

                if (points.Count < 3)
                {
                    continue; // a profile that collapsed under the tolerance is no solid
                }

                for (var i = 0; i < points.Count; i++)
                {
                    // The modulo joins the last point back to the first.
                    curves.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
                }

                var profiles = new CurveArrArray();
                profiles.Append(curves);
                var sketch = SketchPlane.Create(document2, plane);
                // A solid extrusion from the sketch plane at Z0, up by the piece's Z span.
                var extrusion = document2.FamilyCreate.NewExtrusion(true, profiles, sketch,
                    (piece.Z1 - piece.Z0) * FT);
                if (!materials.TryGetValue(piece.Material, out var material))
                {
                    material = Material(document2, "Casework", piece.Material, Colour(piece.Material));
                    materials[piece.Material] = material;
                }

                extrusion.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(material);
            }

            // The type name is the size, for example "600x560x720mm".
            document2.FamilyManager.RenameCurrentType(unit.Type);
            transaction.Commit();
            // Saved before the finally block closes the document without saving; LoadFamily then
            // reads this file.
            document2.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
        }
        finally
        {
            document2.Close(false);
        }

        using var load = new Transaction(document, "Counter: ตู้");
        load.Start();
        // LoadFamily returns false when the family is already loaded, and the loaded one is then
        // found by name. First throws if none has it.
        if (!document.LoadFamily(rfa, out var family))
        {
            family = new FilteredElementCollector(document).OfClass(typeof(Family))
                .Cast<Family>().First(f => f.Name == unit.Family);
        }

        load.Commit();
        Log.Information("Counter: family {Name} made", unit.Family);
        return family;
    }

    private static Color Colour(string material) => material switch
    {
        "Plinth" => new Color(90, 96, 102),
        "Appliance" => new Color(80, 85, 92),
        "Handle" => new Color(184, 190, 196), // bright metal
        "Recess" => new Color(47, 51, 56),    // the in-recess shade
        _ => KitchenMaterials.Find(material) switch { var m => new Color(m.R, m.G, m.B) },
    };

    private static ElementId Material(Document document, string category, string name, Color colour)
    {
        var full = Obtalix.Core.Naming.LorrivanNames.Material(category, name);
        var existing = new FilteredElementCollector(document).OfClass(typeof(Material))
            .Cast<Material>().FirstOrDefault(m => m.Name == full);
        // An existing material is reused without changing its colour or category.
        if (existing is not null)
        {
            return existing.Id;
        }

        var material = (Material)document.GetElement(Autodesk.Revit.DB.Material.Create(document, full));
        material.Color = colour;
        material.MaterialCategory = category;
        return material.Id;
    }

    /// <summary>One single-layer floor type per name, duplicated from the first
    /// non-foundation floor type of the project.</summary>
    private static ElementId FloorType(Document document, string name, double thickness, ElementId material)
    {
        // Foundation slabs are left out, both as a match and as the type to copy.
        var floorTypes = new FilteredElementCollector(document).OfClass(typeof(FloorType))
            .Cast<FloorType>().Where(t => t.IsFoundationSlab == false).ToList();
        var existing = floorTypes.FirstOrDefault(t => t.Name == name);
        if (existing is not null)
        {
            // An existing type keeps its thickness and material; only its empty mark may be
            // stamped.
            Stamp(existing, name); return existing.Id;
        }

        var type = (FloorType)(floorTypes.FirstOrDefault()
                               ?? throw new InvalidOperationException("ไฟล์นี้ไม่มี Floor Type ให้คัดลอก"))
            .Duplicate(name);
        var structure = CompoundStructure.CreateSingleLayerCompoundStructure(
            MaterialFunctionAssignment.Finish1, thickness * FT, material);
        structure.EndCap = EndCapCondition.Both;
        type.SetCompoundStructure(structure);
        type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?.Set(name);
        MadeType(type, name);
        return type.Id;
    }

    /// <summary>One single-layer basic wall type per name, duplicated from the first
    /// basic wall type of the project.</summary>
    private static ElementId WallType(Document document, string name, double thickness, ElementId material)
    {
        // Only basic wall types are matched and copied, as the single-layer structure is set on
        // them.
        var wallTypes = new FilteredElementCollector(document).OfClass(typeof(WallType))
            .Cast<WallType>().Where(t => t.Kind == WallKind.Basic).ToList();
        var existing = wallTypes.FirstOrDefault(t => t.Name == name);
        if (existing is not null)
        {
            Stamp(existing, name); return existing.Id;
        }

        var type = (WallType)(wallTypes.FirstOrDefault()
                              ?? throw new InvalidOperationException("ไฟล์นี้ไม่มี Basic Wall Type ให้คัดลอก"))
            .Duplicate(name);
        type.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(
            MaterialFunctionAssignment.Structure, thickness * FT, material));
        type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?.Set(name);
        MadeType(type, name);
        return type.Id;
    }

    /// <summary>Counter top / slab from a metric outline: level, top offset, comment.</summary>
    private static Floor Slab(Document document, KitchenSpec spec, KitchenPlace place,
        IReadOnlyList<(double X, double Y)> outline, IReadOnlyList<Box3> holes, ElementId type,
        double topMm, string comment)
    {
        static CurveLoop Loop(IReadOnlyList<(double X, double Y)> pts, KitchenPlace place)
        {
            var loop = new CurveLoop();
            var world = pts.Select(p =>
            {
                var q = World(place, p.X, p.Y, 0);
                // Every point is at the level's elevation, so each loop is flat and lies on the
                // floor's level.
                return new XYZ(q.X, q.Y, place.Level.ProjectElevation);
            }).ToList();
            for (var i = 0; i < world.Count; i++)
            {
                // The modulo closes the loop back to its first point.
                loop.Append(Line.CreateBound(world[i], world[(i + 1) % world.Count]));
            }

            return loop;
        }

        var loops = new List<CurveLoop> { Loop(outline, place) };
        foreach (var hole in holes) // each hole: a rectangular opening in the floor
        {
            // Each hole becomes an extra loop of the floor, cut out as an opening.
            loops.Add(Loop([(hole.X0, hole.Y0), (hole.X1, hole.Y0), (hole.X1, hole.Y1), (hole.X0, hole.Y1)],
                place));
        }

        var floor = Floor.Create(document, loops, type, place.Level.Id);
        // This offset sets the floor's top face, so the thickness hangs below topMm.
        floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(topMm * FT);
        floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(0);
        floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment);
        return floor;
    }

    /// <summary>Clears the type mark of a newly made type, then stamps its bucket.</summary>
    private static void MadeType(ElementType type, string family)
    {
        var blank = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
        if (blank is not null && !blank.IsReadOnly)
        {
            blank.Set(string.Empty);
        }

        // The mark is cleared first because a duplicate inherits its source type's mark, and Stamp
        // writes only into an empty one.
        Stamp(type, family);
    }

    /// <summary>Writes the assembly code for this family and type into an empty type mark.</summary>
    private static void Stamp(ElementType type, string family)
    {
        // With no code for this family and type, the mark is left alone.
        if (Obtalix.Core.Families.LorrivanAssemblyCodes.For(family, type.Name) is not { } code)
        {
            return;
        }

        var mark = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
        // A mark that already holds text is never overwritten, so a code typed by hand survives
        // later builds.
        if (mark is not null && !mark.IsReadOnly && string.IsNullOrWhiteSpace(mark.AsString()))
        {
            mark.Set(code);
        }
    }

    /// <summary>A millimetre value rounded to a whole number, invariant culture.</summary>
    internal static string Millimetres(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}
