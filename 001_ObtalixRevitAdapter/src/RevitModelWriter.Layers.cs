/*
 * Writes drafting-layer content into a Revit view: detail lines, filled regions, family symbols,
 * text notes and images. Each placed element is tagged through MarkForLayer with a record that
 * names its layer and source. Every method finds its view by id through LayerView, which throws if
 * the view is gone, and the class summary requires an open transaction. Line and fill styles are
 * looked up by name and created on first use, so later calls reuse them. The remaining methods
 * group, ungroup, forget, move, scale and reload a layer's items, frame the crop box, and set true
 * north.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Drafting;
using Obtalix.Core.Setup;
using Obtalix.Core.SitePlan;
using Obtalix.Core.Wiring;
using Obtalix.Core.Naming;
namespace Obtalix.Revit.Adapter;

/// <summary>เขียนของชั้นวาดลงวิว — เรียกได้เฉพาะในธุรกรรม</summary>
public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>
    /// Points are mapped into model space one polyline at a time. All curves made in one call are
    /// gathered in ids so they can be reordered together at the end.
    /// </summary>
    public void DrawLayerLines(string layer, string viewId, string source,
        IReadOnlyList<IReadOnlyList<Pt>> lines, LayerLineStyle style, bool smooth,
        LayerOrder order)
    {
        var view = LayerView(viewId);
        var graphics = LayerLineStyleOf(style);
        // เส้นต้องมีความยาวเกิน "ความคลาดเคลื่อนของเส้นสั้น" ของโปรเจกต์เสมอ
        var shortest = _document.Application.ShortCurveTolerance;
        var ids = new List<ElementId>();

        foreach (var line in lines)
        {
            var points = line.Select(p => ViewPlane.ToModel(view, p)).ToList();
            IEnumerable<Curve> curves;
            // Fewer than three points cannot form a Hermite spline, so they fall back to straight
            // segments. Zip with Skip(1) pairs neighbours, so 4 points give 3 segments, and a
            // single point gives no pairs and draws nothing.
            if (!smooth || points.Count < 3)
            {
                // A pair shorter than the tolerance is dropped, which leaves a gap instead of
                // joining its neighbours. If every pair is too short, the polyline adds nothing to
                // ids.
                curves = points.Zip(points.Skip(1))
                    .Where(p => p.First.DistanceTo(p.Second) >= shortest)
                    .Select(p => (Curve)Line.CreateBound(p.First, p.Second));
            }
            else
            {
                // ฮอร์มิท สัมผัสจุดจริง — ได้เส้นโค้งเดียวที่ไม่มีจุดหัก
                var hermite = HermiteSpline.Create(points, false);
                // The spline becomes one NURBS curve, and it does not go through the short-length
                // filter used for straight segments.
                curves = [NurbSpline.CreateCurve(hermite)];
            }
            foreach (var curve in curves)
            {
                // A null result from NewDetailCurve becomes an exception, which ends the whole
                // call partway through the lines.
                var created = _document.Create.NewDetailCurve(view, curve)
                    ?? throw new InvalidOperationException("Revit ไม่รับเส้นนี้เป็นเส้นในวิว");
                created.LineStyle = graphics;
                MarkForLayer(created, layer, source);
                ids.Add(created.Id);
            }
        }
        Order(view, ids, order);
    }

    public void DrawLayerArea(string layer, string viewId, string source,
        IReadOnlyList<IReadOnlyList<Pt>> loops, LayerFill fill, LayerLineStyle edge,
        LayerOrder order)
    {
        var view = LayerView(viewId);
        // Each loop is closed by wrapping the index with modulo: with 4 points, i = 3 joins p3
        // back to p0. A loop whose last point repeats its first would therefore produce a
        // zero-length edge.
        var curveLoops = loops.Select(loop =>
        {
            var points = loop.Select(p => ViewPlane.ToModel(view, p)).ToList();
            var curves = new List<Curve>();
            curves.AddRange(points.Select((p, i) => Line.CreateBound(p, points[(i + 1) % points.Count])));
            return CurveLoop.Create(curves);
        }).ToList();

        // All loops become one filled region, and its edge style is applied after creation.
        var region = FilledRegion.Create(_document, LayerFillOf(fill), view.Id, curveLoops);
        region.SetLineStyleId(LayerLineStyleOf(edge).Id);
        MarkForLayer(region, layer, source);
        Order(view, [region.Id], order);
    }

    // "วางไว้ข้างหลัง/ข้างหน้า" สำหรับสิ่งที่เขียนแล้ว — ล้าง+เขียนใหม่จึงให้สั่งใหม่ทุกครั้ง
    private void Order(View view, List<ElementId> ids, LayerOrder order)
    {
        // An empty list returns early. Any LayerOrder other than Back or Front leaves the draw
        // order unchanged.
        if (ids.Count == 0) return;
        if (order == LayerOrder.Back)
            DetailElementOrderUtils.SendToBack(_document, view, ids);
        else if (order == LayerOrder.Front)
            DetailElementOrderUtils.BringToFront(_document, view, ids);
    }

    /// <summary>รูปแบบพื้นเทสี — ใช้จำเพาะชนิดที่ชื่อเดียวกัน ชนิดอื่นจึงไม่ถูกแตะ ไม่มีก็สร้างจากชนิดแรกที่มี แล้วตั้งสีระบาย</summary>
    private ElementId LayerFillOf(LayerFill fill)
    {
        // A type whose name matches exactly is returned as is, so its colour is not updated from
        // fill. With no filled region type in the document, First throws.
        var types = new FilteredElementCollector(_document).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        var existing = types.FirstOrDefault(t => t.Name == fill.Name);
        if (existing != null) return existing.Id;

        // The duplicate starts from the first type's settings. It then gets the solid drafting
        // pattern in the fill colour and no background pattern. First throws if no solid drafting
        // pattern exists.
        var made = (FilledRegionType)types.First().Duplicate(fill.Name);
        var solid = new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().First(f => f.GetFillPattern().IsSolidFill
                && f.GetFillPattern().Target == FillPatternTarget.Drafting);
        made.ForegroundPatternId = solid.Id;
        made.ForegroundPatternColor = new Autodesk.Revit.DB.Color(fill.R, fill.G, fill.B);
        made.BackgroundPatternId = ElementId.InvalidElementId;
        return made.Id;
    }

    public void PlaceLayerSymbol(string layer, string viewId, string source,
        string familyName, Pt at)
    {
        var view = LayerView(viewId);
        // ตระกูลของปลั๊กอินโหลดใหม่ครั้งแรกต่อเอกสาร — ไม่งั้นจะใช้ของเดิมที่ค้างอยู่ในโปรเจกต์
        var loaded = new FilteredElementCollector(_document).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(f => LorrivanNames.Is(f.Name, familyName));
        // The key is the document path plus the family name. The first placement for a key tries
        // LoadAddinFamily and falls back to the family already in the project. Later placements
        // reuse that family without loading again. When no family is loaded yet, a load is
        // attempted even if the key is already recorded.
        var key = _document.PathName + "|" + familyName;
        var family = loaded != null && RefreshedFamilies.Contains(key)
            ? loaded
            : LoadAddinFamily(familyName) ?? loaded
              ?? throw new InvalidOperationException("โหลดสัญลักษณ์ " + familyName + " ไม่ได้");
        RefreshedFamilies.Add(key);
        // Only the family's first symbol is used. It is activated before placement because Revit
        // will not place an inactive symbol.
        var symbol = (FamilySymbol)_document.GetElement(family.GetFamilySymbolIds().First());
        if (!symbol.IsActive) symbol.Activate();
        MarkForLayer(_document.Create.NewFamilyInstance(ViewPlane.ToModel(view, at), symbol, view), layer, source);
    }

    public void PlaceLayerText(string layer, string viewId, string source, FormattedLabel text,
        Pt at, double angleDeg, LayerTextAlign align, TextRole role)
    {
        var view = LayerView(viewId);
        // Right alignment maps to right and every other value maps to left. The text is anchored
        // at its bottom, and the degrees are turned into radians, so 90 becomes π/2.
        var options = new TextNoteOptions(RevitStandards.TextType(_document, role, false))
        {
            HorizontalAlignment = align == LayerTextAlign.Right
                ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left,
            VerticalAlignment = VerticalTextAlignment.Bottom,
            Rotation = angleDeg * Math.PI / 180
        };
        var note = TextNote.Create(_document, view.Id, ViewPlane.ToModel(view, at), text.Text, options);
        // Each span marks characters in text.Text from Start for Length. A span is superscript if
        // so styled, otherwise subscript.
        if (text.Spans.Count > 0)
        {
            var fragments = note.GetFormattedText();
            foreach (var span in text.Spans)
            {
                var range = new TextRange(span.Start, span.Length);
                if (span.Style == TextSpanStyle.Superscript) fragments.SetSuperscriptStatus(range, true);
                else fragments.SetSubscriptStatus(range, true);
            }
            note.SetFormattedText(fragments);
        }
        MarkForLayer(note, layer, source);
    }

    public void PlaceLayerImage(string layer, string viewId, string path, Pt centre, double widthMm)
    {
        var view = LayerView(viewId);
        // Every call imports the file as a new image type, so placing the same file twice creates
        // two types.
        var type = ImageType.Create(_document, new ImageTypeOptions(path, false, ImageTypeSource.Import));
        var image = ImageInstance.Create(_document, view, type.Id,
            new ImagePlacementOptions(ViewPlane.ToModel(view, centre), BoxPlacement.Center));

        // Proportions are locked before the width is set, so the height follows it. The width
        // converts from millimetres to feet, and the source is always recorded as "image".
        image.LockProportions = true;
        image.Width = Units.ToFeet(widthMm);
        image.DrawLayer = DrawLayer.Background;

        MarkForLayer(image, layer, "image");
    }

    /// <summary>โหลดชนิดภาพของชั้นนั้นใหม่จากไฟล์ที่ให้มา — ไฟล์ใหม่ใช้ได้ทันที</summary>
    public void ReloadLayerImage(string layer, string viewId, string path)
    {
        // Type ids are made distinct so that a type shared by several instances is reloaded only
        // once.
        foreach (var type in RevitViewLayerReader.Images(LayerView(viewId), layer)
                     .Select(id => _document.GetElement(id)?.GetTypeId()).OfType<ElementId>()
                     .Distinct().Select(id => _document.GetElement(id)).OfType<ImageType>())
        {
            type.ReloadFrom(new ImageTypeOptions(path, false, ImageTypeSource.Import));
        }
    }

    public void ScaleLayerImage(string layer, string viewId, Pt centre, double factor)
    {
        var view = LayerView(viewId);
        foreach (var image in RevitViewLayerReader.Images(view, layer).Select(_document.GetElement).OfType<ImageInstance>())
        {
            // The pivot takes the image's own Z so both points lie in the same plane. The width is
            // scaled with proportions locked, then the previous lock state is restored. The centre
            // moves so its offset from the pivot scales too: with a pivot at (0,0), centre (1,1)
            // and factor 2, the centre goes to (2,2).
            var location = image.GetLocation(BoxPlacement.Center);
            var pivot = ViewPlane.ToModel(view, centre, location.Z);
            var proportional = image.LockProportions;
            image.LockProportions = true;
            image.Width *= factor;
            image.LockProportions = proportional;
            image.SetLocation(pivot + (location - pivot) * factor, BoxPlacement.Center);
        }
    }

    public void SaveLayer(string layer, string viewId, string json) =>
        ViewLayerStorage.Write(LayerView(viewId), layer, json);

    public void FrameView(string viewId, int scale, Pt min, Pt max, bool crop)
    {
        var view = LayerView(viewId);
        // The scale is written only when it changes. Framing happens only when crop is true.
        if (view.Scale != scale) view.Scale = scale;
        if (!crop) return;

        var box = view.CropBox;
        // The crop box uses its own coordinates, so model points go through the inverse transform.
        // Min and max are taken per axis because the mapping may swap the corners. Both Z values
        // keep the existing depth.
        var inWorld = box.Transform.Inverse;
        XYZ Corner(Pt p) => inWorld.OfPoint(ViewPlane.ToModel(view, p));
        var a = Corner(min);
        var b = Corner(max);
        box.Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), box.Min.Z);
        box.Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), box.Max.Z);
        view.CropBoxActive = true;
        view.CropBox = box;
        view.CropBoxVisible = true;
    }

    private View LayerView(string viewId) =>
        _document.GetElement(viewId) as View ?? throw new InvalidOperationException("ไม่พบวิวที่วาดไว้ — อาจถูกลบไปแล้ว");

    /// <summary>แกะกลุ่มของชั้นนั้นออก แล้วลบชนิดกลุ่มเมื่อไม่มีกลุ่มอื่นใช้</summary>
    public void UngroupLayer(string layer, string viewId)
    {
        foreach (var group in RevitViewLayerReader.Groups(LayerView(viewId), layer))
        {
            // A member whose record still carries another element's unique id is rewritten with
            // its own id. This happens only for records of this layer, so each member keeps its
            // record after ungrouping.
            foreach (var member in group.GetMemberIds().Select(_document.GetElement).Where(e => e != null))
            {
                // ชิ้นที่ยังถือเบอร์ของชิ้นอื่น — ผูกเบอร์เข้ากับชิ้นนี้
                var record = ManagedElementStorage.Read(member!);
                if (record != null && record.Purpose == layer && !record.IsOnItsOwnElement(member!.UniqueId))
                    ManagedElementStorage.Write(member!, record with { RevitUniqueId = member!.UniqueId });
            }
            var type = group.GroupType;
            // The single-instance check runs before UngroupMembers because ungrouping changes the
            // count. The type is deleted only if this group was its sole instance.
            var generated = type.Groups.Size == 1;
            group.UngroupMembers();
            if (generated) _document.Delete(type.Id);
        }
    }

    /// <summary>รวมของชั้นนั้นเป็นกลุ่มที่ชื่อไม่ซ้ำ แล้วจำที่ของกลุ่มไว้ในวิว</summary>
    public void GroupLayer(string layer, string viewId, string name)
    {
        var view = LayerView(viewId);
        // Regenerating first lets the collector see elements that were just created.
        _document.Regenerate();

        // Included elements carry this layer's record on their own element and are not groups,
        // previews or images.
        var ids = new FilteredElementCollector(_document).OwnedByView(view.Id).WhereElementIsNotElementType()
            .Where(e => e is not Group)
            .Where(e =>
            {
                var record = ManagedElementStorage.Read(e);
                return record != null && record.Purpose == layer && record.IsOnItsOwnElement(e.UniqueId)
                    && record.Source != "preview";
            })
            .ToList()
            .Where(e => e is not ImageInstance)
            .Select(e => e.Id).ToList();
        if (ids.Count == 0) return;

        var group = _document.Create.NewGroup(ids);
        var used = new FilteredElementCollector(_document).OfClass(typeof(GroupType)).Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unique = name;
        // Names are compared case-insensitively. If "Plan" and "Plan 2" are taken, the group
        // becomes "Plan 3".
        for (var n = 2; used.Contains(unique); n++) unique = $"{name} {n}";
        group.GroupType.Name = unique;

        // จำที่ของกลุ่มไว้ เพื่อหากลุ่มกลับได้ภายหลัง
        var at = ViewPlane.ToView(view, ((LocationPoint)group.Location).Point);
        ViewLayerStorage.Write(view, RevitViewLayerReader.GroupKey(layer),
            RevitViewLayerReader.FormatGroup(group.UniqueId, at));
    }

    /// <summary>ลืมของชั้นนั้นที่ที่มาไม่อยู่ใน keep</summary>
    public void ForgetLayer(string layer, string viewId, IReadOnlyList<string> keep)
    {
        var view = LayerView(viewId);
        var wanted = keep.ToHashSet(StringComparer.Ordinal);
        // Only the records are removed, and the elements stay in the view. A record with a null
        // source is always removed, and keep matches case-sensitively.
        foreach (var element in new FilteredElementCollector(_document).OwnedByView(view.Id).WhereElementIsNotElementType().ToList())
        {
            var record = ManagedElementStorage.Read(element);
            if (record == null || record.Purpose != layer) continue;
            if (record.Source == null || !wanted.Contains(record.Source)) ManagedElementStorage.Remove(element);
        }
    }
    public void MoveLayerImage(string layer, string viewId, double dx, double dy)
    {
        var view = LayerView(viewId);
        // Images inside a group are skipped, and only ungrouped ones move by the view-plane offset
        // turned into a model vector.
        var plain = RevitViewLayerReader.Images(view, layer)
            .Where(id => _document.GetElement(id).GroupId == ElementId.InvalidElementId).ToList();
        if (plain.Count > 0)
            ElementTransformUtils.MoveElements(_document, plain, ViewPlane.Vector(view, dx, dy));
    }

    public void SetTrueNorth(string viewId, double angleDeg)
    {
        var view = LayerView(viewId);
        var location = _document.ActiveProjectLocation;
        // The position at the origin is read once. Turn keeps east-west, north-south and
        // elevation, and replaces only the angle.
        var position = location.GetProjectPosition(XYZ.Zero);
        void Turn(double degrees) => location.SetProjectPosition(XYZ.Zero, new ProjectPosition(
            position.EastWest, position.NorthSouth, position.Elevation, degrees * Math.PI / 180));

        // ตั้งเป็นเลขนี้ เพื่อให้ "อ่านกลับเป็นเลขนี้" — ไม่อย่างนั้นครั้งต่อไปเอาเลขที่อ่านได้ไปต่อ จะย้อนกลับเอง
        Turn(angleDeg);
        view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH)?.Set(1); // แสดงวิวตามทิศเหนือจริง
        _document.Regenerate();
        // If the view's model X angle reads back within 0.01 degree of the request, the call is
        // done. Otherwise the negated angle is applied so the reading matches.
        if (Math.Abs(Difference(ViewPlane.ModelXAngle(view), angleDeg)) <= 0.01) return;

        // ยังกลับทาง → ตั้งตรงข้าม เพื่อให้อ่านกลับเป็น angleDeg
        Turn(-angleDeg);
        _document.Regenerate();
    }

    private static double Difference(double a, double b)
    {
        // C# % keeps the sign of the dividend, so the result is folded into the range -180 to 180.
        // For a = 350 and b = 10, 340 becomes -20; for a = 10 and b = 350, -340 becomes 20.
        var d = (a - b) % 360.0;
        return d > 180 ? d - 360 : d < -180 ? d + 360 : d;
    }

    /// <summary>
    /// Each mark gets a fresh id from KhElementIds.New and the element's own UniqueId, with the
    /// layer as purpose and the given source.
    /// </summary>
    private static void MarkForLayer(Element element, string layer, string source) =>
        ManagedElementStorage.Write(element, new ManagedElementRecord(KhElementIds.New(), element.UniqueId, layer, null, source, null));

    /// <summary>ชนิดเส้น — ประเภทย่อย + รูปแบบเส้น + น้ำหนัก ของสเปก</summary>
    private GraphicsStyle LayerLineStyleOf(LayerLineStyle spec)
    {
        // A subcategory of Lines is matched by exact name. Colour, weight and dash pattern are set
        // only when it is first created, so later spec changes do not reach an existing one.
        var drafting = _document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var existing = drafting.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == spec.Name);
        if (existing == null)
        {
            existing = _document.Settings.Categories.NewSubcategory(drafting, spec.Name);
            existing.LineColor = new Autodesk.Revit.DB.Color(spec.R, spec.G, spec.B);
            existing.SetLineWeight(spec.Weight, GraphicsStyleType.Projection);
            if (spec.Dash != LayerDash.Solid) existing.SetLinePatternId(LayerPattern(spec), GraphicsStyleType.Projection);
        }
        var graphics = existing.GetGraphicsStyle(GraphicsStyleType.Projection);
        // The graphics style of a newly created subcategory can be null until the document
        // regenerates. That is why a single regenerate-and-retry runs before the call throws.
        return graphics ?? regenerate() ?? throw new InvalidOperationException("สร้างรูปแบบเส้น " + spec.Name + " ไม่ได้");

        GraphicsStyle? regenerate()
        {
            _document.Regenerate();
            return existing.GetGraphicsStyle(GraphicsStyleType.Projection);
        }
    }
}
