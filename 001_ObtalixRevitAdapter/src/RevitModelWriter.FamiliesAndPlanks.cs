/*
 * Edits the open Revit document for drawing pages, families, precast planks and structural plans.
 * The page helpers clear a view's drawn content, rename views without name clashes, copy a legend
 * component onto a page, and map page millimetres (times a scale) to internal feet. Family loading
 * accepts either a project file, whose types are copied across, or a family file, which is loaded
 * and stamped with a catalog record. PlacePlank builds one framing instance and measures its real
 * solid. PlaceQuickStructure places a whole plan, attaches analytical members, checks the result
 * and leaves it in LastQuickStructureCheck, LastAutoAnalytical and LastMade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;
using Obtalix.Core.Online;
using Obtalix.Core.QuickStructure;
using KhElementIds = Obtalix.Core.Dimensions.KhElementIds;
using ManagedElementRecord = Obtalix.Core.Dimensions.ManagedElementRecord;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>
    /// Removes only page content that the view owns, so model elements visible in the view stay
    /// untouched.
    /// </summary>
    private void ClearView(View view)
    {
        // การลบรูปต้องลบ ImageType ทิ้งด้วย ไม่เช่นนั้นจะคงเหลือ Type ที่ไม่มี Instance แล้ว
        var removable = new FilteredElementCollector(_document, view.Id)
            .WhereElementIsNotElementType()
            .Where(element => element.OwnerViewId == view.Id && IsDrawnOnPage(element))
            .ToList();
        // Image type ids are gathered before the delete, because deleted instances can no longer
        // be asked for their type.
        var imageTypes = removable.OfType<ImageInstance>()
            .Select(image => image.GetTypeId()).Distinct().ToList();
        // An empty list is skipped instead of being passed to Delete.
        if (removable.Count > 0)
            _document.Delete(removable.Select(element => element.Id).ToList());
        // A type is removed only if it carries the "legend-picture" record and no ImageInstance
        // anywhere in the document still uses it, so pictures shared with other views keep their
        // type.
        foreach (var typeId in imageTypes)
            if (_document.GetElement(typeId) is ImageType imageType
                && ManagedElementStorage.Read(imageType) is { Purpose: "legend-picture" }
                && !new FilteredElementCollector(_document).OfClass(typeof(ImageInstance))
                    .Any(image => image.GetTypeId() == typeId))
                _document.Delete(typeId);
    }

    /// <summary>
    /// Counts an element as page content either by its class or by a detail, legend or generic
    /// annotation category; an element with no category can match only by class.
    /// </summary>
    private static bool IsDrawnOnPage(Element element) =>
        element is TextNote or Dimension or DetailCurve or ImageInstance or FilledRegion
        || element.Category?.BuiltInCategory is BuiltInCategory.OST_DetailComponents
            or BuiltInCategory.OST_LegendComponents or BuiltInCategory.OST_GenericAnnotation;

    /// <summary>เปลี่ยนชื่อ ถ้าไม่ได้ให้เลี่ยงด้วยตัวเลขต่อท้าย</summary>
    private void Rename(View view, string name)
    {
        // Renaming to the current name would make the name clash with the view itself, so it
        // returns early.
        if (view.Name == name) return;
        // Tries the plain name first, then "name (2)" up to "name (20)". For example, if "Plan"
        // and "Plan (2)" both exist, the view ends up as "Plan (3)". At suffix 20 the exception
        // filter is false, so the last ArgumentException reaches the caller.
        for (var suffix = 1; ; suffix++)
            try
            {
                view.Name = suffix == 1 ? name : $"{name} ({suffix})";
                return;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) when (suffix < 20) { }
    }

    /// <summary>
    /// คัดลอก Legend Component ต้นแบบที่มีอยู่แล้วในโมเดลมาไว้ในหน้า
    /// แล้วตั้ง FamilyType กับทิศของมุมมองให้
    /// </summary>
    private Element CopyLegendComponent(View view, FamilySymbol type, int direction)
    {
        // The component comes from copying an existing legend component; the prototype must sit in
        // a view that IsOurPage rejects, so that a page being rebuilt is never its own source.
        var prototype = new FilteredElementCollector(_document)
            .OfCategory(BuiltInCategory.OST_LegendComponents).WhereElementIsNotElementType()
            .FirstOrDefault(component => _document.GetElement(component.OwnerViewId) is View owner && !IsOurPage(owner, null))
            ?? throw new InvalidOperationException("ไม่พบ Legend Component ต้นแบบนอกหน้าที่คำสั่งทำไว้ — วาง Legend Component สักตัวใน Legend อื่นแล้วสั่งใหม่");
        var source = (View)_document.GetElement(prototype.OwnerViewId);
        // An identity transform keeps the prototype's position in the target view, and First()
        // takes the one id CopyElements returns.
        var copied = _document.GetElement(ElementTransformUtils.CopyElements(
            source, new List<ElementId> { prototype.Id }, view, Transform.Identity, new CopyPasteOptions()).First());
        // Switches the copy to show the requested family type, then sets the view direction to the
        // integer passed in.
        copied.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)!.Set(type.Id);
        copied.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW)!.Set(direction);
        return copied;
    }

    /// <summary>
    /// A null bounding box means the element is not shown in that view, so it throws here rather
    /// than on later coordinate maths.
    /// </summary>
    private static BoundingBoxXYZ Box(Element element, View view) =>
        element.get_BoundingBox(view) ?? throw new InvalidOperationException("Legend Component ไม่แสดงในหน้า Legend");

    /// <summary>
    /// Page millimetres are multiplied by the scale to get model millimetres, and y is negated so
    /// that positive page y runs downwards. Example: x=10, y=5, scale 50 gives 500 mm and -250 mm,
    /// about (1.640, -0.820) ft.
    /// </summary>
    private static XYZ OnPage(double x, double y, int scale) =>
        new(Feet(x * scale), -Feet(y * scale), 0);
    private static double Feet(double millimetres) => UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);

    /// <summary>
    /// โหลดแฟมิลี่ออนไลน์จากไฟล์ในเครื่อง — ไฟล์ <c>.rvt</c> ดึง Type ออกมาด้วย
    /// <see cref="RevitTypeSets"/> ไฟล์อื่นโหลดเป็นแฟมิลี่แล้วบันทึกรหัสแคทตาล็อกและรุ่นไว้
    /// </summary>
    public void LoadOnlineFamily(string path, int catalogId, int version)
    {
        // Project files go through RevitTypeSets.Copy; no file-existence check or catalog record
        // is written on this branch.
        if (path.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
        {
            RevitTypeSets.Copy(_document, path, catalogId, version, null);
            return;
        }
        if (!File.Exists(path)) throw new FileNotFoundException("ไม่พบไฟล์แฟมิลี่ในเครื่อง", path);
        Family? family;
        // When LoadFamily reports no new family, the family already in the model is looked up by
        // the file name without its extension.
        try { if (!_document.LoadFamily(path, new ReplaceAddinFamily(), out family) || family == null) family = RevitOnlineFamilies.FindByName(_document, Path.GetFileNameWithoutExtension(path)); }
        catch (Autodesk.Revit.Exceptions.ApplicationException reason)
        {
            // ไฟล์บันทึกจาก Revit รุ่นใหม่กว่า — ต้องเป็น .rvt หรือขอไฟล์ที่บันทึกจากรุ่นนี้
            throw new InvalidOperationException("Revit โหลดไฟล์นี้ไม่ได้ — อาจบันทึกจาก Revit รุ่นใหม่กว่า (" + reason.Message + ")", reason);
        }
        // Reached when neither the load nor the name lookup produced a family.
        if (family == null) throw new InvalidOperationException("Revit โหลดไฟล์นี้ไม่ได้");
        // The record id is built from the catalog id, for example catalog 42 gives
        // "online-family-42", and the mark holds catalog and version as OnlineFamilyMark formats
        // them.
        ManagedElementStorage.Write(family, new ManagedElementRecord(
            $"online-family-{catalogId}", family.UniqueId, "online-family", null,
            OnlineFamilyMark.Format(catalogId, version), null));
    }

    /// <summary>
    /// โหลดไฟล์ Family (.rfa) ที่มีอยู่แล้วในเครื่อง
    /// </summary>
    public void LoadFamilyFile(string path)
    {
        // Unlike LoadOnlineFamily, this passes no load options and has no lookup fallback.
        if (!File.Exists(path)) throw new FileNotFoundException("ไม่พบไฟล์แฟมิลี่ในเครื่อง", path);
        try
        {
            // This InvalidOperationException is not an ApplicationException, so the catch below
            // does not wrap it and it reaches the caller with the skip message.
            if (!_document.LoadFamily(path, out _))
                // มีแฟมิลี่ชื่อนี้ในโมเดลอยู่แล้ว (เคยติดตั้งไว้) — ข้าม
                throw new InvalidOperationException("มีแฟมิลี่ชื่อนี้ในโมเดลแล้ว — ข้าม");
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException reason)
        {
            // ไฟล์บันทึกจาก Revit รุ่นใหม่กว่า — ต้องขอไฟล์ที่บันทึกจากรุ่นนี้
            throw new InvalidOperationException("Revit โหลดไฟล์นี้ไม่ได้ — อาจบันทึกจาก Revit รุ่นใหม่กว่า (" + reason.Message + ")", reason);
        }
    }

    /// <summary>
    /// Returns the new instance id, the tag id when one was made, the solid's length along the
    /// plank and its lowest Z, both in millimetres.
    /// </summary>
    public PlankMade PlacePlank(Plank plank, ElementId symbolId, Level level, double bottomMm,
        View view, ElementId? tagTypeId)
    {
        var symbol = _document.GetElement(symbolId) as FamilySymbol
            ?? throw new InvalidOperationException("ไม่พบ Type ของแผ่น");
        // A family symbol must be active before it can be placed.
        if (!symbol.IsActive) symbol.Activate();
        StampLorrivanAssemblyCode(symbol, symbol.FamilyName);
        // Both ends share the same elevation, so the plank's location line is always horizontal at
        // bottomMm.
        var bottom = Units.ToFeet(bottomMm);
        var curve = Line.CreateBound(
            new XYZ(Units.ToFeet(plank.Start.X), Units.ToFeet(plank.Start.Y), bottom),
            new XYZ(Units.ToFeet(plank.End.X), Units.ToFeet(plank.End.Y), bottom));
        // ปิดการ join อัตโนมัติที่ปลายทั้งสองของแผ่น
        var instance = _document.Create.NewFamilyInstance(curve, symbol, level, StructuralType.Beam) as FamilyInstance;
        StructuralFramingUtils.DisallowJoinAtEnd(instance!, 0);
        StructuralFramingUtils.DisallowJoinAtEnd(instance!, 1);

        // ระดับปลายเป็นศูนย์ จัดแนวล่างให้ตรงระดับที่วาง และกึ่งกลางในแนวขวาง
        instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION)?.Set(0d);
        instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)?.Set(0d);
        instance.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(3);
        instance.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0d);
        instance.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
        instance.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0d);

        // Regenerates so that the analytical lookup and the geometry read below see the placed and
        // justified instance.
        _document.Regenerate();

        // แผ่นพื้นไม่ใช้ analytical — ลบ analytical ที่ Revit สร้างให้อัตโนมัติ
        var analyticalManager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(_document);
        var associatedAnalyticalId = analyticalManager.GetAssociatedElementId(instance.Id);
        // Null or invalid means Revit attached no analytical element, so there is nothing to
        // delete.
        if (associatedAnalyticalId != null && associatedAnalyticalId != ElementId.InvalidElementId)
            _document.Delete(associatedAnalyticalId);

        ElementId? tagId = null;
        // The tag has no leader and sits at the plank's midpoint at bottom elevation.
        if (tagTypeId != null && tagTypeId != ElementId.InvalidElementId)
        {
            var mid = new XYZ(Units.ToFeet((plank.Start.X + plank.End.X) / 2),
                              Units.ToFeet((plank.Start.Y + plank.End.Y) / 2), bottom);
            tagId = IndependentTag.Create(_document, tagTypeId, view.Id,
                new Reference(instance), false, TagOrientation.Horizontal, mid).Id;
        }

        // ความยาวตามแนวแผ่นและระดับต่ำสุด วัดจากเส้นขอบของ solid จริง
        var longest = double.MaxValue;
        var widest = double.MinValue;
        var top = double.MaxValue;
        var alongDir = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
        foreach (var point in SolidPoints(instance.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
        {
            var along = (point - curve.GetEndPoint(0)).DotProduct(alongDir);
            longest = Math.Min(longest, along);
            widest = Math.Max(widest, along);
            top = Math.Min(top, point.Z);
        }
        // If the geometry held no solid points, the start value is untouched and length and level
        // are returned as zero.
        return longest == double.MaxValue
            ? new PlankMade(instance.Id, tagId!, 0, 0)
            : new PlankMade(instance.Id, tagId!, Units.ToMillimetres(widest - longest), Units.ToMillimetres(top));
    }

    /// <summary>โหลดแฟมิลี่ของ Add-in นี้ถ้ายัง—คืน <c>true</c> เมื่อโหลดได้หรือมีแฟมิลี่นี้ในโมเดลแล้ว</summary>
    public bool LoadPrecastPlankFamily()
    {
        // When LoadAddinFamily returns null, success still counts if any family in the model
        // matches the name.
        var loaded = LoadAddinFamily("PrecastPlank(แผ่นพื้นสำเร็จ)");
        if (loaded != null) return true;
        return new FilteredElementCollector(_document).OfClass(typeof(Family))
            .Any(f => LorrivanNames.Is(f.Name, "PrecastPlank(แผ่นพื้นสำเร็จ)"));
    }

    /// <summary>
    /// Walks the geometry recursively and yields tessellated edge points of every solid with
    /// positive volume; empty solids are skipped. Nested instances use their instance geometry, so
    /// all points are in model coordinates.
    /// </summary>
    private static IEnumerable<XYZ> SolidPoints(GeometryElement? geometry)
    {
        if (geometry == null) yield break;
        foreach (var item in geometry)
        {
            switch (item)
            {
                case Solid solid when solid.Volume > 0:
                    foreach (Edge edge in solid.Edges)
                        foreach (var point in edge.Tessellate())
                            yield return point;
                    break;
                case GeometryInstance instance:
                    foreach (var point in SolidPoints(instance.GetInstanceGeometry()))
                        yield return point;
                    break;
            }
        }
    }

    /// <summary>ผลตรวจครั้งล่าสุดของการวางโครงสร้างด่วน</summary>
    public static QsCheckResult? LastQuickStructureCheck { get; private set; }

    /// <summary>จำนวน analytical ที่ Revit สร้างให้เองในครั้งล่าสุด</summary>
    public static int LastAutoAnalytical { get; private set; }

    /// <summary>
    /// วางทั้งชุด ต่อ analytical ให้ทุกชิ้นที่ไม่ใช่ฐานราก แล้วอ่านกลับมาตรวจ —
    /// ตรวจไม่ผ่านก็โยนข้อผิดพลาดเพื่อย้อนทั้งชุด
    /// </summary>
    public void PlaceQuickStructure(QsPlan plan)
    {
        // Cleared first so that a call failing before the check leaves no stale result.
        LastQuickStructureCheck = null;
        // Keyed by level name because plan nodes refer to levels by name; a level that cannot be
        // resolved stops the whole placement.
        var levels = plan.Levels.ToDictionary(l => l.Level.Name,
            l => Resolve(l.Level.Id) as Level
                ?? throw new InvalidOperationException(
                    $"ชั้น \"{l.Level.Name}\" ไม่พบ Level นี้ในแบบ — เปิด Level List ดู ถ้าวางอยู่บน Floor ของ Architect (linked) เปิดชั้นนั้นใน Link เป็น active แล้วสั่งใหม่"));

        XYZ At(double x, double y, double z) =>
            new(Units.ToFeet(x), Units.ToFeet(y), Units.ToFeet(z));
        // Each type's symbol is searched once and reused, but it is passed through
        // ActivateStructural on every member.
        var symbols = new Dictionary<QsType, FamilySymbol>();
        var made = new List<(QsMember Member, FamilyInstance Instance)>();
        foreach (var member in plan.ToMake)
        {
            var symbol = RevitQuickStructureReader.ActivateStructural(_document,
                symbols.TryGetValue(member.Type, out var cached) ? cached : RevitQuickStructureReader.FindSymbol(_document, member.Type), member.Type);
            symbols[member.Type] = symbol;
            FamilyInstance instance;
            // Footings and columns are placed as points at their level's elevation; every other
            // kind, beams included, becomes a line between its two plan points.
            switch (member.Kind)
            {
                case QsKind.Footing:
                {
                    var level = (Level)Resolve(member.LevelId);
                    instance = _document.Create.NewFamilyInstance(
                        new XYZ(Units.ToFeet(member.X1), Units.ToFeet(member.Y1), level.ProjectElevation),
                        symbol, level, StructuralType.Footing);
                    break;
                }
                case QsKind.Column:
                {
                    var level = (Level)Resolve(member.LevelId);
                    // The column's top level is the level of its end node.
                    var end = levels[plan.Nodes.First(n => n.Key == member.EndNode).Level];
                    instance = _document.Create.NewFamilyInstance(
                        new XYZ(Units.ToFeet(member.X1), Units.ToFeet(member.Y1), level.ProjectElevation),
                        symbol, level, StructuralType.Column);
                    instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(level.Id);
                    instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(end.Id);
                    // Offsets are the plan Z minus the level elevation, both in feet. Example:
                    // base level at 3000 mm with Z1 = 3000 gives 0; top level at 6000 with Z2 =
                    // 6200 gives a 200 mm offset.
                    instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(Units.ToFeet(member.Z1) - level.ProjectElevation);
                    instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(Units.ToFeet(member.Z2) - end.ProjectElevation);
                    break;
                }
                default:
                {
                    var level = (Level)Resolve(member.LevelId);
                    var curve = Line.CreateBound(At(member.X1, member.Y1, member.Z1), At(member.X2, member.Y2, member.Z2));
                    instance = _document.Create.NewFamilyInstance(curve, symbol, level, StructuralType.Beam);
                    instance.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(0);
                    instance.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0d);
                    instance.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
                    instance.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0d);
                    break;
                }
            }
            made.Add((member, instance));
        }

        // Regenerates so that locations and built geometry are current before rotating and
        // measuring.
        _document.Regenerate();
        // หมุนชิ้นที่วางเป็นจุดตามมุมในแผน
        foreach (var (member, instance) in made)
        {
            // Rotates about a vertical axis through the insertion point. Beams take their
            // direction from their line, and angles within 1e-9 rad are treated as zero.
            if (member.Kind != QsKind.Beam && Math.Abs(member.AngleRad) > 1e-9 && instance.Location is LocationPoint point)
                point.Rotate(Line.CreateBound(point.Point, point.Point + XYZ.BasisZ), member.AngleRad);
            if (member.Kind == QsKind.Footing)
            {
                // ถ้าระดับล่างที่ Revit สร้างจริงต่างจากแผนเกิน 0.5 มม. ย้ายชิ้นให้ตรง
                var built = RevitQuickStructureReader.Built(instance);
                // Example: plan 1500 mm, built 1450 mm, so the footing is moved up by 50 mm.
                if (built != null && System.Math.Abs(built.Value.FootZ - member.Z1) > 0.5)
                    ElementTransformUtils.MoveElement(_document, instance.Id, new XYZ(0, 0, Units.ToFeet(member.Z1 - built.Value.FootZ)));
            }
            // บันทึกสเปกของชิ้นไว้ที่ Element
            ManagedElementStorage.Write(instance, new ManagedElementRecord(
                KhElementIds.New(), instance.UniqueId, "quick-structure", null, QsRecord.Of(member).ToJson(), null));
        }
        _document.Regenerate();

        var manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(_document);
        LastAutoAnalytical = 0;
        // Footings get no analytical member. An analytical member that Revit created itself is
        // reused with its curve reset to the plan and is counted; otherwise one is created and
        // associated.
        foreach (var (member, instance) in made.Where(x => x.Member.Kind != QsKind.Footing))
        {
            var (a1, a2, a3, b1, b2, b3) = member.Analytical;
            var curve = Line.CreateBound(At(a1, a2, a3), At(b1, b2, b3));
            AnalyticalMember analytical;
            var assoc = manager.GetAssociatedElementId(instance.Id);
            if (assoc != null && assoc != ElementId.InvalidElementId && _document.GetElement(assoc) is AnalyticalMember found)
            {
                analytical = found;
                analytical.SetCurve(curve);
                LastAutoAnalytical++;
            }
            else
            {
                analytical = AnalyticalMember.Create(_document, curve);
                manager.AddAssociation(analytical.Id, instance.Id);
            }
            // Section type and role are assigned only when the analytical member accepts them, so
            // an unsuitable family leaves the defaults instead of throwing.
            if (analytical.IsValidSectionTypeId(instance.Symbol.Id)) analytical.SectionTypeId = instance.Symbol.Id;
            var role = member.Kind == QsKind.Column
                ? AnalyticalStructuralRole.StructuralRoleColumn : AnalyticalStructuralRole.StructuralRoleBeam;
            if (analytical.IsValidStructuralRole(role)) analytical.StructuralRole = role;
        }
        _document.Regenerate();

        // Assigned before the check, so it is filled even when the check below throws.
        LastMade = made.Select(x => (x.Member.Key, x.Instance.Id)).ToList();
        // อ่านกลับจาก Revit แล้วตรวจเทียบแผน — ไม่ผ่านก็ย้อนทั้งชุด
        var result = QsCheck.Run(plan, ReadBack(made, manager), null);
        LastQuickStructureCheck = result;
        if (!result.Ok)
        {
            var bad = result.Physical.Concat(result.Analytical).ToList();
            // The message gives the total number of failures from both lists and the first four,
            // joined with " · ".
            throw new InvalidOperationException($"ตรวจหลังสร้างไม่ผ่าน {bad.Count} ข้อ — ย้อนทั้งชุด: {string.Join(" · ", bad.Take(4))}");
        }
    }
}
