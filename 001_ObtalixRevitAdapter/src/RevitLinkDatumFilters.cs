using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.GridLevels;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Host-view visibility of the links' grids and levels, through two Parameter Filters:
/// <para>- <c>LORRIVAN_LinkGrids</c>: category <c>OST_Grids</c>;</para>
/// <para>- <c>LORRIVAN_LinkLevels</c>: category <c>OST_Levels</c>.</para>
/// <para>
/// Both filters catch every datum that lacks <c>LORRIVAN_HostDatum</c>, the shared parameter
/// bound to this file's own grids and levels, so only the links' datums are hidden.
/// </para>
/// <para>
/// A view reports the name of its template when that template controls the view's
/// filters, since a filter added to the view itself would then have no effect.
/// </para>
/// </summary>
public static class RevitLinkDatumFilters
{
    /// <summary>Unicode-escaped: keeps the shipped dll ASCII whatever encoding builds it on the consumers' machines.</summary>
    public const string ParameterName = "LORRIVAN_HostDatum(\u0e01\u0e23\u0e34\u0e14\u0e23\u0e30\u0e14\u0e31\u0e1a\u0e02\u0e2d\u0e07\u0e44\u0e1f\u0e25\u0e4c\u0e19\u0e35\u0e49)";
    public const string GridFilterName = "LORRIVAN_LinkGrids(\u0e01\u0e23\u0e34\u0e14\u0e02\u0e2d\u0e07\u0e25\u0e34\u0e07\u0e01\u0e4c)";
    public const string LevelFilterName = "LORRIVAN_LinkLevels(\u0e23\u0e30\u0e14\u0e31\u0e1a\u0e02\u0e2d\u0e07\u0e25\u0e34\u0e07\u0e01\u0e4c)";

    private static readonly Guid ParameterGuid = new("6c1f0b9e-4a37-4c55-9d1e-2b8f3e7a5d10");

    /// <summary>The file's links, by their TYPE name.</summary>
    public static IReadOnlyList<string> LinkNames(Document document)
        => RevitLinkDatums.Links(document).Select(link => link.Name).ToList();

    /// <summary>The file's placed views, each LABELLED for what it is — a floor plan, a section.</summary>
    public static IReadOnlyList<DatumView> Views(Document document)
    {
        // A null id means the filter was never created, so every view reports nothing hidden.
        ElementId? gridFilter = FindFilter(document, GridFilterName);
        ElementId? levelFilter = FindFilter(document, LevelFilterName);
        List<DatumView> views = [];
        // Templates, views without graphic overrides and dependent views are skipped,
        // as is every view type other than plans, elevations and sections.
        foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
        {
            // A dependent view has a primary view id, and its filters follow that primary view.
            if (view.IsTemplate || !view.AreGraphicsOverridesAllowed() || view.GetPrimaryViewId() != ElementId.InvalidElementId)
                continue;
            (string kind, DatumViewKind kindTag) = view.ViewType switch
            {
                ViewType.FloorPlan => ("Floor Plan", DatumViewKind.Plan),
                ViewType.EngineeringPlan => ("Structural Plan", DatumViewKind.Plan),
                ViewType.CeilingPlan => ("Ceiling Plan", DatumViewKind.Plan),
                ViewType.AreaPlan => ("Area Plan", DatumViewKind.Plan),
                ViewType.Elevation => ("Elevation", DatumViewKind.Cut),
                ViewType.Section => ("Section", DatumViewKind.Cut),
                _ => ("", DatumViewKind.Plan),
            };
            // The empty kind comes only from the default arm, so every other view type is dropped
            // here.
            if (kind.Length == 0)
                continue;
            // The kind travels as its own value, never inside a label to parse back apart.
            views.Add(new DatumView(view.UniqueId, view.Name, kind, kindTag, TemplateName(document, view),
                Hidden(view, gridFilter), Hidden(view, levelFilter)));
        }
        // The list follows the collector's order, and nothing here sorts it.
        return views;
    }

    /// <summary>Applies the changes; returns how many views were handled.</summary>
    public static int Apply(Document document, IReadOnlyList<DatumViewChange> changes)
    {
        // With no changes the parameter and filters are neither bound nor created, so the document
        // is left untouched.
        if (changes.Count == 0)
            return 0;
        // The parameter has to be bound first: the filters' rule tests whether it applies, and
        // before the binding no datum carries it.
        EnsureParameter(document);
        // Both filters are rebuilt on every call, so a filter renamed or edited by hand is put
        // back to the same rule and category.
        ElementId gridFilter = EnsureFilter(document, GridFilterName, BuiltInCategory.OST_Grids);
        ElementId levelFilter = EnsureFilter(document, LevelFilterName, BuiltInCategory.OST_Levels);
        int applied = 0;
        foreach (DatumViewChange change in changes)
        {
            // A view deleted since it was listed is skipped and not counted.
            if (document.GetElement(change.ViewId) is not View view)
                continue;
            Set(view, gridFilter, change.HideGrids);
            Set(view, levelFilter, change.HideLevels);
            applied++;
        }
        return applied;
    }

