using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The pond on the Revit side, through the Revit API.
///
/// Nothing in this class simulates. It builds the ground as Toposolids marked with the pond's name,
/// reads drawn references back into site coordinates, puts the site photograph on the ground type,
/// stores the cut and fill volumes and the pond record on the model, and hands a Toposolid's surface
/// back as a triangulation. The arithmetic lives in Obtalix.Core.Pond.
/// </summary>
public static class RevitPond
{
    public const string ExistingGround = "Existing Ground(ผิวดินเดิม)";
    public const string FinishedGround = "Finished Ground(ผิวดินใหม่)";

    /// <summary>Shared parameters OBTALIX writes the cut and the fill into.</summary>
    public const string CutParameter = "ดินขุด (OBTALIX)";
    public const string FillParameter = "ดินถม (OBTALIX)";
    private static readonly Guid CutGuid = new("7c3e1a52-2f4b-4d8e-9a61-0b5c7d3e9f11");
    private static readonly Guid FillGuid = new("7c3e1a52-2f4b-4d8e-9a61-0b5c7d3e9f12");

    /// <summary>
    /// This text is the only key Made uses to find the pond's Toposolids. Changing its format or
    /// the two ground labels leaves ground made earlier unfound.
    /// </summary>
    public static string Mark(string pond, bool existing) =>
        $"OBTALIX Pond · {pond} · {(existing ? "ผิวดินเดิม" : "ผิวดินใหม่")}";

    // ------------------------------------------------------------------ coordinates

    /// <summary>
    /// The transform from site metres to Revit internal feet, optionally through the active project
    /// location's total transform when the pond is placed in shared coordinates.
    /// </summary>
    public static Transform ToInternal(Document document, bool shared)
    {
        // Metres to feet.
        var scale = Transform.Identity.ScaleBasis(3.280839895013123);
        if (!shared) return scale;
        // The order is scale first, then the project location's total transform. Site metres
        // become feet before they are placed in shared coordinates.
        return document.ActiveProjectLocation.GetTotalTransform().Multiply(scale);
    }

    /// <summary>
    /// The Toposolid Type OBTALIX applies, matched by name; the first match is taken.
    /// </summary>
    public static ElementId Type(Document document, string name)
    {
        var types = new FilteredElementCollector(document).OfClass(typeof(ToposolidType)).Cast<ToposolidType>().ToList();
        // Names must match exactly, including the Thai suffix. When several types share a name,
        // collector order decides which one is used.
        var found = types.FirstOrDefault(t => t.Name == name);
        if (found != null) return found.Id;

        // Not there: duplicate the model's first ground type and keep its make-up. The original is
        // never edited in place.
        var source = types.FirstOrDefault()
            ?? throw new InvalidOperationException("ไฟล์ไม่มี Toposolid Type ให้ต้นแบบ");
        // Duplicate copies the source's layers, so the new type starts with the first type's
        // make-up.
        var duplicate = (ToposolidType)source.Duplicate(name);
        RevitModelWriter.StampMadeType(duplicate, name);
        return duplicate.Id;
    }

    // ------------------------------------------------------------------ the made ground

    /// <summary>
    /// The Toposolids OBTALIX made for this pond - found by their mark, never by position.
    /// </summary>
    public static List<Toposolid> Made(Document document, string pond, bool existing)
    {
        var mark = Mark(pond, existing);
        return new FilteredElementCollector(document).OfClass(typeof(Toposolid)).Cast<Toposolid>()
            .Where(t => t.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == mark).ToList();
    }

