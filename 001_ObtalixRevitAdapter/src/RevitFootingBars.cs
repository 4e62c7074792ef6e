using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Footing bars: draws a <see cref="FoPlan"/> as rebar hosted on the
/// footing. Every created bar is tagged as a managed element, and
/// <see cref="Make"/> first deletes this footing's own previously
/// created bars — never any other rebar in the host.
/// Closed sets use the <c>M_T1</c> shape where it fits and a
/// stirrup/tie from curves otherwise; open sets are standard rebar
/// with hooks at their ends.
/// </summary>
public static class RevitFootingBars
{
    /// <summary>
    /// Revit works in decimal feet internally; 1 ft = 304.8 mm exactly, so 0.5 ft is 152.4 mm.
    /// </summary>
    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>A footing, read once: its cap, frame and title.</summary>
    /// <param name="Footing">The footing instance the bars are
    /// hosted on.</param>
    /// <param name="Cap">The cap in footing-relative mm: outline,
    /// height, piles and covers.</param>
    /// <param name="Frame">The footing frame: origin at the first
    /// outline corner on the cap's bottom, x-axis along the first
    /// edge, z up.</param>
    /// <param name="Title">Title for the planner.</param>
    public sealed record Read(
        FamilyInstance Footing, FoCap Cap, Transform Frame,
        string Title);

    /// <summary>Reads a footing: its frame and cap outline (ft → mm)
    /// and every sub-component with a bounding box as a pile.
    /// Null without a readable outline.</summary>
    public static Read? ReadFooting(FamilyInstance footing)
    {
        var cap = RevitFootingTemplates.Read(footing);
        if (cap == null || cap.Outline.Count < 3)
            return null;
        var outline = cap.Outline.ToList();
        // Rotating the corner list so the shorter edge comes first fixes which side the frame's
        // x-axis follows. A 2000×1200 outline becomes 1200×2000, and the title reads width before
        // length.
        if (outline.Count == 4 &&
            outline[0].DistanceTo(outline[1]) >
            outline[1].DistanceTo(outline[2]) + 1e-6)
            // A rectangle starts on its shorter edge.
            outline = [..outline.Skip(1), outline[0]];
        cap = cap with { Outline = outline };

        // Frame: origin at the first corner on the cap's bottom,
        // x-axis along the first edge, z up.
        var a0 = new XYZ(cap.Outline[0].X, cap.Outline[0].Y, cap.Bottom);
        // The edge direction is flattened to z = 0 so the frame stays level even if the outline
        // points carry a height.
        var e1 = new XYZ(
            cap.Outline[1].X - cap.Outline[0].X,
            cap.Outline[1].Y - cap.Outline[0].Y, 0).Normalize();
        var frame = Transform.Identity;
        frame.Origin = a0;
        frame.BasisX = e1;
        // Z × x gives a right-handed y in plan. It points to the left of the first edge, so
        // counter-clockwise outlines map into positive y.
        frame.BasisY = XYZ.BasisZ.CrossProduct(e1);
        frame.BasisZ = XYZ.BasisZ;
        // The inverse maps document feet into the footing frame. Pile centres and outline corners
        // are then expressed relative to the first corner.
        var inverse = frame.Inverse;

        var doc = footing.Document;
        // Any sub-component with a bounding box counts as a pile. Those without one, or ids that
        // resolve to null, are dropped.
        var piles = footing.GetSubComponentIds()
            .Select(doc.GetElement)
            .Where(e => e?.get_BoundingBox(null) != null)
            .Select(e =>
            {
                var bb = e.get_BoundingBox(null);
                var spot = inverse.OfPoint((bb.Min + bb.Max) / 2);
                // A pile's height is how far its box top rises above the cap bottom. Negative
                // values clamp to 0, so a pile entirely below the cap reads as zero embedment.
                return new FoPile(
                    Math.Round(Mm(spot.X), 2), Math.Round(Mm(spot.Y), 2),
                    // Width: the smaller plan extent of the box
                    Math.Round(Mm(Math.Min(
                        bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y))),
                    Math.Max(0, Math.Round(Mm(bb.Max.Z - cap.Bottom))));
            })
            .ToList();

        var capFrom = outline.Select(p =>
        {
            var q = inverse.OfPoint(new XYZ(p.X, p.Y, cap.Bottom));
            return new FoXY(Math.Round(Mm(q.X), 2), Math.Round(Mm(q.Y), 2));
        }).ToList();
        // Height is rounded to 0.1 mm, while plan coordinates are rounded to 0.01 mm.
        var h = Math.Round(Mm(cap.Top - cap.Bottom), 1);
        var capInfo = new FoCap(
            capFrom, h, piles,
            cap.CoverTopMm, cap.CoverBottomMm, cap.CoverSideMm);
        // The title's dimension text assumes four corners mean a rectangle (length × width); any
        // other count shows only the first side. Metres use two decimals, so a 1200 mm side shows
        // as 1.20.
        var title =
            $"ฐาน {footing.Id.Value}" +
            $"{(string.IsNullOrWhiteSpace(footing.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()) ? "" : " · " + footing.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString())} · " +
            $"{footing.Symbol.Name} · " +
            $"{(capInfo.Triangular ? "สามเหลี่ยม" : "สี่เหลี่ยม")} " +
            $"{(capFrom.Count == 4 ? (Dist(capFrom[0], capFrom[1]) / 1000).ToString("0.00") + "×" + (Dist(capFrom[1], capFrom[2]) / 1000).ToString("0.00") : "ด้าน " + (Dist(capFrom[0], capFrom[1]) / 1000).ToString("0.00"))}" +
            $"×{h / 1000:0.00} ม. · " +
            $"เข็ม {piles.Count}";
        return new Read(footing, capInfo, frame, title);
    }

