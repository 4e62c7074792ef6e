using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.Views;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The cut-region fill, written to a view as category overrides.
/// </summary>
internal static class CutFillPainter
{
    /// <summary>
    /// The categories the theme covers: the cuttable model categories the view can
    /// override, minus the ones CutFill leaves out.
    /// </summary>
    public static IReadOnlyList<Category> Categories(Document document, View view) =>
        document.Settings.Categories.Cast<Category>()
            .Where(c => c.CategoryType == CategoryType.Model && c.IsCuttable
                     && CutFill.Fills(c.BuiltInCategory.ToString())
                     && view.IsCategoryOverridable(c.Id))
            .ToList();

    /// <summary>
    /// The view's template when it controls V/G Overrides Model; any value written to
    /// the view is then given back by the template.
    /// </summary>
    public static View? Template(Document document, View view)
    {
        // A view with no template, or whose template id no longer resolves to a view, has nothing
        // overriding it.
        if (view.ViewTemplateId == ElementId.InvalidElementId) return null;
        if (document.GetElement(view.ViewTemplateId) is not View template) return null;
        var controlled = template.GetNonControlledTemplateParameterIds();
        // The template controls V/G Overrides Model unless that parameter is listed as not
        // controlled.
        return controlled.Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_MODEL))
            ? null : template;
    }

    public static int Apply(Document document, View view, CutTheme theme)
    {
        var solid = Solid(document);
        var fill = Colour(theme.Fill);
        var line = Colour(theme.Line);
        int done = 0;
        foreach (var category in Categories(document, view))
        {
            var before = view.GetCategoryOverrides(category.Id);
            // Starts from the current overrides so projection, halftone and other settings are
            // kept; only the cut fill and cut line change.
            var settings = new OverrideGraphicSettings(before);
            settings.SetCutForegroundPatternId(solid);
            settings.SetCutForegroundPatternColor(fill);
            settings.SetCutForegroundPatternVisible(true);
            settings.SetCutLineColor(line);
            view.SetCategoryOverrides(category.Id, settings);

            // A fill that did not stick is put back, so the count only holds the
            // categories that took it.
            if (view.GetCategoryOverrides(category.Id).CutForegroundPatternId != solid)
                view.SetCategoryOverrides(category.Id, before);
            else
                done++;
        }
        return done;
    }

    /// <summary>
    /// Which theme is in the view, read from its own categories — the panel survives a
    /// restart and is also useful when the click was made on another view opened at the same
    /// time, where a label written from memory would lie.
    /// </summary>
    public static CutTheme? Applied(Document document, View view, IReadOnlyList<CutTheme> own)
    {
        var solid = Solid(document);
        // Walls are read first.
        var walls = new ElementId(BuiltInCategory.OST_Walls);
        // Returns the first category whose colours match a known theme, so with mixed fills walls
        // decide the label.
        foreach (var category in Categories(document, view).OrderBy(c => c.Id == walls ? 0 : 1))
            if (Ours(view.GetCategoryOverrides(category.Id), solid, own) is { } theme)
                return theme;
        return null;
    }

    /// <summary>
    /// How many categories carry one of the known themes in this view.
    /// </summary>
    public static int Filled(Document document, View view, IReadOnlyList<CutTheme> own)
    {
        var solid = Solid(document);
        return Categories(document, view).Count(c =>
            Ours(view.GetCategoryOverrides(c.Id), solid, own) != null);
    }

    public static int Clear(Document document, View view)
    {
        var solid = Solid(document);
        int cleared = 0;
        foreach (var category in Categories(document, view))
        {
            var before = view.GetCategoryOverrides(category.Id);

            // Only a category that carries the whole solid-fill theme is touched; every
            // other category stays exactly as it was.
            if (before.CutForegroundPatternId != solid) continue;
            // A solid cut fill without both colours set is not treated as a theme and is left
            // alone.
            if (!before.CutForegroundPatternColor.IsValid || !before.CutLineColor.IsValid) continue;

            var settings = new OverrideGraphicSettings(before);
            // Invalid id and invalid colours return these settings to no override, leaving the
            // rest as they were.
            settings.SetCutForegroundPatternId(ElementId.InvalidElementId);
            settings.SetCutForegroundPatternColor(Color.InvalidColorValue);
            settings.SetCutLineColor(Color.InvalidColorValue);

            view.SetCategoryOverrides(category.Id, settings);
            cleared++;
        }
        return cleared;
    }

    /// <summary>
    /// A category counts as ours only with the solid pattern and both colours valid; the theme
    /// match is then by RGB.
    /// </summary>
    private static CutTheme? Ours(OverrideGraphicSettings o, ElementId solid, IReadOnlyList<CutTheme> own) =>
        o.CutForegroundPatternId == solid && o.CutForegroundPatternColor is { IsValid: true } fill
            && o.CutLineColor is { IsValid: true } line
            ? CutTheme.Matching(new(fill.Red, fill.Green, fill.Blue), new(line.Red, line.Green, line.Blue), own)
            : null;

    /// <summary>
    /// The first drafting solid fill in the document. Without one, painting and reading both throw
    /// instead of writing a different pattern.
    /// </summary>
    private static ElementId Solid(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(p => p.GetFillPattern() is { IsSolidFill: true, Target: FillPatternTarget.Drafting })
                ?.Id
        ?? throw new System.InvalidOperationException("ไม่พบลาย Solid fill ในไฟล์");

    /// <summary>
    /// The byte casts keep only the low 8 bits, so components must already lie in 0 to 255.
    /// </summary>
    private static Color Colour(Rgb c) => new((byte)c.R, (byte)c.G, (byte)c.B);
}
