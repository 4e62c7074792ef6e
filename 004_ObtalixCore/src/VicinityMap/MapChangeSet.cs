/*
 * Builds the change sets that edit a vicinity map drawn on one layer of a drafting view: creating
 * the view, previewing, placing or replacing a reference image, and redrawing after the map data
 * changes. Update does most of the work. It compares the before and after maps and clears the
 * layer sources that changed. It then redraws the roads as one shared area, redraws each changed
 * item through Draw, and draws the frame and its notice when needed. Unless it refuses the change,
 * it ends by saving the after map as JSON on the layer. On the layer, each item is a source named
 * by its Id, next to the fixed sources for roads, frame, image and preview.
 */
using System.Collections.ObjectModel;
using Obtalix.Core.Drafting;
using Obtalix.Core.Wiring;
using Obtalix.Core.Setup;
using Obtalix.Core.Changes;
using Obtalix.Core.Abstractions;
using Obtalix.Core.SitePlan;

namespace Obtalix.Core.VicinityMap;

public static class MapChangeSet
{
    /// <summary>
    /// Every operation built here targets this one layer, so separate sources inside it can be
    /// cleared and redrawn without touching the others.
    /// </summary>
    public const string Layer = "vicinity-map";
    public const string RoadsSource = "roads";
    public const string ViewName = "แผนที่โดยสังเขป";
    public const string PreviewSource = "preview";
    public const int DefaultScale = 1000;
    /// <summary>
    /// The image width is in paper millimetres; PlaceImage passes it through MapScale.ToModel with
    /// the view's scale before placing.
    /// </summary>
    public const double ImageWidthMm = 200;
    public const int MaxImageTransparency = 90;
    public const string ImageSource = "image";
    public const string FrameSource = "frame";
    /// <summary>
    /// Written at the frame's lower corner only when the map came from OpenStreetMap and the frame
    /// source is being redrawn.
    /// </summary>
    public const string OsmNotice = "© OpenStreetMap contributors";

    public static readonly LayerFill RoadFill = new("KH_แผนที่ ถนน", 223, 227, 232);
    public static readonly LayerLineStyle RoadEdge = new("KH_แผนที่ ขอบถนน", 30, 41, 59, 2);
    public static readonly LayerLineStyle RiverBank = new("KH_แผนที่ แม่น้ำ", 31, 93, 168, 2, LayerDash.Dashed, 2, 1);
    public static readonly LayerLineStyle BridgeRail = new("KH_แผนที่ สะพาน", 15, 39, 64, 4);
    public static readonly LayerLineStyle FrameEdge = new("KH_แผนที่ กรอบ", 0, 0, 0, 4);

    public static ChangeSet Preview(string viewId, IReadOnlyList<Pt> points)
        => ViewLayer.PreviewLine(Layer, viewId, points);

    // Clear the drafting preview, then redraw: otherwise it would linger where
    // the item used to be.
    public static ChangeSet UpdateAfterPreview(string viewId, int scale, MapData before, MapData after)
        => new(ViewName, new ChangeOperation[]
        {
            new ClearLayerOperation(Layer, viewId, [PreviewSource]),
        }.Concat(Update(viewId, scale, before, after).Operations).ToArray());

    public static ChangeSet CreateView(int scale)
        => new("สร้างวิวแผนที่โดยสังเขป", new[] { new CreateMapViewOperation(ViewName, scale) });

    public static ChangeSet PlaceImage(string viewId, int scale, string path, Pt centre)
        => new("วางภาพอ้างอิงแผนที่", new ChangeOperation[]
        {
            new PlaceLayerImageOperation(Layer, viewId, path, centre, MapScale.ToModel(ImageWidthMm, scale)),
        });

    public static ChangeSet ReloadImage(string viewId, string path)
        => ViewLayer.ReloadImage(Layer, viewId, path);

    // Clears and places in one undo step.
    public static ChangeSet PlaceImageOnFrame(string viewId, string path, MapFrame frame)
        => new("ภาพแผนที่ในกรอบ", new ChangeOperation[]
        {
            new ClearLayerOperation(Layer, viewId, [ImageSource]),
            new PlaceLayerImageOperation(Layer, viewId, path, frame.Centre, frame.WidthMm),
        });

