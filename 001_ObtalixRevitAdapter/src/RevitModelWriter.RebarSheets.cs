using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;

namespace Obtalix.Revit.Adapter;

/// <summary>The column, slab and stair sheets' own pieces: their frames in sheet drawing, the
/// column sheet's placing, and the views the slab and stair sheets open with.</summary>
public sealed partial class RevitModelWriter
{
    // ------ column sheet ------

    /// <summary>The frame of the column sheet being drawn: the bottom column's of the stack.</summary>
    private Transform _column = Transform.Identity;

    /// <summary>An elevation point of the column sheet: across the column and up from the stack's base, mm.</summary>
    private XYZ Pt(double x, double z) => Pt(x, 0, z);

    /// <summary>A point of the column sheet in the bottom column's frame, mm (z up from the stack's base).</summary>
    private XYZ Pt(double x, double y, double z) => _column.OfPoint(new XYZ(Units.ToFeet(x), Units.ToFeet(y), Units.ToFeet(z)));

    /// <summary>Height above the stack's base, mm.</summary>
    private double ZOf(XYZ p) => Units.ToMillimetres(p.Z - _column.Origin.Z);

    /// <summary>The cut's height lies within the bar's span (half a millimetre either way).</summary>
    private static bool ZoneCutContains(CdCut cut, double bottom, double top) => cut.Z >= bottom - .5 && cut.Z <= top + .5;

    /// <summary>Where a column bar stands on the column sheet.</summary>
    private HoopLocation RebarHoopLocation => new(this);

    private sealed class HoopLocation(RevitModelWriter writer)
    {
        /// <summary>The bottom of the bar (all of its positions), mm above the stack's base.</summary>
        public double BottomOf(Rebar bar) => bar.get_BoundingBox(null) is { } b ? writer.ZOf(b.Min) : 0;

        /// <summary>The top of the bar (all of its positions), mm above the stack's base.</summary>
        public double TopOf(Rebar bar) => bar.get_BoundingBox(null) is { } b ? writer.ZOf(b.Max) : 0;

        /// <summary>A tie of the column tool: its words begin with "ปลอก" (ties and their extra loops).</summary>
        public bool IsIndividualTie(Rebar bar) => ColumnWords(bar).StartsWith("ปลอก", StringComparison.Ordinal);
    }

    /// <summary>One column-detail sheet for one partition: the elevation, the sections side by side
    /// in their zone, the isometric and the schedule, each in its slot.</summary>
    private ViewSheet PlaceColumnSheet(string partition, IReadOnlyList<(CdPart part, string? name, View view)> views,
        ViewSchedule list, string numberPrefix, int numberStart, FrPaper paper)
    {
        var sheet = ColumnSheetOf(partition);
        // Only a new sheet gets a number: the next free one, starting at numberStart.
        if (sheet is null)
        {
            sheet = ViewSheet.Create(_document, (_dl != null ? TitleBlockOf(_dl.TitleBlock) : null) ?? PaperOf(paper));
            ManagedElementStorage.Write(sheet, new ManagedElementRecord(KhElementIds.New(), sheet.UniqueId, "column-sheet-part", null, partition + "|sheet"));
            var taken = new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => s.Id != sheet.Id).Select(s => s.SheetNumber).ToList();
            sheet.SheetNumber = FdQuick.NextNumber(numberPrefix, numberStart, taken);
        }
        sheet.Name = Obtalix.Core.Rebar.ColumnSheet.SheetName(partition);
        _document.Regenerate();
        var slots = ColumnSlots(sheet, paper);
        var outline = sheet.Outline;
        double x0 = outline.Min.U, y0 = outline.Min.V;
        XYZ At(double x, double y) => new(x0 + Units.ToFeet(x), y0 + Units.ToFeet(y), 0);

