using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>Hands the materialiser's views to Revit: per-stage site plan and 3D, per-section
/// section view, levels at the given elevations. Existing plans and 3D views are matched
/// by name and reconciled in place on a rerun rather than duplicated. Metres in, internal
/// feet throughout Revit.</summary>
public static class RevitPondViews
{
    private const double Ft = 3.280839895013123;

    public static string SitePlanName(string pond)
        => $"Site - {pond}";

    /// <summary>Aligns one project level to each given elevation — reusing the level of
    /// that name, else one named from the same stem, else a level already claimed by this
    /// pond, else a new one at that elevation — sets the matched level's elevation, and
    /// names it as given. Returns the levels in input order.</summary>
    public static List<Level> Levels(
        Document document,
        string pond,
        IEnumerable<(string Name, double Elevation)> levels,
        Transform toInternal)
    {
        var all = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().ToList();
        var result = new List<Level>();
        foreach (var (name, elevation) in levels)
        {
            // Only Z is taken from the transformed point, so any horizontal offset or rotation in
            // the transform does not affect the height.
            var height = toInternal.OfPoint(new XYZ(0, 0, elevation)).Z;
            // A spill standing taller names its band "Name +height" — the stem still
            // matches the level a shorter standing of the pond once named.
            var stem = name.Contains(" +", StringComparison.Ordinal)
                ? name[..name.LastIndexOf(" +", StringComparison.Ordinal)]
                : name;
            // Lookup order is exact name, then shared stem, then any level this pond already
            // claims; a new level is created only when all three miss.
            var level =
                all.FirstOrDefault(l => l.Name == name)
                ?? all.FirstOrDefault(l => l.Name.StartsWith(stem + " +", StringComparison.Ordinal) && !result.Any(r => r.Id == l.Id))
                ?? all.FirstOrDefault(l => Obtalix.Core.Pond.PondViews.IsLevelOf(pond, l.Name) && !result.Any(r => r.Id == l.Id))
                ?? Level.Create(document, height);
            // Elevation is shifted by the gap to the project elevation, so a level whose base
            // differs still lands at the target height in project terms.
            level.Elevation += height - level.ProjectElevation;
            if (level.Name != name)
                level.Name = name;
            result.Add(level);
        }
        return result;
    }

    /// <summary>The per-stage site plan: cut 5 m above the highest standing, top clip and depth
    /// unlimited, bottom clip at the plan's level; crop over the extent with a 20 m margin; last phase and Show Complete.
    /// Existing view reconciled in place; new on a fresh model.</summary>
    public static ViewPlan SitePlan(
        Document document,
        string name,
        Level level,
        (double MinX, double MinY, double MaxX, double MaxY) extent,
        double highest,
        Transform toInternal)
    {
        var view = Find<ViewPlan>(document, name);

        if (view is null)
        {
            // First takes whichever floor-plan type comes first and throws if the model has none.
            var type = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.FloorPlan);
            view = ViewPlan.Create(document, type.Id, level.Id);
            view.Name = name;
            view.Scale = 500;
            view.ViewTemplateId = ElementId.InvalidElementId;
        }

        // A reused plan keeps its original generating level, so the cut is worked out against that
        // level rather than the one passed in.
        level = document.GetElement(view.GenLevel?.Id ?? level.Id) as Level ?? level;

        var range = view.GetViewRange();
        // Cut offset is measured from the view's own level: highest standing plus 5 m, converted
        // to internal feet, minus that level's project elevation.
        var cut = toInternal.OfPoint(new XYZ(0, 0, highest + 5)).Z - level.ProjectElevation;
        range.SetLevelId(PlanViewPlane.TopClipPlane, PlanViewRange.Unlimited);
        range.SetLevelId(PlanViewPlane.CutPlane, level.Id);
        range.SetOffset(PlanViewPlane.CutPlane, cut);
        range.SetLevelId(PlanViewPlane.BottomClipPlane, level.Id);
        range.SetOffset(PlanViewPlane.BottomClipPlane, 0);
        range.SetLevelId(PlanViewPlane.ViewDepthPlane, PlanViewRange.Unlimited);
        view.SetViewRange(range);