    /// <summary>
    /// One Toposolid from the given points, lifted so its lowest point sits just above the level and
    /// given a depth at base that takes the lift back out, then marked.
    /// </summary>
    public static Toposolid Make(Document document, IEnumerable<Obtalix.Core.Pond.TerrainPoint> points,
        Transform toInternal, ElementId type, Level level, string mark)
    {
        // Points arrive in site metres. After this line every coordinate is in internal feet,
        // including the lift arithmetic below.
        var work = points.Select(p => toInternal.OfPoint(new XYZ(p.X, p.Y, p.Z))).ToList();
        // A slab of the pond's own depth lifted to the reference is governed by its bottom: the whole
        // surface clips to the bottom face and Revit reports the ground as cut everywhere. A small gap
        // keeps the surface in place; the cut it no longer self-reports is the pond data itself.
        var lift = level.ProjectElevation - work.Min(p => p.Z) + 0.05;
        // The tolerance skips a lift that is effectively zero, which leaves the points and the
        // depth at base untouched.
        if (Math.Abs(lift) > 1e-9) work = work.Select(p => new XYZ(p.X, p.Y, p.Z + lift)).ToList();
        var made = Toposolid.Create(document, work, type, level.Id);
        if (Math.Abs(lift) > 1e-9)
            made.get_Parameter(BuiltInParameter.TOPOSOLID_DEPTH_AT_BASE)?.Set(-lift);
        // The mark is set last, after any depth change, so that Made can find this solid.
        made.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(mark);
        return made;
    }

    /// <summary>
    /// The same, inside a drawn pond reference: <paramref name="boundary"/> becomes one closed profile
    /// at the level's elevation.
    /// </summary>
    public static Toposolid MakeWithin(Document document, IReadOnlyList<Obtalix.Core.Pond.PondPoint> boundary,
        IEnumerable<Obtalix.Core.Pond.TerrainPoint> points, Transform toInternal,
        ElementId type, Level level, string mark)
    {
        var work = points.Select(p => toInternal.OfPoint(new XYZ(p.X, p.Y, p.Z))).ToList();
        // The same lift as in Make, taken from the terrain points only. The boundary does not
        // affect it.
        var lift = level.ProjectElevation - work.Min(p => p.Z) + 0.05;
        if (Math.Abs(lift) > 1e-9) work = work.Select(p => new XYZ(p.X, p.Y, p.Z + lift)).ToList();

        var line = boundary.Select(p =>
        {
            var q = toInternal.OfPoint(new XYZ(p.X, p.Y, 0));
            // Boundary heights are ignored. The profile is flattened onto the level's elevation,
            // which is below the lifted surface by at least 0.05 ft.
            return new XYZ(q.X, q.Y, level.ProjectElevation);
        }).ToList();
        var loop = new CurveLoop();
        // The modulo closes the loop back to the first point. The boundary must not repeat its
        // first point at the end, or the last segment would have zero length.
        for (var i = 0; i < line.Count; i++) loop.Append(Line.CreateBound(line[i], line[(i + 1) % line.Count]));
        var made = Toposolid.Create(document, new List<CurveLoop> { loop }, work, type, level.Id);

        if (Math.Abs(lift) > 1e-9)
            made.get_Parameter(BuiltInParameter.TOPOSOLID_DEPTH_AT_BASE)?.Set(-lift);
        made.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(mark);
        return made;
    }

    // ------------------------------------------------------------------ drawn references