    private static void Set(View view, ElementId filter, bool? hide)
    {
        // Null leaves that filter on the view as it stands; only true or false changes anything.
        if (hide is not { } on)
            return;
        // AddFilter would fail on a filter that is already applied, so membership is checked
        // first.
        bool added = view.GetFilters().Contains(filter);
        if (on)
        {
            if (!added)
                view.AddFilter(filter);
            // Visibility is set even when the filter was already present, so a filter that had
            // been made visible hides again.
            view.SetFilterVisibility(filter, false);
            return;
        }
        // Showing removes the filter outright and does not keep it as a visible override.
        if (added)
            view.RemoveFilter(filter);
    }

    /// <summary>
    /// A filter counts only when it is applied AND hides.
    /// </summary>
    private static bool Hidden(View view, ElementId? filter)
        => filter is not null && view.GetFilters().Contains(filter) && !view.GetFilterVisibility(filter);

    private static string? TemplateName(Document document, View view)
    {
        if (view.ViewTemplateId == ElementId.InvalidElementId || document.GetElement(view.ViewTemplateId) is not View template)
            return null;
        // When the template lists the filters parameter as non-controlled, the view keeps its own
        // filters and no template name is reported.
        ElementId masterId = new(BuiltInParameter.VIS_GRAPHICS_FILTERS);
        return template.GetNonControlledTemplateParameterIds().Contains(masterId) ? null : template.Name;
    }

    /// <summary>By NAME.</summary>
    private static ElementId? FindFilter(Document document, string name)
        => new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement))
            .FirstOrDefault(filter => filter.Name == name)?.Id;

    private static ElementId EnsureFilter(Document document, string name, BuiltInCategory category)
    {
        // Inverse rule: applies to any element that lacks the shared parameter — the links' datums, never this file's own.
        ElementParameterFilter rule = new(new FilterInverseRule(new SharedParameterApplicableRule(ParameterName)));
        List<ElementId> categories = [new ElementId(category)];
        // Reuse goes by name, so a user filter with the same name has its categories and rule
        // overwritten.
        if (FindFilter(document, name) is ElementId existingId && document.GetElement(existingId) is ParameterFilterElement existing)
        {
            existing.SetCategories(categories);
            existing.SetElementFilter(rule);
            return existingId;
        }
        return ParameterFilterElement.Create(document, name, categories, rule).Id;
    }

    /// <summary>Binds LORRIVAN_HostDatum to the two datum categories.</summary>
    private static void EnsureParameter(Document document)
    {
        Autodesk.Revit.ApplicationServices.Application application = document.Application;
        CategorySet categories = application.Create.NewCategorySet();
        categories.Insert(Category.GetCategory(document, BuiltInCategory.OST_Grids));
        categories.Insert(Category.GetCategory(document, BuiltInCategory.OST_Levels));
        DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
            if (iterator.Key?.Name != ParameterName || iterator.Current is not ElementBinding current)
                continue;
            // The set holds just grids and levels, so First and Last are those two categories.
            if (current.Categories.Contains(categories.Cast<Category>().First()) && current.Categories.Contains(categories.Cast<Category>().Last()))
                return;
            // Bound to fewer categories: widen the existing binding.
            document.ParameterBindings.ReInsert(iterator.Key, application.Create.NewInstanceBinding(categories), GroupTypeId.Data);
            return;
        }
        // Bind: the parameter is created inside a holding shared-parameter file
        // first — ExternalDefinition has no standalone constructor.
        // A unique temp file, and the app's own filename put back afterwards.
        string? previousFilename = application.SharedParametersFilename;
        // A fresh name per call avoids clashing with another file; the empty file is a valid
        // starting point for a shared parameter file.
        string holdingFile = Path.Combine(Path.GetTempPath(), $"obtalix-host-datum-{Guid.NewGuid():N}.txt");
        File.WriteAllText(holdingFile, "");
        try
        {
            application.SharedParametersFilename = holdingFile;
            // The fixed GUID makes every file bind the same shared parameter, so the filter rule
            // matches it across documents.
            Definition definition = application.OpenSharedParameterFile().Groups.Create("OBTALIX")
                .Definitions.Create(new ExternalDefinitionCreationOptions(ParameterName, SpecTypeId.Boolean.YesNo)
                {
                    GUID = ParameterGuid,
                    Visible = false,
                    Description = "OBTALIX Hide Grid&Level Link: marks this file's grids and levels so the links' can be filtered",
                });
            document.ParameterBindings.Insert(definition, application.Create.NewInstanceBinding(categories), GroupTypeId.Data);
        }
        finally
        {
            // Restored even when creation throws; a null original is written back as empty.
            application.SharedParametersFilename = previousFilename ?? "";
            // Only IOException is caught, so other failures still propagate.
            try { File.Delete(holdingFile); } catch (IOException) { /* a leftover temp file is inert */ }
        }
    }
}
