using Autodesk.Revit.DB;
using Obtalix.Core.Views;

namespace Obtalix.Revit.App.Commands;

/// <summary>The Revit side of the plan legend: applies the legend's parts to the active plan's categories and
/// reports them back.</summary>
/// <remarks>
/// <para>Each part is shown through category overrides in the view, and a chosen part hides the categories it
/// covers. Trees are the exception: their categories are hidden and the real tree families are placed instead,
/// one per tree, by style and family size.</para>
/// <para>Geometry this class once drew carries <see cref="Prefix"/> in its type or line style name, so it can be
/// found again and removed.</para>
/// </remarks>
internal static class PlanLegendPainter
{
    /// <summary>What every piece of geometry this class makes is named, so it can strip exactly its own.</summary>
    public const string Prefix = "PlanLegend ";

    /// <summary>Feet per metre — Revit's internal length unit is the foot.</summary>
    private const double Ft = 3.280839895013123;

    /// <summary>
    /// The trees standing in the plan, read with the document left untouched.
    /// </summary>
    /// <remarks>
    /// The tree categories may be hidden in the view, so they are unhidden inside a transaction that is rolled
    /// back once the trees have been read.
    /// </remarks>
    public static IReadOnlyList<TreeSpot> Standing(Document document, View view)
    {
        // Unhiding the tree categories is a document change, so it needs a transaction; it is
        // rolled back below, so the plan keeps its hidden state.
        using var probe = new Transaction(document, "Plan Legend: ต้นไม้ในแปลน");
        probe.Start();

        // Only categories the view lets be hidden are unhidden and collected, so a tree category
        // that cannot be hidden is left out of the search.
        var shown = Categories(document, view, PlanLegend.TreeCategories).Where(view.CanCategoryBeHidden).ToList();
        foreach (var category in shown)
            view.SetCategoryHidden(category, false);
        // Regenerate so the view-scoped collector below sees the elements that were just unhidden.
        document.Regenerate();

        // The multicategory filter rejects an empty category list, so no hideable tree category
        // means no trees.
        var spots = shown.Count == 0 ? [] : new FilteredElementCollector(document, view.Id)
            .WherePasses(new ElementMulticategoryFilter(shown))
            .WhereElementIsNotElementType()
            .Select(e => Tree(e, view))
            .OfType<TreeSpot>()
            .ToList();

        // The spots have already been read into a list, so rolling back the unhiding does not
        // touch them.
        probe.RollBack();
        return spots;
    }

    /// <summary>The family symbol for each distinct style and family size the trees need.</summary>
    public static IReadOnlyDictionary<(int Style, double Size), FamilySymbol> Families(Document document,
        IEnumerable<(int Style, double SizeM)> trees, PlanTheme theme) =>
        trees.Select(t => (t.Style, Size: PlanLegend.FamilySize(t.SizeM)))
            .Distinct()
            .ToDictionary(t => t, t => PlanLegendTrees.Symbol(document, t.Style, t.Size,
                theme.Tree, theme.TreeDark));

