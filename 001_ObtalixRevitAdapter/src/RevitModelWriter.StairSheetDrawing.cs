/*
 * Builds one drafting sheet for a stair's reinforcement: a detail section for each flight, a floor
 * plan of the whole stair, and a bar quantity schedule, then lays them out on a sheet.
 * DrawStairSheet tags every bar, then makes each view through DetailPart, crops it and labels it.
 * It records each section's flight number in _codes and hands the list of placed views to
 * PlaceStairSheet. PlaceStairSheet finds or creates the sheet and takes its slots from the layout
 * in _dl or from the sheet outline. It rewrites its own headings, removes viewports and schedule
 * instances that are not part of this set, and positions the rest. Because _dl and _codes are
 * fields set by DrawStairSheet and read by PlaceStairSheet, DrawStairSheet must run first.
 */
using System.Globalization;
using System.Linq;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Drafting;
using Obtalix.Core.Rebar;
using Obtalix.Core.RoofStructure;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>
    /// Static, so the list is shared by every RevitModelWriter in the process.
    /// </summary>
    public static System.Collections.Generic.List<string> HookNotes { get; } = new();

    public static System.Collections.Generic.List<string> ShapesUsed { get; } = new();

    private static readonly System.Guid WeightGuid =
        new("5f0c1f2e-6a2b-4c7d-9e3a-1b2c3d4e5f60");

    private static readonly Color Red = new(0xDC, 0x1E, 0x1E);

    // Sheet-level caveats collected while placing.
    public static System.Collections.Generic.List<string> SheetNotes { get; } = new();

    /// <summary>
    /// Readers can see this but cannot replace it, and it starts as an empty array rather than
    /// null.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<(string Draft, ElementId Sheet)> LastMade { get; private set; }
        = System.Array.Empty<(string Draft, ElementId Sheet)>();

    private static readonly string[] FormerRedDimensions =
        { "แบบขยาย_มิติแดง", "LORRIVAN_แบบขยาย_มิติแดง" };

    /// <summary>
    /// Static, so any name added here stays for the life of the process, across writers.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> RefreshedFamilies = new();

    /// <summary>
    /// Edge and Thin differ only in their last number; Hidden and Centre add a dash pattern to the
    /// thin settings.
    /// </summary>
    private static readonly LayerLineStyle DetailEdge = new("LORRIVAN_แบบขยาย_เส้นหนา", 0, 0, 0, 4);
    private static readonly LayerLineStyle DetailThin = new("LORRIVAN_แบบขยาย_เส้นบาง", 0, 0, 0, 1);
    private static readonly LayerLineStyle DetailHidden = new("LORRIVAN_แบบขยาย_เส้นซ่อน", 0, 0, 0, 1, LayerDash.Hidden);
    private static readonly LayerLineStyle DetailCentre = new("LORRIVAN_แบบขยาย_เส้นศูนย์กลาง", 0, 0, 0, 1, LayerDash.Centre);
    private static readonly LayerFill DetailCut = new("LORRIVAN_แบบขยาย_เหล็กตัด", 70, 70, 70);

    public static System.Collections.Generic.List<string> DetailFillsRefused { get; } = new();

    public static System.Collections.Generic.IReadOnlyList<(RsMember Member, System.Collections.Generic.IReadOnlyList<ElementId> Pieces)> LastRoofMade { get; private set; }
        = System.Array.Empty<(RsMember, System.Collections.Generic.IReadOnlyList<ElementId>)>();

    public static System.Collections.Generic.List<string> GutterWings { get; } = new();

    /// <summary>One stair as a drafting sheet: one view per part, each on
    /// its own viewport denominator; the list alongside.</summary>
    private ViewSheet DrawStairSheet(RevitStairRebar.Read stairs, System.Collections.Generic.IReadOnlyList<Rebar> bars,
        string partition, string numberPrefix, int numberStart, FrPaper paper, DlLayout layout)
    {
        // Stored in a field so that the schedule width below and PlaceStairSheet read the same
        // layout; when it is null, PlaceStairSheet computes slots from the sheet outline.
        _dl = layout;
        // The text type is resolved once and reused for every bar label on every flight.
        ElementId red = RedText();
        EnsureRebarWeight();
        _document.Regenerate();     // later reads and crops need resolved geometry

        // Each bar is tagged with the partition and its Kg value before any view is made.
        foreach (Rebar bar in bars)
            Tag(bar, partition, Kg(bar));

        // one section per flight
        System.Collections.Generic.List<(TdPart Part, int Ref, View View)> placed = new();
        // Section scale comes from the fit table, defaulting to 25 when it has no "section" entry.
        int scale = _fit.GetValueOrDefault("section", 25);
        foreach (RevitStairRebar.Part<StFlight> seg in stairs.Flights)
        {
            StFlight f = seg.Item;
            // The flight's own frame, not the host level's.
            Transform host = seg.Frame;
            // The run spans Risers-1 goings, so 12 risers at a 250 going give 2750. Max keeps a
            // flight with zero risers from going negative, and 12 risers of 175 give a height of
            // 2100.
            double run = f.Going * System.Math.Max(0, f.Risers - 1);
            double height = f.Rise * f.Risers;
            double mid = f.Width / 2;
            // Maps a point given along the run and up from the base to world coordinates on the
            // flight's mid-width line, in millimetres.
            Autodesk.Revit.DB.XYZ At(double along, double up) => RevitStairRebar.World(host, along, mid, up);
            // The factory builds a detail section at mid-width, looking along the flight's frame.
            // DetailPart receives a key made of the purpose, the partition and the flight number.
            ViewSection view = DetailPart("stair-sheet-part", partition, $"Section|{f.No}",
                () => ViewSection.CreateDetail(_document,
                    SectionOf(stairs.Stairs.Document),
                    FaceAlong(host, mid, new(mid, 0, 0))));
            DetailSetup(view, Obtalix.Core.Rebar.StairSheet.ViewName(partition, TdPart.Sections, f.No), Obtalix.Core.Rebar.StairSheet.ViewType(TdPart.Sections),
                Obtalix.Core.Rebar.StairSheet.Heading(TdPart.Sections, f.No), scale);
            // This is the scale actually set on the view, used below so that label spacing is the
            // same on paper at any scale.
            int look = view.Scale;
            // a slice across the middle of the flight, with room all round
            CropTo(view, new[] { RevitStairRebar.World(host, -500, mid - 150, -f.Waist - 500), RevitStairRebar.World(host, run + 500, mid + 150, height + 300) }, false);
            HideDatums(view, false);
            OnlyStructure(view);
            foreach (Rebar bar in bars)
                bar.SetUnobscuredInView(view, true);
            // which way the run reads across the view
            double toward = view.RightDirection.DotProduct(host.BasisX) >= 0 ? 1 : -1;
            Transform inverse = host.Inverse;
            // Only bars that pass BelongsTo are kept, grouped by the (Mark, Grade) pair from
            // Annotation, so bars that match there share one note.
            System.Collections.Generic.List<System.Linq.IGrouping<(string Mark, string Grade), Rebar>> families =
                bars.Where(BelongsTo).ToList().GroupBy(b => Annotation(b)).ToList();
            // one mark per family, stacked beside the flight
            double side = toward > 0 ? -400 : run + 400;
            for (int i = 0; i < families.Count; i++)
            {
                System.Linq.IGrouping<(string Mark, string Grade), Rebar> one = families[i];
                Rebar bar = one.First();
                double across = Spacing(bar);
                // Example: 24 positions of mark B2 at a spacing of 150.4 with grade SD40 give
                // "24-B2 @150 SD40". Spacing of 1 or less is omitted, and Trim drops the edge
                // spaces left by an empty mark or grade.
                string note = ($"{one.Sum(b => b.NumberOfBarPositions)}-{one.Key.Mark}"
                              + $"{(across > 1 ? $" @{System.Math.Round(across):0}" : "")} {one.Key.Grade}").Trim();
                // at the bar's own height, not the waist beside it
                var outline = bar.get_BoundingBox(null);
                // The centre of the first bar's bounding box, taken into the flight frame so that
                // its along and up values place the leader end.
                Autodesk.Revit.DB.XYZ x = inverse.OfPoint((outline.Min + outline.Max) / 2);
                // Notes start 200 above the top and step down 5 × scale each, which is 125 at
                // 1:25, or 5 mm on paper. The leader points at the bar's along/up position.
                Label(view, At(side, height + 200 - i * 5 * look), note, red,
                    At(Units.ToMillimetres(x.X), Units.ToMillimetres(x.Z)));
            }
            UseTemplate(view, "section");
            // The flight number is kept against the view so that PlaceStairSheet can set this
            // viewport's detail number.
            _codes[view.Id] = f.No.ToString(CultureInfo.InvariantCulture);
            placed.Add((TdPart.Sections, f.No, view));
        }

        // the plan: the whole footprint
        scale = _fit.GetValueOrDefault("plan", 50);
        // If the stair has no valid base level, the lowest level in the document is used instead.
        // First throws when the document has no levels at all.
        ElementId levelId = stairs.Stairs.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId();
        levelId = levelId != null && levelId != ElementId.InvalidElementId
            ? levelId
            : new FilteredElementCollector(_document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First().Id;
        ViewPlan plan = DetailPart("stair-sheet-part", partition, "Plan",
            () => ViewPlan.Create(_document, _document.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan),
                levelId));
        DetailSetup(plan, Obtalix.Core.Rebar.StairSheet.ViewName(partition, TdPart.Plan, 0), null,
            Obtalix.Core.Rebar.StairSheet.Heading(TdPart.Plan, 0), scale);
        var box = stairs.Stairs.get_BoundingBox(null);
        if (box != null)
        {
            // At 1:50 this adds a 500 mm model margin on every side.
            double edge = Units.ToFeet(10 * plan.Scale);     // 10 mm of model, any scale
            // Both corners use the box's lower Z, so only X and Y bound the plan crop.
            CropTo(plan, new[] { new Autodesk.Revit.DB.XYZ(box.Min.X - edge, box.Min.Y - edge, box.Min.Z),
                new Autodesk.Revit.DB.XYZ(box.Max.X + edge, box.Max.Y + edge, box.Min.Z) }, true);
        }
        HideDatums(plan, true);
        OnlyStructure(plan);
        // the stair itself stays visible in the plan
        Category stair = Autodesk.Revit.DB.Category.GetCategory(_document, BuiltInCategory.OST_Stairs);
        if (stair != null && plan.CanCategoryBeHidden(stair.Id))
            plan.SetCategoryHidden(stair.Id, false);
        // Only the sections made above are passed.
        ShowOnlyTheseHeads(plan, placed.Select(m => m.View).ToList());
        UseTemplate(plan, "plan");
        placed.Add((TdPart.Plan, 0, plan));

        // the quantity list
        ViewSchedule list = CutList(partition, "stair-sheet-part", Obtalix.Core.Rebar.StairSheet.ViewName(partition, TdPart.Schedule, 0));
        // The template is cleared before the width, sorting and row setup are applied, and
        // UseTemplate runs after them.
        list.ViewTemplateId = ElementId.InvalidElementId;
        // The width is the layout's schedule width minus 8. Without a layout or a schedule entry,
        // double.MaxValue is passed.
        BeamSchedule(list, _dl?.Of("schedule") is {} schDef ? schDef.W - 8 : double.MaxValue);
        ByBar(list);
        UseTemplate(list, "schedule");

        return PlaceStairSheet(partition, placed, list, numberPrefix, numberStart, paper);
    }

    /// <summary>Places the stair views and list on the stair's sheet,
    /// making the sheet when it is missing.</summary>
    private ViewSheet PlaceStairSheet(
        string partition,
        System.Collections.Generic.IReadOnlyList<(TdPart Part, int Ref, View View)> views,
        ViewSchedule list, string numberPrefix, int numberStart, FrPaper paper)
    {
        // An existing sheet for this partition is reused, so running again updates it in place.
        ViewSheet sheet = StairSheetOf(partition);
        if (sheet == null)
        {
            // Uses the layout's title block when a layout exists and it resolves; otherwise it
            // uses the paper size.
            sheet = ViewSheet.Create(_document,
                _dl != null ? TitleBlockOf(_dl.TitleBlock) ?? PaperOf(paper) : PaperOf(paper));
            // The record tags the sheet with this purpose and a "<partition>|sheet" key.
            ManagedElementStorage.Write(sheet, new(
                KhElementIds.New(), sheet.UniqueId, "stair-sheet-part", null,
                $"{partition}|sheet", null));
            // The number is built from the prefix and start, given every non-placeholder sheet
            // number already in the document.
            sheet.SheetNumber = FdQuick.NextNumber(numberPrefix, numberStart, new FilteredElementCollector(_document)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.IsPlaceholder == false)
                .Select(s => s.SheetNumber));
        }
        // The name is reset on every call, including for an existing sheet.
        sheet.Name = Obtalix.Core.Rebar.StairSheet.SheetName(partition);
        _document.Regenerate();

        // A ViewSheet outline in Revit is in sheet-model coordinates, not millimetres.
        var box = sheet.Outline;
        double x0 = box.Min.U, y0 = box.Min.V;
        Autodesk.Revit.DB.XYZ XyzOf(double x, double y) => new(x0 + Units.ToFeet(x), y0 + Units.ToFeet(y), 0);
        double sheetMmW = Units.ToMillimetres(box.Max.U - box.Min.U);
        double sheetMmH = Units.ToMillimetres(box.Max.V - box.Min.V);
        double mmW = sheetMmW, mmH = sheetMmH;
        // Without a layout, slots come from the sheet size, with 15% of the width reserved unless
        // the paper is blank; a sheet 841 mm wide reserves 126.15.
        var slots = _dl != null
            ? Obtalix.Core.Rebar.StairSheet.FromLayout(_dl)
            : Obtalix.Core.Rebar.StairSheet.Layout(mmW, mmH, IsBlankPaper(sheet) ? 0.0 : mmW * 0.15);

        // earlier headings go; one per column is written anew
        System.Collections.Generic.List<ElementId> headings = new FilteredElementCollector(_document)
            .OwnedByView(sheet.Id).OfClass(typeof(TextNote)).Cast<Element>()
            .Where(e => ManagedElementStorage.Read(e)?.Purpose == "stair-sheet-part")
            .Select(e => e.Id).ToList();
        // Only text notes carrying this purpose are deleted, so other notes on the sheet survive.
        if (headings.Count > 0) _document.Delete(headings);
        ElementId textType = RevitStandards.TextType(_document, Obtalix.Core.Setup.TextRole.MinorDetail, true);
        // Headings are written only for the sections and schedule slots; the plan gets none.
        foreach (var (part, heading) in new[] { (TdPart.Sections, "STAIR SECTIONS (รูปตัดบันได)"), (TdPart.Schedule, Obtalix.Core.Rebar.StairSheet.Heading(TdPart.Schedule, 0)) })
            if (slots.TryGetValue(part, out FrSlot cell))
            {
                // The heading sits 4 mm in from the slot's left edge and 4 mm below its top.
                var note = TextNote.Create(_document, sheet.Id, XyzOf(cell.X + 4, cell.Y + cell.H - 4), heading,
                    textType);
                ManagedElementStorage.Write(note, new ManagedElementRecord(KhElementIds.New(), note.UniqueId,
                    "stair-sheet-part", null, $"{partition}|heading", null));
            }

        // re-fit this portion's viewports, by identity not document order
        System.Collections.Generic.List<Viewport> placements = new FilteredElementCollector(_document)
            .OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == sheet.Id).ToList();
        // Viewports of views outside this set, and instances of any other schedule, are collected
        // for deletion. The kept list is filtered before deleting, so later lookups never touch
        // removed elements.
        System.Collections.Generic.List<ElementId> gone = placements.Where(v => !views.Any(m => m.View.Id == v.ViewId))
            .Select(v => v.Id)
            .Concat(new FilteredElementCollector(_document, sheet.Id).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>().Where(s => s.ScheduleId != list.Id).Select(s => s.Id)).ToList();
        placements = placements.Where(v => !gone.Contains(v.Id)).ToList();
        if (gone.Count > 0) _document.Delete(gone);
        _document.Regenerate();     // the kept boxes change once foreign views are off
        // Kept in placement order; a section's index in this list picks its share of the column.
        var mine = views.Where(v => v.Part == TdPart.Sections).ToList();

        // sections share their column side by side; every other part
        // fills its own slot
        foreach (var (part, _, view) in views)
        {
            // A part with no slot loses any viewport it had on this sheet and is skipped.
            if (!slots.TryGetValue(part, out FrSlot raw))
            {
                Viewport strayed = placements.FirstOrDefault(v => v.ViewId == view.Id);
                if (strayed != null) _document.Delete(strayed.Id);
                continue;
            }
            // Three sections in a 300-wide slot get 100 each, the second starting at X+100. Each
            // loses 8 from the slot height, and Max guards against dividing by zero.
            FrSlot s = part == TdPart.Sections ? new(raw.X + mine.FindIndex(v => v.View.Id == view.Id) * (raw.W / System.Math.Max(1, mine.Count)), raw.Y, raw.W / System.Math.Max(1, mine.Count), raw.H - 8) : raw;
            FrSlot frame = FdFit.Usable(s);
            var point = XyzOf(frame.X + frame.W / 2, frame.Y + frame.H / 2);
            Viewport vp = placements.FirstOrDefault(v => v.ViewId == view.Id);
            // When the view cannot be added to this sheet, a note is logged and the view is
            // skipped.
            if (vp == null && Viewport.CanAddViewToSheet(_document, sheet.Id, view.Id))
                vp = Viewport.Create(_document, sheet.Id, view.Id, point);
            if (vp == null) { SheetNotes.Add(view.Name + " อยู่บน Sheet อื่นแล้ว"); continue; }
            ElementId type = TitledViewport(vp);
            // The type is changed only when TitledViewport returns one that differs from the
            // current type.
            if (type != null && vp.GetTypeId() != type) vp.ChangeTypeId(type);
            vp.SetBoxCenter(point);
            // Regenerating lets the box outline reflect the new type and centre before it is
            // measured.
            _document.Regenerate();
            Outline o = vp.GetBoxOutline();
            double w = Units.ToMillimetres(o.MaximumPoint.X - o.MinimumPoint.X);
            double h = Units.ToMillimetres(o.MaximumPoint.Y - o.MinimumPoint.Y);
            // With a 0.5 mm tolerance, an oversize box is recorded in _over as "plan" or
            // "section".
            if (w > frame.W + 0.5 || h > frame.H + 0.5) _over.Add(part == TdPart.Plan ? "plan" : "section");

            // a section's detail number follows its flight; a number already
            // taken on the sheet gets a suffix
            if (part == TdPart.Sections && _codes.TryGetValue(view.Id, out string dcode))
            {
                var p = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                // Tries the flight number, then the number with 2 to 9 appended, whenever Revit
                // rejects one. After nine rejections the viewport keeps its existing number.
                if (p != null && !p.IsReadOnly && p.AsString() != dcode)
                    for (int attempt = 1; attempt < 10; attempt++)
                        try { p.Set(attempt == 1 ? dcode : dcode + attempt); break; }
                        catch (Autodesk.Revit.Exceptions.ArgumentException) { /* sheet keeps its own */ }
            }
            Outline placedBox = vp.GetBoxOutline();
            // Sets the offset from the box's lower-left corner to a point 4 mm inside the slot's
            // lower-left, which places the viewport label there.
            vp.LabelOffset = XyzOf(s.X + 4, s.Y + 4)
                           - new Autodesk.Revit.DB.XYZ(placedBox.MinimumPoint.X, placedBox.MinimumPoint.Y, 0);
        }
        // An existing instance of this schedule on the sheet is reused.
        ScheduleSheetInstance piece = new FilteredElementCollector(_document, sheet.Id)
            .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().FirstOrDefault(s => s.ScheduleId == list.Id);
        // Without a schedule slot, any instance of this schedule on the sheet is removed and the
        // sheet is returned.
        if (!slots.TryGetValue(TdPart.Schedule, out var tslot))
        {
            if (piece != null) _document.Delete(piece.Id);
            return sheet;
        }
        // The origin sits 4 mm in and 9 mm below the slot top, leaving room for the heading placed
        // 4 mm below it.
        var origin = XyzOf(tslot.X + 4, tslot.Y + tslot.H - 9);
        if (piece == null)
            piece = ScheduleSheetInstance.Create(_document, sheet.Id, list.Id, origin);
        // The point is set on every call, so an existing instance moves to the current slot.
        piece.Point = origin;
        ScheduleRows(piece);
        return sheet;
    }
}