    /// <summary>
    /// Only the image source is cleared, so roads, items and frame stay; the placement operations
    /// are reused from PlaceImage under this change set's own name.
    /// </summary>
    public static ChangeSet ReplaceImage(string viewId, int scale, string path, Pt centre)
        => new("เปลี่ยนภาพอ้างอิงแผนที่", new ChangeOperation[]
        {
            new ClearLayerOperation(Layer, viewId, [ImageSource]),
        }.Concat(PlaceImage(viewId, scale, path, centre).Operations).ToArray());

    /// <summary>
    /// Ids in after.Items must be unique, or ToDictionary throws. Every id the diff asks to redraw
    /// must exist in after, or the byId lookup throws.
    /// </summary>
    public static ChangeSet Update(string viewId, int scale, MapData before, MapData after)
    {
        // A map read from a newer version is shown, never overwritten with a
        // smaller schema: refuse, so no change set can save through this path.
        if (before.FromNewerVersion || after.FromNewerVersion)
            return new ChangeSet(ViewName, Array.Empty<ChangeOperation>());
        // Gives the sources to clear, the items to redraw and whether the roads must be redrawn.
        var diff = MapChanges.Between(before, after);
        // A changed frame or image source clears and redraws everything,
        // the frame included.
        if (before.Frame != after.Frame || before.FromOsm != after.FromOsm)
        {
            // Forced full redraw. For example, before ids {a, b} and after {b, c} clear a, b, c
            // and the frame, and redraw b and c, so deleted items vanish too.
            diff = new MapChangeList(
                true,
                after.Items.Select(i => i.Id).ToArray(),
                before.Items.Select(i => i.Id).Union(after.Items.Select(i => i.Id))
                    .Append(FrameSource).ToArray());
        }
        var ops = new List<ChangeOperation>();
        // A copy, so adding the roads source does not change diff.ClearItems, which is read again
        // below to decide on the frame.
        var clearRaw = new List<string>(diff.ClearItems);
        if (diff.RedrawRoads) clearRaw.Add(RoadsSource);
        // When nothing changed, no clear operation is added.
        if (clearRaw.Count > 0)
            ops.Add(new ClearLayerOperation(Layer, viewId, clearRaw));
        if (diff.RedrawRoads)
        {
            // Each road is smoothed for drawing and its paper width is turned into model units;
            // the roads are then merged into loops as one area.
            var roads = after.Items.Where(i => i.IsRoad)
                .Select(i => (Loop: (IReadOnlyList<Pt>)SmoothLine(i.Points, scale),
                              Width: MapScale.ToModel(i.WidthMm, scale))).ToArray();
            var regions = MapGeometry.RoadLoops(roads);
            // With a frame, the road area is clipped to the frame's box. If nothing is left, the
            // roads source stays cleared and nothing is drawn.
            if (after.Frame is { } clipped) regions = MapGeometry.ClipLoops(regions, clipped.Min, clipped.Max);
            if (regions.Count > 0)
                ops.Add(new DrawLayerAreaOperation(Layer, viewId, RoadsSource, regions, RoadFill, RoadEdge));
        }
        var byId = after.Items.ToDictionary(i => i.Id);
        // Symbols and names anchored outside the frame are dropped here; lines were already cut to
        // the frame inside Draw.
        foreach (var id in diff.RedrawItems)
            ops.AddRange(Draw(viewId, scale, byId[id], after).Where(op => Inside(op, after.Frame)));
        // The frame is drawn only when the frame source was cleared, which the forced redraw above
        // guarantees when the frame changes. A removed frame is cleared and not redrawn.
        if (after.Frame is { } frame && diff.ClearItems.Contains(FrameSource))
        {
            var (a, b) = (frame.Min, frame.Max);
            // Five points close the rectangle: the Min corner, the two mixed corners, then Max,
            // and back to the start.
            ops.Add(new DrawLayerLinesOperation(Layer, viewId, FrameSource,
                new[] { new[] { a, new Pt(b.X, a.Y), b, new Pt(a.X, b.Y), a } },
                FrameEdge, Smooth: false));
            // OpenStreetMap's attribution is not optional.
            if (after.FromOsm)
                ops.Add(Text(viewId, FrameSource, OsmNotice,
                    new Pt(a.X + MapScale.ToModel(2, scale), a.Y + MapScale.ToModel(3, scale)),
                    0, centred: false));
        }
        // Saving comes last in the same change set, so the drawing and the stored data form one
        // undo step.
        ops.Add(new SaveLayerOperation(Layer, viewId, MapJson.Write(after)));
        return new ChangeSet(ViewName, ops);
    }

