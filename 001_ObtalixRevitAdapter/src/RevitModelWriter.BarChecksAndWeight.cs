/*
 * Builds and checks footing rebar in a Revit document against planned bar runs. BarsAgainstPlan
 * reads each placed bar position back into the footing frame and sets it beside the planned run in
 * one report line. The file also registers the rebar weight shared parameter and writes partition
 * and weight onto a set. It finds the sheets it owns through records kept by
 * ManagedElementStorage, and gives the footing's top level in millimetres.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    static string BarsAgainstPlan(Rebar set, FrRun run, Transform frame)
    {
        // The inverse maps model points into the footing frame, so Z there is height above the
        // frame's origin.
        var inverse = frame.Inverse;
        var along = new XYZ(run.Along.X, run.Along.Y, run.Along.Z).Normalize();
        var positions = new BarPositions { along = along, set = set };
        var zMade = new List<double>();
        var heightsMade = new List<double>();
        double bodyMade = 0, lowest = 0, highest = 0;
        // A set counts as placed (no position transform) when it has under two positions or when
        // position 1's first curve starts at a different point from position 0's; equal start
        // points mean positions share geometry and need their bar position transform to reach their
        // real place.
        var ends = set.NumberOfBarPositions < 2
                   || !set.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 1)[0].GetEndPoint(0)
                        .IsAlmostEqualTo(set.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0)[0].GetEndPoint(0));
        positions.placed = ends;
        for (var i = 0; i < set.NumberOfBarPositions; i++)
        {
            // The first call hides hooks and bend radii, which leaves the straight legs; the
            // second keeps them, so the tessellated points cover the whole bar shape.
            var planar = set.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, i)
                            .Select(c => positions.Positioned(c, i)).ToList();
            var bar = set.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i)
                         .Select(c => positions.Positioned(c, i))
                         .SelectMany(c => c.Tessellate()).Select(inverse.OfPoint).ToList();
            // The longest straight leg is taken as the body, and its midpoint is the position's
            // reference point.
            var middle = planar.OrderBy(c => c.Length).Last();
            zMade.Add(Work(inverse.OfPoint(middle.Evaluate(0.5, true)), frame));
            if (i == 0)
            {
                // Feet become millimetres through 304.8; body level and end span are read from
                // position 0 alone.
                bodyMade = inverse.OfPoint(middle.Evaluate(0.5, true)).Z * 304.8;
                lowest = bar.Min(p => p.Z) * 304.8;
                highest = bar.Max(p => p.Z) * 304.8;
            }
            heightsMade.Add((bar.Max(p => p.Z) - bar.Min(p => p.Z)) * 304.8);
        }
        var planAll = run.Bars.Select(positions.MeanAlong).ToList();
        // The plan side needs at least one planned bar; an empty run.Bars throws here.
        var height = run.Bars[0].Max(p => p.Z) - run.Bars[0].Min(p => p.Z);
        var frChord = run.Bars[0][run.Bars[0].Count / 2];
        var frBody = Body(run);
        // With two or more body points the plan level is the mean of the first and last, so bodies
        // at Z 50 and 70 give 60. With fewer, it is the middle bar point.
        var planTo = frBody.Count <= 1 ? frChord.Z : (frBody[0].Z + frBody[^1].Z) / 2;
        // A point in the footing frame, in millimetres along the way the run steps.
        double Work(XYZ local, Transform of) => positions.AlongMm(local);

        // Average throws if the set has no positions, because heightsMade would then be empty.
        return $"{Side(run)} z body made {bodyMade:0} plan {planTo:0} · ends made {lowest:0}..{highest:0} plan {run.Bars[0].Min(p => p.Z):0}..{run.Bars[0].Max(p => p.Z):0} · tails {run.HookStart.Angle}°/{run.HookStart.LengthMm:0} {run.HookEnd.Angle}°/{run.HookEnd.LengthMm:0} · ({(ends ? "placed" : "moved")}) across made [{string.Join(" ", zMade.Select(v => v.ToString("0")))}] plan [{string.Join(" ", planAll.Select(v => v.ToString("0")))}] · height made {heightsMade.Average():0} plan {height:0}";
    }

    /// <summary>
    /// Role wins when set. Otherwise a non-tie run gives set plus direction, and a tie gives "Tie"
    /// for layer 1 or lower, or "Tie3" for layer 3.
    /// </summary>
    public static string Side(FrRun run) => run.Role ?? (run.Set != FrSet.Tie ? $"{run.Set}{run.Dir}" : run.Layer <= 1 ? "Tie" : $"Tie{run.Layer}");

    /// <summary>
    /// Links the bar to its host by UniqueId under a fresh id, so later reads can find the bars
    /// this writer owns.
    /// </summary>
    static void Own(Element bar, Element host, string set) => ManagedElementStorage.Write(bar, new ManagedElementRecord(KhElementIds.New(), bar.UniqueId, "footing-rebar", set, host.UniqueId, null));

    public void EnsureRebarWeight()
    {
        // A parameter with WeightGuid already in the document makes the rest a no-op.
        if (new FilteredElementCollector(_document).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().Any(p => p.GuidValue == WeightGuid))
        {
            return;
        }

        var app = _document.Application;
        var source = Path.Combine(Path.GetTempPath(), "OBTALIX_RebarWeight.txt");
        // The temporary file is emptied first, so each call starts from a blank file and the group
        // and definition are made anew.
        File.WriteAllText(source, string.Empty);
        var previous = app.SharedParametersFilename;
        try
        {
            // The application-wide shared parameter file is switched here and put back in finally,
            // even when a step throws.
            app.SharedParametersFilename = source;
            var file = app.OpenSharedParameterFile() ?? throw new InvalidOperationException("เปิดไฟล์ Shared Parameter ของ OBTALIX ไม่ได้");
            var group = file.Groups["OBTALIX Rebar"] ?? file.Groups.Create("OBTALIX Rebar");
            var definition = group.Definitions.OfType<ExternalDefinition>().FirstOrDefault(d => d.GUID == WeightGuid)
                ?? (ExternalDefinition)group.Definitions.Create(new ExternalDefinitionCreationOptions(WeightParameter, SpecTypeId.Number) { GUID = WeightGuid });
            var categories = app.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(_document, BuiltInCategory.OST_Rebar));
            // Binds the definition as an instance parameter on the rebar category; a false result
            // is turned into an exception.
            if (!_document.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories), GroupTypeId.Data))
            {
                throw new InvalidOperationException("เพิ่ม Shared Parameter LORRIVAN_Rebar Weight (kg) ไม่ได้");
            }
        }
        finally
        {
            // A null previous path is restored as an empty string, and a rejected restore is
            // ignored.
            try { app.SharedParametersFilename = previous ?? string.Empty; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
    }

    // พาร์ติชัน + น้ำหนัก; Mark ไม่แตะ.
    public static void Tag(Rebar set, string partition, double kg)
    {
        var partitionParameter = set.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM);
        // Sets without the partition parameter skip it silently.
        partitionParameter?.Set(partition);
        var weight = ((Element)set).get_Parameter(WeightGuid);
        if (weight != null && !weight.IsReadOnly)
        {
            // Weight goes in only when the parameter exists and is writable, rounded to two
            // places, so 12.3456 becomes 12.35.
            weight.Set(Math.Round(kg, 2));
        }
    }

    // แผ่นของพาร์ติชัน — อ่านมาร์กเกอร์จาก element
    public ViewSheet? FootingSheetOf(string partition) => new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
        .FirstOrDefault(v => ManagedElementStorage.Read(v) is { Purpose: "footing-sheet-part" } r && r.Source == partition + "|sheet");

    // ทุกแผ่นที่ระบบครอบครอง + สถานะ เรียงตามเลขแผ่น
    public IReadOnlyList<(ViewSheet Sheet, string Partition, FdSheetState State)> FootingSheets() => new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
        .Select(v => (Sheet: v, R: ManagedElementStorage.Read(v)))
        .Where(x => x.R is { Purpose: "footing-sheet-part" } r && (r.Source?.EndsWith("|sheet", StringComparison.Ordinal) ?? false))
        .Select(x => (x.Sheet, Partition: x.R!.Source![..^"|sheet".Length], State: FdSheetState.Parse(x.R!.Detail)))
        .OrderBy(x => x.Sheet.SheetNumber, StringComparer.OrdinalIgnoreCase)
        .ToList();

    // ระดับบนสุดเทียบ project base point (มม.)
    public double ProjectTopMm(Transform frame, double thicknessMm)
        => Units.ToMillimetres(frame.OfPoint(new XYZ(0, 0, Units.ToFeet(thicknessMm))).Z - BasePoint.GetProjectBasePoint(_document).Position.Z);
}