    private static double Dist(FoXY a, FoXY b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>Footing-relative mm → document feet.</summary>
    public static XYZ World(Transform frame, FrPt p) =>
        frame.OfPoint(new XYZ(Ft(p.X), Ft(p.Y), Ft(p.Z)));

    /// <summary>Sets the footing's top, bottom and other cover
    /// parameters to the cover types of these names. A null or
    /// unknown name, or a read-only parameter, leaves that cover as
    /// it is.</summary>
    public static void SetCover(
        FamilyInstance footing, string? top, string? bottom, string? other)
    {
        // Cover types are collected once and matched by exact name. When names repeat, the first
        // one found wins.
        var coverTypes = new FilteredElementCollector(footing.Document)
            .OfClass(typeof(RebarCoverType))
            .Cast<RebarCoverType>().ToList();
        foreach (var (p, name) in new[]
                 {
                     (BuiltInParameter.CLEAR_COVER_TOP, top),
                     (BuiltInParameter.CLEAR_COVER_BOTTOM, bottom),
                     (BuiltInParameter.CLEAR_COVER_OTHER, other)
                 })
        {
            if (name == null)
                continue;
            var type = coverTypes.FirstOrDefault(t => t.Name == name);
            if (type == null)
                continue;
            // A read-only parameter is skipped instead of set, so it never throws.
            if (footing.get_Parameter(p) is { IsReadOnly: false } param)
                param.Set(type.Id);
        }
    }

    /// <summary>The footing's generated bars — ONLY this engine's
    /// own: rebar in this footing whose managed record carries the
    /// footing-bars purpose. Other rebar is never touched.</summary>
    public static IReadOnlyList<Rebar> Owned(FamilyInstance footing) =>
        (RebarHostData.GetRebarHostData(footing)?.GetRebarsInHost()
         ?? [])
        .Where(r =>
        {
            // Ownership rests only on the managed record's purpose string. Rebar without a record,
            // or with another purpose, is never deleted.
            var rec = ManagedElementStorage.Read(r);
            return rec != null && rec.Purpose == "footing-bars";
        }).ToList();

    /// <summary>Writes every set as rebar; deletes this footing's own
    /// previous bars first so the command is rerunnable. Returns the
    /// ids created and the notes: the plan's own plus every set that
    /// was skipped or refused.</summary>
    public static (IReadOnlyList<ElementId> Made, IReadOnlyList<string> Blocked) Make(
        Read read, FoPlan plan, string mark)
    {
        var doc = read.Footing.Document;
        var notes = new List<string>(plan.Notes);
        var made = new List<ElementId>();

        // Earlier bars are deleted before anything is drawn. A rerun inside the same transaction
        // therefore starts from an empty set of owned bars, and never doubles them.
        var owned = Owned(read.Footing)
            .Select(r => r.Id).ToList();
        if (owned.Count > 0)
            doc.Delete(owned);

        foreach (var set in plan.Sets)
        {
            // A bar size missing from the document skips only that set and adds a note; the
            // remaining sets are still drawn.
            var type = RevitFootingTemplates.BarType(doc, set.Bar);
            if (type == null)
            {
                notes.Add($"ไม่มีเหล็ก {set.Bar} ในไฟล์ — ข้าม {FootingRebarPlanner.RoleName(set.Role)}");
                continue;
            }
            try
            {
                // For a uniform set, only the first bar's geometry matters. The other bars supply
                // just their count.
                IReadOnlyList<IReadOnlyList<FrPt>> bars = set.Uniform
                    ? [set.Bars[0]]
                    : set.Bars;
                // A uniform set draws its first bar and lays it out by
                // number and spacing along the set's step.
                var created = new List<Rebar>();
                foreach (var bar in bars)
                {
                    var one = MakeOne(read, set, bar, type);
                    if (one == null)
                        continue;
                    // The spacing is the length of the step vector. For example, a step of (0,
                    // 150, 0) mm gives 150 mm, about 0.492 ft, repeated Bars.Count times.
                    if (set.Uniform && set.Bars.Count > 1)
                        one.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                            set.Bars.Count, Ft(Math.Sqrt(set.Step.X * set.Step.X +
                                       set.Step.Y * set.Step.Y +
                                       set.Step.Z * set.Step.Z)),
                            true, true, true);
                    one.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?
                        .Set($"{mark} · {FootingRebarPlanner.RoleName(set.Role)}");
                    one.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(mark);
                    // This record is the tag that Owned relies on. Without it, the next run would
                    // neither find this bar nor replace it.
                    ManagedElementStorage.Write(one, new ManagedElementRecord(
                        KhElementIds.New(),
                        one.UniqueId,
                        "footing-bars",
                        set.Role,
                        read.Footing.UniqueId,
                        null));
                    made.Add(one.Id);
                    created.Add(one);
                }
                // Hook orientation is checked against the regenerated
                // model.
                if (!set.Closed && (set.HookStart > 0 || set.HookEnd > 0) && created.Count > 0)
                {
                    // Regenerating first makes the centreline curves reflect the new layout and
                    // hooks before their direction is measured.
                    doc.Regenerate();
                    foreach (var r in created)
                        Hooks(read, set, r);
                }
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
            {
                notes.Add($"{FootingRebarPlanner.RoleName(set.Role)}: {ex.Message}");
            }
        }
        return (made, notes);
    }

    /// <summary>Flips each hook whose tip does not point along the
    /// set's way direction at that end.</summary>
    private static void Hooks(Read read, FoSet set, Rebar r)
    {
        // With hooks.
        var bars = r.GetCenterlineCurves(
            false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
        // Without hooks.
        var into = r.GetCenterlineCurves(
            false, true, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
        // Hooked and unhooked centrelines are compared. A bar whose curves cannot be read is left
        // unchanged.
        if (bars.Count == 0 || into.Count == 0)
            return;
        foreach (var end in new[] { 0, 1 })
        {
            var (hook, want) = end == 0
                ? (set.HookStart, set.WayStart)
                : (set.HookEnd, set.WayEnd);
            if (hook <= 0 || want == default)
                continue;
            // The way direction is a vector in the footing frame. Subtracting the mapped origin
            // leaves just the rotated direction, without the translation.
            var toward = World(read.Frame, want) - World(read.Frame, default);
            var tangent = end == 0 ? bars[0].GetEndPoint(0)
                      : bars[^1].GetEndPoint(1);
            var start = end == 0 ? into[0].GetEndPoint(0)
                        : into[^1].GetEndPoint(1);
            // The hook tip minus the bar's own end gives the hook's direction. When that points
            // against the wanted way, the side is swapped.
            if ((tangent - start).DotProduct(toward) < 0)
                r.SetHookOrientation(end, r.GetHookOrientation(end) ==
                                          RebarHookOrientation.Right
                    ? RebarHookOrientation.Left : RebarHookOrientation.Right);
        }
    }

    /// <summary>One bar's rebar, drawn through its corner points.
    /// Segments shorter than 1 mm are dropped.</summary>
    private static Rebar? MakeOne(
        Read read, FoSet set, IReadOnlyList<FrPt> bar, RebarBarType type)
    {
        var doc = read.Footing.Document;
        var pts = bar.Select(p => World(read.Frame, p)).ToList();
        var lines = new List<Curve>();
        // A closed bar adds a final segment from the last point back to the first; an open bar has
        // one segment fewer than it has points.
        var n = set.Closed ? pts.Count : pts.Count - 1;
        for (var i = 0; i < n; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            // Segments of 1 mm or less are dropped, which also removes repeated points. If every
            // segment is dropped, the bar is skipped.
            if (a.DistanceTo(b) > Ft(1))
                lines.Add(Line.CreateBound(a, b));
        }
        if (lines.Count == 0)
            return null;

        // Plane normal: along the set's step; up for a closed bar
        // without one; otherwise horizontal, across the bar's plan run
        // (or across its way when the run is vertical).
        XYZ normal;
        // A uniform set's plane normal follows its step, so the layout repeats along that step.
        if (set.Step != default)
            normal = (World(read.Frame, set.Step) -
                      World(read.Frame, default)).Normalize();
        else if (set.Closed)
            normal = XYZ.BasisZ;
        else
        {
            var run = pts[^1] - pts[0];
            run = new XYZ(run.X, run.Y, 0);
            var way = World(read.Frame,
                          set.WayStart != default ? set.WayStart : set.WayEnd) -
                      World(read.Frame, default);
            // A vertical bar has no plan run, so the normal comes from the way direction instead.
            // If there is no way either, it falls back to the x-axis.
            normal = run.GetLength() > 1e-9
                ? XYZ.BasisZ.CrossProduct(run.Normalize())
                : way.GetLength() > 1e-9
                    ? XYZ.BasisZ.CrossProduct(way.Normalize())
                    : XYZ.BasisX;
        }

        if (set.Closed)
        {
            Rebar? rect = null;
            // The M_T1 shape is tried only for four segments. If Revit rejects the shape, the bar
            // is drawn as a generic stirrup/tie instead.
            if (lines.Count is 4 &&
                RevitFootingTemplates.Shape(doc, "M_T1") is { } tie)
            {
                try
                {
                    rect = Rebar.CreateFromCurvesAndShape(
                    doc, tie, type, null, null,
                    read.Footing, normal, lines,
                    RebarHookOrientation.Left, RebarHookOrientation.Left);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    rect = null; // a geometry the shape refuses:
                                 // the generic kind draws it
                }
            }
            rect ??= Rebar.CreateFromCurves(
                doc, RebarStyle.StirrupTie, type, null, null,
                read.Footing, normal, lines,
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            // The 135° seismic hooks go only on four-segment ties, and only when a hook type with
            // that exact name exists.
            if (lines.Count is 4 &&
                RevitFootingTemplates.Hook(doc, "Stirrup/Tie Seismic - 135 deg.") is { } tieHook)
            {
                rect.SetHookTypeId(0, tieHook.Id);
                rect.SetHookTypeId(1, tieHook.Id);
            }
            return rect;
        }

        // Open bar: each end hooks toward its own way direction.
        RebarHookType? HookFor(double angle) =>
            angle > 0 ? RevitBeamRebar.HookType(doc, angle) : null;

        RebarHookOrientation Orientation(FrPt want, XYZ way)
        {
            // With no way given, a hook defaults to Left. Hooks later corrects its side once the
            // model has regenerated.
            if (want == default)
                return RebarHookOrientation.Left;
            return (World(read.Frame, want) - World(read.Frame, default))
                .DotProduct(normal.CrossProduct(way)) > 0
                ? RebarHookOrientation.Left
                : RebarHookOrientation.Right;
        }

        var hookStart = HookFor(set.HookStart);
        var hookEnd = HookFor(set.HookEnd);
        var r = Rebar.CreateFromCurves(
            doc, RebarStyle.Standard, type, hookStart, hookEnd,
            read.Footing, normal, lines,
            Orientation(set.WayStart, (pts[1] - pts[0]).Normalize()),
            Orientation(set.WayEnd, (pts[^1] - pts[^2]).Normalize()),
            true, true);
        // The hook types are set again explicitly in case creation picked a different one. A hook
        // type Revit refuses is left as created.
        foreach (var (end, hook) in new[] { (0, hookStart), (1, hookEnd) })
        {
            var id = hook?.Id ?? ElementId.InvalidElementId;
            if (r.GetHookTypeId(end) == id) continue;
            try { r.SetHookTypeId(end, id); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
        return r;
    }
}