    // Symbols and names outside the frame are left out.
    private static bool Inside(ChangeOperation op, MapFrame? frame)
        => frame is null || op switch
        {
            PlaceLayerSymbolOperation s => In(s.At, frame),
            PlaceLayerTextOperation t => In(t.At, frame),
            _ => true,
        };

    /// <summary>
    /// Bounds are inclusive, so a point on the border counts as inside.
    /// </summary>
    private static bool In(Pt p, MapFrame frame)
        => p.X >= frame.Min.X && p.X <= frame.Max.X && p.Y >= frame.Min.Y && p.Y <= frame.Max.Y;

    // Lines crossing the frame are cut at its border.
    private static IReadOnlyList<IReadOnlyList<Pt>> Cut(IReadOnlyList<IReadOnlyList<Pt>> lines, MapFrame? frame)
        => frame is null ? lines
            : new ReadOnlyCollection<IReadOnlyList<Pt>>(lines.SelectMany(
                l => OsmImport.Clip(l, frame.Min, frame.Max)).ToArray());

    // Smoothing is for drawing; the model keeps the road as it was found.
    public static IReadOnlyList<Pt> SmoothLine(IReadOnlyList<Pt> points, int scale)
        => MapGeometry.Smooth(points, MapScale.ToModel(1, scale));

    /// <summary>
    /// Only the symbol kinds have a family; any other kind throws.
    /// </summary>
    public static string FamilyName(MapItem item) => item.Kind switch
    {
        MapKind.Temple => Landmarks.FamilyName(Landmarks.Of(item)),
        MapKind.Place => Landmarks.FamilyName(Landmarks.Of(item)),
        MapKind.Project => "KH_Map_Project",
        _ => throw new ArgumentOutOfRangeException(nameof(item), "ไม่ใช่สัญลักษณ์"),
    };

    /// <summary>
    /// Roads yield only their names here, because their shapes are drawn together as one area in
    /// Update. A kind not listed yields nothing.
    /// </summary>
    private static IEnumerable<ChangeOperation> Draw(string view, int scale, MapItem item, MapData map)
    {
        switch (item.Kind)
        {
            case MapKind.MainRoad or MapKind.LocalRoad:
                if (Name(view, item, scale) is { } name) yield return name;
                break;
            case MapKind.River:
                // When Banks gives no pair, neither the banks nor the river's name is drawn.
                if (MapGeometry.Banks(item.Points, MapScale.ToModel(item.WidthMm, scale)) is (var left, var right))
                {
                    var banks = Cut(new[] { left, right }, map.Frame);
                    if (banks.Count > 0) yield return new DrawLayerLinesOperation(Layer, view, item.Id,
                        banks, RiverBank, Smooth: true, LayerOrder.Back);
                    if (Name(view, item, scale) is { } named) yield return named;
                }
                break;
            case MapKind.Bridge:
                // A bridge needs two points for its ends; with fewer it draws nothing.
                if (item.Points.Count < 2) yield break;
                var (a, b, road) = OnRoad(item, map, scale);
                // The rails run over the width of the road the bridge carries.
                var rails = MapGeometry.BridgeRails(a, b,
                    MapScale.ToModel(road, scale),
                    MapScale.ToModel(1, scale),
                    MapScale.ToModel(1.5, scale),
                    MapScale.ToModel(1, scale));
                rails = Cut(rails, map.Frame);
                if (rails.Count > 0) yield return new DrawLayerLinesOperation(Layer, view, item.Id,
                    rails, BridgeRail, Smooth: false);
                break;
            case MapKind.Temple or MapKind.Place or MapKind.Project:
                // A symbol without a point cannot be placed, so neither it nor its name is drawn.
                if (item.Points.Count == 0) yield break;
                var at = item.Points[0];
                yield return new PlaceLayerSymbolOperation(Layer, view, item.Id, FamilyName(item), at);
                if (Name(view, item, scale) is { } text) yield return text;
                break;
        }
    }