        // Min and max are taken after transforming because a rotated or mirrored transform can
        // swap which corner is smaller.
        var a = toInternal.OfPoint(new XYZ(extent.MinX - 20, extent.MinY - 20, 0));
        var b = toInternal.OfPoint(new XYZ(extent.MaxX + 20, extent.MaxY + 20, 0));
        view.CropBoxActive = true;
        view.CropBoxVisible = false;
        // Z spans ±1000 ft so the crop never clips vertically; only X and Y limit the plan.
        view.CropBox = new BoundingBoxXYZ
        {
            Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), -1000),
            Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 1000),
        };

        LastPhase(document, view);
        return view;
    }

    /// <summary>The per-section section view: long direction exactly along the line; a
    /// fresh section view is created each rerun (the old is deleted) so the crop re-fits
    /// over the latest levels — unless the old one is the active view.</summary>
    public static ViewSection Section(
        Document document,
        string name,
        Obtalix.Core.Pond.PondSection line,
        double low,
        double high,
        Transform toInternal)
    {
        // If the view of this name is the one the user is working in, leave it alone;
        // deleting and recreating it derails whatever the User was doing in it.
        var existing = Find<ViewSection>(document, name);
        // Returning early also keeps the old crop, so the section does not re-fit to new levels
        // while it is the active view.
        if (existing is not null && document.ActiveView?.Id == existing.Id)
            return existing;

        // Deletes every non-template view with this name, whatever its kind, so a plan or 3D view
        // sharing the name is removed too.
        Delete(document, name);
        var type = new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(t => t.ViewFamily == ViewFamily.Section);

        var centre = toInternal.OfPoint(new XYZ(line.Centre.X, line.Centre.Y, 0));
        var along = toInternal.OfVector(new XYZ(line.Direction.X, line.Direction.Y, 0)).Normalize();
        var transform = Autodesk.Revit.DB.Transform.Identity;
        transform.Origin = new XYZ(centre.X, centre.Y, 0);
        // View X runs along the line and view Y is world up; Z, the viewing direction, is along ×
        // up, perpendicular to the line on the horizontal.
        transform.BasisX = along;
        transform.BasisY = XYZ.BasisZ;
        transform.BasisZ = along.CrossProduct(XYZ.BasisZ);

        var floor = toInternal.OfPoint(new XYZ(0, 0, low)).Z;
        var ceiling = toInternal.OfPoint(new XYZ(0, 0, high)).Z;
        var half = line.HalfLength * Ft;
        var box = new BoundingBoxXYZ
        {
            Transform = transform,
            Min = new XYZ(-half, floor, -0.5 * Ft),
            Max = new XYZ(half, ceiling, 0.5 * Ft),
        };
        var view = ViewSection.CreateSection(document, type.Id, box);
        view.Name = name;
        view.Scale = 200;
        LastPhase(document, view);
        return view;
    }

    /// <summary>The pond's 3D: an isometric with its section box over the given area.</summary>
    public static View3D Pond3D(
        Document document,
        string name,
        (double MinX, double MinY, double MaxX, double MaxY) area,
        double low,
        double high,
        Transform toInternal)
    {
        var view = Find<View3D>(document, name);
        if (view is null)
        {
            var type = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            view = View3D.CreateIsometric(document, type.Id);
            view.Name = name;
        }

        // Two corners take low and two take high, so the box's Z range covers low to high while
        // the X and Y bounds come from all four.
        var points = new[] { new XYZ(area.MinX, area.MinY, low), new XYZ(area.MaxX, area.MinY, low), new XYZ(area.MaxX, area.MaxY, high), new XYZ(area.MinX, area.MaxY, high) }
            .Select(toInternal.OfPoint)
            .ToList();
        view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)), Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) });
        LastPhase(document, view);
        return view;
    }

    private static T? Find<T>(Document document, string name) where T : View
        => new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>()
            .FirstOrDefault(v => !v.IsTemplate && v.Name == name);

    private static void Delete(Document document, string name)
    {
        foreach (var view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && v.Name == name).ToList())
            document.Delete(view.Id);
    }

    /// <summary>LAST project phase, Show Complete — the whole built pond as one stage.</summary>
    private static void LastPhase(Document document, View view)
    {
        // The last phase in the list is used; with no phases defined the view keeps its own phase.
        if (document.Phases.Size > 0)
            view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.Set(document.Phases[document.Phases.Size - 1].Id);
        // The filter is found by name only; if no filter is named exactly "Show Complete", the
        // view's filter stays as it is.
        var filter = new FilteredElementCollector(document).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>()
            .FirstOrDefault(f => f.Name == "Show Complete");
        if (filter is not null)
            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.Set(filter.Id);
        // Sections keep their display style; plans and 3D views are switched to Realistic.
        if (view is not ViewSection)
            view.DisplayStyle = DisplayStyle.Realistic;
    }

    /// <summary>One ground 3D per zone, box spanning its area — same treatment as the
    /// pond's 3D.</summary>
    public static View3D Ground3D(
        Document document,
        string name,
        (double MinX, double MinY, double MaxX, double MaxY) area,
        double low,
        double high,
        Transform toInternal)
        => Pond3D(document, name, area, low, high, toInternal);

}
