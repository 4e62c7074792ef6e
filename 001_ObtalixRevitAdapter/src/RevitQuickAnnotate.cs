using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Obtalix.Core.Annotate;
using Obtalix.Core.Dimensions;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// One press of the button: annotate what is in front of the user and say what came back.
/// </summary>
public static partial class RevitQuickAnnotate
{
    /// <summary>
    /// What this makes is marked, every time, so it can be gathered back up.
    /// </summary>
    public const string RoomDimensionPurpose = "qa-room-dimension";

    /// <inheritdoc cref="RoomDimensionPurpose"/>
    public const string SpotPurpose = "qa-spot";

    /// <summary>
    /// Millimetres in one foot. Revit's internal lengths are feet, so every P and U goes through
    /// this, and so do the figures from wall widths and text sizes.
    /// </summary>
    private const double Mm = 304.8;

    private const double NearMm = 450.0;

    /// <summary>What the user chose from, by kind - the names of the types to choose from.</summary>
    public static IReadOnlyDictionary<AnnotateKind, IReadOnlyList<string>> Types(Document document)
    {
        // Names repeat across families, so anything that resolves one back has to keep to a kind.
        IReadOnlyList<string> Tags(BuiltInCategory category) =>
            new FilteredElementCollector(document).OfCategory(category).WhereElementIsElementType()
                .OfType<FamilySymbol>().Select(Name).Distinct().OrderBy(n => n, StringComparer.CurrentCulture).ToList();

        return new Dictionary<AnnotateKind, IReadOnlyList<string>>
        {
            [AnnotateKind.Room] = Tags(BuiltInCategory.OST_RoomTags),
            [AnnotateKind.Wall] = Tags(BuiltInCategory.OST_WallTags),
            [AnnotateKind.Door] = Tags(BuiltInCategory.OST_DoorTags),
            [AnnotateKind.Window] = Tags(BuiltInCategory.OST_WindowTags),
            [AnnotateKind.Floor] = Tags(BuiltInCategory.OST_FloorTags),
            [AnnotateKind.Spot] = new FilteredElementCollector(document).OfClass(typeof(SpotDimensionType)).Cast<SpotDimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.SpotElevation).Select(t => t.Name).Distinct()
                .OrderBy(n => n).ToList(),
            // Not the spot ones - those are what Level uses.
            [AnnotateKind.Dimension] = new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear && t is not SpotDimensionType)
                .Select(t => t.Name).Distinct().OrderBy(n => n).ToList(),
        };
    }

    // A tag's name is a family and a type, because two families can carry the same type's name.
    private static string Name(FamilySymbol symbol) => $"{symbol.FamilyName} : {symbol.Name}";

    private static ElementId? TypeId(Document document, AnnotateKind kind, string? name)
    {
        // With no name chosen there is no type, and the caller falls back to defaults.
        if (name is null) return null;

        Element? found = kind switch
        {
            AnnotateKind.Spot => new FilteredElementCollector(document).OfClass(typeof(SpotDimensionType))
                .FirstOrDefault(t => t.Name == name),
            AnnotateKind.Dimension => new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.Name == name && t.StyleType == DimensionStyleType.Linear && t is not SpotDimensionType),
            _ => new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(s => Name(s) == name),
        };
        return found?.Id;
    }

    /// <summary>The rooms to work through. Unplaced rooms have no area and nothing to point at.</summary>
    public static IReadOnlyList<Room> Rooms(View view, XYZ? min = null, XYZ? max = null) =>
        new FilteredElementCollector(view.Document, view.Id).OfCategory(BuiltInCategory.OST_Rooms)
            .OfType<Room>().Where(r => r.Area > 0 && r.Location is LocationPoint)
            .Where(r =>
            {
                // Only the window given, where there is one - all of them otherwise.
                if (min is null || max is null) return true;
                var p = ((LocationPoint)r.Location).Point;
                return p.X >= Math.Min(min.X, max.X) && p.X <= Math.Max(min.X, max.X)
                    && p.Y >= Math.Min(min.Y, max.Y) && p.Y <= Math.Max(min.Y, max.Y);
            })
            .ToList();

    /// <summary>The room under a screen point, which is what the user pointed at.</summary>
    public static Room? RoomAt(ViewPlan view, XYZ point)
    {
        var level = view.GenLevel?.Elevation ?? point.Z;
        // The point is lifted 1 ft above the view's level, so it lands inside the room's volume,
        // not on its floor.
        return view.Document.GetRoomAtPoint(new XYZ(point.X, point.Y, level + 1));
    }

    /// <summary>
    /// Annotates the rooms in the plan, inside the caller's transaction: a tag on each room, on the
    /// doors, windows and walls around it and on the floor under it, for the kinds asked and
    /// enabled; then, as asked, the room's inside dimensions, a spot level under its tag and its
    /// number. What the view holds already is counted and left alone, so a second press adds only
    /// what is missing.
    /// </summary>
    public static Done Annotate(Document document, ViewPlan view, IReadOnlyList<Room> rooms, TagSettings settings,
        IReadOnlyCollection<AnnotateKind> kinds, bool insideDimensions, bool spots, bool numbering)
    {
        int tags = 0, skipped = 0, dimensions = 0, kept = 0, spotted = 0;
        var noType = new List<AnnotateKind>();
        var problems = new List<string>();
        var made = new List<Dimension>();

        // The tag type of each kind asked for; a kind the file has no tag for is reported, not drawn.
        var types = new Dictionary<AnnotateKind, ElementId>();
        foreach (var kind in new[] { AnnotateKind.Room, AnnotateKind.Door, AnnotateKind.Window, AnnotateKind.Wall, AnnotateKind.Floor })
        {
            if (!kinds.Contains(kind) || !settings.For(kind).Enabled) continue;
            if (TypeId(document, kind, settings.For(kind).Type) is { } type) types[kind] = type;
            else noType.Add(kind);
        }
        // Spot and dimension types fall back to Revit's defaults when none is chosen.
        var spotType = TypeId(document, AnnotateKind.Spot, settings.For(AnnotateKind.Spot).Type);
        var dimensionType = TypeId(document, AnnotateKind.Dimension, settings.For(AnnotateKind.Dimension).Type) is { } chosen
            ? document.GetElement(chosen) as DimensionType : null;

        // Each element is tagged once in the view, whichever room reaches it first; what an earlier
        // press made is known by its mark.
        var tagged = new FilteredElementCollector(document, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .SelectMany(t => t.GetTaggedLocalElementIds()).ToHashSet();
        var marks = new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension))
            .Select(e => (Element: e, Record: ManagedElementStorage.Read(e)))
            .Where(m => m.Record is { Source: not null } && m.Record.IsOnItsOwnElement(m.Element.UniqueId))
            .Select(m => m.Record!).ToList();
        var dimensioned = marks.Where(r => r.Purpose == RoomDimensionPurpose).Select(r => r.Source!).ToHashSet();
        var levelled = marks.Where(r => r.Purpose == SpotPurpose).Select(r => r.Source!).ToHashSet();
        var boxes = TagBoxes(document, view);

        void Keep(Element element)
        {
            if (Box(view, element) is not { } box) return;
            boxes.RemoveAll(b => b.Id == element.Id);
            boxes.Add((element.Id, box.X0, box.Y0, box.X1, box.Y1));
        }

        IndependentTag Tag(AnnotateKind kind, Element element, Point2 head)
        {
            var setting = settings.For(kind);
            var tag = IndependentTag.Create(document, types[kind], view.Id, new Reference(element), setting.Leader,
                setting.Turn == TagTurn.Vertical ? TagOrientation.Vertical : TagOrientation.Horizontal, U(view, head));
            tagged.Add(element.Id);
            tags++;
            // The tag has a box to read only once Revit has drawn it.
            document.Regenerate();
            return tag;
        }

        foreach (var room in rooms)
        {
            if (room.Location is not LocationPoint { Point: var centre }) continue;
            var middle = P(view, centre);
            var sides = Sides(document, view, room);
            var openings = Openings(document, view, sides);
            var zones = openings.Select(o => OpeningZone(view, o.Opening)).OfType<(double X0, double Y0, double X1, double Y1)>().ToList();
            var lines = sides.Select(s => (s.A, s.B)).Concat(openings.SelectMany(o => OpeningLines(view, o.Opening))).ToList();

            // The room's own tag, at its middle.
            if (types.TryGetValue(AnnotateKind.Room, out var roomTagType))
            {
                if (new FilteredElementCollector(document, view.Id).OfCategory(BuiltInCategory.OST_RoomTags).OfType<RoomTag>()
                    .Any(t => t.Room is not null && t.Room.Id == room.Id)) skipped++;
                else
                {
                    var tag = document.Create.NewRoomTag(new LinkElementId(room.Id), new UV(centre.X, centre.Y), view.Id);
                    tag.ChangeTypeId(roomTagType);
                    tags++;
                    document.Regenerate();
                    Keep(tag);
                }
            }

            // Doors and windows first, so the wall tags slide clear of them.
            foreach (var (opening, side) in openings)
            {
                var kind = opening.Category?.BuiltInCategory == BuiltInCategory.OST_Doors ? AnnotateKind.Door : AnnotateKind.Window;
                if (!types.ContainsKey(kind)) continue;
                if (tagged.Contains(opening.Id)) { skipped++; continue; }
                var at = P(view, ((LocationPoint)opening.Location).Point);
                var spot = OpeningSpot(view, opening, ((LocationPoint)opening.Location).Point);
                // Over the frame where it has one; otherwise past the wall's face into the room.
                var reach = ((opening.Host as Wall)?.Width ?? 0) * Mm / 2 + settings.For(kind).OffsetMm;
                var head = spot != at ? spot : new Point2(at.X + side.Inward.X * reach, at.Y + side.Inward.Y * reach);
                var tag = Tag(kind, opening, head);
                ClearOfOpening(view, tag, opening, side.Inward);
                Keep(tag);
            }

            // One tag a wall, on the room's longest side along it, in the longest stretch no
            // opening takes, its near edge the offset off the face.
            if (types.ContainsKey(AnnotateKind.Wall))
            {
                foreach (var side in sides.Where(s => s.Bound is Wall).GroupBy(s => s.Bound!.Id).Select(g => g.OrderByDescending(s => s.Length).First()))
                {
                    var wall = (Wall)side.Bound!;
                    if (tagged.Contains(wall.Id)) { skipped++; continue; }
                    double Along(Point2 p) => (p.X - side.A.X) * side.Along.X + (p.Y - side.A.Y) * side.Along.Y;
                    var taken = openings.Where(o => o.Side == side).Select(o => Ends(view, o.Opening))
                        .OfType<(Point2 Left, Point2 Right)>().Select(e => (Along(e.Left), Along(e.Right)));
                    var t = AnnotateLayout.WallTagAlong(side.Length, taken);
                    var offset = settings.For(AnnotateKind.Wall).OffsetMm;
                    var face = new Point2(side.A.X + side.Along.X * t + side.Inward.X * offset, side.A.Y + side.Along.Y * t + side.Inward.Y * offset);
                    var tag = Tag(AnnotateKind.Wall, wall, face);
                    Snug(view, tag, face, side.Inward);
                    // A tag with nowhere free along the wall stays where it was put.
                    SlideClear(view, tag, lines, side.Along, boxes, zones, wall);
                    Keep(tag);
                }
            }

            // The floor under the room, tagged off the room's middle with its leader back to it.
            if (types.ContainsKey(AnnotateKind.Floor) && UnderFloor(document, view, room, centre) is { } floor)
            {
                if (tagged.Contains(floor.Id)) skipped++;
                else
                {
                    var setting = settings.For(AnnotateKind.Floor);
                    var tag = Tag(AnnotateKind.Floor, floor, new Point2(middle.X, middle.Y - setting.OffsetMm));
                    if (setting.Leader)
                    {
                        tag.LeaderEndCondition = LeaderEndCondition.Free;
                        tag.SetLeaderEnd(tag.GetTaggedReferences()[0], centre);
                    }
                    Keep(tag);
                }
            }

            // The floor's level under the room's tag, else at the room's middle.
            if (spots)
            {
                if (levelled.Contains(room.UniqueId)) skipped++;
                else
                {
                    var points = new List<XYZ>();
                    if (RoomTagBox(document, view, room) is { } box)
                    {
                        Point2 low = P(view, box.Min), high = P(view, box.Max);
                        points.Add(U(view, new Point2((low.X + high.X) / 2, Math.Min(low.Y, high.Y) - settings.For(AnnotateKind.Spot).OffsetMm)));
                    }
                    points.Add(centre);
                    if (SpotOn(document, view, room, points) is not var (reference, point))
                        problems.Add($"ห้อง {room.Name}: ไม่พบพื้นให้ใส่ระดับ");
                    else
                    {
                        var spot = document.Create.NewSpotElevation(view, reference, point, point, point, point, false);
                        if (spotType is not null) spot.ChangeTypeId(spotType);
                        ManagedElementStorage.Write(spot, new ManagedElementRecord(KhElementIds.New(), spot.UniqueId, SpotPurpose, null, room.UniqueId));
                        levelled.Add(room.UniqueId);
                        spotted++;
                    }
                }
            }

            // Inside dimensions: the planner chains each run of wall from corner to corner across
            // its openings; a run an earlier press dimensioned is kept.
            if (insideDimensions)
            {
                var loop = sides.Select(s => new RoomEdge(s.Bound is Wall w ? w.UniqueId : string.Empty, s.A, s.B)).ToList();
                var cuts = openings.Select(o => (o, Ends: Ends(view, o.Opening))).Where(o => o.Ends is not null)
                    .Select(o => new EdgeOpening(o.o.Opening.UniqueId, o.o.Side.Bound!.UniqueId, o.Ends!.Value.Left, o.Ends.Value.Right)).ToList();
                foreach (var plan in RoomDimensionPlanner.Plan(room.UniqueId, loop, cuts, settings.For(AnnotateKind.Dimension).OffsetMm, 300, NearMm))
                {
                    if (dimensioned.Contains(plan.Key)) { kept++; continue; }
                    XYZ start = U(view, plan.Start), end = U(view, plan.End);
                    var direction = (end - start).Normalize();
                    var references = new ReferenceArray();
                    foreach (var target in plan.Targets)
                        if (Reference(document, target, U(view, target.At), direction) is { } reference) references.Append(reference);
                    if (references.Size != plan.Targets.Count)
                    {
                        problems.Add($"ห้อง {room.Name}: หาผิวผนังหรือขอบช่องเปิดให้วัดไม่ครบ");
                        continue;
                    }
                    try
                    {
                        var line = Line.CreateBound(start, end);
                        var dimension = dimensionType is null
                            ? document.Create.NewDimension(view, line, references)
                            : document.Create.NewDimension(view, line, references, dimensionType);
                        ManagedElementStorage.Write(dimension, new ManagedElementRecord(KhElementIds.New(), dimension.UniqueId, RoomDimensionPurpose, null, plan.Key));
                        dimensioned.Add(plan.Key);
                        made.Add(dimension);
                        dimensions++;
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException e)
                    {
                        problems.Add($"ห้อง {room.Name}: {e.Message}");
                    }
                }
            }
        }

        // Numbers run in reading order: by rows a metre deep from the top, left to right in a row.
        if (numbering)
        {
            var ordered = rooms.Where(r => r.Location is LocationPoint)
                .Select(r => (Room: r, At: P(view, ((LocationPoint)r.Location).Point)))
                .OrderByDescending(r => Math.Round(r.At.Y / 1000)).ThenBy(r => r.At.X).ToList();
            for (int i = 0; i < ordered.Count; i++) ordered[i].Room.Number = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (made.Count > 0) Untangle(document, view, made);
        return new Done(rooms.Count, tags, skipped, dimensions, kept, spotted, noType, problems);
    }

    // One side of a room's outline in the view, in millimetres: what bounds it (a wall, or nothing
    // for a separation line), its direction and the direction into the room.
    private sealed record Side(Element? Bound, Point2 A, Point2 B, Point2 Along, Point2 Inward, double Length);

    // The room's outer outline, side by side; the ring's winding says which way is inside.
    private static List<Side> Sides(Document document, View view, Room room)
    {
        if (room.GetBoundarySegments(new SpatialElementBoundaryOptions()).FirstOrDefault() is not { } loop) return [];
        var ends = loop.Select(s => (s.ElementId, A: P(view, s.GetCurve().GetEndPoint(0)), B: P(view, s.GetCurve().GetEndPoint(1)))).ToList();
        var sign = ends.Sum(e => e.A.X * e.B.Y - e.B.X * e.A.Y) >= 0 ? 1 : -1;
        return ends.Select(e =>
        {
            var along = Unit(new Point2(e.B.X - e.A.X, e.B.Y - e.A.Y));
            var length = Math.Sqrt((e.B.X - e.A.X) * (e.B.X - e.A.X) + (e.B.Y - e.A.Y) * (e.B.Y - e.A.Y));
            return new Side(e.ElementId == ElementId.InvalidElementId ? null : document.GetElement(e.ElementId),
                e.A, e.B, along, new Point2(-along.Y * sign, along.X * sign), length);
        }).ToList();
    }

    // The doors and windows in the walls around the room, each with the side it stands in.
    private static List<(FamilyInstance Opening, Side Side)> Openings(Document document, View view, List<Side> sides)
    {
        var found = new List<(FamilyInstance Opening, Side Side)>();
        foreach (var side in sides)
        {
            if (side.Bound is not Wall wall) continue;
            foreach (var id in wall.FindInserts(false, false, false, false))
            {
                if (document.GetElement(id) is not FamilyInstance { Location: LocationPoint { Point: var middle } } opening
                    || opening.Category?.BuiltInCategory is not (BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows)
                    || found.Any(f => f.Opening.Id == opening.Id)) continue;
                // A long wall runs past the room: only what stands along this side is the room's.
                var at = P(view, middle);
                var along = (at.X - side.A.X) * side.Along.X + (at.Y - side.A.Y) * side.Along.Y;
                if (along >= 0 && along <= side.Length) found.Add((opening, side));
            }
        }
        return found;
    }

    // The opening's two sides across its width, in the view.
    private static (Point2 Left, Point2 Right)? Ends(View view, FamilyInstance opening)
    {
        if (opening.Location is not LocationPoint { Point: var middle } || RevitDimensionReader.Width(opening) is not { } width || width <= 0) return null;
        var half = opening.HandOrientation * (width / 2);
        return (P(view, middle - half), P(view, middle + half));
    }

    /// <summary>
    /// A dimension's text where a dimension's text is allowed to go. Only the dimensions just made
    /// move; everything else in the view is something to keep clear of.
    /// </summary>
    private static void Untangle(Document document, View view, IReadOnlyList<Dimension> made)
    {
        // Regenerate first so the new dimensions have segments, text positions and boxes to read.
        document.Regenerate();

        var produced = made.Select(d => d.Id).ToHashSet();
        var existing = new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(d => d is not SpotDimension && d.Curve is Line).ToList();

        var lines = new List<DimLine>();
        var keep = new List<DimText>();
        var moving = new List<(DimText Text, Action<XYZ> Put)>();

        foreach (var dimension in existing)
        {
            // The dimension's own axis, projected into the view, gives the direction its text runs
            // in. A dimension seen end-on falls back to the view's X in Unit.
            var axis = ((Line)dimension.Curve).Direction;
            var tip = P(view, view.Origin + axis);
            var origin = P(view, view.Origin);
            var sx = Unit(new Point2(tip.X - origin.X, tip.Y - origin.Y));
            // Text height on the sheet times the view scale gives its size in the view's model
            // millimetres.
            var height = TextHeight(document, dimension, view);

            var spans = new List<(XYZ Origin, double Value, XYZ? At, string Text, Action<XYZ>? Put)>();
            if (dimension.Segments.Size > 0)
                foreach (DimensionSegment segment in dimension.Segments)
                    spans.Add((segment.Origin, segment.Value ?? 0, segment.IsTextPositionAdjustable() ? segment.TextPosition : null,
                        segment.ValueString ?? "", segment.IsTextPositionAdjustable() ? new Action<XYZ>(point => segment.TextPosition = point) : null));
            else
                spans.Add((dimension.Origin, dimension.Value ?? 0, dimension.IsTextPositionAdjustable() ? dimension.TextPosition : null,
                    dimension.ValueString ?? "", dimension.IsTextPositionAdjustable() ? new Action<XYZ>(point => dimension.TextPosition = point) : null));

            if (spans.Count == 0) continue;
            var first = spans[0];
            var last = spans[^1];
            // The dimension line runs from half the first span before its origin to half the last
            // span past its origin. The spans are laid end to end along the axis, so this covers
            // the whole string.
            lines.Add(new DimLine(dimension.UniqueId, P(view, first.Origin - axis * first.Value / 2), P(view, last.Origin + axis * last.Value / 2)));

            foreach (var span in spans)
            {
                if (span.At is null) continue;
                // The text box is roughly a third of the text height per character plus a small
                // margin, and 0.6 of a height across. It may slide from minus half to plus half of
                // the span's length in millimetres. For example, "1200" at a 250 mm height is 4 *
                // 250 * 0.33 + 37.5 = 367.5 mm long.
                var text = new DimText(dimension.UniqueId, P(view, span.At),
                    sx, Math.Max(span.Text.Length, 1) * height * 0.33 + height * 0.15, height * 0.6, -span.Value * Mm / 2, span.Value * Mm / 2);
                if (produced.Contains(dimension.Id) && span.Put is { } put)
                    { var z = span.At.Z; moving.Add((text, point => put(new XYZ(point.X, point.Y, z)))); }
                else keep.Add(text);
            }
        }

        // Tags, spot dimensions and room tags are in the way and stay where they are.
        var obstacles = new FilteredElementCollector(document, view.Id).WherePasses(new LogicalOrFilter(new List<ElementFilter>
        {
            new ElementClassFilter(typeof(IndependentTag)),
            new ElementClassFilter(typeof(SpotDimension)),
            new ElementCategoryFilter(BuiltInCategory.OST_RoomTags),
        }));
        foreach (var element in obstacles)
        {
            if (element.get_BoundingBox(view) is not { } box) continue;
            var min = P(view, box.Min);
            var max = P(view, box.Max);
            keep.Add(new DimText(element.UniqueId, new Point2((min.X + max.X) / 2, (min.Y + max.Y) / 2),
                new Point2(1, 0), Math.Abs(max.X - min.X) / 2, Math.Abs(max.Y - min.Y) / 2, 0, 0));
        }

        // Clear returns one spot per moving text, in the same order, so the index pairs each
        // result with its setter. A text left where it was is not written again.
        var reserved = AnnotateLayout.Clear(moving.Select(m => m.Text).ToList(), lines, keep);
        for (int i = 0; i < moving.Count; i++)
            if (reserved[i] != moving[i].Text.Centre)
                moving[i].Put(U(view, reserved[i]));
    }

    private static Point2 OpeningSpot(View view, FamilyInstance opening, XYZ middle)
    {
        var centre = P(view, middle);
        if (opening.get_BoundingBox(view) is not { } bb) return centre;

        var facing = opening.FacingOrientation;
        var ahead = P(view, view.Origin + new XYZ(facing.X, facing.Y, 0));
        var origin = P(view, view.Origin);
        var dir = new Point2(ahead.X - origin.X, ahead.Y - origin.Y);
        var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (len < 1e-9) return centre;
        dir = new Point2(dir.X / len, dir.Y / len);

        var across = new (double X, double Y)[] { (bb.Min.X, bb.Min.Y), (bb.Max.X, bb.Min.Y), (bb.Max.X, bb.Max.Y), (bb.Min.X, bb.Max.Y) }
            .Select(c => P(view, new XYZ(c.X, c.Y, middle.Z)))
            .Select(c => (c.X - centre.X) * dir.X + (c.Y - centre.Y) * dir.Y).ToList();
        // Wall.Width is in feet, so it becomes millimetres here to match the projected box.
        var halfWall = ((opening.Host as Wall)?.Width ?? 0) * Mm / 2;
        var back = across.Max();
        var front = -across.Min();
        var reach = Math.Max(back, front);
        // If the opening reaches no more than 150 mm past the wall face on either side, there is
        // no frame to sit over, so the centre stays.
        if (reach < halfWall + 150) return centre;

        // Over the frame, on the longer of the two sides.
        var side = back >= front ? 1 : -1;
        // Halfway between the wall face and the furthest corner of the box on that side.
        var out_ = (halfWall + reach) / 2;
        return new Point2(centre.X + dir.X * side * out_, centre.Y + dir.Y * side * out_);
    }

    private static void ClearOfOpening(View view, IndependentTag tag, FamilyInstance opening, Point2 inward)
    {
        if (tag.get_BoundingBox(view) is not { } box) return;
        var segments = OpeningLines(view, opening);
        if (segments.Count == 0) return;

        var a = P(view, box.Min);
        var c = P(view, box.Max);
        double x0 = Math.Min(a.X, c.X), x1 = Math.Max(a.X, c.X), y0 = Math.Min(a.Y, c.Y), y1 = Math.Max(a.Y, c.Y);

        bool Clear(double dx, double dy) => !segments.Any(sg => Crosses(sg.A, sg.B, x0 + dx, y0 + dy, x1 + dx, y1 + dy));
        if (Clear(0, 0)) return;

        var axis = opening.FacingOrientation;
        var ahead = P(view, view.Origin + new XYZ(axis.X, axis.Y, 0));
        var origin = P(view, view.Origin);
        var dir = new Point2(ahead.X - origin.X, ahead.Y - origin.Y);
        var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (len < 1e-9) return;
        dir = new Point2(dir.X / len, dir.Y / len);
        var middle = P(view, ((LocationPoint)opening.Location).Point);
        var middleAlong = ((x0 + x1) / 2 - middle.X) * dir.X + ((y0 + y1) / 2 - middle.Y) * dir.Y;
        // Well off the opening's centre, keep going that way; otherwise away from the room side.
        var side = Math.Abs(middleAlong) > 150 ? -Math.Sign(middleAlong) : (inward.X * dir.X + inward.Y * dir.Y > 0 ? -1 : 1);

        // A quarter of the tag's height per step, never under 20 mm. It tries up to 2 m each way,
        // alternating sides, and leaves the tag where it is if no spot is clear.
        var step = Math.Max((y1 - y0) / 4, 20);
        for (int i = 1; i * step <= 2000; i++)
            foreach (int s in new[] { side, -side })
            {
                var along = s * i * step;
                if (!Clear(dir.X * along, dir.Y * along)) continue;
                var was = P(view, tag.TagHeadPosition);
                tag.TagHeadPosition = U(view, new Point2(was.X + dir.X * along, was.Y + dir.Y * along));
                return;
            }
    }

    // The upright side faces of the straight walls in the view.
    private static List<WallFace> WallFaces(Document document, View view)
    {
        var faces = new List<WallFace>();
        foreach (var wall in new FilteredElementCollector(document, view.Id).OfClass(typeof(Wall)).Cast<Wall>())
        {
            if (wall.Location is not LocationCurve { Curve: Line }) continue;
            foreach (var reference in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior).Concat(HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior)))
                if (wall.GetGeometryObjectFromReference(reference) is PlanarFace face && Math.Abs(face.FaceNormal.Z) < 0.01)
                    faces.Add(new WallFace(wall, face, face.FaceNormal));
        }
        return faces;
    }

    // Step out from a point across the walls that stand right in front of it, one after another,
    // and say the last one crossed and where its far side is.
    private static (Wall Wall, Point2 Far)? Across(View view, List<WallFace> faces, Point2 start, Point2 outward, double z)
    {
        var from = U(view, start);
        var to = U(view, new Point2(start.X + outward.X, start.Y + outward.Y));
        var dir = new XYZ(to.X - from.X, to.Y - from.Y, 0).Normalize();
        var at = new XYZ(from.X, from.Y, z);

        Wall? across = null;
        var used = new HashSet<ElementId>();
        // At most six walls in a row are crossed, which bounds the walk for layered or stacked
        // walls.
        for (int step = 0; step < 6; step++)
        {
            // Only faces square to the walking direction count, within about 8 degrees (0.99), and
            // only those on walls not yet crossed.
            var hits = faces.Where(f => !used.Contains(f.Wall.Id) && Math.Abs(f.Normal.X * dir.X + f.Normal.Y * dir.Y) > 0.99)
                .Select(f => (Wall: f.Wall, Hit: f.Face.Project(at)))
                .Where(h => h.Hit is not null)
                .Select(h => (h.Wall, Ahead: (h.Hit!.XYZPoint.X - at.X) * dir.X + (h.Hit.XYZPoint.Y - at.Y) * dir.Y,
                    Across: Math.Abs(h.Hit.XYZPoint.X - at.X) + Math.Abs(h.Hit.XYZPoint.Y - at.Y)))
                .Where(h => h.Ahead is > -20 / Mm and < 60 / Mm && h.Across - Math.Abs(h.Ahead) < 0.05)
                .Select(h => (h.Wall, h.Ahead, Far: double.NaN))
                // Curtain walls on the path are gaps to step straight through, by their own extents.
                .Concat(CurtainsAhead(view.Document, view, at, dir, used))
                .OrderBy(h => h.Ahead).ToList();
            if (hits.Count == 0) break;
            var wall = hits[0].Wall;
            used.Add(wall.Id);
            // Ordinary walls are crossed to their furthest face along the direction. Curtain walls
            // give their far side directly.
            var far = double.IsNaN(hits[0].Far)
                ? faces.Where(f => f.Wall.Id == wall.Id).Select(f => f.Face.Project(at))
                    .Where(h => h is not null).Select(h => (h!.XYZPoint.X - at.X) * dir.X + (h.XYZPoint.Y - at.Y) * dir.Y)
                    .DefaultIfEmpty(0).Max()
                : hits[0].Far;
            // If there is nothing to step over, the walk stops, so it cannot loop on the same
            // spot.
            if (far <= 1e-6) break;
            at = new XYZ(at.X + dir.X * far, at.Y + dir.Y * far, z);
            across = wall;
        }

        return across is null ? null : (across, P(view, at));
    }

    // Curtain walls met by their centre line and width: the near side and the far side ahead.
    private static IEnumerable<(Wall Wall, double Ahead, double Far)> CurtainsAhead(Document document, View view, XYZ at, XYZ dir, HashSet<ElementId> used)
    {
        foreach (var wall in new FilteredElementCollector(document, view.Id).OfClass(typeof(Wall)).Cast<Wall>())
        {
            if (used.Contains(wall.Id) || wall.WallType.Kind != WallKind.Curtain) continue;
            if (wall.Location is not LocationCurve { Curve: Line line }) continue;
            var s = line.GetEndPoint(0);
            var e = line.GetEndPoint(1);
            var axis = new XYZ(e.X - s.X, e.Y - s.Y, 0);
            var length = axis.GetLength();
            if (length < 1e-6) continue;
            axis /= length;
            // Only curtain walls lying across the path count, that is, square to the direction.
            if (Math.Abs(axis.X * dir.X + axis.Y * dir.Y) > 0.01) continue;
            var ahead = (s.X - at.X) * dir.X + (s.Y - at.Y) * dir.Y;
            var half = wall.Width / 2;
            var hit = new XYZ(at.X + dir.X * ahead, at.Y + dir.Y * ahead, 0);
            var along = (hit.X - s.X) * axis.X + (hit.Y - s.Y) * axis.Y;
            // The path must cross the centre line between its ends.
            if (along < 0 || along > length) continue;
            var near = ahead - half;
            if (near > -20 / Mm && near < 60 / Mm) yield return (wall, near, ahead + half);
        }
    }

    // Bring a tag's near edge to half a millimetre of paper from the face it belongs to.
    private static void Snug(View view, IndependentTag tag, Point2 face, Point2 away)
    {
        if (tag.get_BoundingBox(view) is not { } box) return;
        // Half a millimetre of paper, in view millimetres, at the view's scale. A scale under 1 is
        // treated as 1.
        var gap = 0.5 * Math.Max(view.Scale, 1);
        var nearest = new (double X, double Y)[] { (box.Min.X, box.Min.Y), (box.Max.X, box.Min.Y), (box.Max.X, box.Max.Y), (box.Min.X, box.Max.Y) }
            .Select(c => P(view, new XYZ(c.X, c.Y, box.Min.Z)))
            .Min(c => (c.X - face.X) * away.X + (c.Y - face.Y) * away.Y);
        var shift = gap - nearest;
        // A shift under 1 mm is ignored, to avoid rewriting tags that are already close.
        if (Math.Abs(shift) < 1) return;
        var at = P(view, tag.TagHeadPosition);
        tag.TagHeadPosition = U(view, new Point2(at.X + away.X * shift, at.Y + away.Y * shift));
    }

    // Slide a tag along its wall until it crosses no line, no other tag and no opening's zone, and
    // keep to the wall's length. The box list is kept up to date with where it ends.
    private static bool SlideClear(View view, IndependentTag tag, List<(Point2 A, Point2 B)> lines, Point2 along,
        List<(ElementId Id, double X0, double Y0, double X1, double Y1)> boxes, List<(double X0, double Y0, double X1, double Y1)> zones, Wall? wall)
    {
        if (tag.get_BoundingBox(view) is not { } box) return true;
        var a = P(view, box.Min);
        var c = P(view, box.Max);
        double x0 = Math.Min(a.X, c.X), x1 = Math.Max(a.X, c.X), y0 = Math.Min(a.Y, c.Y), y1 = Math.Max(a.Y, c.Y);

        // Only lines within 1.6 m of the tag are tested, to keep each try cheap.
        var near = lines.Where(l => Math.Min(l.A.X, l.B.X) < x1 + 1600 && Math.Max(l.A.X, l.B.X) > x0 - 1600
            && Math.Min(l.A.Y, l.B.Y) < y1 + 1600 && Math.Max(l.A.Y, l.B.Y) > y0 - 1600).ToList();
        var others = boxes.Where(bx => bx.Id != tag.Id).ToList();

        // A wall that is not straight, or no wall at all, puts no limit on the slide.
        double lo = double.MinValue, hi = double.MaxValue;
        if (wall?.Location is LocationCurve { Curve: Line line })
        {
            var ends = new[] { P(view, line.GetEndPoint(0)), P(view, line.GetEndPoint(1)) }
                .Select(e => e.X * along.X + e.Y * along.Y).ToList();
            lo = ends.Min();
            hi = ends.Max();
        }

        var halfAlong = Math.Abs(along.X) * (x1 - x0) / 2 + Math.Abs(along.Y) * (y1 - y0) / 2;
        var middleAlong = (x0 + x1) / 2 * along.X + (y0 + y1) / 2 * along.Y;

        bool Free(double dx, double dy)
        {
            var middle = middleAlong + dx * along.X + dy * along.Y;
            // The tag must stay within the ends of the wall, allowing 1 mm of slack.
            if (middle - halfAlong < lo - 1 || middle + halfAlong > hi + 1) return false;
            return !near.Any(l => Crosses(l.A, l.B, x0 + dx, y0 + dy, x1 + dx, y1 + dy))
                && !others.Any(bx => x0 + dx < bx.X1 && x1 + dx > bx.X0 && y0 + dy < bx.Y1 && y1 + dy > bx.Y0)
                && !zones.Any(zn => x0 + dx < zn.X1 && x1 + dx > zn.X0 && y0 + dy < zn.Y1 && y1 + dy > zn.Y0);
        }

        void Record(double dx, double dy)
        {
            // The box list holds each tag once, so later tags avoid where this one ended up.
            boxes.RemoveAll(bx => bx.Id == tag.Id);
            boxes.Add((tag.Id, x0 + dx, y0 + dy, x1 + dx, y1 + dy));
        }

        if (Free(0, 0))
        {
            Record(0, 0);
            return true;
        }

        // An eighth of the box's width plus height per step, never under 20 mm. It tries up to 3 m
        // each way and reports false if nowhere is free.
        var step = Math.Max((x1 - x0 + y1 - y0) / 8, 20);
        for (int i = 1; i * step <= 3000; i++)
            foreach (int s in new[] { 1, -1 })
            {
                var shift = s * i * step;
                if (!Free(along.X * shift, along.Y * shift)) continue;
                var at = P(view, tag.TagHeadPosition);
                tag.TagHeadPosition = U(view, new Point2(at.X + along.X * shift, at.Y + along.Y * shift));
                Record(along.X * shift, along.Y * shift);
                return true;
            }
        return false;
    }

    // The opening's width across the wall and 600mm out either side of it, in the view.
    private static (double X0, double Y0, double X1, double Y1)? OpeningZone(View view, FamilyInstance opening)
    {
        if (opening.Location is not LocationPoint { Point: var middle } || RevitDimensionReader.Width(opening) is not { } width || width <= 0) return null;

        var hand = opening.HandOrientation;
        var face = opening.FacingOrientation;
        // Half the wall width plus 600 mm, in feet, on each side of the wall's middle.
        var depth = ((opening.Host as Wall)?.Width ?? 0) / 2 + 600 / Mm;
        var corners = new[] { -1, 1 }
            .SelectMany(i => new[] { -1, 1 }.Select(j => middle + hand * (i * width / 2) + face * (j * depth)))
            .Select(c => P(view, c)).ToList();
        return (corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
    }

    // What a tag must keep off: the tags, spot dimensions and room tags already in the view.
    private static List<(ElementId Id, double X0, double Y0, double X1, double Y1)> TagBoxes(Document document, View view) =>
        new FilteredElementCollector(document, view.Id).WherePasses(new LogicalOrFilter(new List<ElementFilter>
            {
                new ElementClassFilter(typeof(IndependentTag)),
                new ElementClassFilter(typeof(SpotDimension)),
                new ElementCategoryFilter(BuiltInCategory.OST_RoomTags),
            }))
            .Select(e => (e.Id, Box: e.get_BoundingBox(view)))
            .Where(e => e.Box is not null)
            .Select(e =>
            {
                var min = P(view, e.Box.Min);
                var max = P(view, e.Box.Max);
                return (e.Id, Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
            })
            .ToList();

    private static (double X0, double Y0, double X1, double Y1)? Box(View view, Element element)
    {
        if (element.get_BoundingBox(view) is not { } box) return null;
        var min = P(view, box.Min);
        var max = P(view, box.Max);
        return (Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
    }

    // Two boxes side by side along a face: close across it, and within a box and a half along it.
    private static bool Beside((double X0, double Y0, double X1, double Y1) a, (double X0, double Y0, double X1, double Y1) b, Point2 normal)
    {
        var ax = (a.X0 + a.X1) / 2;
        var ay = (a.Y0 + a.Y1) / 2;
        var bx = (b.X0 + b.X1) / 2;
        var by = (b.Y0 + b.Y1) / 2;
        var size = Math.Max(a.X1 - a.X0, a.Y1 - a.Y0);
        var off = Math.Abs((bx - ax) * normal.X + (by - ay) * normal.Y);
        var along = Math.Abs((bx - ax) * -normal.Y + (by - ay) * normal.X);
        // "Close across" means under half the larger side of the box. "Along" allows up to one and
        // a half times that side.
        return off < size / 2 && along < size * 1.5;
    }

    // The opening's drawn lines in the view - its curves and the edges of its solids, nested ones too.
    private static List<(Point2 A, Point2 B)> OpeningLines(View view, FamilyInstance opening)
    {
        var lines = new List<(Point2 A, Point2 B)>();

        void Add(Curve curve)
        {
            var points = curve.Tessellate();
            for (int i = 1; i < points.Count; i++)
                lines.Add((P(view, points[i - 1]), P(view, points[i])));
        }

        void Walk(GeometryElement? geometry)
        {
            if (geometry is null) return;
            foreach (var item in geometry)
                switch (item)
                {
                    case Curve curve:
                        Add(curve);
                        break;
                    case Solid solid:
                        foreach (Edge edge in solid.Edges) Add(edge.AsCurve());
                        break;
                    case GeometryInstance instance:
                        Walk(instance.GetInstanceGeometry());
                        break;
                }
        }

        Walk(opening.get_Geometry(new Options { View = view }));
        return lines;
    }

    // Whether a segment passes through a box, clipping it to each side in turn.
    private static bool Crosses(Point2 a, Point2 b, double x0, double y0, double x1, double y1)
    {
        double t0 = 0;
        double t1 = 1;

        bool Clip(double p, double q)
        {
            // Parallel to this side: there is no crossing point to clip at, so only which side of
            // the edge the segment lies on counts.
            if (Math.Abs(p) < 1e-12) return q >= 0;
            var t = q / p;
            if (p < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        // Liang-Barsky clipping: each side narrows the segment's parameter range [t0, t1]; the
        // segment meets the box only if some of that range is left. A segment parallel to a side
        // (p near zero) survives only if it lies on the inner side of that edge.
        return Clip(-dx, a.X - x0) && Clip(dx, x1 - a.X) && Clip(-dy, a.Y - y0) && Clip(dy, y1 - a.Y) && t0 <= t1;
    }

    // The newest tag on the room, by its box in the view.
    private static BoundingBoxXYZ? RoomTagBox(Document document, View view, Room room) =>
        new FilteredElementCollector(document, view.Id).OfCategory(BuiltInCategory.OST_RoomTags).OfType<RoomTag>()
            .Where(t => t.Room is not null && t.Room.Id == room.Id)
            .OrderByDescending(t => t.Id.Value)
            .Select(t => t.get_BoundingBox(view))
            .FirstOrDefault(b => b is not null);

    private static double TextHeight(Document document, Dimension dimension, View view) =>
        (document.GetElement(dimension.GetTypeId())?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 2.5 / Mm)
            * Mm * Math.Max(view.Scale, 1);

    private static Point2 Unit(Point2 v)
    {
        var length = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        return length < 1e-9 ? new Point2(1, 0) : new Point2(v.X / length, v.Y / length);
    }

    // What a room dimension measures to: an opening's side, or the wall face nearest the point
    // that faces along the dimension.
    private static Reference? Reference(Document document, RoomTarget target, XYZ at, XYZ direction)
    {
        var element = document.GetElement(target.Id);
        switch (target.Kind)
        {
            case RoomTargetKind.Left when element is FamilyInstance left:
                return left.GetReferences(FamilyInstanceReferenceType.Left).FirstOrDefault();
            case RoomTargetKind.Right when element is FamilyInstance right:
                return right.GetReferences(FamilyInstanceReferenceType.Right).FirstOrDefault();
            case RoomTargetKind.Wall when element is Wall wall:
                Reference? best = null;
                var nearest = double.MaxValue;
                foreach (var reference in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior).Concat(HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior)))
                {
                    if (wall.GetGeometryObjectFromReference(reference) is not PlanarFace face) continue;
                    var normal = face.FaceNormal;
                    // Only faces square to the dimension, within about 8 degrees, can be measured
                    // to. Among those, the face nearest the point wins.
                    if (Math.Abs(normal.X * direction.X + normal.Y * direction.Y) < 0.99) continue;
                    var distance = Math.Abs((at.X - face.Origin.X) * normal.X + (at.Y - face.Origin.Y) * normal.Y);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        best = reference;
                    }
                }
                return best;
        }
        return null;
    }

    // The first of the points in the room that lands on a floor's top face near the room's level.
    private static (Reference Reference, XYZ Point)? SpotOn(Document document, View view, Room room, IReadOnlyList<XYZ> points)
    {
        // Points are tested 1 ft above the level, to be inside the room's volume. Hits must be on
        // a floor top no more than 3.3 ft above the level, and within 0.001 ft of the point in
        // plan. The top nearest the level wins.
        var level = room.Level?.Elevation ?? points[0].Z;
        var tops = new FilteredElementCollector(document, view.Id).OfClass(typeof(Floor)).Cast<Floor>()
            .SelectMany(f => HostObjectUtils.GetTopFaces(f).Select(r => (Reference: r, Face: f.GetGeometryObjectFromReference(r) as Face)))
            .Where(t => t.Face is not null).ToList();

        foreach (var point in points)
        {
            if (!room.IsPointInRoom(new XYZ(point.X, point.Y, level + 1))) continue;
            var hit = tops.Select(t => (t.Reference, Hit: t.Face!.Project(new XYZ(point.X, point.Y, level))))
                .Where(t => t.Hit is not null && Math.Abs(t.Hit.XYZPoint.X - point.X) < 0.001 && Math.Abs(t.Hit.XYZPoint.Y - point.Y) < 0.001
                    && t.Hit.XYZPoint.Z <= level + 3.3)
                .OrderBy(t => Math.Abs(t.Hit!.XYZPoint.Z - level))
                .FirstOrDefault();
            if (hit.Hit is not null) return (hit.Reference, hit.Hit.XYZPoint);
        }
        return null;
    }

    // The floor under the room's centre whose top is nearest the room's level.
    private static Floor? UnderFloor(Document document, View view, Room room, XYZ centre)
    {
        var level = room.Level?.Elevation ?? centre.Z;
        return new FilteredElementCollector(document, view.Id).OfClass(typeof(Floor)).Cast<Floor>()
            .Select(f => (Floor: f, Box: f.get_BoundingBox(null)))
            .Where(f => f.Box is not null && centre.X >= f.Box.Min.X && centre.X <= f.Box.Max.X
                && centre.Y >= f.Box.Min.Y && centre.Y <= f.Box.Max.Y && f.Box.Max.Z <= level + 3.3)
            .OrderBy(f => Math.Abs(f.Box.Max.Z - level))
            .Select(f => f.Floor)
            .FirstOrDefault();
    }

    public static Point2 InView(View view, XYZ point) => RevitDimensionReader.Project(view, point);

    // The view's plane in millimetres, and back.
    private static Point2 P(View view, XYZ point)
    {
        var projected = RevitDimensionReader.Project(view, point);
        return new Point2(projected.X * Mm, projected.Y * Mm);
    }

    /// <summary>
    /// The inverse of P: millimetres back to feet, then off the view's plane into model space.
    /// </summary>
    private static XYZ U(View view, Point2 point) =>
        RevitDimensionReader.Unproject(view, new Point2(point.X / Mm, point.Y / Mm));

    private sealed record WallFace(Wall Wall, Face Face, XYZ Normal);

    // What a press came to, for the report.
    public sealed record Done(int Rooms, int Tags, int Skipped, int Dimensions, int DimensionsKept,
        int Spots, IReadOnlyList<AnnotateKind> NoType, IReadOnlyList<string> Problems);
}