        // Headings written on earlier runs go; the sections and the schedule get theirs anew.
        var stale = new FilteredElementCollector(_document).OwnedByView(sheet.Id).OfClass(typeof(TextNote))
            .Where(e => ManagedElementStorage.Read(e)?.Purpose == "column-sheet-part").Select(e => e.Id).ToList();
        if (stale.Count > 0) _document.Delete(stale);
        var headStyle = RevitStandards.TextType(_document, TextRole.Heading, true);
        foreach (var (part, words) in new[] { (CdPart.Sections, Obtalix.Core.Rebar.ColumnSheet.SectionsHeading),
                     (CdPart.Schedule, Obtalix.Core.Rebar.ColumnSheet.Heading(CdPart.Schedule)) })
        {
            if (!slots.TryGetValue(part, out var box)) continue;
            var head = TextNote.Create(_document, sheet.Id, At(box.X + 4, box.Y + box.H - 4), words, headStyle);
            ManagedElementStorage.Write(head, new ManagedElementRecord(KhElementIds.New(), head.UniqueId, "column-sheet-part", null, partition + "|heading"));
        }

        // Viewports of views no longer asked for, and schedules of other lists, leave the sheet.
        var placed = new FilteredElementCollector(_document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == sheet.Id).ToList();
        var gone = placed.Where(v => !views.Any(p => p.view.Id == v.ViewId)).Select(v => v.Id)
            .Concat(new FilteredElementCollector(_document, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                .Where(s => s.ScheduleId != list.Id).Select(s => s.Id)).ToList();
        placed = placed.Where(v => !gone.Contains(v.Id)).ToList();
        if (gone.Count > 0) _document.Delete(gone);
        _document.Regenerate();

        var sections = views.Where(v => v.part == CdPart.Sections).ToList();
        foreach (var (part, _, view) in views)
        {
            if (!slots.TryGetValue(part, out var slot))
            {
                // A part with no slot in this layout is taken off the sheet.
                if (placed.FirstOrDefault(v => v.ViewId == view.Id) is { } off) _document.Delete(off.Id);
                continue;
            }
            if (part == CdPart.Sections)
            {
                // The sections share their zone in equal columns, 8 mm kept for the heading.
                int index = sections.FindIndex(v => v.view.Id == view.Id);
                slot = new FrSlot(slot.X + index * (slot.W / Math.Max(1, sections.Count)), slot.Y,
                    slot.W / Math.Max(1, sections.Count), slot.H - 8);
            }
            var fit = FdFit.Usable(slot);
            var centre = At(fit.X + fit.W / 2, fit.Y + fit.H / 2);
            var viewport = placed.FirstOrDefault(v => v.ViewId == view.Id);
            if (viewport is null && Viewport.CanAddViewToSheet(_document, sheet.Id, view.Id))
                viewport = Viewport.Create(_document, sheet.Id, view.Id, centre);
            if (viewport is null)
            {
                SheetNotes.Add(view.Name + " อยู่บน Sheet อื่นแล้ว");
                continue;
            }
            var type = TitledViewport(viewport);
            if (type is not null && viewport.GetTypeId() != type) viewport.ChangeTypeId(type);
            viewport.SetBoxCenter(centre);
            _document.Regenerate();
            var box = viewport.GetBoxOutline();
            // A drawing bigger than its slot (half a millimetre of slack) is redrawn a scale down.
            if (Units.ToMillimetres(box.MaximumPoint.X - box.MinimumPoint.X) > fit.W + 0.5
                || Units.ToMillimetres(box.MaximumPoint.Y - box.MinimumPoint.Y) > fit.H + 0.5)
                _over.Add(part switch { CdPart.Elevation => "elevation", CdPart.Iso => "iso", _ => "section" });
            viewport.LabelOffset = At(slot.X + 4, slot.Y + slot.H - 10) - new XYZ(box.MinimumPoint.X, box.MinimumPoint.Y, 0);
        }

        var instance = new FilteredElementCollector(_document, sheet.Id).OfClass(typeof(ScheduleSheetInstance))
            .Cast<ScheduleSheetInstance>().FirstOrDefault(s => s.ScheduleId == list.Id);
        if (!slots.TryGetValue(CdPart.Schedule, out var listSlot))
        {
            if (instance is not null) _document.Delete(instance.Id);
            return sheet;
        }
        var listAt = At(listSlot.X + 4, listSlot.Y + listSlot.H - 9);
        instance ??= ScheduleSheetInstance.Create(_document, sheet.Id, list.Id, listAt);
        instance.Point = listAt;
        ScheduleRows(instance);
        return sheet;
    }

