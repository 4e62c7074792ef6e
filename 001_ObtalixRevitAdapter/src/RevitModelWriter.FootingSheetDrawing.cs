/*
 * Builds a footing reinforcement sheet in Revit. It produces a plan cut through the footing with
 * dimensions and bar-run leaders, a long section and a cross section, and, if requested, a
 * bending-detail layout, an isometric and a cut list. FootingSheet resets the per-sheet state,
 * then routes every footing-millimetre point through a FootingSheetScope. Views are collected in
 * shapesOrder in the order plan, long section, section, shape, iso, and passed to Sheet. Bending
 * details are tagged only after the sheet is built and the document regenerates. Failed details or
 * tags are written to SheetNotes instead of stopping the sheet.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    public ViewSheet FootingSheet(FamilyInstance footing, Transform frame, FrPlan plan,
        IReadOnlyList<Rebar> bars, string partition, int scale,
        double footingTopMm, IReadOnlySet<FrSheetPart> parts,
        string numberPrefix, int numberStart, FdSheetState? state = null,
        FrPaper? paper = null,
        IReadOnlyDictionary<FrSheetPart, int>? scales = null,
        IReadOnlyList<DlLayout>? set = null)
    {
        // Clears the notes, fresh list, shape details and FootingOver from any earlier call, so
        // nothing from a previous sheet leaks into this one.
        SheetNotes.Clear(); _fresh.Clear(); _shapeDetails.Clear();
        _scales = scales;
        // An empty layout list is stored as null, so later code sees either null or a list with at
        // least one entry.
        _footingSet = set is { Count: > 0 } ? set : null;
        FootingOver.Clear();
        parts = FdQuick.WithFixed(parts);
        paper ??= FdQuick.DefaultPaper;
        double groundAboveMm = FdQuick.GroundAbove(footingTopMm);
        var box = plan.Footing;
        var W = box.WidthMm; var L = box.LengthMm; var T = box.ThicknessMm;
        var text = RedText(); var dim = RedDimensions();
        // If the footing's LevelId does not resolve to a Level, the lowest level in the document
        // is used; First throws if the document has no levels.
        var level = _document.GetElement(footing.LevelId) as Level
            ?? new FilteredElementCollector(_document).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).First();
        var scope = new FootingSheetScope
        {
            frame = frame, writer = this, level = level, bars = bars, L = L, W = W, T = T,
            groundAboveMm = groundAboveMm, partition = partition, scale = scale, footing = footing,
            footingTopMm = footingTopMm, text = text, dim = dim,
        };
        var planView = (ViewPlan)Part(partition, FrSheetPart.Plan, () =>
        {
            // The view type is searched among the symbols of the first title-block element's
            // family: floor plan first, then structural plan, then any type. If none is found, the
            // default structural plan type is used.
            var lt = _document.GetElement(new FilteredElementCollector(_document).OfCategory(
                BuiltInCategory.OST_TitleBlocks).FirstElementId()) as Family;
            ViewFamilyType? td = null;
            if (lt != null)
            {
                var lts = lt.GetFamilySymbolIds().Select(id => _document.GetElement(id))
                    .OfType<ViewFamilyType>().ToList();
                td = lts.FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan)
                    ?? lts.FirstOrDefault(t =>
                        t.ViewFamily == ViewFamily.StructuralPlan) ?? lts.FirstOrDefault();
            }
            var v = ViewPlan.Create(_document,
                td?.Id ?? _document.GetDefaultElementTypeId(
                    ElementTypeGroup.ViewTypeStructuralPlan), level.Id);
            // Grids are hidden in this plan view only.
            v.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true);
            return v;
        });
        Setup(planView, partition, FrSheetPart.Plan, scale);
        // cut is the Z of the frame origin, and footingTop is the Z of the frame point lifted by
        // the thickness T.
        double cut = frame.Origin.Z;
        double footingTop = frame.OfPoint(new XYZ(0, 0, Units.ToFeet(T))).Z;
        {
            // All four planes are tied to the same level, so each offset below is a height
            // measured from level.Elevation.
            var vr = planView.GetViewRange();
            foreach (PlanViewPlane p in new[]
                { PlanViewPlane.CutPlane, PlanViewPlane.TopClipPlane,
                  PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                vr.SetLevelId(p, level.Id);
            // The cut plane sits 1500 mm above the footing top.
            vr.SetOffset(PlanViewPlane.CutPlane, footingTop - level.Elevation + Units.ToFeet(1500));
            // a whisper under the footing face: plan slices never cut the topmost
            // footing layer or cage bar, so their end hooks still show.
            vr.SetOffset(PlanViewPlane.TopClipPlane, footingTop - Units.ToFeet(10) - level.Elevation);
            // Bottom clip and view depth both sit 300 mm below the frame origin.
            vr.SetOffset(PlanViewPlane.BottomClipPlane, cut - level.Elevation - Units.ToFeet(300));
            vr.SetOffset(PlanViewPlane.ViewDepthPlane, cut - level.Elevation - Units.ToFeet(300));
            planView.SetViewRange(vr);
        }
        // The crop margin grows with the larger side; for W 2000 and L 3000 it is 3000 × 0.25 +
        // 300 = 1050 mm on every side.
        var margin = Math.Max(W, L) * 0.25 + 300.0;
        scope.margin = margin;
        CropTo(planView,
        [
            Origin(-margin, -margin), Origin(W + margin, -margin),
            Origin(W + margin, L + margin), Origin(-margin, L + margin),
        ]);
        foreach (var bar in bars)
            bar.SetUnobscuredInView(planView, true);
        HideDatums(planView, true);
        // Dimension lines sit 7 paper millimetres outside the footing edges, scaled by the view;
        // at 1:50 that is 350 mm of model.
        DimLine(planView, Origin(0, 0), Origin(W, 0), -frame.BasisY * Units.ToFeet(planView.Scale * 7), dim);
        DimLine(planView, Origin(0, 0), Origin(0, L), -frame.BasisX * Units.ToFeet(planView.Scale * 7), dim);
        var labels = FdLeaders.Labels(plan.Runs);
        var marks = new List<Mark>();
        foreach (var lab in labels)
        {
            bool corner = lab.Run.Set == FrSet.TransverseCorner;
            // Picks the bar that carries the leader. A longitudinal run uses the middle bar. Other
            // runs use the bar three quarters along, one earlier for corner runs, clamped at 0.
            // With 8 bars that gives index 6, or 5 for a corner run; with 1 bar a corner run
            // clamps from -1 to 0.
            var r = lab.Run.Bars[lab.Run.Set == FrSet.Longitudinal
                ? lab.Run.Bars.Count / 2 : Math.Max(0, lab.Run.Bars.Count * 3 / 4 - (corner ? 1 : 0))];
            double past = corner ? 0.65 : 0.8;
            // A longitudinal head is mirrored to W minus the bar's first X and placed 70% of the
            // way from its first Y towards L minus that Y. Other heads sit 65% (corner) or 80%
            // along from the bar's second point to its second-to-last point.
            XYZ head = lab.Run.Set switch
            {
                FrSet.Longitudinal => Origin(W - r[0].X, r[0].Y + (L - 2 * r[0].Y) * 0.7),
                _ => Origin(r[1].X + (r[^2].X - r[1].X) * past,
                    r[1].Y + (r[^2].Y - r[1].Y) * past),
            };
            marks.Add(new(head, 0, lab.Text, BarElements(lab.Run)));
        }
        Leaders(planView, marks, Origin(W, L / 2), scale);
        scope.labels = labels;
        // bar comments carry the same labels as the plan.
        foreach (var bar in bars)
            if (ManagedElementStorage.Read(bar)?.Side is { } key
                && WordOf(labels, plan.Runs, key) is { } word)
                bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(word);
        // S is the point mapper returned with the cross section; the bending details below are
        // placed and cropped through it.
        var (headView, _, _) = scope.Section(FrSheetPart.LongSection, true);
        var (sectionView, sectionBox, S) = scope.Section(FrSheetPart.Section, false);
        // Section heads are matched by view name, so only heads named like these two views stay
        // visible in the plan.
        ShowOnlyTheseHeads(planView, [headView, sectionView]);
        var shapesOrder = new List<(FrSheetPart, View)>
            { (FrSheetPart.Plan, planView), (FrSheetPart.LongSection, headView), (FrSheetPart.Section, sectionView) };
        if (parts.Contains(FrSheetPart.Shape))
        {
            var shapes = Part(partition, FrSheetPart.Shape, Shapes,
                v => v.ViewType is ViewType.EngineeringPlan or ViewType.FloorPlan);
            Setup(shapes, partition, FrSheetPart.Shape, scale);
            // Every model category except rebar that can be hidden and is still shown gets hidden,
            // leaving only bars in this view.
            foreach (Category c in _document.Settings.Categories)
            {
                if (c.CategoryType != CategoryType.Model || c.BuiltInCategory
                        == BuiltInCategory.OST_Rebar
                    || !shapes.CanCategoryBeHidden(c.Id) || shapes.GetCategoryHidden(c.Id))
                    continue;
                shapes.SetCategoryHidden(c.Id, true);
            }
            HideDatums(shapes);

            var rt = FootingBendingDetailType();
            double unit = Math.Max(W, L);
            var trace = new Color(255, 255, 255);
            // Bars in the shapes view draw with white lines, and their surface and cut patterns
            // are turned off.
            var keepGraphics = new OverrideGraphicSettings().SetProjectionLineColor(trace)
                .SetCutLineColor(trace).SetSurfaceForegroundPatternVisible(false)
                .SetSurfaceBackgroundPatternVisible(false)
                .SetCutForegroundPatternVisible(false).SetCutBackgroundPatternVisible(false);
            foreach (var bar in bars)
                shapes.SetElementOverrides(bar.Id, keepGraphics);
            double cell = unit + 900;
            // Works out how many cells fit across the shape slot. The slot width minus 8 is
            // divided by one cell's paper size, cell / scale. For a 400 wide slot, unit 3000 and
            // 1:50, a cell is 3900 / 50 = 78, so floor(392 / 78) = 5 columns.
            int slotFit = SheetSlots(partition, paper)[FrSheetPart.Shape].W is var W0
                ? Math.Max(1, (int)Math.Floor((W0 - 2 * 4) / (cell / shapes.Scale))) : 1;
            var cageList = plan.Runs.Select(r => Host(r)).OfType<Rebar>().ToList();
            // Cols never drops below 1. Rows divides by slotFit, so an empty cage list gives 0
            // rows.
            var fit = (Cols: Math.Min(slotFit, Math.Max(1, cageList.Count)),
                Rows: (int)Math.Ceiling((double)cageList.Count / slotFit));
            int placed = 0;
            double row = T / 2;
            double top = row;  // consecutive rows stack off the placed detail, not the bar
            var details = new List<Element>();
            for (int i = 0; i < cageList.Count; i++)
            {
                // Each new row starts 6 × scale below the lowest point reached so far, not a fixed
                // distance below the previous row.
                if (i > 0 && i % fit.Cols == 0) row = top - 6 * shapes.Scale;
                double u = i % fit.Cols * cell, v = row;
                try
                {
                    var d = RebarBendingDetail.Create(_document, shapes.Id,
                        cageList[i].Id, 0, rt, S(u, v), 0);
                    placed++;
                    // The regenerate is needed so the bounding box read next includes the newly
                    // created detail.
                    _document.Regenerate(); details.Add(d);
                    if (d.get_BoundingBox(shapes) is { } box2)
                    {
                        // it grew, not moved: shift it so its geometry meets this
                        // row's reference before stepping up, or rows overlap.
                        var drop = new[] { box2.Min.X, box2.Max.X }
                            .SelectMany(x => new[] { box2.Min.Y, box2.Max.Y },
                                (x, y) => new { x, y })
                            .SelectMany(p => new[] { box2.Min.Z, box2.Max.Z },
                                (p, z) => new XYZ(p.x, p.y, z)).ToList();
                        // shift is the box's highest corner measured along the view's up
                        // direction. Moving the detail by minus that much brings its top to zero
                        // on that axis.
                        double shift = drop.Max(p => p.DotProduct(shapes.UpDirection));
                        ElementTransformUtils.MoveElement(_document, d.Id, -shapes.UpDirection * shift);
                        // top keeps the lowest detail bottom seen so far: row value plus the
                        // detail's height below its top. For v 250 and an 800 mm tall detail, top
                        // becomes -550.
                        top = Math.Min(top, v + Units.ToMillimetres(
                            drop.Min(p => p.DotProduct(shapes.UpDirection)) - shift));
                    }
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                    or Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // A failed detail is noted with its bar id and skipped; placed does not count
                    // it.
                    SheetNotes.Add($"bending detail {cageList[i].Id.Value}: {e.GetType().Name} {e.Message}");
                }
            }
            _shapeDetails.AddRange(details);
            // Each column extends at least half the footing width, or half the unit plus 450,
            // either side of its origin. lo is the origin of the last column.
            double col = Math.Max(W / 2, unit / 2 + 450);
            // The crop bottom is at most -150 and at least 2 × scale below the lowest detail; the
            // top is 150 above the thickness.
            double lo = (fit.Cols - 1) * cell, hi = Math.Min(-150, top - shapes.Scale * 2);
            double up = T + 150;
            CropTo(shapes,
            [
                S(-col, hi), S(lo + col, hi), S(-col, up), S(lo + col, up),
            ]);
            // The note compares placed details with the number of bars, not with the number of
            // cages tried.
            SheetNotes.Add($"bending details placed {placed}/{bars.Count} · {fit.Cols}×{fit.Rows} at 1:{shapes.Scale}");

            shapesOrder.Add((FrSheetPart.Shape, shapes));
        }
        if (parts.Contains(FrSheetPart.Iso))
        {
            var iso = Part(partition, FrSheetPart.Iso, Iso);
            Setup(iso, partition, FrSheetPart.Iso, scale);
            // Crop = footing plus a margin, both ends, or the far end hides.
            var isoCrop = Corners(-100, W + 100, -100, L + 100, 20, -150).ToList();
            // The section box is the axis-aligned hull of those eight corner points.
            iso.SetSectionBox(new BoundingBoxXYZ
            {
                Min = new(isoCrop.Min(p => p.X), isoCrop.Min(p => p.Y), isoCrop.Min(p => p.Z)),
                Max = new(isoCrop.Max(p => p.X), isoCrop.Max(p => p.Y), isoCrop.Max(p => p.Z)),
            });
            HideDatums(iso);
            iso.IsSectionBoxActive = true;
            var sectionBoxCat = Category.GetCategory(_document, BuiltInCategory.OST_SectionBox);
            if (sectionBoxCat is not null && iso.CanCategoryBeHidden(sectionBoxCat.Id))
                iso.SetCategoryHidden(sectionBoxCat.Id, true);
            iso.DisplayStyle = DisplayStyle.ShadingWithEdges;
            var slab = new OverrideGraphicSettings();
            // The footing is drawn 75% transparent in the isometric only.
            slab.SetSurfaceTransparency(75);
            iso.SetElementOverrides(footing.Id, slab);
            foreach (var bar in bars)
                bar.SetUnobscuredInView(iso, true);
            // crop around the finished footing so the sheet carries no empty model
            CropTo(iso, isoCrop);
            shapesOrder.Add((FrSheetPart.Iso, iso));
        }
        // A cut-list schedule is made only when the CutList part is requested.
        ViewSchedule? cut2 =
            parts.Contains(FrSheetPart.CutList)
                ? CutList(partition, "footing-sheet-part")
                : null;
        var sheet = Sheet(partition, shapesOrder,
            cut2, numberPrefix, numberStart, state, paper);

        // Regenerates so the placed details have their final boxes on their views before tags are
        // centred on them.
        _document.Regenerate();
        // Tags go on only if a shape-detail tag type is found; otherwise one note records that
        // none exists.
        if (_shapeDetails.Count > 0 && ShapeDetailTag() is { } numbered)
            foreach (var d in _shapeDetails)
                CentreTag(d, numbered);
        else if (_shapeDetails.Count > 0)
            SheetNotes.Add("shape detail: no Tag_Structural Rebar_Shape Detail in the file");

        return sheet;

        // Plan points in footing millimetres, the views the sheet makes, and the bar of a run,
        // through the footing sheet's own scope.
        XYZ Origin(double x, double y) => scope.PlanPoint(x, y);
        Rebar? BarElements(FrRun run) => scope.SingleBar(run);
        ViewPlan Shapes() => scope.CreatePlan();
        View3D Iso() => scope.CreateIsometric();
        Rebar? Host(FrRun run) => scope.BarFor(run);
        // The eight corners of the footing's box widened to x0..x1 and y0..y1, from below under
        // its bottom to above over its top.
        IEnumerable<XYZ> Corners(double x0, double x1, double y0, double y1, double above, double below) =>
            from x in new[] { x0, x1 }
            from y in new[] { y0, y1 }
            from z in new[] { below, T + above }
            select scope.Corner((x, y), z);
    }

    /// The footing bending-detail type: found by name, or duplicated from a
    /// realistic type (created when the document has none).
    private RebarBendingDetailType FootingBendingDetailType()
    {
        var all = new FilteredElementCollector(_document)
            .OfClass(typeof(RebarBendingDetailType)).Cast<RebarBendingDetailType>().ToList();
        // Looks for a type by the fixed name first. Failing that, it duplicates the first
        // realistic type under that name, creating a realistic type if none exists. Later calls
        // therefore find the duplicate by name.
        var base_ = all.FirstOrDefault(t => t.Name == FootingBendingDetailTypeName)
            ?? (RebarBendingDetailType)(all.FirstOrDefault(t => t.DisplayMode == BendingDetailDisplayMode.Realistic)
                ?? RebarBendingDetailType.CreateRealistic(_document)).Duplicate(FootingBendingDetailTypeName);
        // A host filled region set on the type is cleared, but only when the parameter exists and
        // is writable.
        var fr = base_.get_Parameter(BuiltInParameter.SHAPE_DETAIL_TYPE_HOST_FILLED_REGION_ID);
        if (fr is not null && !fr.IsReadOnly && fr.AsElementId() != ElementId.InvalidElementId)
            fr.Set(ElementId.InvalidElementId);
        return base_;
    }

    /// Tags a placed bending detail at the centre of its box in its own view.
    private void CentreTag(Element detail, ElementId tagType)
    {
        // No tag is made when the detail's owner view or its box in that view cannot be found.
        if (_document.GetElement(detail.OwnerViewId) is not View view
            || detail.get_BoundingBox(view) is not { } box) return;
        try
        {
            // The tag is hosted on the detail's host bar, has no leader, and sits at the midpoint
            // of the detail's box.
            IndependentTag.Create(_document, tagType, view.Id,
                RebarBendingDetail.GetHost(detail),
                /*addLeader*/ false, TagOrientation.Horizontal,
                (box.Min + box.Max) / 2);
        }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
            or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            SheetNotes.Add($"shape tag {detail.Id.Value}: {e.Message}");
        }
    }

    /// Hides every view head in the plan except those of the kept views.
    private void ShowOnlyTheseHeads(View plan, IReadOnlyList<View> keep)
    {
        // Regenerates so viewer elements of sections created earlier in this call are present for
        // the collector.
        _document.Regenerate();
        // Names are compared ordinally, so a viewer survives only if its name exactly matches a
        // kept view's name.
        var names = keep.Select(v => v.Name).ToHashSet(StringComparer.Ordinal);
        var hide = new FilteredElementCollector(_document, plan.Id)
            .OfCategory(BuiltInCategory.OST_Viewers).WhereElementIsNotElementType()
            .Where(e => !names.Contains(e.Name) && e.CanBeHidden(plan))
            .Select(e => e.Id).ToList();
        // HideElements runs only when there is something to hide.
        if (hide.Count > 0)
            plan.HideElements(hide);
        SheetNotes.Add($"plan heads: kept {string.Join(", ", names)} · hid {hide.Count}");
    }
}
