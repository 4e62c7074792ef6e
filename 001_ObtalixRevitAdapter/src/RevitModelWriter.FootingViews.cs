using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    private T Part<T>(string partition, FrSheetPart part, Func<T> make, Func<T, bool>? fits = null) where T : View
    {
        // The key combines partition and sheet part, and identifies this view across runs.
        var key = $"{partition}|{part}";
        var existing = new FilteredElementCollector(_document).OfClass(typeof(T)).Cast<T>()
            .FirstOrDefault(v => !v.IsTemplate
                && ManagedElementStorage.Read(v) is { Purpose: "footing-sheet-part" } d && d.Source == key);
        // A kept view that no longer cuts where asked is deleted and rebuilt, rather than reused
        // with the wrong cut.
        if (existing != null && fits != null && !fits(existing))
        {
            SheetNotes.Add($"{existing.Name}: cut elsewhere — made again");
            _document.Delete(existing.Id);
            existing = null;
        }
        if (existing != null)
        {
            // Clear only what we draw — cuts from the architectural model are the reader's.
            var ours = new FilteredElementCollector(_document).OwnedByView(existing.Id).WhereElementIsNotElementType()
                .Where(e => e is TextNote || e is Dimension || e is FilledRegion || e is IndependentTag
                    || e is CurveElement { CurveElementType: CurveElementType.DetailCurve }
                    || RebarBendingDetail.IsBendingDetail(e))
                .Select(e => e.Id).ToList();
            // Deleting is skipped when nothing of ours is in the view.
            if (ours.Count > 0) _document.Delete(ours);
            return existing;
        }

        var view = make();
        // The record written here is what the lookup above finds on the next run.
        ManagedElementStorage.Write(view, new ManagedElementRecord(KhElementIds.New(), view.UniqueId, "footing-sheet-part", null, key, null));
        // Marking the view as made here lets Setup give it the sheet's scale.
        _fresh.Add(view.Id);
        return view;
    }

    private static bool Cuts(ViewSection view, BoundingBoxXYZ box)
    {
        var origin = box.Transform.Origin;
        var depth = box.Transform.BasisZ;
        // The cut is perpendicular to the plane, and right where it is asked to be.
        var o = origin;
        // A cross product near zero means the view direction is parallel to the box depth. The
        // origin must lie within 5 mm of the plane along that depth.
        return view.ViewDirection.CrossProduct(depth).GetLength() < 0.001
            && Math.Abs((view.Origin - o).DotProduct(depth)) < Units.ToFeet(5);
    }

    private void Setup(View view, string partition, FrSheetPart part, int scale)
    {
        // The template is removed so the scale, detail level and type set below are not overridden
        // by it.
        if (view.ViewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = ElementId.InvalidElementId;
        var type = FrSheet.ViewType(part);
        if (type != null)
        {
            var id = view.GetTypeId();
            if (_document.GetElement(id) is ViewFamilyType t && t.Name != type)
            {
                try { view.ChangeTypeId(ViewTypeFor(part, t.ViewFamily)); }
                catch (Autodesk.Revit.Exceptions.ArgumentException e) { SheetNotes.Add($"view type of {view.Name}: {e.Message}"); }
            }
        }
        var name = FrSheet.ViewName(partition, part);
        if (view.Name != name)
        {
            var taken = new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>().Where(v => v.Id != view.Id).Select(v => v.Name).ToHashSet();
            // A name that is taken gets a suffix. "Plan" becomes "Plan (2)", then "Plan (3)",
            // until one is free.
            var n = name; for (int i = 2; taken.Contains(n); i++) n = $"{name} ({i})";
            view.Name = n;
        }
        // A named per-view scale is looked up: the view carries what the sheet decided.
        if (view is not View3D { IsPerspective: true } && _scales != null && _scales.TryGetValue(part, out var decided))
            view.Scale = decided;
        else if (view is not View3D { IsPerspective: true } && _fresh.Contains(view.Id))
            // but a made view follows the sheet — one that is there already is the user's own
            view.Scale = scale;
        view.DetailLevel = ViewDetailLevel.Fine;
    }

    private ElementId ViewTypeFor(FrSheetPart part, params ViewFamily[] families)
    {
        var name = FrSheet.ViewType(part);
        var types = new FilteredElementCollector(_document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        foreach (var family in families)
        {
            var by = types.FirstOrDefault(t => t.ViewFamily == family && t.Name == name);
            if (by != null) return by.Id;
            // Or the family's most used type, duplicated under the name THIS sheet asks for.
            var basis = types.Where(t => t.ViewFamily == family)
                .OrderByDescending(t => new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>()
                    .Count(v => !v.IsTemplate && v.GetTypeId() == t.Id))
                .FirstOrDefault();
            if (basis == null) continue;
            // With no name asked for, the basis type is used as it is, without a duplicate.
            return name == null ? basis.Id : basis.Duplicate(name).Id;
        }
        // This is reached only when none of the given families has any view type in the file.
        throw new System.InvalidOperationException($"ไฟล์นี้ไม่มีชนิดวิว {families[0]}");
    }

    /// <summary>Orientation from views: origin at the given corner; x across, y up; the
    /// right-hand rule gives the depth.</summary>
    private static Transform SectionTransform(XYZ origin, XYZ across, XYZ up)
    {
        var transform = Transform.Identity;
        transform.Origin = origin;
        transform.BasisX = across;
        transform.BasisY = up;
        // The depth is across × up, so the section looks along the right-handed z.
        transform.BasisZ = across.CrossProduct(up);
        return transform;
    }

    /// <summary>Narrows the view's crop to the given points, shifted into the view's own
    /// frame (crop boxes are local to the view; corners given in model coordinates are off
    /// by the model's own offset), keeping the view's own depth when asked.</summary>
    private static void CropTo(View view, IReadOnlyList<XYZ> corners, bool keepDepth = false)
    {
        view.CropBoxActive = true;
        view.CropBoxVisible = false;
        var box = view.CropBox;
        // The inverse maps model points into the crop box's own frame before min and max are
        // taken.
        var inv = box.Transform.Inverse;
        var local = corners.Select(inv.OfPoint).ToList();
        // With keepDepth set, the near and far clip stay as the view had them, and only the width
        // and height change.
        box.Min = new XYZ(local.Min(p => p.X), local.Min(p => p.Y), keepDepth ? box.Min.Z : local.Min(p => p.Z));
        box.Max = new XYZ(local.Max(p => p.X), local.Max(p => p.Y), keepDepth ? box.Max.Z : local.Max(p => p.Z));
        view.CropBox = box;
    }

    /// <summary>Column on the footing: the first structural column whose plan centre lies on the
    /// footing and which reaches up to the footing's top; its width across x, or along y when asked.</summary>
    private double? ColumnWidth(FamilyInstance footing, Transform frame, double W, double L, bool alongLength = false)
    {
        // The column must reach the height of the footing's top.
        var top = footing.get_BoundingBox(null)?.Max.Z ?? frame.Origin.Z;
        var inv = frame.Inverse;
        foreach (var c in new FilteredElementCollector(_document)
            .OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType())
        {
            var bb = c.get_BoundingBox(null);
            if (bb is null) continue;

            // Four corners are taken, because the frame may be rotated in plan. Two corners alone
            // would not bound the footprint in frame x and y.
            var corners = new[] { bb.Min, bb.Max,
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z) }
                .Select(inv.OfPoint).ToList();
            var xMin = corners.Min(p => p.X); var xMax = corners.Max(p => p.X);
            var yMin = corners.Min(p => p.Y); var yMax = corners.Max(p => p.Y);
            var mid = (X: Units.ToMillimetres((xMin + xMax) / 2), Y: Units.ToMillimetres((yMin + yMax) / 2));
            // W and L are in millimetres. A column counts only if its plan centre falls inside the
            // footing's 0..W by 0..L rectangle.
            if (mid.X < 0 || mid.X > W || mid.Y < 0 || mid.Y > L) continue;
            if (bb.Max.Z < top) continue;
            // The first match is returned. A second column on the same footing is not looked at.
            return Units.ToMillimetres(alongLength ? yMax - yMin : xMax - xMin);
        }
        return null;
    }

    /// <summary>How far under the footing its section starts (600 mm, in feet): a pile's top lies
    /// within it of the footing's bottom, and the pile reaches down past it.</summary>
    private static readonly double SectionStart = Units.ToFeet(600);

    private List<Element> Piles(FamilyInstance footing, Transform frame, double W, double L)
    {
        var bottom = frame.Origin.Z;
        var inv = frame.Inverse;
        return new FilteredElementCollector(_document)
            .WherePasses(new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation),
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns)))
            .WhereElementIsNotElementType()
            .Where(e =>
            {
                // Only family instances other than the footing itself are considered.
                if (e.Id == footing.Id || e is not FamilyInstance f2) return false;
                var bb = e.get_BoundingBox(null);
                if (bb is null) return false;
                var mid = inv.OfPoint((bb.Min + bb.Max) / 2);
                var mx = Units.ToMillimetres(mid.X); var my = Units.ToMillimetres(mid.Y);
                // a pile's top is at (or just below) the footing's bottom
                return mx >= 0 && mx <= W && my >= 0 && my <= L
                    && Math.Abs(bb.Max.Z - bottom) < SectionStart && bb.Min.Z < bottom - SectionStart;
            }).ToList();
    }

    private static Rebar? BarOf(IReadOnlyList<Rebar> bars, FrRun run) => bars.FirstOrDefault(b =>
        ManagedElementStorage.Read(b)?.Side == Side(run));

    private static string? WordOf(IReadOnlyList<FdLabel> labels, IReadOnlyList<FrRun> runs, string side)
    {
        // The word lookup tries the label for this exact side, then the run whose role names the
        // side, then any label whose set the side name starts with.
        var w = labels.FirstOrDefault(l => Side(l.Run) == side)?.Word;
        w ??= runs.FirstOrDefault(r => r.Role == side)?.Word;
        w ??= labels.FirstOrDefault(l => side.StartsWith(l.Run.Set.ToString(), System.StringComparison.Ordinal))?.Word;
        return w;
    }

    /// <summary>The point on the bar, in the view's plane, where a leader aimed at
    /// <paramref name="wanted"/> should end.</summary>
    private static XYZ BarLeaderPoint(View view, Rebar bar, XYZ wanted)
    {
        var normal = view.ViewDirection;
        // In a plan the cut is measured at the bar's own height rather than at the view's origin.
        var plane = view is ViewPlan ? wanted : view.Origin;
        double Depth(XYZ p) => (p - plane).DotProduct(normal);
        var target = wanted - normal * Depth(wanted);
        var runs = new List<(XYZ Point, double Depth)>();
        // When the first two positions share the same start point, the centerlines are given
        // untransformed and each position's own transform is applied to them.
        var onTo = bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
        var onFrom = bar.NumberOfBarPositions > 1 ? bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 1) : onTo;
        var onSame = bar.NumberOfBarPositions > 1 && onTo.Count > 0 && onFrom.Count > 0
            && onTo[0].GetEndPoint(0).IsAlmostEqualTo(onFrom[0].GetEndPoint(0));
        for (int i = 0; i < bar.NumberOfBarPositions; i++)
            if (bar.DoesBarExistAtPosition(i))
                foreach (var c in bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, i))
                {
                    // Each position's transform is applied only in the untransformed case.
                    // Otherwise the curves are already placed and would be moved twice.
                    var points = (onSame ? c.CreateTransformed(bar.GetShapeDrivenAccessor().GetBarPositionTransform(i)) : c).Tessellate();
                    for (int j = 1; j < points.Count; j++)
                    {
                        var a = points[j - 1]; var b = points[j];
                        var u = Depth(a); var v = Depth(b);
                        // Opposite signs, or one end exactly on the plane, means the segment meets
                        // the plane. The difference test keeps a segment lying wholly in the plane
                        // from dividing by zero.
                        if (u * v <= 0 && Math.Abs(u - v) > 1e-9)
                        {
                            // Linear interpolation to the plane crossing. For example, depths of u
                            // = 2 and v = −1 give a fraction of 2/3 from a toward b.
                            var p = a + (b - a) * (u / (u - v));
                            runs.Add((p - normal * Depth(p), 0));
                            continue;
                        }
                        var aa = a - normal * Depth(a);
                        var ab = (b - normal * Depth(b)) - aa;
                        // This projects the target onto the flattened segment and clamps it to the
                        // segment's ends. A segment of zero length falls back to its start point.
                        var t = ab.GetLength() < 1e-9 ? 0.0 : Math.Clamp((target - aa).DotProduct(ab) / ab.DotProduct(ab), 0.0, 1.0);
                        // The depth is interpolated at the same parameter, so the pick below can
                        // prefer points that really lie on the plane.
                        runs.Add((aa + ab * t, Math.Abs(u + (v - u) * t)));
                    }
                }
        // A bar with no centerline points keeps the requested point, so a leader still has an end.
        if (runs.Count == 0) return wanted;
        // Where the bar actually crosses the plane, if anywhere; nearest to the wanted point.
        var close = runs.Where(c => c.Depth < 1e-6).ToList();
        // Crossings are preferred. Without any, the nearest projected point on any run is used.
        return (close.Count > 0 ? close : runs).OrderBy(c => c.Point.DistanceTo(target)).First().Point;
    }

    private void Leaders(View view, IReadOnlyList<Mark> marks, XYZ rightOf, int scale)
    {
        if (marks.Count == 0) return;
        // Marks with a bar are moved onto it before layout, so the rows are planned from the real
        // leader ends; marks without one keep their place. The first mark becomes the layout origin.
        marks = marks.Select(m => m.Bar is null ? m : m with { At = BarLeaderPoint(view, m.Bar, m.At) }).ToList();
        // Offsets follow the view's own scale. At 1:50, scale * 6 places the column 300 mm right
        // of rightOf.
        scale = view.Scale;
        var origin = marks[0].At;
        var u = view.UpDirection;
        var r = view.RightDirection;

        var rows = FdLeaders.Layout(
            marks.Select((m, i) => new FdTarget(Units.ToMillimetres(r.DotProduct(m.At - origin)), Units.ToMillimetres(u.DotProduct(m.At - origin)), m.Group, i.ToString(CultureInfo.InvariantCulture))).ToList(),
            Units.ToMillimetres((rightOf - origin).DotProduct(r)) + scale * 6,
            scale * 6, scale * 3, 60, scale * 4);

        var taggable = RebarTagType();
        var noteType = TagText();
        foreach (var a in rows)
        {
            // The target text carries the mark's index, which maps each laid-out row back to its
            // mark.
            var m = marks[int.Parse(a.Target.Text, CultureInfo.InvariantCulture)];
            var at = m.At;
            var head = origin + r * Units.ToFeet(a.HeadX) + u * Units.ToFeet(a.RowY);
            var elbow = origin + r * Units.ToFeet(a.ElbowX) + u * Units.ToFeet(a.RowY);

            // Where a rebar tag type exists: a tag ON the bar, its leader running from the
            // row's head through the elbow to the bar.
            if (m.Bar is { } bar && taggable != null)
            {
                try
                {
                    var tag = TagBar(taggable, view, bar, head);
                    // The leader end must be free before SetLeaderEnd can place it at the bar
                    // point.
                    tag.LeaderEndCondition = LeaderEndCondition.Free;
                    var reference = tag.GetTaggedReferences().First();
                    tag.SetLeaderEnd(reference, at);
                    tag.SetLeaderElbow(reference, elbow);
                    tag.TagHeadPosition = head;
                    continue;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException e) { SheetNotes.Add($"tag {bar.Id.Value} ({m.Text}) in {view.Name}: {e.GetType().Name} {e.Message} — text instead"); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e) { SheetNotes.Add($"tag {bar.Id.Value} ({m.Text}) in {view.Name}: {e.GetType().Name} {e.Message} — text instead"); }
            }
            // No tag able to be placed: the text itself, at the same point, with the line.
            // A leader goes from its END: the tail sits by the text, the head by the bar.
            var line = TextNote.Create(_document, view.Id, head, m.Text,
                new TextNoteOptions(noteType) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Bottom });
            // If tagging threw, or no tag type exists, a text note with a leader takes its place
            // at the same head point.
            var leader = line.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R);
            leader.End = at;
            leader.Elbow = elbow;
        }
    }

    /// <summary>Tags the bar by its own reference, falling back to the references of its
    /// individual bars.</summary>
    private IndependentTag? TagBar(ElementId type, View view, Rebar bar, XYZ head)
    {
        // The rebar's own reference first, then those of its subelements.
        var refs = new List<Reference?> { new Reference(bar) };
        // Subelement references without a value are skipped, so every entry tried can be passed to
        // Create.
        refs.AddRange(bar.GetSubelements().Select(s => s.GetReference()).Where(r => r != null));

        Exception? last = null;
        foreach (var reference in refs)
            try { return IndependentTag.Create(_document, type, view.Id, reference!, true, TagOrientation.Horizontal, head); }
            catch (Autodesk.Revit.Exceptions.ArgumentException e) { last = e; }
        SheetNotes.Add($"{refs.Count} references refused");
        // Only the last ArgumentException is rethrown. Leaders catches it and writes text instead.
        throw last!;
    }
}
