using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>Stair rebar. Each flight and each landing is read into its own frame — x along the
/// run, y across it, z up, in millimetres (Revit lengths are in feet) — in which the planner lays
/// its sets; the sets become Rebar hosted on the stairs.</summary>
public static class RevitStairRebar
{
    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>One part of the stairs (a flight or a landing) and its frame: a flight's origin is
    /// its foot at the first riser on one side, at the floor it starts from; a landing's is a
    /// corner on its top.</summary>
    public sealed record Part<T>(T Item, Transform Frame);

    public sealed record Read(Stairs Stairs, IReadOnlyList<Part<StFlight>> Flights, IReadOnlyList<Part<StLanding>> Landings,
        double Cover, string Title)
    {
        public IReadOnlyList<StFlight> FlightList => Flights.Select(f => f.Item).ToList();
        public IReadOnlyList<StLanding> LandingList => Landings.Select(l => l.Item).ToList();
    }

    public sealed class StairsOnly : ISelectionFilter
    {
        public bool AllowElement(Element e) => StairsOf(e) is not null;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>The stairs an element belongs to: itself, or the stairs of a run or a landing.</summary>
    public static Stairs? StairsOf(Element e) => e switch
    {
        Stairs s => s,
        StairsRun r => r.GetStairs(),
        StairsLanding l => l.GetStairs(),
        _ => null,
    };

    /// <summary>World point of a part-frame point in mm.</summary>
    public static XYZ World(Transform frame, double x, double y, double z) => frame.OfPoint(new XYZ(Ft(x), Ft(y), Ft(z)));

    private static List<XYZ> Corners(CurveLoop loop) => loop.SelectMany(c => c.Tessellate().SkipLast(1)).ToList();

    /// <summary>A frame along the given plan direction, its origin at the points' lowest corner in it.</summary>
    private static (Transform Frame, double Length, double Width) FrameOf(IReadOnlyList<XYZ> pts, XYZ along, double z)
    {
        var y = XYZ.BasisZ.CrossProduct(along);
        double u0 = pts.Min(p => p.DotProduct(along)), u1 = pts.Max(p => p.DotProduct(along));
        double v0 = pts.Min(p => p.DotProduct(y)), v1 = pts.Max(p => p.DotProduct(y));
        var frame = Transform.Identity;
        frame.Origin = along * u0 + y * v0 + XYZ.BasisZ * z;
        frame.BasisX = along; frame.BasisY = y; frame.BasisZ = XYZ.BasisZ;
        return (frame, Math.Round(Mm(u1 - u0), 1), Math.Round(Mm(v1 - v0), 1));
    }