    /// <summary>The family trees already in the view, recognised by their family's name.</summary>
    public static IReadOnlyList<TreeJob> Placed(Document document, View view) =>
        new FilteredElementCollector(document, view.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Select(i => (Instance: i, Tree: i.Symbol is null ? null : PlanLegend.ReadTreeFamily(i.Symbol.FamilyName)))
            .Where(x => x.Tree is not null && x.Instance.Location is LocationPoint)
            .Select(x => new TreeJob(((LocationPoint)x.Instance.Location).Point,
                x.Tree!.Value.Item1, x.Tree.Value.Item2, x.Instance.Id))
            .ToList();

    /// <summary>
    /// Applies the themed parts the user chose and hides what each chosen part covers, removes the strips
    /// earlier versions drew, hides the tree categories and places or retypes the tree families. Returns the
    /// number of trees handled.
    /// </summary>
    public static int Apply(Document document, View view, PlanTheme theme, IReadOnlySet<LegendPart> parts,
        IReadOnlyList<TreeJob> trees, IReadOnlyDictionary<(int Style, double Size), FamilySymbol> families)
    {
        var solid = Solid(document);

        // Every part is visited, not only the chosen ones, so a part dropped since the last run
        // has its overrides cleared and its covered categories shown again.
        foreach (LegendPart part in Enum.GetValues<LegendPart>())
        {
            foreach (var category in Categories(document, view, PlanLegend.Categories(part)))
                view.SetCategoryOverrides(category, parts.Contains(part)
                    ? Override(part, theme.For(part), solid)
                    : new OverrideGraphicSettings());

            // A chosen part hides what it covers; an unchosen one shows it again.
            foreach (var category in Categories(document, view, PlanLegend.Covers(part)).Where(view.CanCategoryBeHidden))
                view.SetCategoryHidden(category, parts.Contains(part));
        }

        // Bar strokes also get per-element overrides on every matching element; passing empty
        // settings when the part is not chosen wipes ones left by an earlier run.
        Marks(document, view, parts.Contains(LegendPart.Annotation)
            ? Override(LegendPart.Annotation, theme.For(LegendPart.Annotation), solid)
            : new OverrideGraphicSettings());

        // Only prefixed regions and detail lines go here; placed tree families are kept so the
        // loop below can retype them in place.
        RemoveFirstRound(document, view);

        // Trees show as the real families, so their own categories stay hidden.
        foreach (var category in Categories(document, view, PlanLegend.TreeCategories).Where(view.CanCategoryBeHidden))
            view.SetCategoryHidden(category, true);
        var trunk = 0;
        foreach (var job in trees)
            if (families.TryGetValue((job.Style, PlanLegend.FamilySize(job.SizeM)), out var symbol))
            {
                // A symbol must be active before an instance can use it, whether placed new or
                // retyped.
                if (!symbol.IsActive) symbol.Activate();
                // A tree that was already placed keeps its element and only changes type; if its
                // element is gone, a new one is placed at the spot.
                if (job.Existing is { } existing && document.GetElement(existing) is FamilyInstance placed)
                {
                    if (placed.GetTypeId() != symbol.Id) placed.ChangeTypeId(symbol.Id);
                }
                else Place(document, view, symbol, job.Centre);
                // Counts both retyped and new trees. A job whose style and size have no family
                // symbol is skipped and not counted.
                trunk++;
            }

        return trunk;
    }

    /// <summary>Places one family symbol at the point in the view, activating it first if needed.</summary>
    public static void Place(Document document, View view, FamilySymbol symbol, XYZ at)
    {
        if (!symbol.IsActive) symbol.Activate();
        // The view-specific overload places the instance in this view only.
        document.Create.NewFamilyInstance(at, symbol, view);
    }

    /// <summary>Restores every legend category's graphics and visibility and removes the legend's own geometry
    /// and trees. Returns how many elements were deleted.</summary>
    public static int Clear(Document document, View view)
    {
        foreach (LegendPart part in Enum.GetValues<LegendPart>())
        {
            foreach (var category in Categories(document, view, PlanLegend.Categories(part)))
                view.SetCategoryOverrides(category, new OverrideGraphicSettings());
            foreach (var category in Categories(document, view, PlanLegend.Covers(part)).Where(view.CanCategoryBeHidden))
                view.SetCategoryHidden(category, false);
        }

        // Empty settings clear the per-element overrides Apply put on bar strokes.
        Marks(document, view, new OverrideGraphicSettings());
        foreach (var category in Categories(document, view, PlanLegend.TreeCategories).Where(view.CanCategoryBeHidden))
            view.SetCategoryHidden(category, false);
        // The count covers prefixed regions and detail lines as well as tree families, not trees
        // alone.
        return RemoveTrees(document, view);
    }

    /// <summary>
    /// The theme the active plan is showing — recognised by the colour its band fill override wears. Null when
    /// no band category carries a coloured fill override.
    /// </summary>
    public static PlanTheme? Applied(Document document, View view, IReadOnlyList<PlanTheme> own)
    {
        foreach (var category in Categories(document, view, PlanLegend.Categories(LegendPart.Walls)))
        {
            var overrides = view.GetCategoryOverrides(category);
            // Categories without a fill pattern or a valid fill colour are skipped; the first band
            // category that has both decides the theme.
            if (overrides.CutForegroundPatternId == ElementId.InvalidElementId || !overrides.CutForegroundPatternColor.IsValid)
                continue;

            var colour = overrides.CutForegroundPatternColor;
            // Matching can still give null when the colour belongs to none of the given themes.
            return PlanTheme.Matching(new Rgb(colour.Red, colour.Green, colour.Blue), own);
        }

        return null;
    }

    /// <summary>The category override that shows one legend part in its theme colour.</summary>
    private static OverrideGraphicSettings Override(LegendPart part, Rgb colour, ElementId solid)
    {
        var paint = Colour(colour);
        var settings = new OverrideGraphicSettings();
        switch (part)
        {
            case LegendPart.Walls:
                // Every fill is flat, and its edges a darker shade of it.
                var edge = Colour(colour.Darker(0.35));
                settings.SetCutForegroundPatternId(solid).SetCutForegroundPatternColor(paint)
                    .SetCutForegroundPatternVisible(true).SetCutLineColor(edge).SetProjectionLineColor(edge);
                break;
            case LegendPart.Ground:
                settings.SetSurfaceForegroundPatternId(solid).SetSurfaceForegroundPatternColor(paint)
                    .SetSurfaceForegroundPatternVisible(true).SetProjectionLineColor(Colour(colour.Darker(0.45)));
                break;
            case LegendPart.Annotation:
                settings.SetProjectionLineColor(paint).SetCutLineColor(paint);
                break;
            default:
                settings.SetSurfaceBackgroundPatternId(solid).SetSurfaceBackgroundPatternColor(paint)
                    .SetSurfaceBackgroundPatternVisible(true);
                break;
        }
        return settings;
    }

    private static void Marks(Document document, View view, OverrideGraphicSettings settings)
    {
        var categories = Categories(document, view, PlanLegend.Categories(LegendPart.Annotation));
        // The multicategory filter rejects an empty list, so there is nothing to override when no
        // bar stroke category is found.
        if (categories.Count == 0) return;

        foreach (var id in new FilteredElementCollector(document, view.Id)
                     .WherePasses(new ElementMulticategoryFilter(categories)).WhereElementIsNotElementType().ToElementIds())
            view.SetElementOverrides(id, settings);
    }

    private static List<ElementId> Categories(Document document, View view, IEnumerable<string> names)
    {
        var found = new List<ElementId>();
        foreach (var name in names)
        {
            // Names that are not BuiltInCategory members are skipped, as are categories the
            // document lacks or the view cannot override.
            if (!Enum.TryParse<BuiltInCategory>(name, out var builtIn)) continue;
            Category? category;
            try { category = Category.GetCategory(document, builtIn); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }
            if (category is not null && view.IsCategoryOverridable(category.Id)) found.Add(category.Id);
        }
        return found;
    }

    /// <summary>A tree element's plan spot: its location point, or else its bounding box's centre, with the box's
    /// width and depth in metres. Null when the element has neither.</summary>
    private static TreeSpot? Tree(Element element, View view)
    {
        // The view's box is tried first, then the model box.
        var box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
        var point = (element.Location as LocationPoint)?.Point ?? (box is null ? null : (box.Min + box.Max) / 2);
        if (point is null) return null;

        // Box sizes are feet turned into metres: a box 16.4 ft wide gives 5 m. With no box, both
        // sizes are null.
        return new TreeSpot(point, PlanLegend.TreeDiameter(
            box is null ? null : (box.Max.X - box.Min.X) / Ft,
            box is null ? null : (box.Max.Y - box.Min.Y) / Ft), 1);
    }

    /// <summary>Removes the prefixed filled regions and detail lines an earlier Apply drew.</summary>
    private static void RemoveFirstRound(Document document, View view)
    {
        var ids = new FilteredElementCollector(document, view.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>()
            .Where(r => document.GetElement(r.GetTypeId())?.Name.StartsWith(Prefix, StringComparison.Ordinal) is true)
            .Select(r => r.Id)
            .Concat(new FilteredElementCollector(document, view.Id).OfClass(typeof(CurveElement)).Cast<CurveElement>()
                .Where(c => c is DetailCurve && c.LineStyle?.Name.StartsWith(Prefix, StringComparison.Ordinal) is true)
                .Select(c => c.Id)).ToList();
        // Delete is only called when there is something to remove.
        if (ids.Count > 0) document.Delete(ids);
    }

    private static int RemoveTrees(Document document, View view)
    {
        var ids = new FilteredElementCollector(document, view.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>()
            .Where(r => document.GetElement(r.GetTypeId())?.Name.StartsWith(Prefix, StringComparison.Ordinal) is true)
            .Select(r => r.Id)
            .Concat(new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(CurveElement)).Cast<CurveElement>()
                .Where(c => c is DetailCurve && c.LineStyle?.Name.StartsWith(Prefix, StringComparison.Ordinal) == true)
                .Select(c => c.Id))
            .Concat(new FilteredElementCollector(document, view.Id).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(i => i.Symbol?.FamilyName.StartsWith(Prefix, StringComparison.Ordinal) == true)
                .Select(i => i.Id))
            .ToList();
        if (ids.Count > 0) document.Delete(ids);
        return ids.Count;
    }

    private static ElementId Solid(Document document)
    {
        var solid = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().First(f => f.GetFillPattern().IsSolidFill);
        return solid.Id;
    }

    /// <summary>
    /// Each channel is cast to a byte, so the values are expected to be within 0 to 255.
    /// </summary>
    private static Color Colour(Rgb rgb) => new((byte)rgb.R, (byte)rgb.G, (byte)rgb.B);
}