    /// <summary>A drawn toposolid's boundary in the site coordinates the pond is solved in.</summary>
    /// <remarks>
    /// Toposolid boundary geometry is Revit internal coordinates. Return the document to the same
    /// interpretation as the made ground with the inverse of the transform the writer uses.
    /// </remarks>
    public static List<Obtalix.Core.Pond.PondPoint> Drawn(Element element, Transform toInternal)
    {
        // This is the inverse of the writer's transform. A reference drawn in Revit returns to the
        // same site metres the made ground was built from.
        var back = toInternal.Inverse;
        if (element is Autodesk.Revit.DB.Architecture.TopographySurface surface)
            return surface.GetBoundaryPoints().Select(p => back.OfPoint(p))
                .Select(m => new Obtalix.Core.Pond.PondPoint(m.X, m.Y)).ToList();

        // Only Toposolids and floors have a sketch here. Any other element gets an invalid id and
        // ends up with an empty result.
        var sketchId = element is Toposolid slab ? slab.SketchId
            : element is Floor floor ? floor.SketchId
            : ElementId.InvalidElementId;
        if (element.Document.GetElement(sketchId) is not Sketch sketch)
            return new List<Obtalix.Core.Pond.PondPoint>();

        List<Obtalix.Core.Pond.PondPoint>? best = null;
        var bestArea = 0d;
        foreach (CurveArray profile in sketch.Profile)
        {
            var loop = new List<Obtalix.Core.Pond.PondPoint>();
            foreach (Curve curve in profile)
            {
                // A line gives only its start point. The next curve's start already supplies its
                // end point.
                var samples = curve is Line
                    ? new List<XYZ> { curve.GetEndPoint(0) }
                    : curve.Tessellate().Take(curve.Tessellate().Count - 1).ToList();
                foreach (var sample in samples)
                {
                    // The back transform may carry a Z value. It is discarded and only plan X and
                    // Y are kept.
                    var m = back.OfPoint(sample);
                    loop.Add(new Obtalix.Core.Pond.PondPoint(m.X, m.Y));
                }
            }
            // The pond is the profile with the largest area.
            var area = 0d;
            // This is the shoelace sum, which is twice the signed area. Only its magnitude is
            // compared, so loop direction does not matter. A unit square gives 2 either way.
            for (var i = 0; i < loop.Count; i++)
                area += loop[i].X * loop[(i + 1) % loop.Count].Y - loop[(i + 1) % loop.Count].X * loop[i].Y;
            // A strict comparison against a start of 0 means degenerate loops are never chosen. On
            // a tie, the earlier profile wins. If every profile is degenerate, the result is
            // empty.
            if (Math.Abs(area) <= bestArea) continue;
            bestArea = Math.Abs(area);
            best = loop;
        }
        return best ?? new();
    }

    public static bool Excavate(Toposolid existing, Toposolid pond)
    {
        // When Revit refuses the pairing, nothing is changed and the caller gets false.
        if (!existing.CanBeExcavatedBy(pond.Id)) return false;
        existing.ExcavateBy(pond.Id);
        return true;
    }

    /// <summary>
    /// The existing ground is created in the first phase and the made ground in the last, where the
    /// file carries at least two phases; left alone otherwise.
    /// </summary>
    public static void Phase(Document document, Toposolid? existing, Toposolid made)
    {
        // With fewer than two phases, first and last would be the same phase, so both elements
        // keep their phases.
        if (document.Phases.Size < 2) return;
        var before = document.Phases[0];
        var after = document.Phases[document.Phases.Size - 1];
        // Phases[0] is the earliest phase in the file. Existing ground may be absent, and then
        // only the made ground is phased.
        existing?.get_Parameter(BuiltInParameter.PHASE_CREATED)?.Set(before.Id);
        made.get_Parameter(BuiltInParameter.PHASE_CREATED)?.Set(after.Id);
    }

    // ------------------------------------------------------------------ the photograph