    /// <summary>Reads the straight flights and the landings of the stairs. Null without a straight flight.</summary>
    public static Read? ReadStairs(Stairs stairs)
    {
        var doc = stairs.Document;
        double rise = Math.Round(Mm(stairs.ActualRiserHeight), 1), going = Math.Round(Mm(stairs.ActualTreadDepth), 1);
        var runs = stairs.GetStairsRuns().Select(doc.GetElement).OfType<StairsRun>().OrderBy(r => r.BaseElevation).ToList();
        var landings = stairs.GetStairsLandings().Select(doc.GetElement).OfType<StairsLanding>().OrderBy(l => l.BaseElevation).ToList();
        // Each run: its plan direction (from its path) and its footprint; a run with no straight
        // path is not laid.
        var read = new List<(StairsRun Run, XYZ Along, List<XYZ> Footprint)>();
        foreach (var run in runs)
        {
            if (run.GetStairsPath().OfType<Line>().FirstOrDefault() is not { } path) continue;
            var along = new XYZ(path.Direction.X, path.Direction.Y, 0);
            if (along.GetLength() < 1e-6) continue;
            var footprint = Corners(run.GetFootprintBoundary());
            if (footprint.Count >= 3) read.Add((run, along.Normalize(), footprint));
        }
        if (read.Count == 0) return null;
        var pads = landings.Select(l => (Landing: l, Footprint: Corners(l.GetFootprintBoundary()),
            Top: stairs.BaseElevation + l.BaseElevation)).Where(l => l.Footprint.Count >= 3).ToList();

        // A landing's frame runs the way of the flight that lands into it, else of the flight
        // that leaves it, else along its longest side.
        bool Touches(List<XYZ> footprint, XYZ at) => Inside(footprint, at) || Enumerable.Range(0, footprint.Count)
            .Any(i => Gap(footprint[i], footprint[(i + 1) % footprint.Count], at) < Ft(50));
        double Level(int i, bool head) => stairs.BaseElevation + read[i].Run.BaseElevation
            + (head ? Ft(rise * read[i].Run.ActualRisersNumber) : 0);
        XYZ Foot(int i) { var f = FrameOf(read[i].Footprint, read[i].Along, 0); return f.Frame.OfPoint(new XYZ(0, Ft(f.Width / 2), 0)); }
        XYZ Head(int i) { var f = FrameOf(read[i].Footprint, read[i].Along, 0); return f.Frame.OfPoint(new XYZ(Ft(f.Length), Ft(f.Width / 2), 0)); }
        var landingParts = new List<Part<StLanding>>();
        var landingOf = new Dictionary<ElementId, (StLanding Item, double Top)>();
        for (int k = 0; k < pads.Count; k++)
        {
            var (landing, footprint, top) = pads[k];
            // The flight's head (or foot) must meet the landing's top within 50 mm.
            var into = Enumerable.Range(0, read.Count).FirstOrDefault(i => Math.Abs(Level(i, true) - top) < Ft(50) && Touches(footprint, Head(i)), -1);
            var from = Enumerable.Range(0, read.Count).FirstOrDefault(i => Math.Abs(Level(i, false) - top) < Ft(50) && Touches(footprint, Foot(i)), -1);
            var along = into >= 0 ? read[into].Along : from >= 0 ? read[from].Along
                : Enumerable.Range(0, footprint.Count).Select(i => footprint[(i + 1) % footprint.Count] - footprint[i])
                    .OrderByDescending(v => v.GetLength()).First().Normalize();
            var (frame, length, width) = FrameOf(footprint, along, top);
            double thickness = Math.Round(Mm(landing.Thickness), 1);
            var item = new StLanding(k + 1, length, width, thickness);
            landingParts.Add(new Part<StLanding>(item, frame));
            landingOf[landing.Id] = (item, top);
        }

        var flights = new List<Part<StFlight>>();
        for (int i = 0; i < read.Count; i++)
        {
            var (run, along, footprint) = read[i];
            double z = Level(i, false);
            var (frame, _, width) = FrameOf(footprint, along, z);
            var runType = doc.GetElement(run.GetTypeId()) as StairsRunType;
            double waist = runType is null ? 150 : Math.Round(Mm(runType.StructuralDepth), 1);
            bool stepped = runType?.UndersideSurfaceStyle == StairsUndersideSurfaceStyle.Stepped;
            // An end on a landing rests on it, and a landing at the head is the one run into;
            // other ends start or finish on a floor.
            StEnd End(XYZ at, double level)
            {
                var pad = pads.FirstOrDefault(p => Math.Abs(p.Top - level) < Ft(50) && Touches(p.Footprint, at));
                if (pad.Landing is null) return new StEnd(StSupport.Floor);
                var (item, _) = landingOf[pad.Landing.Id];
                return new StEnd(StSupport.Landing, item.Thickness, item.Length);
            }
            int risers = run.ActualRisersNumber;
            var flight = new StFlight(i + 1, rise, going, risers, waist > 0 ? waist : 150, width, stepped,
                End(Foot(i), z), End(Head(i), Level(i, true)));
            flights.Add(new Part<StFlight>(flight, frame));
        }

        double cover = RebarHostData.GetRebarHostData(stairs)?.GetCommonCoverType() is { } c ? Math.Round(Mm(c.CoverDistance), 1) : 25;
        var title = $"ลูกตั้ง {rise:0} · ลูกนอน {going:0} · {flights.Count} ช่วง" + (landingParts.Count > 0 ? $" · ชานพัก {landingParts.Count}" : "");
        return new Read(stairs, flights, landingParts, cover, title);
    }

    /// <summary>Plan distance from a point to the segment a–b.</summary>
    private static double Gap(XYZ a, XYZ b, XYZ p)
    {
        var ab = new XYZ(b.X - a.X, b.Y - a.Y, 0);
        var ap = new XYZ(p.X - a.X, p.Y - a.Y, 0);
        double t = ab.GetLength() < 1e-9 ? 0 : Math.Clamp(ap.DotProduct(ab) / ab.DotProduct(ab), 0, 1);
        return (ap - ab * t).GetLength();
    }