    private static PlaceLayerTextOperation? Name(string view, MapItem item, int scale)
    {
        // No operation is made when NamePlace finds no place for the name.
        if (NamePlace(item, scale) is not (var at, var angle, var centred)) return null;
        return Text(view, item.Id, item.Name, at, angle, centred);
    }

    /// <summary>
    /// Every label uses the subheading role with no extra formatting, and is centred or
    /// left-aligned as asked.
    /// </summary>
    private static PlaceLayerTextOperation Text(string view, string source, string text, Pt at, double angleDeg, bool centred)
        => new(Layer, view, source, new FormattedLabel(text, []),
            at, angleDeg, centred ? LayerTextAlign.Centre : LayerTextAlign.Left, TextRole.Subheading);

    // Where a name is written: beside a symbol, or along a line.
    public static (Pt At, double AngleDeg, bool Centred)? NamePlace(MapItem item, int scale)
    {
        // A project's name sits 3.8 mm right of and 5.2 mm off its point. Other symbols are offset
        // by half their width plus 1 mm, so a 6 mm symbol puts its name 4 mm to the right. A saved
        // label overrides the position and angle, and symbol names are left-aligned.
        if (item.IsSymbol && item.Points.Count > 0)
        {
            var at = item.Points[0];
            var beside = item.Kind == MapKind.Project
                ? new Pt(at.X + MapScale.ToModel(3.8, scale), at.Y + MapScale.ToModel(5.2, scale))
                : new Pt(at.X + MapScale.ToModel(item.WidthMm / 2 + 1, scale), at.Y);
            return (item.Label?.At ?? beside, item.Label?.AngleDeg ?? 0, false);
        }
        if (item.Kind is MapKind.MainRoad or MapKind.LocalRoad or MapKind.River && item.Points.Count >= 2)
        {
            // A moved name stays where it was put; otherwise it is laid on the
            // smoothed line.
            if (item.Label is { } moved) return (moved.At, moved.AngleDeg, true);
            // The spot and angle come from the raw points; the spot is then moved to the nearest
            // point on the smoothed line, so the name sits on the curve that is drawn.
            var placed = MapLabels.Place(item.Points);
            return (MapGeometry.NearestOnLine(placed.At, SmoothLine(item.Points, scale)),
                placed.AngleDeg, true);
        }
        // Bridges, and lines with fewer than two points, get no name.
        return null;
    }

    // A bridge's ends are laid on the nearest road within reach and take its
    // width; with no such road, the main road's default width is used.
    private static (Pt A, Pt B, double Width) OnRoad(MapItem bridge, MapData map, int scale)
    {
        // Only the first and last points matter; any points in between are ignored.
        var a = bridge.Points[0];
        var b = bridge.Points[^1];
        var middle = new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        // A road qualifies when the bridge's midpoint lies within half the road's width plus 3 mm
        // of it, so an 8 mm road reaches 7 mm; the nearest qualifying road wins. With none, the
        // default tuple's Item is null.
        var road = map.Items
            .Where(i => i.IsRoad && i.Points.Count >= 2)
            .Select(i => (Item: i, Distance: MapGeometry.DistanceToLine(middle, i.Points)))
            .Where(x => x.Distance <= MapScale.ToModel(x.Item.WidthMm / 2 + 3, scale))
            .OrderBy(x => x.Distance)
            .FirstOrDefault().Item;
        // The returned width is in paper millimetres; Draw converts it with MapScale.ToModel.
        if (road is null) return (a, b, MapDefaults.WidthMm(MapKind.MainRoad));
        var onTheRoad = SmoothLine(road.Points, scale);
        return (MapGeometry.NearestOnLine(a, onTheRoad),
                MapGeometry.NearestOnLine(b, onTheRoad), road.WidthMm);
    }

}

/// A name's position and angle on the map.
public sealed record MapLabel(Pt At, double AngleDeg, bool Moved);
