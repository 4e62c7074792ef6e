using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>Places one footing's rebar from its plan into the given host instance, one element per run,
    /// in the footing's frame.</summary>
    /// <returns>The elements it made, with the set and direction of each run.</returns>
    public IReadOnlyList<(FrSet Set, FrDir? Dir, ElementId Element)> PlaceFootingRebar(FamilyInstance host,
        Transform frame, FrPlan plan, IReadOnlyDictionary<string, RebarBarType> bars, RebarHookType? tieHook,
        string partition = "")
    {
        var made = new List<(FrSet, FrDir?, ElementId)>();
        var points = new FramePoints { frame = frame };
        foreach (FrRun run in plan.Runs)
        {
            RebarBarType bar = bars[run.Bar];
            List<XYZ> shape = run.Bars[0].Select(audit).ToList();
            Rebar rebar; bool normalIsHostZ = true;        // false once the bar is made again on the mirrored normal

            if (run.Set == FrSet.Tie && run.Closed)
            {
                // A closed tie is made from its own perimeter, with the tie hook at both ends.
                if (tieHook is not null) bar.SetHookPermission(tieHook.Id, true);   // it asks, per bar
                // The modulo joins the last point back to the first, so n points give n segments
                // and the perimeter closes.
                List<Curve> closed = shape.Select((p, i) => (Curve)Line.CreateBound(p, shape[(i + 1) % shape.Count])).ToList();
                rebar = Rebar.CreateFromCurves(_document, RebarStyle.StirrupTie, bar, tieHook, tieHook,
                    host, frame.BasisZ, closed,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                // Tail lengths are set only when a tie hook exists and a start length is planned;
                // the end length follows the start.
                _document.Regenerate();   // the hooks exist only once regenerated
                if (tieHook is not null && run.HookStart.LengthMm > 0) TailLengths(rebar, run.HookStart.LengthMm, run.HookEnd.LengthMm);
            }
            else
            {
                bool tie = run.Set == FrSet.Tie;
                RebarStyle style = tie ? RebarStyle.StirrupTie : RebarStyle.Standard;
                List<XYZ> body = Body(run).Select(audit).ToList();
                // An angle of 0 means no hook. Ties use the one tie hook at every angle, and other
                // bars take the hook matching that angle.
                RebarHookType? startHook = run.HookStart.Angle == 0 ? null : tie ? tieHook : HookOf(run.HookStart.Angle, bar);
                RebarHookType? endHook = run.HookEnd.Angle == 0 ? null : tie ? tieHook : HookOf(run.HookEnd.Angle, bar);
                List<Curve> curves = body.Zip(body.Skip(1), (p, q) => (Curve)Line.CreateBound(p, q)).ToList();
                if (tie && tieHook is not null) bar.SetHookPermission(tieHook.Id, true);
                // Ties lie in the footing's plan and so face its Z axis; other bars face a normal
                // that comes from the direction they run along.
                XYZ normal = tie ? frame.BasisZ : RunNormal(run.Along);
                rebar = Rebar.CreateFromCurves(_document, style, bar, startHook, endHook,
                    host, normal, curves,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true)
                    ?? throw new InvalidOperationException($"Revit สร้างเหล็ก {run.Bar} ไม่ได้ (Shape/Hook ไม่ตรงกัน)");
                // TurnHooks, the tail lengths and the bounding box all read geometry that exists
                // only after regeneration.
                _document.Regenerate();   // the hooks exist only once regenerated

                // If the hooks cannot be turned the right way, the bar is made again on the mirrored normal.
                if (!TurnHooks(rebar, run, audit, startHook is not null, endHook is not null))
                {
                    // The rejected bar is removed before it is made again, so only one element
                    // stays for the run.
                    _document.Delete(rebar.Id);
                    rebar = Rebar.CreateFromCurves(_document, style, bar, startHook, endHook,
                        host, normal.Negate(), curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true)
                        ?? throw new InvalidOperationException($"Revit สร้างเหล็ก {run.Bar} ไม่ได้ (Shape/Hook ไม่ตรงกัน)");
                    _document.Regenerate();
                    HookNotes.Add($"{run.Set}{run.Dir} made again mirrored");
                    // Tells Lay to lay out on the other side of the bar, because the bar now faces
                    // the negated normal.
                    normalIsHostZ = false;
                    if (!TurnHooks(rebar, run, audit, startHook is not null, endHook is not null))
                        HookNotes.Add($"{run.Set}{run.Dir} hooks still outside");
                }

                // A shape Revit named on its own is renamed after the run's shape and hook angles.
                if (_document.GetElement(rebar.GetShapeId()) is RebarShape rebarShape
                    && rebarShape.Name.StartsWith("Rebar Shape", StringComparison.OrdinalIgnoreCase))
                {
                    string wanted = $"{run.Shape}_{run.HookStart.Angle}-{run.HookEnd.Angle}";
                    HashSet<string> taken = new FilteredElementCollector(_document).OfClass(typeof(RebarShape))
                        .Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    string name = wanted;
                    int next = 2;
                    // Adds " (2)", " (3)" and so on until the name is free; for example "L_90-135"
                    // becomes "L_90-135 (2)" when the first name is taken.
                    while (taken.Contains(name))
                    {
                        name = $"{wanted} ({next})";
                        next++;
                    }
                    try
                    {
                        // A name Revit still refuses is let through, and the shape keeps its own
                        // name.
                        rebarShape.Name = name;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                    }
                }
                // Read again after renaming, so the list holds the name the shape ended up with.
                ShapesUsed.Add(_document.GetElement(rebar.GetShapeId())?.Name ?? "?");

                if (startHook is not null || endHook is not null)
                {
                    TailLengths(rebar, run.HookStart.LengthMm, run.HookEnd.LengthMm);
                    _document.Regenerate();
                    if (!tie && (run.HookStart.Angle == 90 || run.HookEnd.Angle == 90))
                    {
                        // Only standard bars with a 90° hook at either end are moved; ties and
                        // other angles keep the legs Revit gave them.
                        double moved = LegsToPlan(rebar, run, frame, run.HookStart.Angle == 90, run.HookEnd.Angle == 90);
                        if (moved != 0) HookNotes.Add($"{Side(run)} legs {moved:+0;-0} mm to the plan");
                    }
                }
            }

            // The layout side follows the normal the bar was actually made on, so a bar remade on
            // the mirrored normal is laid out to the same side as planned.
            if (run.Count > 1) Lay(rebar, run, normalIsHostZ);

            _document.Regenerate();
            BoundingBoxXYZ? b = rebar.get_BoundingBox(null);
            if (b is not null)
            {
                // The planned outline, rounded at its bends, against the box of the modelled bar.
                List<XYZ> outline = run.Bars.SelectMany(points => FrSolid.Rounded(points, run.Radius, run.Closed, 6)).Select(audit).ToList();
                double shiftX = (outline.Min(q => q.X) + outline.Max(q => q.X)) / 2 - (b.Min.X + b.Max.X) / 2;
                double shiftY = (outline.Min(q => q.Y) + outline.Max(q => q.Y)) / 2 - (b.Min.Y + b.Max.Y) / 2;
                double shiftZ = (outline.Min(q => q.Z) + outline.Max(q => q.Z)) / 2 - (b.Min.Z + b.Max.Z) / 2;
                double diameter = Units.ToFeet(run.DiameterMm);
                XYZ reach = new(outline.Max(q => q.X) - outline.Min(q => q.X) + diameter, outline.Max(q => q.Y) - outline.Min(q => q.Y) + diameter, outline.Max(q => q.Z) - outline.Min(q => q.Z) + diameter);
                XYZ made2 = b.Max - b.Min;
                XYZ shift = new(shiftX, shiftY, shiftZ);
                // Both the size and the centre must agree within 5 mm; the planned reach adds one
                // bar diameter per axis because the plan is a centreline while the box holds the
                // bar's full section. A 1000 mm outline of 16 mm bar is expected at 1016 mm.
                if ((reach - made2).GetLength() > Units.ToFeet(5) || shift.GetLength() > Units.ToFeet(5))
                    HookNotes.Add($"{run.Set}{run.Dir} plan {reach.X * 304.8:0}×{reach.Y * 304.8:0}×{reach.Z * 304.8:0} made {(made2.X) * 304.8:0}×{made2.Y * 304.8:0}×{made2.Z * 304.8:0} mm, off ({shift.X * 304.8:0}, {shift.Y * 304.8:0}, {shift.Z * 304.8:0})");
            }

            // Bars are checked against the plan only for shape-driven non-tie rebar.
            if (run.Set != FrSet.Tie && rebar.IsRebarShapeDriven()) HookNotes.Add(BarsAgainstPlan(rebar, run, frame));

            // A bar reaching past the host's own box is noted.
            BoundingBoxXYZ? placed = rebar.get_BoundingBox(null);
            if (placed is not null)
            {
                BoundingBoxXYZ? inside = host.get_BoundingBox(null);
                // The 0.02 ft (about 6 mm) margin allows for rounding, so a bar sitting flush with
                // a face is not reported.
                if (inside is not null
                    && (placed.Min.X < inside.Min.X - 0.02 || placed.Min.Y < inside.Min.Y - 0.02 || placed.Min.Z < inside.Min.Z - 0.02
                        || placed.Max.X > inside.Max.X + 0.02 || placed.Max.Y > inside.Max.Y + 0.02 || placed.Max.Z > inside.Max.Z + 0.02))
                {
                    HookNotes.Add($"{run.Set}{run.Dir} OUTSIDE the footing");
                }
            }

            // Counts the points of a closed tie's modelled centreline that lie outside its planned perimeter.
            if (run.Set == FrSet.Tie && run.Closed)
            {
                _document.Regenerate();
                IReadOnlyList<FrPt> outer = run.Bars[0];
                double left = outer.Min(p => p.X), right = outer.Max(p => p.X);
                double bottom = outer.Min(p => p.Y), top = outer.Max(p => p.Y);
                Transform inv = frame.Inverse;
                // The centreline is brought back into the footing's frame and converted to
                // millimetres, so it can be compared with the planned points.
                List<(double X, double Y)> path = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0)
                    .SelectMany(c => c.Tessellate()).Select(p => inv.OfPoint(p))
                    .Select(p => (Units.ToMillimetres(p.X), Units.ToMillimetres(p.Y))).ToList();
                // Points are compared to the planned perimeter's box with 2 mm of slack. The value
                // is overwritten by each closed tie, so it holds the count for the last one.
                TieHooksOutside = path.Count(p => p.X < left - 2 || p.X > right + 2 || p.Y < bottom - 2 || p.Y > top + 2);
            }

            Own(rebar, host, Side(run)); Tag(rebar, partition, FrSheet.Kg(run));
            made.Add((run.Set, run.Dir, rebar.Id));
        }
        return made;

        // Footing-local millimetres to model points, and a run's step direction to a normal.
        XYZ audit(FrPt p) => points.Point(p);
        XYZ RunNormal(FrPt along) => points.Direction(along);
    }

    /// <summary>Colours the rebar of one footing in the given view by its set and direction.</summary>
    public void ColorFootingRebar(View view, IEnumerable<(FrSet Set, FrDir? Dir, ElementId Element)> made,
        Func<FrSet, FrDir?, (byte R, byte G, byte B)> colour)
    {
        // The foreground pattern is set as well, else the colour applies only to the outline. A solid-fill
        // pattern is looked up and paired with the fill colour; where the document has none, only the
        // colours are set.
        FillPatternElement? solid = new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        foreach ((FrSet set, FrDir? dir, ElementId id) in made)
        {
            // Elements deleted since they were made are skipped.
            if (_document.GetElement(id) is null) continue;
            var (r, g, b) = colour(set, dir);
            var fill = new Color(r, g, b);
            // Scaling by 0.7 darkens each channel and truncates; for example, 200 gives 140.
            var outline = new Color((byte)(r * 0.7), (byte)(g * 0.7), (byte)(b * 0.7));   // darker for the edge
            OverrideGraphicSettings settings = new OverrideGraphicSettings()
                .SetSurfaceForegroundPatternColor(fill)
                .SetCutForegroundPatternColor(fill)
                .SetCutLineColor(outline);
            // Without a solid pattern only the colours are set, so a surface shows the colour only
            // where it already has a foreground pattern.
            if (solid is not null)
                settings.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
            view.SetElementOverrides(id, settings);
        }
    }

    /// <summary>Lays a run's bars out by its rule over its span. Where Revit refuses the rule or lays a
    /// different number of bars than the plan, they are laid by number and spacing instead.</summary>
    private static void Lay(Rebar rebar, FrRun run, bool onNormalSide)
    {
        RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor();
        double span = Units.ToFeet(run.Span);
        try
        {
            switch (run.Rule)
            {
                case FrLayout.MaximumSpacing when run.Span > 0 && run.RuleSpacing > 0:
                    accessor.SetLayoutAsMaximumSpacing(Units.ToFeet(run.RuleSpacing), span, onNormalSide, true, true); break;
                case FrLayout.FixedNumber when run.Span > 0:
                    accessor.SetLayoutAsFixedNumber(run.Count, span, onNormalSide, true, true); break;
                case FrLayout.MinimumClearSpacing when run.Span > 0 && run.RuleSpacing > 0:
                    accessor.SetLayoutAsMinimumClearSpacing(Units.ToFeet(run.RuleSpacing), span, onNormalSide, true, true); break;
                // A rule whose span or spacing is zero or less also lands here and is laid by
                // count and spacing.
                default:                                            // NumberOfBarsWithSpacing — and any rule without a span
                    accessor.SetLayoutAsNumberWithSpacing(run.Count, Units.ToFeet(run.Spacing), onNormalSide, true, true); return;
            }
            rebar.Document.Regenerate();
            // Only the number of bars is compared; a matching count keeps Revit's own layout.
            if (rebar.NumberOfBarPositions == run.Count) return;
            HookNotes.Add($"{Side(run)} {run.Rule}: Revit laid {rebar.NumberOfBarPositions} bars, plan {run.Count} — laid by number and spacing");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException e)
        {
            HookNotes.Add($"{Side(run)} {run.Rule}: {e.Message} — laid by number and spacing");
        }
        // Reached when the rule threw or laid a different number of bars; a rule whose set-up fell
        // through to the default has already returned.
        accessor.SetLayoutAsNumberWithSpacing(run.Count, Units.ToFeet(run.Spacing), onNormalSide, true, true);
    }
}
