using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;
using Obtalix.Core.Wiring;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>Dash pattern: 1.5 dash, 1.5 space.</summary>
    private ElementId DashPattern() {
        var segments = new List<LinePatternSegment>
        {
            new(LinePatternSegmentType.Dash, Units.ToFeet(DashMm)),
            new(LinePatternSegmentType.Space, Units.ToFeet(GapMm))
        };
        var existing = LinePatternElement.GetLinePatternElementByName(_document, DashName);
        if (existing is not null) {
            var pattern = existing.GetLinePattern();
            // Migrate the earlier pattern, whose first segment was 3 long.
            if (pattern.GetSegments().FirstOrDefault() is { } first && Math.Abs(first.Length - Units.ToFeet(3)) < 1e-6) {
                pattern.SetSegments(segments);
                existing.SetLinePattern(pattern);
            }
            // The existing element is reused whether or not it was migrated, so one pattern with
            // this name is kept.
            return existing.Id;
        }
        var created = new LinePattern(DashName);
        created.SetSegments(segments);
        return LinePatternElement.Create(_document, created).Id;
    }

    private static XYZ At(Pt point, double z) => new(Units.ToFeet(point.X), Units.ToFeet(point.Y), z);

    /// <summary>The sheet an earlier drawing made for this partition, if any.</summary>
    public ViewSheet? SlabSheetOf(string partition) => new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
        .FirstOrDefault(v => ManagedElementStorage.Read(v) is { } r && r.Purpose == "slab-sheet-part" && r.Source == partition + "|sheet");

    /// <summary>
    /// Every slab sheet in the model, in one read of the elements, with its partition and its structured state,
    /// ordered by sheet number.
    /// </summary>
    public IReadOnlyList<(ViewSheet Sheet, string Partition, BdSheetState State)> SlabSheets() => new FilteredElementCollector(_document)
        .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
        .Select(v => (Sheet: v, Record: ManagedElementStorage.Read(v)))
        .Where(x => x.Record is { Purpose: "slab-sheet-part" } && (x.Record.Source ?? "").EndsWith("|sheet", StringComparison.Ordinal))
        .Select(x => (Sheet: x.Sheet, Partition: x.Record!.Source![..^"|sheet".Length], State: BdSheetState.Parse(x.Record.Detail)))
        .OrderBy(x => x.Sheet.SheetNumber, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Write the drawn sheet's structured state back, WITHOUT drawing: a state change is a record change.</summary>
    public void KeepSlabSheetState(ViewSheet sheet, BdSheetState state) {
        if (ManagedElementStorage.Read(sheet) is { } record) {
            /// <summary>
            /// Only the Detail field is replaced; Purpose and Source stay as they were, so the
            /// sheet is still found by partition. A sheet with no record is left alone.
            /// </summary>
            ManagedElementStorage.Write(sheet, record with { Detail = state.ToJson() });
        }
    }

    /// <summary>
    /// The partition's slab cross-reference sheet, one page. Each detail starts at the first step of its
    /// scale ladder for the <paramref name="layout"/>. A detail that overflows its box takes the next scale UP
    /// the steps and the sheet is drawn again, at most five times.
    /// </summary>
    public ViewSheet? SlabSheet(IReadOnlyList<RevitSlabRebar.Read> floors, IReadOnlyList<Element> reinforcement, string partition, string? numberPrefix, int numberStart, FrPaper paper, DlLayout? layout = null) {
        // No ladder, no fit: a detail without steps is left out of the fit.
        var steps = new Dictionary<string, IReadOnlyList<int>> {["plan"] = Obtalix.Core.Rebar.SlabSheet.StepsOf(layout, "plan"), ["section"] = Obtalix.Core.Rebar.SlabSheet.StepsOf(layout, "section")};
        SheetNotes.Clear();
        // Every detail with a ladder starts at its first step; a detail with an empty ladder gets
        // no entry, so the draw falls back to its default scale.
        _fit = steps.Where(p => p.Value.Count > 0).ToDictionary(p => p.Key, p => p.Value[0]);
        var shown = new List<string>();
        ViewSheet? sheet;
        // Each pass redraws the whole sheet at the current fit; the loop stops when no overflowing
        // detail can step up, or after the fifth pass (pass 4), whichever comes first.
        for (var pass = 0; ; pass++) {
            // Cleared before each draw so only this pass's overflows decide the next step.
            _over.Clear();
            sheet = DrawSlabSheet(floors, reinforcement, partition, numberPrefix, numberStart, paper, layout);
            // Records this pass's scales, with "!" after any detail that overflowed, e.g. "plan
            // 1:50! section 1:20", for the note written once the loop ends.
            shown.Add(string.Join(" ", _fit.Select(f => $"{f.Key} 1:{f.Value}{(_over.Contains(f.Key) ? "!" : "")}")));
            // A detail too big AT its scale takes the next scale UP its steps.
            var next = false;
            // Copied to a list so the loop does not run directly over _over while _fit changes.
            foreach (var wide in _over.ToList()) {
                if (steps.TryGetValue(wide, out var all) && _fit.TryGetValue(wide, out var current)
                    && DetailLayout.Next(all, current) is { } up) {
                    _fit[wide] = up;
                    next = true;
                }
            }
            // With pass counted from 0, pass >= 4 allows at most five draws, even if details still
            // overflow.
            if (!next || pass >= 4) break;
        }
        SheetNotes.Add("scales " + string.Join(" → ", shown));
        return sheet;
    }

    /// <summary>What an area bar says, layer by layer — one line per mix.</summary>
    public IReadOnlyList<string> AreaWords(AreaReinforcement area) {
        var written = new List<(bool Top, bool Major, string Mix, double At)>();
        // The four layers of an area reinforcement: used, bar type and spacing of each.
        (BuiltInParameter Used, BuiltInParameter Mix, BuiltInParameter At, bool Top, bool Major)[] marks =
        [
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1, true, false),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2, true, true),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, false, false),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, false, true),
        ];
        foreach (var m in marks) {
            // Not lit → never written: a mat drawn as a single net must not say "ล่าง ง11@160".
            if (area.get_Parameter(m.Used)?.AsInteger() != 1) continue;
            // A missing or unresolved bar type gives an empty mix name rather than throwing.
            var mix = _document.GetElement(area.get_Parameter(m.Mix)?.AsElementId() ?? ElementId.InvalidElementId)?.Name ?? "";
            // A missing spacing becomes 0 mm instead of dropping the layer.
            written.Add((m.Top, m.Major, mix, Units.ToMillimetres(area.get_Parameter(m.At)?.AsDouble() ?? 0)));
        }
        return Obtalix.Core.Rebar.SlabSheet.AreaWords(written);
    }

    /// <summary>Draw the slab cross-reference sheet at the given fit (<see cref="_fit"/>): the plan with a mark at each
    /// reinforcement element, a section through the slab, and the cut list.</summary>
    private ViewSheet? DrawSlabSheet(IReadOnlyList<RevitSlabRebar.Read> floors, IReadOnlyList<Element> reinforcement, string partition, string? numberPrefix, int numberStart, FrPaper paper, DlLayout? layout) {
        _dl = layout;                                        // DL-block packing.
        // Only the first floor supplies the level, frame, outline and thickness, so floors must
        // not be empty.
        var drawn = floors[0];
        var dimension = RedDimensions();
        var text = RedText();
        // The weight parameter must exist, and the document is regenerated, before bars are tagged
        // and weights written below.
        EnsureRebarWeight();
        _document.Regenerate();
        foreach (var e in reinforcement) {
            if (e is Rebar first) {
                Tag(first, partition, Kg(first));
            } else if (e.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM) is { IsReadOnly: false } given && given.AsString() != partition) {
                // Not a Rebar: only its partition is written.
                given.Set(partition);
            }
            // A mat is several bars, so its weight is written per bar.
            if (e is AreaReinforcement lw) foreach (var b in lw.GetRebarInSystemIds().Select(_document.GetElement).OfType<Element>()) {
                // Rounded to 2 places, e.g. 12.3456 kg is written as 12.35.
                if (b.get_Parameter(WeightGuid) is { IsReadOnly: false } given) given.Set(Math.Round(KgOf(b), 2));
            }
        }

        var parts = new List<(SdPart Part, View View)>();
        // Every view and mark is placed at the highest floor elevation so all of them sit on one
        // plane.
        var top = floors.Max(f => f.Elevation);
        var planScale = _fit.GetValueOrDefault("plan", 50);
        var level = drawn.Floor.LevelId;
        var plan = DetailPart("slab-sheet-part", partition, "Plan", () =>
        {
            return ViewPlan.Create(_document, FloorPlanType(), level);
        });
        DetailSetup(plan, Obtalix.Core.Rebar.SlabSheet.ViewName(partition, SdPart.Plan), null, Obtalix.Core.Rebar.SlabSheet.Heading(SdPart.Plan), planScale);

        // Crop to the floors' outline with a margin.
        var boxes = floors.Select(f => f.Floor.get_BoundingBox(null)).OfType<BoundingBoxXYZ>().ToList();
        var corner = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), top);
        var opposite = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), top);
        var far = corner;
        var near = new XYZ(opposite.X, opposite.Y, top);
        // 12 mm on paper as model distance: at 1:50 this is 600 mm. It uses the scale just set on
        // the plan.
        var margin = Units.ToFeet(12 * plan.Scale); // 12 มม. ในหน้า
        CropTo(plan, [new XYZ(far.X - margin, far.Y - margin, top), new XYZ(near.X + margin, near.Y + margin, top)], true);
        HideDatums(plan, true);

        OnlyStructure(plan);

        var areaBars = Category.GetCategory(_document, BuiltInCategory.OST_AreaRein);
        if (areaBars is not null && plan.CanCategoryBeHidden(areaBars.Id)) plan.SetCategoryHidden(areaBars.Id, false);

        // Each element's mark stands at the middle of its own extent.
        foreach (var e in reinforcement) {
            // An element with no bounding box gets no mark.
            if (e.get_BoundingBox(null) is not { } b) {
                continue;
            }
            var at = new XYZ((b.Min.X + b.Max.X) / 2, (b.Min.Y + b.Max.Y) / 2, top);
            string mark;
            switch (e) {
                case AreaReinforcement area:
                    // Each mix its own line.
                    mark = string.Join("\n", AreaWords(area));
                    break;
                case Rebar bar:
                    mark = $"{_document.GetElement(bar.GetTypeId())?.Name} @{Math.Round(Spacing(bar)):0} {bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()}";
                    break;
                case FabricArea fabric:
                    mark = _document.GetElement(fabric.GetTypeId())?.Name + " (ตะแกรง)";
                    break;
                default:
                    mark = "";
                    break;
            }
            // Blank marks, including those from elements of other kinds, are not labelled.
            if (mark.Trim().Length > 0) Label(plan, at, mark, text);
        }
        UseTemplate(plan, "plan");
        parts.Add((SdPart.Plan, plan));

        var sectionScale = _fit.GetValueOrDefault("section", 20);

        var structure = _slab = drawn.Frame!;
        var crossed = drawn.Outline.Select(p => p.Y).Max();
        var edge = drawn.Outline.Select(p => p.X).Max();
        // The section reaches 300 past the outline's largest X, but never more than 1800.
        var reach = Math.Min(edge + 300, 1800); // what can come into view
        // The clip must be deep enough for the deepest beam; with no beams the slab thickness is
        // used.
        var depth = drawn.Beams.Count > 0 ? drawn.Beams.Max(b => b.Depth) : drawn.Thickness;
        var section = DetailPart("slab-sheet-part", partition, "Section", () =>
        {
            return NewSection(structure, crossed, reach, top, depth);
        });
        DetailSetup(section, Obtalix.Core.Rebar.SlabSheet.ViewName(partition, SdPart.Section), Obtalix.Core.Rebar.SlabSheet.ViewType(SdPart.Section), Obtalix.Core.Rebar.SlabSheet.Heading(SdPart.Section), sectionScale);
        // Read back from the view after setup, so the clip and offsets below follow the scale
        // actually applied.
        var scaleOver = ((View)section).Scale;

        // Clip to what the section can reach, deep enough for the deepest beam and tall enough above the slab.
        CropTo(section, [Outline(-300, crossed / 2 - 100, -depth - 4 * scaleOver), Outline(reach, crossed / 2 + 100, 8 * scaleOver)], false);
        HideDatums(section, false);

        OnlyStructure(section);

        // The thickness dimension stands 200 inside the reach and is offset 5 paper units to the
        // right.
        DimLine(section, Outline(reach - 200, crossed / 2, -drawn.Thickness), Outline(reach - 200, crossed / 2, 0), ((View)section).RightDirection * Units.ToFeet(5 * scaleOver), dimension);
        Label(section, Outline(reach / 2, crossed / 2, -depth - 2 * scaleOver), $"พื้นหนา {drawn.Thickness:0} มม. · ระยะหุ้มบน {drawn.CoverTop:0} · ล่าง {drawn.CoverBottom:0}", text);

        UseTemplate(section, "section");
        parts.Add((SdPart.Section, section));

        ShowOnlyTheseHeads(plan, [section]);
        var schedule = CutList(partition, "slab-sheet-part", Obtalix.Core.Rebar.SlabSheet.ViewName(partition, SdPart.Schedule));
        // The schedule carries NO template of its own.
        schedule.ViewTemplateId = ElementId.InvalidElementId;

        // The schedule is fitted to 8 less than its layout box width; with no layout or box, the
        // width is unbounded.
        BeamSchedule(schedule, _dl?.Of("schedule")?.W - 8 ?? double.MaxValue);

        ByBar(schedule);
        UseTemplate(schedule, "schedule");

        return PlaceSlabSheet(partition, parts, schedule, numberPrefix, numberStart, paper);
    }

    /// <summary>Partition-then-type: sort and group by partition and type, hide the hook and shape-image columns
    /// and the bending detail, and show one row per group.</summary>
    private static void ByBar(Autodesk.Revit.DB.ViewSchedule schedule) {
        var definition = schedule.Definition;
        var fields = Enumerable.Range(0, definition.GetFieldCount()).Select(definition.GetField).ToList();

        // Sorting is rebuilt from scratch, so the grouping is always partition then type, in field
        // order.
        definition.ClearSortGroupFields();
        foreach (var mark in fields.Where(f => IsParameter(f, BuiltInParameter.NUMBER_PARTITION_PARAM)
            || IsParameter(f, BuiltInParameter.ELEM_TYPE_PARAM))) {
            definition.AddSortGroupField(new ScheduleSortGroupField(mark.FieldId));
        }

        foreach (var detail in fields.Where(f => IsParameter(f, BuiltInParameter.REBAR_ELEM_HOOK_END_TYPE)
            || IsParameter(f, BuiltInParameter.REBAR_ELEM_HOOK_START_TYPE)
            || IsParameter(f, BuiltInParameter.REBAR_SHAPE_IMAGE)
            || f.GetName().Contains("Bending Detail", StringComparison.OrdinalIgnoreCase))) {
            detail.IsHidden = true;
        }

        // With itemizing off, each sort group shows as one row.
        definition.IsItemized = false;
    }

    /// <summary>Weight in kg: total length in metres × 0.00617 × d².</summary>
    private double KgOf(Element bars) {
        var metres = Units.ToMillimetres(bars.get_Parameter(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH)?.AsDouble() ?? 0) / 1000;
        var diameter = _document.GetElement(bars.GetTypeId()) is RebarBarType type ? Units.ToMillimetres(type.BarNominalDiameter) : 0;
        // The formula works in millimetres, e.g. 10 m of 12 mm bar gives 10 × 0.00617 × 144 ≈ 8.88
        // kg. A bar whose type is not a RebarBarType weighs 0.
        return metres * 0.00617 * diameter * diameter;
    }

    /// <summary>Distance between the first two bar positions, 0 for a single bar or a free-form bar.</summary>
    private static double Spacing(Rebar bar) {
        // Positions exist only on shape-driven bars, so free-form bars and single bars report 0.
        if (bar.NumberOfBarPositions <= 1 || !bar.IsRebarShapeDriven()) {
            return 0;
        }
        var accessor = bar.GetShapeDrivenAccessor();
        return Units.ToMillimetres(accessor.GetBarPositionTransform(1).Origin.DistanceTo(accessor.GetBarPositionTransform(0).Origin));
    }
}
