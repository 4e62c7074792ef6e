/*
 * Reads and adjusts, for one view and one layer name, the elements tagged through
 * ManagedElementStorage: reference images, the groups holding drawn items, and other drawn
 * elements. Each query collects view-owned elements and keeps those whose stored Purpose equals
 * the layer, and where relevant checks Source too. Read and GroupState summarise that state, while
 * Groups settles which group to use when several exist, using the uniqueId;x;y record kept in the
 * view's own layer storage under GroupKey. FormatGroup and FormatPoint write such records in
 * invariant culture so GroupRecord can parse them back.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Wiring;
using System.Globalization;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Dimensions;namespace Obtalix.Revit.Adapter;

/// <summary>อ่านสถานะของเลเยอร์ในมุมมอง — ภาพอ้างอิง กลุ่มเส้น และของที่วาดไว้.</summary>
public static class RevitViewLayerReader
{
    public static LayerViewState Read(View view, string layer)
    {
        // หลายภาพของเลเยอร์เดียว: ใช้ภาพแรกเป็นตัวกำหนดไฟล์และความเข้ม.
        var images = Images(view, layer);
        var element = images.Count > 0 ? view.Document.GetElement(images[0]) : null;
        // The path is null when there is no image or its type is not an ImageType, and that null
        // goes to MapImageFiles.PercentOf unchanged.
        var file = element is not null
            && view.Document.GetElement(element.GetTypeId()) is ImageType image ? image.Path : null;
        // True only while the view is in temporary hide/isolate mode and the image is not visible
        // in that mode.
        var hiddenInView = element is not null
            && view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)
            && !view.IsElementVisibleInTemporaryViewMode(
                TemporaryViewMode.TemporaryHideIsolate, element.Id);
        return new LayerViewState(
            ViewLayerStorage.Read(view, layer),
            element is not null,
            MapImageFiles.PercentOf(file),
            hiddenInView,
            file);
    }

    /// <summary>ภาพทั้งหมดของเลเยอร์นั้นในมุมมอง.</summary>
    public static IReadOnlyList<ElementId> Images(View view, string layer) =>
        new FilteredElementCollector(view.Document)
            .OwnedByView(view.Id)
            .OfClass(typeof(ImageInstance))
            .Where(e => ManagedElementStorage.Read(e) is { } r
                && r.Source == "image" && r.Purpose == layer
                && r.IsOnItsOwnElement(e.UniqueId))
            .Select(e => e.Id)
            .ToList();

    /// <summary>ซ่อนภาพพื้นหลังชั่วคราว โดยไม่ทิ้งไฟล์และกลุ่มเส้น.</summary>
    public static void HideImageForNow(View view, string layer, bool hide)
    {
        var images = Images(view, layer);
        // With no image the method returns before any transaction is opened, so nothing is
        // committed.
        if (images.Count == 0)
        {
            return;
        }

        // HideElementsTemporary and DisableTemporaryViewMode both change the view, so each runs
        // inside this transaction.
        using var work = new Transaction(
            view.Document, hide ? "ซ่อนภาพอ้างอิงชั่วคราว" : "แสดงภาพอ้างอิง");
        work.Start();
        if (hide)
        {
            view.HideElementsTemporary(images.ToList());
        }
        else if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
        {
            // Showing does not unhide only these images; it ends the whole temporary hide/isolate
            // mode of the view, and nothing happens when that mode is already off.
            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        }
        work.Commit();
    }

    /// <summary>คีย์ที่เก็บ "กลุ่มที่ถือ" ของเลเยอร์หนึ่ง.</summary>
    public static string GroupKey(string layer) => $"{layer}#group";

    /// <summary>เขียน x;y ด้วย InvariantCulture — เครื่องที่ใช้จุลภาคเป็นจุดทศนิยม ก็ยัง
    /// อ่านค่ากลับมาได้.</summary>
    public static string FormatPoint(Pt p) =>
        FormattableString.Invariant($"{p.X:R};{p.Y:R}");

    public static IReadOnlyList<Group> Groups(View view, string layer)
    {
        // Collects distinct GroupIds of view-owned elements whose stored Purpose is this layer,
        // keeping only ids that resolve to a Group.
        var all = new FilteredElementCollector(view.Document)
            .OwnedByView(view.Id)
            .WhereElementIsNotElementType()
            .Where(e => e.GroupId != ElementId.InvalidElementId
                && ManagedElementStorage.Read(e)?.Purpose == layer)
            .Select(e => e.GroupId).Distinct()
            .Select(id => view.Document.GetElement(id)).OfType<Group>().ToList();
        // เกิน 1 ก้อน — เลือกก้อนที่ใกล้ตำแหน่งที่บันทึกไว้ที่สุด เพราะลำดับใน
        // FilteredElementCollector ไม่คงที่ระหว่างครั้ง.
        if (all.Count <= 1)
        {
            return all;
        }

        if (GroupRecord(view, layer) is { } kept)
        {
            // Returns the single group whose location point, mapped to view coordinates, lies
            // nearest the recorded x,y; with a record at (0,0), groups at (3,4) and (1,1) measure
            // 5 and about 1.41, so the second is returned alone.
            return [all.MinBy(g => Distance(
                ViewPlane.ToView(view, ((LocationPoint)g.Location).Point), kept))!];
        }

        // ไม่มีบันทึกตำแหน่งของก้อนที่ถือ — คืนทุกก้อน.
        return all;
    }

    /// <summary>
    /// Plain Euclidean distance in view coordinates; the recorded id is not compared.
    /// </summary>
    private static double Distance(Pt p, (string _, double ox, double oy) kept) =>
        Math.Sqrt((p.X - kept.ox) * (p.X - kept.ox) + (p.Y - kept.oy) * (p.Y - kept.oy));

    /// <summary>id;ox;oy ที่ถือคู่กับกลุ่มนั้น — เก็บไว้ที่ตัว view เอง ไม่ใช่ใน
    /// Group.</summary>
    private static (string Id, double X, double Y)? GroupRecord(View view, string layer)
    {
        var parts = ViewLayerStorage.Read(view, GroupKey(layer))?.Split(';');
        // Exactly three parts are required and both numbers must parse in invariant culture:
        // "g1;1.5;2" gives (g1, 1.5, 2), while "g1;1,5;2" splits into four parts and gives null,
        // as does a missing field.
        return parts is [{ } id, { } x, { } y]
            && double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var ox)
            && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var oy)
                ? (id, ox, oy) : null;
    }

    /// <summary>เขียน uniqueId;x;y ของกลุ่มด้วย InvariantCulture.</summary>
    public static string FormatGroup(string uniqueId, Pt at) =>
        FormattableString.Invariant($"{uniqueId};{at.X:R};{at.Y:R}");

    /// <summary>สถานะของกลุ่มที่ถือ — มีอยู่หรือไม่ และระยะที่เลื่อนไปจากตำแหน่งที่บันทึกไว้.</summary>
    public static (bool Exists, bool Reapplied, double Dx, double Dy) GroupState(View view, string layer)
    {
        // Only the first group from Groups is checked, which is the nearest one when several exist
        // and a record is present.
        var group = Groups(view, layer).FirstOrDefault();
        if (group is not null && GroupRecord(view, layer) is (_, var ox, var oy))
        {
            // Dx and Dy are current minus recorded position; a group recorded at (10,20) and now
            // at (12,17) yields (2, -3).
            var now = ViewPlane.ToView(view, ((LocationPoint)group.Location).Point);
            return (true, true, now.X - ox, now.Y - oy);
        }

        // ไม่มีกลุ่มหรือบันทึกตำแหน่ง — บอกว่ายังมีของที่วาดในเลเยอร์นี้ค้างอยู่หรือไม่.
        var leftover = new FilteredElementCollector(view.Document)
            .OwnedByView(view.Id).WhereElementIsNotElementType()
            .Any(e => e is not ImageInstance
                && ManagedElementStorage.Read(e) is { } r
                && r.Purpose == layer && r.Source is not ("image" or "preview"));
        // Here Exists is false, the second value reports leftover drawn elements other than images
        // and items whose Source is image or preview, and both offsets are zero.
        return (false, leftover, 0, 0);
    }

    /// <summary>ของที่วาดในเลเยอร์นี้ ที่ระบบเป็นผู้ถือ (Source=<paramref name="source"/>).</summary>
    public static IReadOnlyList<ElementId> Drawn(View view, string layer, string source) =>
        new FilteredElementCollector(view.Document)
            .OwnedByView(view.Id)
            .WhereElementIsNotElementType()
            .Where(e => ManagedElementStorage.Read(e) is { } r
                && r.Purpose == layer && r.Source == source
                && r.IsOnItsOwnElement(e.UniqueId))
            .Select(e => e.Id)
            .ToList();
}