    private static bool Inside(IReadOnlyList<XYZ> poly, XYZ p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if (poly[i].Y > p.Y != poly[j].Y > p.Y
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }

    // ------ ownership ------ (only rows marked "stair-rebar")
    public static IReadOnlyList<Rebar> Owned(Stairs stairs)
        => (RebarHostData.GetRebarHostData(stairs)?.GetRebarsInHost() ?? new List<Rebar>())
            .Where(r => ManagedElementStorage.Read(r) is { Purpose: "stair-rebar" }).ToList();

    // ------ make ------
    public static (IReadOnlyList<ElementId> Made, IReadOnlyList<string> Notes) Make(Read read, StPlan plan, StairRebarSettings s)
    {
        var doc = read.Stairs.Document;
        var notes = new List<string>(plan.Notes);
        var made = new List<ElementId>();
        // Earlier owned bars are deleted first, so a rerun replaces them.
        var old = Owned(read.Stairs).Select(r => r.Id).ToList();
        if (old.Count > 0) doc.Delete(old);
        // The cover named in the settings is set once for the whole stairs; an unknown name keeps it.
        if (s.Cover is { } name && new FilteredElementCollector(doc).OfClass(typeof(RebarCoverType)).Cast<RebarCoverType>()
                .FirstOrDefault(t => t.Name == name) is { } cover)
            RebarHostData.GetRebarHostData(read.Stairs)?.SetCommonCoverType(cover);
        foreach (var set in plan.Sets)
        {
            var frame = set.Part.StartsWith("flight", StringComparison.Ordinal)
                ? read.Flights.FirstOrDefault(f => f.Item.No == set.No)?.Frame
                : read.Landings.FirstOrDefault(l => l.Item.No == set.No)?.Frame;
            if (frame is null) continue;
            var type = RevitFootingTemplates.BarType(doc, set.Bar);
            if (type is null) { notes.Add($"ไม่มีเหล็ก {set.Bar} ในไฟล์ — ข้าม {set.Role}"); continue; }
            List<XYZ> pts;
            XYZ normal;
            int count;
            double spacing;
            if (set.Across)
            {
                // A crossing bar runs across the width at the path's start and is repeated along the path.
                var (a, b) = (set.Path[0], set.Path[^1]);
                pts = [World(frame, a.U, set.V0, a.Z), World(frame, a.U, set.V1, a.Z)];
                var run = World(frame, b.U, set.V0, b.Z) - pts[0];
                count = Math.Max(1, set.Count);
                normal = run.GetLength() > 1e-9 ? run.Normalize() : frame.BasisX;
                spacing = count > 1 ? run.GetLength() / (count - 1) : 0;
            }
            else
            {
                // A bar in the flight's section (hooks drawn in its path) is repeated across the width.
                pts = StairRebarPlanner.Hooked(set).Select(p => World(frame, p.U, set.V0, p.Z)).ToList();
                count = set.Bars;
                normal = frame.BasisY;
                spacing = count > 1 ? Ft((set.V1 - set.V0) / (count - 1)) : 0;
            }
            var curves = new List<Curve>();
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].DistanceTo(pts[i + 1]) > Ft(1)) curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
            if (curves.Count == 0) continue;
            try
            {
                var bar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, read.Stairs, normal, curves,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                if (count > 1 && spacing > 0)
                    bar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, true, true, true);
                bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set($"{set.Mark} · {set.Role}");
                ManagedElementStorage.Write(bar, new ManagedElementRecord(
                    KhElementIds.New(), bar.UniqueId, "stair-rebar", set.Role, read.Stairs.UniqueId, $"{set.Part}"));
                made.Add(bar.Id);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
            { notes.Add($"{set.Part} {set.Role}: {ex.Message}"); }
        }
        return (made, notes);
    }

    /// <summary>The same view set-up the slab tool uses.</summary>
    public static void Unobscure(View view, IEnumerable<ElementId> made) => RevitSlabRebar.Unobscure(view, made);

    /// <summary>Colours each managed bar by its role (the record's side).</summary>
    public static void Paint(View view, IEnumerable<ElementId> made, Func<string, (byte R, byte G, byte B)> colourOf)
    {
        // Views that refuse overrides are left untouched.
        if (!view.AreGraphicsOverridesAllowed()) return;
        var doc = view.Document;
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        foreach (var id in made)
        {
            if (doc.GetElement(id) is not Rebar bar || ManagedElementStorage.Read(bar) is not { } mark) continue;
            var (r, g, b) = colourOf(mark.Side ?? "");
            var c = new Color(r, g, b);
            var o = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(c).SetCutForegroundPatternColor(c);
            if (solid is not null) o.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
            view.SetElementOverrides(id, o);
        }
    }
}