    /// <summary>
    /// The site photograph on the ground type's first layer, its extent given in metres.
    /// </summary>
    public static bool Photo(Document document, string name, string image,
        double leftM, double bottomM, double widthM, double heightM, ElementId groundType)
    {
        // One material per site. Without an appearance asset, one is duplicated from a model asset
        // that carries a diffuse slot, under the first name the file does not already use.
        var materialName = "LORRIVAN_Site_Ortho " + name;
        var material = new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(m => m.Name == materialName);
        // An existing material with no readable appearance asset is reused, and a new asset is
        // attached to it.
        var source = material == null ? null :
            document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;

        if (source == null)
        {
            var template = new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>()
                .FirstOrDefault(a => a.GetRenderingAsset()?.FindByName("generic_diffuse") != null);
            // Without any asset that has a diffuse slot to copy, nothing is created and the photo
            // is reported as not applied.
            if (template == null) return false;
            var taken = new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>().Select(a => a.Name ?? "").ToHashSet();
            var chosen = materialName;
            // The suffix climbs until the name is free. If the base name and "(2)" are taken,
            // "(3)" is used. Only the asset gets the suffix. The material keeps the plain name.
            for (var rename = 2; taken.Contains(chosen); rename++) chosen = $"{materialName} ({rename})";
            source = template.Duplicate(chosen);
            if (material == null)
                material = (Material)document.GetElement(
                    Material.Create(document, materialName));
            material.AppearanceAssetId = source.Id;
        }

        using var edit = new Autodesk.Revit.DB.Visual.AppearanceAssetEditScope(document);
        var assets = edit.Start(source.Id);
        // The template search guarantees this slot exists on the duplicated asset and on any asset
        // found through the material.
        var slot = (Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)assets.FindByName("generic_diffuse");
        var bitmap = slot.GetSingleConnectedAsset();
        // This only writes properties the bitmap already has, converting metres into each
        // property's own unit. It is called after the bitmap is ensured below.
        void Set(string property, double metres)
        {
            if (bitmap?.FindByName(property) is Autodesk.Revit.DB.Visual.AssetPropertyDistance d)
                d.Value = UnitUtils.Convert(metres, UnitTypeId.Meters, d.GetUnitTypeId());
        }
        // A diffuse slot with no texture gets a unified bitmap, so the writes that follow always
        // have a target.
        if (bitmap == null) { slot.AddConnectedAsset("UnifiedBitmapSchema"); bitmap = slot.GetSingleConnectedAsset(); }
        ((Autodesk.Revit.DB.Visual.AssetPropertyString)bitmap.FindByName
            (Autodesk.Revit.DB.Visual.UnifiedBitmap.UnifiedbitmapBitmap)).Value = image;
        // The scale lock is released first, so width and height can be set independently.
        // Otherwise one would drive the other.
        if (bitmap.FindByName(Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureScaleLock)
            is Autodesk.Revit.DB.Visual.AssetPropertyBoolean scaleLock) scaleLock.Value = false;
        Set(Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldScaleX, widthM);
        Set(Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldScaleY, heightM);
        // The offsets place the image's bottom-left corner at the given site metres, so the
        // photograph lines up with the site coordinates.
        Set(Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldOffsetX, leftM);
        Set(Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldOffsetY, bottomM);
        // Committing with true writes the asset edits back into the model.
        edit.Commit(true);

        if (document.GetElement(groundType) is ToposolidType slab && slab.GetCompoundStructure() is { } make)
        {
            // Layer 0 is the type's first layer. The change only takes effect once the structure
            // is set back onto the type.
            make.SetMaterialId(0, material.Id);
            slab.SetCompoundStructure(make);
        }
        return true;
    }

