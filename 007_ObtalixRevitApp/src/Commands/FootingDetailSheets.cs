using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The decisions behind a drawn footing-detail sheet: the anchor the writer needs, and the element
/// notes written on the sheet itself.
/// </summary>
internal static class FootingDetailSheets
{
    /// <summary>
    /// Millimetres per foot. The API reports lengths in feet, so feet × 304.8 gives millimetres.
    /// </summary>
    const double MillimetresPerFoot = 304.8;

    /// <summary>How many bars a footing element holds: the hosted rebar pool plus the literal sub-component bars.</summary>
    public static int BarsIn(FamilyInstance footing)
    {
        // This is the sum of both pools, so a footing holding hosted bars and sub-component bars
        // counts each of them once.
        return RevitFootingBars.Owned(footing).Count + RevitFootingRebarReader.Owned(footing).Count;
    }

    /// <summary>The anchor of the footing a sheet state holds, or null when none is held or the footing is gone.</summary>
    public static Anchor? Held(Document document, FdSheetState? state)
    {
        // The result is null both when no state is held and when the stored element is no longer a
        // family instance, for example after it was deleted.
        return state != null && document.GetElement(state.Anchor) is FamilyInstance f ? Of(f) : null;
    }

    /// <summary>
    /// A footing to stand the first sheet's geometry in: the first footing of the partition that is not
    /// a sub-component and yields an anchor. Ordered by <see cref="ElementId"/>, so the choice is stable.
    /// Null when no footing of the partition yields one.
    /// </summary>
    public static Anchor? StandIn(Document document, string partition)
    {
        // The structural foundations that are no sub-component of another family, in the given partition.
        bool Unplaced(FamilyInstance f)
        {
            // Sub-components are excluded so that only footings placed directly in the model are
            // candidates.
            return f.SuperComponent == null && FootingRebarMaker.Partition(f) == partition;
        }
        return new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_StructuralFoundation).OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>().Where(Unplaced).OrderBy(f => f.Id.Value)
            .Select(Of).OfType<Anchor>().FirstOrDefault();
    }

    /// <summary>
    /// A footing's anchor: its hosted bars under the calculated cage's frame, drawn as made, or else its
    /// parametric cage, its model frame and its own bars. Null when it has neither bars nor a cage.
    /// </summary>
    public static Anchor? Of(FamilyInstance footing)
    {
        var hosted = RevitFootingBars.Owned(footing);
        // Hosted bars take precedence. The parametric cage is only read when there are no hosted
        // bars or the hosted read fails.
        if (hosted is not null && hosted.Count > 0)
        {
            var read = RevitFootingBars.ReadFooting(footing);
            if (read is not null)
            {
                // The frame origin is moved to the corner of the cap's box, so sheet coordinates
                // start at that corner rather than at the family's insertion point.
                var (x, y, width, length) = FoSheet.Box(read.Cap);
                var frame = read.Frame;
                frame.Origin = frame.OfPoint(new XYZ(Ft(x), Ft(y), 0));
                var hostedRead = new FrFooting(footing.UniqueId, footing.Symbol.Name,
                                       footing.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                                       Math.Round(width, 1), Math.Round(length, 1), read.Cap.Thickness)
                               { HostCover = RevitFootingRebarReader.Cover(footing) }; // fo.171: the drawn cage's own clearance
                return new Anchor(footing, hostedRead, frame, Name(footing, hostedRead, frame), hosted, true);
            }
        }
        var cage = RevitFootingRebarReader.Read(footing);
        if (cage is null) return null;
        var owned = RevitFootingRebarReader.Owned(footing);
        // A cage that reads but owns no bars still yields no anchor.
        return owned.Count == 0 ? null
            : new Anchor(footing, cage.Value.Item1, cage.Value.Item2,
                         Name(footing, cage.Value.Item1, cage.Value.Item2), owned);
    }

    /// <summary>
    /// The footing's bars as element notes — one per bar, in the bars' order: the side it
    /// drew, the bar type, the bar count, the centre-to-centre spacing and the bar's unique id.
    /// </summary>
    public static IReadOnlyList<FdBarNote> Notes(Document document, IEnumerable<Rebar> bars)
    {
        return bars.Select(b =>
        {
            var side = ManagedElementStorage.Read(b)?.Side;
            // Bars with no stored side are dropped, so the list can be shorter than the bars
            // passed in.
            return side is null ? null
                : new FdBarNote(side,
                                document.GetElement(b.GetTypeId())?.Name ?? "",
                                b.NumberOfBarPositions,
                                Math.Round(Spacing(b)),
                                b.UniqueId);
        }).OfType<FdBarNote>().ToList();
    }

    /// <summary>
    /// Draw a footing's sheets. A footing with a laid-out design (<paramref name="layout"/>) and no fit
    /// is drawn at the design's scales, stepped while parts overflow; otherwise it is the quick plan.
    /// With <paramref name="fit"/> the quick plan's measure-fit-redraw loop runs, so a plan that does not
    /// fit is redrawn at a larger scale. Returns the first sheet.
    /// </summary>
    public static ViewSheet Draw(Document document, Anchor anchor, string partition,
                                 IReadOnlySet<FrSheetPart> parts, string prefix, int start,
                                 FrPaper? paper = null, bool fit = false, IReadOnlyList<DlLayout>? layout = null)
    {
        // A laid-out design without fit takes its own stepping path and never reaches the quick
        // plan's loop below.
        if (layout != null && !fit) return ByLayout(document, anchor, partition, parts, prefix, start, paper, layout);
        var sheet = DrawAt(document, anchor, partition, parts, prefix, start, paper, null, layout).Sheet;
        if (!fit) return sheet;
        var writer = new RevitModelWriter(document);
        var trace = new List<string>();
        var forced = new HashSet<(FrSheetPart Part, int Scale)>();
        // There are at most four measure-and-redraw rounds, so a plan that never settles still
        // ends.
        for (var round = 0; round < 4; round++)
        {
            var current = writer.ScalesOn(sheet, partition);
            var taken = writer.Measure(sheet, partition);
            var rooms = writer.Rooms(partition, paper ?? FdQuick.DefaultPaper);
            var measured = new List<string>();
            foreach (var (part, scale) in current)
                if (taken.TryGetValue(part, out var extent) && rooms.TryGetValue(part, out var slot))
                {
                    var (w, h) = extent.At(scale);
                    measured.Add($"{part} 1:{scale} {w:0}x{h:0}/{slot.W:0}x{slot.H:0}");
                    // A fill above 1 means the part overflowed its slot at that scale. The pair is
                    // remembered across rounds so a later choice cannot fall back to it.
                    if (FdFit.Fill(extent, scale, slot) > 1) forced.Add((part, scale));
                }
            trace.Add("[" + string.Join(", ", measured) + "]");
            var scales = FdFit.Choose(taken, rooms, locked: true).ToDictionary(c => c.Key, c => c.Value);
            foreach (var part in scales.Keys.ToList())
            {
                // The scale steps up past every remembered overflowing scale, but never beyond the
                // last scale on the ladder.
                while (forced.Contains((part, scales[part])) && scales[part] < FdFit.Scales[^1])
                    scales[part] = FdFit.Step(scales[part], 1);
            }
            // Locked parts share one scale, the largest chosen among them. When no locked part is
            // present the value is 0 and nothing is assigned.
            var pressed = scales.Where(c => FdFit.Locked.Contains(c.Key)).Select(c => c.Value).DefaultIfEmpty(0).Max();
            foreach (var part in scales.Keys.Where(FdFit.Locked.Contains).ToList()) scales[part] = pressed;
            trace.Add(string.Join(" ", scales.OrderBy(c => c.Key)
                .Select(c => $"{c.Key} 1:{c.Value}")));
            // The loop stops as soon as every chosen scale already matches what is on the sheet. A
            // part missing from the current sheet forces a redraw.
            if (scales.All(c => current.TryGetValue(c.Key, out var s) && s == c.Value)) break;
            sheet = DrawAt(document, anchor, partition, parts, prefix, start, paper, scales, layout).Sheet;
        }
        RevitModelWriter.SheetNotes.Add("fitted " + string.Join(" → ", trace));
        return sheet;
    }

    static ViewSheet ByLayout(Document document, Anchor anchor, string partition,
                              IReadOnlySet<FrSheetPart> parts, string prefix, int start,
                              FrPaper? paper, IReadOnlyList<DlLayout> layout)
    {
        var steps = FrSheet.StepsOf(layout);
        // Each part starts at the first scale of its own ladder.
        IReadOnlyDictionary<FrSheetPart, int> scales = steps.ToDictionary(s => s.Key, s => s.Value[0]);
        var trace = new List<string>();
        ViewSheet sheet;
        for (var round = 0; ; round++)
        {
            (sheet, var over) = DrawAt(document, anchor, partition, parts, prefix, start, paper, scales, layout);
            trace.Add(string.Join(" ", scales.OrderBy(s => s.Key)
                .Select(s => $"{s.Key} 1:{s.Value}{(over.Contains(s.Key) ? "!" : "")}")));
            // This allows at most four draws, rounds 0 to 3. It also stops early once no part
            // overflows.
            if (round >= 3 || over.Count == 0) break;
            var extents = new RevitModelWriter(document).Measure(sheet, partition);
            // Slots come from the layouts themselves, not from the paper, which differs from the
            // quick plan's rooms.
            var rooms = FrSheet.FromLayouts(layout).ToDictionary(r => r.Key, r => FdFit.Holds(r.Value));
            var fitted = FrSheet.FitScales(scales, over, steps,
                (part, scale) => extents.TryGetValue(part, out var extent) && rooms.TryGetValue(part, out var slot)
                    ? FdFit.Fill(extent, scale, slot) : 0);
            if (fitted == null) break; // nothing off the ladder — pressing happens on the sheet
            scales = fitted;
        }
        RevitModelWriter.SheetNotes.Add("scales " + string.Join(" → ", trace));
        return sheet;
    }

    static (ViewSheet Sheet, IReadOnlyCollection<FrSheetPart> Over) DrawAt(
        Document document, Anchor anchor, string partition,
        IReadOnlySet<FrSheetPart> parts, string prefix, int start,
        FrPaper? paper, IReadOnlyDictionary<FrSheetPart, int>? scales,
        IReadOnlyList<DlLayout>? layout)
    {
        // Hosted bars drawn as made skip the planner entirely.
        if (anchor.Fresh) return DrawFresh(document, anchor, partition, parts, prefix, start, paper, scales, layout);
        var memory = FrMemory.Load();
        var settings = memory?.Last ?? FrSettings.Default;
        var diameters = RevitFootingRebarReader.Bars(document); // the project's real bar types
        var writer = new RevitModelWriter(document);
        writer.EnsureRebarWeight(); // fr.202: every bar the drawing adds carries its weight, read or not
        // fr.96: the already-placed footings of the type — each bar is tagged with the partition and
        // the weight of the run it belongs to.
        foreach (var host in RevitFootingRebarReader.SameType(anchor.Footing))
        {
            // Hosts whose cage cannot be read are skipped, and their bars stay untagged.
            if (RevitFootingRebarReader.Read(host) is not var (read, hostFrame)) continue;
            var bars = RevitFootingRebarReader.Owned(host);
            var plan = FrPlanner.Plan(read, FdQuick.AsMadeSets(settings, Sides(bars)), diameters);
            foreach (var bar in bars)
            {
                var side = ManagedElementStorage.Read(bar)?.Side;
                var run = plan.Runs.FirstOrDefault(x => RevitModelWriter.Side(x) == side);
                // A bar whose side matches no planned run is tagged with weight 0.
                RevitModelWriter.Tag(bar, partition, run is null ? 0 : FrSheet.Kg(AsMade(run, bar)));
            }
        }
        // The sheet's plan takes the counts and spacings actually placed on the anchor's bars, so
        // runs without a matching bar drop out.
        var bendPlan = AsMade(FrPlanner.Plan(anchor.Read, FdQuick.AsMadeSets(settings, Sides(anchor.Bars)), diameters), anchor.Bars);
        return (writer.FootingSheet(
            anchor.Footing, anchor.Frame, bendPlan, anchor.Bars, partition,
            25, writer.ProjectTopMm(anchor.Frame, anchor.Read.ThicknessMm),
            parts, prefix, start, new FdSheetState(
                                               anchor.Footing.UniqueId,
                                               anchor.Name,
                                               25,
                                               parts.OrderBy(p => p).ToList(),
                                               Notes(document, anchor.Bars),
                                               DateTime.Now,
                                               // A laid-out footing's sheet state is stamped with the
                                               // name of the first design it was drawn from.
                                               layout is { Count: > 0 } ? layout[0].Name : null),
            paper, scales, layout), writer.FootingOver.ToList());
    }

    /// <summary>
    /// A footing with hosted bars: the plan is the bars as made, every bar boxed, no remarks.
    /// </summary>
    static (ViewSheet Sheet, IReadOnlyCollection<FrSheetPart> Over) DrawFresh(
        Document document, Anchor anchor, string partition,
        IReadOnlySet<FrSheetPart> parts, string prefix, int start,
        FrPaper? paper, IReadOnlyDictionary<FrSheetPart, int>? scales,
        IReadOnlyList<DlLayout>? layout)
    {
        var writer = new RevitModelWriter(document);
        writer.EnsureRebarWeight(); // fr.202: every bar the drawing adds carries its weight
        foreach (var host in RevitFootingRebarReader.SameType(anchor.Footing)) // fr.96: each hosted bar tagged with its weight
            foreach (var bar in RevitFootingBars.Owned(host))
            {
                var type = document.GetElement(bar.GetTypeId()) as RebarBarType;
                // A bar with no readable type gets diameter 0, which is passed on to the
                // kg-per-metre lookup.
                var diameter = type is null ? 0 : type.BarModelDiameter * MillimetresPerFoot;
                // The length in feet × 0.3048 gives metres, and metres × kg/m gives kg. For
                // example, 10 ft is 3.048 m, which at 0.888 kg/m comes to about 2.71 kg.
                RevitModelWriter.Tag(bar, partition, bar.TotalLength * 0.3048
                    * FrCutList.KgPerM(Math.Round(diameter, 2)));
            }
        // The plan carries no notes and no remarks; its runs are only the bars that convert to
        // made bars.
        var plan = new FrPlan(anchor.Read, anchor.Read.HostCover, FoSheet.Runs(
            anchor.Bars.Select(b => Made(document, anchor.Frame, b)).OfType<FoMade>()),
            Array.Empty<FrNote>(), Array.Empty<string>(), "");
        return (writer.FootingSheet(
            anchor.Footing, anchor.Frame, plan, anchor.Bars, partition,
            25, writer.ProjectTopMm(anchor.Frame, anchor.Read.ThicknessMm),
            parts, prefix, start, new FdSheetState(
                                               anchor.Footing.UniqueId,
                                               anchor.Name,
                                               25,
                                               parts.OrderBy(p => p).ToList(),
                                               Notes(document, anchor.Bars),
                                               DateTime.Now,
                                               layout is { Count: > 0 } ? layout[0].Name : null),
            paper, scales, layout), writer.FootingOver.ToList());
    }

    /// <summary>An owned cage bar as a made bar: its centreline points in millimetres in the frame.</summary>
    static FoMade? Made(Document document, Transform frame, Rebar bar)
    {
        // The hooks read off the bar's own hook types, in degrees — none invented.
        int Hook(int end)
        {
            // A missing hook type reads as 0°, meaning no hook.
            if (document.GetElement(bar.GetHookTypeId(end)) is not RebarHookType h) return 0;
            // The hook angle is stored in radians. For example, π/2 rounds to 90.
            return (int)Math.Round(h.HookAngle * 180 / Math.PI);
        }
        if (ManagedElementStorage.Read(bar)?.Side is not { } side) return null;
        if (document.GetElement(bar.GetTypeId()) is not RebarBarType type) return null;
        var inverse = frame.Inverse; // model frame → sheet frame
        var positions = new List<IReadOnlyList<FrPt>>();
        for (var i = 0; i < bar.NumberOfBarPositions; i++)
        {
            // Curves are taken for position i only, so each bar position becomes its own polyline.
            var lines = bar.GetTransformedCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, i);
            if (lines.Count == 0) continue;
            // Each curve's start point is taken, plus the last curve's end, which gives one point
            // per vertex.
            var ends = lines.Select(c => c.GetEndPoint(0)).Append(lines[^1].GetEndPoint(1));
            var pline = new List<FrPt>();
            foreach (var p in ends)
            {
                var q = inverse.OfPoint(p);
                var v = new FrPt(Math.Round(Mm(q.X), 1), Math.Round(Mm(q.Y), 1), Math.Round(Mm(q.Z), 1));
                // Points are compared after rounding to 0.1 mm, so near-identical consecutive
                // points collapse into one.
                if (pline.Count == 0 || pline[^1] != v) pline.Add(v);
            }
            // A closed stirrup reports its first corner again at the end; the drawing closes the loop itself.
            if (pline.Count > 2 && Near(pline[0], pline[^1])) pline.RemoveAt(pline.Count - 1);
            positions.Add(pline);
        }
        // A bar with no position that yields curves gives no made bar.
        return positions.Count == 0 ? null
            : new FoMade(side, type.Name, Math.Round(type.BarModelDiameter * MillimetresPerFoot, 2), positions,
                         bar.NumberOfBarPositions, Math.Round(Spacing(bar)), Hook(0), Hook(1),
                         side.StartsWith("ring", StringComparison.Ordinal));
    }

    static bool Near(FrPt a, FrPt b)
    {
        // Points count as the same when they are within 1 mm on every axis.
        return Math.Abs(a.X - b.X) < 1 && Math.Abs(a.Y - b.Y) < 1 && Math.Abs(a.Z - b.Z) < 1;
    }

    /// <summary>The named footing layouts out of the library, in the names' own order — null when none is held.</summary>
    public static IReadOnlyList<DlLayout>? SetOf(IReadOnlyList<DlLayout> library, IEnumerable<string> names)
    {
        // Names resolve in the order given. Unknown names and non-footing layouts drop out, and a
        // repeated name appears twice.
        var set = names.OfType<string>()
            .Select(n => library.FirstOrDefault(l => l.Work == DlWork.Footing && l.Name == n))
            .OfType<DlLayout>().ToList();
        return set.Count > 0 ? set : null;
    }

    static string Name(FamilyInstance footing, FrFooting read, Transform frame)
    {
        var doc = footing.Document;
        // This is the plan centre of the footing's box, placed in model coordinates through the
        // frame.
        var c = frame.OfPoint(new XYZ(Ft(read.WidthMm / 2), Ft(read.LengthMm / 2), 0));
        var grids = new List<FdGrid>();
        foreach (Grid grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)))
        {
            if (grid.Curve is not Line line) continue;
            var d = line.Direction;
            // A |component| above 0.98 is within about 11.5° of an axis. A grid running along Y is
            // located by its X, and one running along X by its Y. Diagonal and curved grids are
            // ignored.
            if (Math.Abs(d.Y) > 0.98) grids.Add(new FdGrid(grid.Name, true, Mm(line.Origin.X)));
            else if (Math.Abs(d.X) > 0.98) grids.Add(new FdGrid(grid.Name, false, Mm(line.Origin.Y)));
        }
        // The name falls back first to grid lines, then to a non-empty mark, and last to the
        // element id.
        return FdList.GridName(Mm(c.X), Mm(c.Y), grids)
               ?? (footing.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { Length: > 0 } mark
               ? mark
               : $"Id {footing.Id.Value}");
    }

    static double Ft(double mm)
    {
        return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    }

    static double Mm(double feet)
    {
        return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
    }

    static IEnumerable<string> Sides(IEnumerable<Rebar> bars)
    {
        return bars.Select(b => ManagedElementStorage.Read(b)?.Side).OfType<string>();
    }

    static double Spacing(Rebar bar)
    {
        // Spacing is the distance between the first two bar positions, in mm. It is 0 for a single
        // bar or for a bar that is not shape-driven.
        return bar.NumberOfBarPositions > 1 && bar.IsRebarShapeDriven()
               && bar.GetShapeDrivenAccessor() is { } a
            ? a.GetBarPositionTransform(1).Origin.DistanceTo(a.GetBarPositionTransform(0).Origin) * MillimetresPerFoot
            : 0;
    }

    /// <summary>
    /// What the bars were actually made into: each run takes the count and spacing read off its placed
    /// bar. Runs without a placed bar are dropped.
    /// </summary>
    static FrPlan AsMade(FrPlan plan, IReadOnlyList<Rebar> bars)
    {
        return plan with
        {
            Runs = plan.Runs.Select(run =>
            {
                // The side is the bar's own word, matched against the run's side.
                var found = bars.FirstOrDefault(b => ManagedElementStorage.Read(b)?.Side == RevitModelWriter.Side(run));
                // Only the first bar whose side matches is used for a run.
                return found is null ? null : AsMade(run, found);
            }).OfType<FrRun>().ToList()
        };
    }

    static FrRun AsMade(FrRun run, Rebar bar)
    {
        var placed = bar.NumberOfBarPositions;
        var pitch = Spacing(bar);
        // The read pitch is used only when more than one bar is placed and it is positive;
        // otherwise the planned spacing stands.
        return FdQuick.AsMade(run, placed, placed > 1 && pitch > 0 ? pitch : run.Spacing);
    }

    /// <summary>The bound footing: the footing, its read cage, its frame, its name and its bars.</summary>
    /// <param name="Fresh"><c>true</c> when the bars are hosted on the footing and are drawn as made.</param>
    public sealed record Anchor(FamilyInstance Footing, FrFooting Read, Transform Frame, string Name,
                                IReadOnlyList<Rebar> Bars, bool Fresh = false);
}
