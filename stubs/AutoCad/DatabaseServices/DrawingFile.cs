// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// the stand-in's own drawing file, plain text and not DWG: one record a line, its fields split by tabs.
// A drawing saved by SaveAs reads back with ReadDwgFile as it was: units, layers, blocks with their
// entities (in order), layouts and image definitions.
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database
{
    private const string Header = "OBTALIX AutoCAD stand-in drawing 1";
    private const string Images = "ACAD_IMAGE_DICT";

    private List<string> Save()
    {
        List<string> lines = [Header, Record("units", Insunits, Measurement, N(Ltscale), Psltscale)];
        // Only each layer's name and plot flag are written. A DWG keeps every layer property, such
        // as colour and linetype.
        foreach (var layer in Live<LayerTableRecord>()) lines.Add(Record("layer", layer.Name, layer.IsPlottable));
        var blocks = Live<BlockTableRecord>().ToList();
        string Index(ObjectId id) => blocks.FindIndex(b => b.ObjectId == id).ToString(CultureInfo.InvariantCulture);
        foreach (var block in blocks)
        {
            lines.Add(Record("block", block.Name));
            // Only lines, text, viewports and rotated dimensions are written, each with its colour
            // method alone; any other entity throws NotSupportedException, where AutoCAD saves
            // entities of every kind with their full colour.
            foreach (var id in block)
                lines.Add(Get(id) switch
                {
                    Line l => Record("line", l.Layer, l.Color.ColorMethod, P(l.StartPoint), P(l.EndPoint)),
                    DBText t => Record("text", t.Layer, t.Color.ColorMethod, P(t.Position), t.TextString),
                    Viewport v => Record("viewport", v.Layer, v.Color.ColorMethod, P(v.CenterPoint), N(v.Width), N(v.Height),
                        N(v.ViewDirection.X), N(v.ViewDirection.Y), N(v.ViewDirection.Z), P(v.ViewTarget),
                        N(v.ViewCenter.X), N(v.ViewCenter.Y), N(v.CustomScale), v.On, v.Locked),
                    RotatedDimension d => Record("dimension", d.Layer, d.Color.ColorMethod, d.DimBlockId.IsNull ? "-1" : Index(d.DimBlockId)),
                    var other => throw new NotSupportedException(other.GetType().Name),
                });
        }
        foreach (var entry in (DBDictionary)Get(LayoutDictionaryId))
        {
            var layout = (Layout)Get(entry.Value);
            lines.Add(Record("layout", entry.Key, layout.ModelType, Index(layout.BlockTableRecordId)));
        }
        var named = (DBDictionary)Get(NamedObjectsDictionaryId);
        if (named.Contains(Images))
            foreach (var entry in (DBDictionary)Get(named.GetAt(Images)))
                lines.Add(Record("image", entry.Key, ((RasterImageDef)Get(entry.Value)).SourceFileName));
        return lines;
    }

    /// <summary>Replaces the drawing with the one the lines hold; false, leaving it as it was, for a file not in this format.</summary>
    private bool Load(string[] lines)
    {
        if (lines.Length == 0 || lines[0] != Header) return false;
        _objects.Clear();
        var layers = new LayerTable();
        LayerTableId = Add(layers);
        var named = new DBDictionary();
        NamedObjectsDictionaryId = Add(named);
        var layouts = new DBDictionary();
        LayoutDictionaryId = named.SetAt("ACAD_LAYOUT", layouts);
        var table = new BlockTable();
        BlockTableId = Add(table);
        List<ObjectId> blocks = [];
        List<(RotatedDimension Dimension, int Block)> dimensions = [];
        DBDictionary? images = null;
        foreach (var f in lines.Skip(1).Select(line => line.Split('\t')))
        {
            Entity? entity = null;
            switch (f[0])
            {
                case "units":
                    (Insunits, Measurement, Ltscale, Psltscale) = (Enum.Parse<UnitsValue>(f[1]), Enum.Parse<MeasurementValue>(f[2]), D(f[3]), bool.Parse(f[4]));
                    break;
                case "layer":
                    layers.Add(new LayerTableRecord { Name = f[1], IsPlottable = bool.Parse(f[2]) });
                    break;
                case "block":
                    blocks.Add(table.Add(new BlockTableRecord { Name = f[1] }));
                    break;
                case "line":
                    entity = new Line(P(f, 3), P(f, 6));
                    break;
                case "text":
                    entity = new DBText { Position = P(f, 3), TextString = string.Join('\t', f[6..]) };
                    break;
                case "viewport":
                    entity = new Viewport
                    {
                        CenterPoint = P(f, 3), Width = D(f[6]), Height = D(f[7]),
                        ViewDirection = new Vector3d(D(f[8]), D(f[9]), D(f[10])), ViewTarget = P(f, 11),
                        ViewCenter = new Point2d(D(f[14]), D(f[15])), CustomScale = D(f[16]), On = bool.Parse(f[17]), Locked = bool.Parse(f[18]),
                    };
                    break;
                case "dimension":
                    var dimension = new RotatedDimension();
                    dimensions.Add((dimension, int.Parse(f[3], CultureInfo.InvariantCulture)));
                    entity = dimension;
                    break;
                case "layout":
                    var block = blocks[int.Parse(f[3], CultureInfo.InvariantCulture)];
                    layouts.SetAt(f[1], new Layout { LayoutName = f[1], ModelType = bool.Parse(f[2]), BlockTableRecordId = block });
                    if (bool.Parse(f[2])) ModelSpaceId = block;
                    break;
                case "image":
                    if (images is null) named.SetAt(Images, images = new DBDictionary());
                    images.SetAt(f[1], new RasterImageDef { SourceFileName = f[2] });
                    break;
            }
            if (entity is null) continue;
            entity.Layer = f[1];
            // Only ByLayer and ByBlock come back: any other colour method reads back as ByBlock.
            // AutoCAD keeps the colour itself.
            entity.Color = Enum.Parse<ColorMethod>(f[2]) == ColorMethod.ByLayer ? Color.ByLayer : new Color(ColorMethod.ByBlock);
            ((BlockTableRecord)Get(blocks[^1])).AppendEntity(entity);
        }
        foreach (var (dimension, block) in dimensions)
            if (block >= 0) dimension.DimBlockId = blocks[block];
        return true;
    }

    /// <summary>The objects of a kind that are not erased, in the order they were added.</summary>
    private IEnumerable<T> Live<T>() where T : DBObject =>
        _objects.Values.OfType<T>().Where(o => !o.IsErased).OrderBy(o => o.ObjectId.Handle);

    private static string Record(params object[] fields) => string.Join('\t', fields);
    private static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static string P(Point3d p) => Record(N(p.X), N(p.Y), N(p.Z));
    private static double D(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    private static Point3d P(string[] f, int at) => new(D(f[at]), D(f[at + 1]), D(f[at + 2]));
}