    /// <summary>
    /// The cut and the fill on the pond, as shared parameters bound to Toposolids, where schedules,
    /// tags and exports read them.
    /// </summary>
    public static void SetVolumes(Toposolid pond, double cutM3, double fillM3)
    {
        var document = pond.Document;
        // The parameters are added only when the document lacks either GUID.
        var existing = new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement))
            .Cast<SharedParameterElement>().Select(p => p.GuidValue).ToHashSet();
        // If either GUID is missing, both parameters are added again. Definitions and bindings
        // already present are reused, not duplicated.
        if (!existing.Contains(CutGuid) || !existing.Contains(FillGuid))
            AddVolumeParameters(document);
        // Values arrive in cubic metres and are stored in internal units. If the parameter is not
        // bound, the null check skips the write silently.
        pond.get_Parameter(CutGuid)?.Set(UnitUtils.ConvertToInternalUnits(cutM3, UnitTypeId.CubicMeters));
        pond.get_Parameter(FillGuid)?.Set(UnitUtils.ConvertToInternalUnits(fillM3, UnitTypeId.CubicMeters));
    }

    // ------------------------------------------------------------------ failure handling

    /// <summary>
    /// Deletes warnings, keeps the first error's text and rolls the transaction back when there is one.
    /// </summary>
    public sealed class Quiet : IFailuresPreprocessor
    {
        public string? Error { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (var fail in failures.GetFailureMessages())
            {
                // Warnings are deleted, so they never reach the user. Only the first non-warning's
                // text is kept.
                if (fail.GetSeverity() == FailureSeverity.Warning) failures.DeleteWarning(fail);
                else Error ??= fail.GetDescriptionText();
            }
            // A single error rolls back the whole transaction, including any other changes it
            // held.
            return Error == null ? FailureProcessingResult.Continue : FailureProcessingResult.ProceedWithRollBack;
        }
    }

    private static void AddVolumeParameters(Document document)
    {
        var app = document.Application;
        // The shared parameter file is a blank temporary file. The GUIDs are fixed in code, so the
        // file's contents do not need to survive.
        var parameterFile = Path.Combine(Path.GetTempPath(), "OBTALIX_PondVolumes.txt");
        // Emptying the file on every call means the group and definitions are always recreated
        // from nothing, with the same GUIDs.
        File.WriteAllText(parameterFile, "");
        var original = app.SharedParametersFilename;
        try
        {
            // The application's shared parameter path is swapped temporarily. The finally block
            // restores it, even when an exception is thrown.
            app.SharedParametersFilename = parameterFile;
            var file = app.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("เปิดไฟล์ Shared Parameter ของ OBTALIX ไม่ได้");
            var group = file.Groups["OBTALIX Pond"] ?? file.Groups.Create("OBTALIX Pond");
            var categories = app.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(document, BuiltInCategory.OST_Toposolid));
            foreach (var (name, guid) in new[] { (CutParameter, CutGuid), (FillParameter, FillGuid) })
            {
                // The lookup is by GUID, not name, so the bound parameter matches what SetVolumes
                // reads.
                var definition = group.Definitions.OfType<ExternalDefinition>().FirstOrDefault(d => d.GUID == guid)
                    ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(name, SpecTypeId.Volume) { GUID = guid });
                // This binds the parameter as an instance parameter on Toposolids only, under
                // Data.
                if (!document.ParameterBindings.Contains(definition))
                    document.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories), GroupTypeId.Data);
            }
        }
        finally
        {
            // A null original path is restored as an empty string.
            try { app.SharedParametersFilename = original ?? ""; }
            // Some stored paths are refused when set back; the parameters are already bound.
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
    }

    // ------------------------------------------------------------------ the core's model
    //
    // The record is the pond's core model, stored on the element as extensible storage so it travels
    // with the file.

    private static readonly Guid RecordSchemaId = new("5b0e9a3c-6d21-4f8e-b7a4-2c9d1e0f6a57");

    public static Obtalix.Core.Pond.PondRecord? Record(Element element)
    {
        var schema = Schema.Lookup(RecordSchemaId);
        // When the file has never stored a record, the schema is absent and there is nothing to
        // read.
        if (schema == null) return null;
        var entity = element.GetEntity(schema);
        // An element without this entity returns null, not an empty record.
        return entity != null && entity.IsValid() ? Obtalix.Core.Pond.PondRecord.Parse(entity.Get<string>("Payload")) : null;
    }

    public static void Keep(Element element, Obtalix.Core.Pond.PondRecord record)
    {
        var schema = Schema.Lookup(RecordSchemaId);
        if (schema == null)
        {
            // Reading is open; writing is kept to the vendor.
            var builder = new SchemaBuilder(RecordSchemaId);
            builder.SetSchemaName("ObtalixPond");
            builder.SetVendorId("KNWH");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField("Payload", typeof(string));
            // The schema is built once per session or file. Later calls look it up by the same
            // fixed GUID.
            schema = builder.Finish();
        }
        var entity = new Entity(schema);
        entity.Set("Payload", record.ToJson());
        // Setting the entity replaces any earlier record on the element. Only one record is kept.
        element.SetEntity(entity);
    }

    // ------------------------------------------------------------------ one surface, as the web reads it

    /// <summary>
    /// A Toposolid's own triangulation in site coordinates - the same surface the pond is solved
    /// against.
    /// </summary>
    public static Obtalix.Core.Pond.TerrainMesh Top(Element toposolid, Transform toInternal)
    {
        var back = toInternal.Inverse;
        var points = new List<Obtalix.Core.Pond.TerrainPoint>();
        var triangles = new List<(int A, int B, int C)>();

        // Fine detail level is used, so the triangulation follows the surface as closely as Revit
        // will give it.
        var geometry = toposolid.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
        foreach (var mesh in Meshes(geometry))
        {
            for (var i = 0; i < mesh.NumTriangles; i++)
            {
                var triangle = mesh.get_Triangle(i);
                // Vertices are never shared. Each triangle adds its own three points, so the point
                // count is always three times the triangle count.
                var start = points.Count;
                for (var v = 0; v < 3; v++)
                {
                    var p = back.OfPoint(triangle.get_Vertex(v));
                    points.Add(new Obtalix.Core.Pond.TerrainPoint(p.X, p.Y, p.Z));
                }
                triangles.Add((start, start + 1, start + 2));
            }
        }

        // The solids carry the faces too. Faces whose normal at the middle of their extent does not
        // point upward are dropped - the surface is the relief, not its cut reveals.
        foreach (var solid in Solids(geometry))
        {
            foreach (Face face in solid.Faces)
            {
                var box = face.GetBoundingBox();
                // This is the midpoint of the face's parameter-space box, not a point in the
                // model. On a strongly curved face it may not be representative.
                var u = (box.Min + box.Max) / 2;
                // Faces whose normal Z is below 0.05 are skipped. That covers downward faces and
                // near-vertical reveals, so only the upper relief is exported.
                if (face.ComputeNormal(u).Z < 0.05) continue;

                var mesh = face.Triangulate();
                for (var i = 0; i < mesh.NumTriangles; i++)
                {
                    var triangle = mesh.get_Triangle(i);
                    var start = points.Count;
                    for (var v = 0; v < 3; v++)
                    {
                        var p = back.OfPoint(triangle.get_Vertex(v));
                        points.Add(new Obtalix.Core.Pond.TerrainPoint(p.X, p.Y, p.Z));
                    }
                    triangles.Add((start, start + 1, start + 2));
                }
            }
        }
        return new Obtalix.Core.Pond.TerrainMesh(points, triangles, true, null, null);
    }

    private static IEnumerable<Mesh> Meshes(GeometryElement? geometry)
    {
        if (geometry == null) yield break;
        foreach (var item in geometry)
        {
            // Geometry instances are followed recursively, so meshes nested in instances are
            // included in instance coordinates.
            if (item is Mesh mesh) yield return mesh;
            else if (item is GeometryInstance instance)
                foreach (var m in Meshes(instance.GetInstanceGeometry())) yield return m;
        }
    }

    /// <summary>Whether the element is a Toposolid, a floor or a topography surface.</summary>
    public static bool IsSurface(Element e) => e is Toposolid or Floor or Autodesk.Revit.DB.Architecture.TopographySurface;

    private static IEnumerable<Solid> Solids(GeometryElement? geometry)
    {
        if (geometry == null) yield break;
        foreach (var item in geometry)
        {
            // Solids of zero volume are skipped, because they carry no faces that belong to the
            // ground.
            if (item is Solid solid && solid.Volume > 0)
                yield return solid;
            else if (item is GeometryInstance instance)
                foreach (var s in Solids(instance.GetInstanceGeometry())) yield return s;
        }
    }
}