    // ------ slab sheet ------

    /// <summary>The frame of the slab sheet being drawn: the first floor's.</summary>
    private Transform _slab = Transform.Identity;

    /// <summary>A point of the slab sheet in the floor's frame, mm (z down from its top is negative).</summary>
    private XYZ Outline(double x, double y, double z) => _slab.OfPoint(new XYZ(Units.ToFeet(x), Units.ToFeet(y), Units.ToFeet(z)));

    /// <summary>The file's default floor plan type.</summary>
    private ElementId FloorPlanType() => _document.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan);

    /// <summary>A section across the slab halfway along its y, looking along y: x from 300 before
    /// the edge to the reach, from the deepest beam's soffit to above the top, mm.</summary>
    private ViewSection NewSection(Transform frame, double crossed, double reach, double top, double depth)
    {
        var origin = frame.OfPoint(new XYZ(0, Units.ToFeet(crossed / 2), 0));
        var box = Transform.Identity;
        box.Origin = new XYZ(origin.X, origin.Y, top);
        box.BasisX = frame.BasisX;
        box.BasisY = XYZ.BasisZ;
        box.BasisZ = frame.BasisX.CrossProduct(XYZ.BasisZ);
        return ViewSection.CreateSection(_document, DetailViewType(null, ViewFamily.Section), new BoundingBoxXYZ
        {
            Transform = box,
            Min = new XYZ(Units.ToFeet(-300), -Units.ToFeet(depth + 300), -Units.ToFeet(100)),
            Max = new XYZ(Units.ToFeet(reach), Units.ToFeet(300), Units.ToFeet(100)),
        });
    }

    // ------ stair sheet ------

    /// <summary>The detail view type the stair sections are made of.</summary>
    private static ElementId SectionOf(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
               .FirstOrDefault(t => t.ViewFamily == ViewFamily.Detail)?.Id
           ?? throw new InvalidOperationException($"ไฟล์นี้ไม่มีชนิดวิว {ViewFamily.Detail}");

    /// <summary>A section box on the plane across the flight at <paramref name="across"/> (mm), looking
    /// across it, reaching <paramref name="depth"/>.X mm to either side of the plane; the sheet crops it.</summary>
    private static BoundingBoxXYZ FaceAlong(Transform flight, double across, XYZ depth)
    {
        var box = Transform.Identity;
        box.Origin = RevitStairRebar.World(flight, 0, across, 0);
        box.BasisX = flight.BasisX;
        box.BasisY = XYZ.BasisZ;
        box.BasisZ = flight.BasisX.CrossProduct(XYZ.BasisZ);
        const double reach = 100; // ft, more than any flight; the crop sets the real extent
        return new BoundingBoxXYZ
        {
            Transform = box,
            Min = new XYZ(-reach, -reach, -Units.ToFeet(depth.X)),
            Max = new XYZ(reach, reach, Units.ToFeet(depth.X)),
        };
    }

    /// <summary>A bar the stair tool made.</summary>
    private static bool BelongsTo(Rebar bar) => ManagedElementStorage.Read(bar) is { Purpose: "stair-rebar" };

    /// <summary>What a stair bar's mark says: its bar type, and the words after its type's mark in its comments.</summary>
    private (string Mark, string Grade) Annotation(Rebar bar)
    {
        var comments = bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        int at = comments.IndexOf(" · ", StringComparison.Ordinal);
        return (_document.GetElement(bar.GetTypeId())?.Name ?? "", at < 0 ? comments : comments[(at + 3)..]);
    }
}
