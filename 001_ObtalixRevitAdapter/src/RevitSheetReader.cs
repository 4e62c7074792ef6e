using Obtalix.Core.Sheets;
using RevitView = Autodesk.Revit.DB.View;
using RevitViewType = Autodesk.Revit.DB.ViewType;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Reads the views and sheets of a document for the sheet set up: the views that may be placed on a
/// sheet, the title block families that can be loaded, and the sheet numbers already taken.
/// </summary>
public sealed class RevitSheetReader
{
    private readonly Autodesk.Revit.DB.Document _document;

    public RevitSheetReader(Autodesk.Revit.DB.Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    /// <summary>
    /// Every view of the document that can be placed on a sheet, each with the folder path the
    /// browser shows it under. The paper size is measured separately, once the user has chosen what
    /// to place, so the measuring stays off this method.
    /// </summary>
    public IReadOnlyList<ViewCandidate> Views()
    {
        var timing = new ReaderTiming();
        // Collected once up front as a lookup by view id; asking per view would scan every
        // viewport again for each candidate.
        var onSheets = timing.Measure("views on sheets", ViewsAlreadyOnSheets);
        var browser = timing.Measure("browser organisation",
            () => BrowserOrganization.GetCurrentBrowserOrganizationForViews(_document));
        var views = timing.Measure("collect views",
            () => new FilteredElementCollector(_document).OfClass(typeof(RevitView))
                .Cast<RevitView>().Where(CanGoOnASheet).ToList());

        var candidates = new List<ViewCandidate>();
        foreach (var view in views)
        {
            // Views are matched later by global id only, so one that cannot be given an id is
            // dropped rather than kept unreachable.
            var globalId = timing.Measure("global ids", () => TryGlobalId(view));
            if (globalId is null)
                continue; // cannot be referenced later

            var folders = timing.Measure("browser folders", () => FolderPath(browser, view));
            // A view not on any sheet leaves sheetNumber null, which marks the candidate as free
            // to place.
            onSheets.TryGetValue(view.Id, out var sheetNumber);
            candidates.Add(new ViewCandidate(
                globalId,
                view.Name,
                sheetNumber,
                KindOf(view.ViewType),
                view.Scale,
                PaperWidth: 0,
                PaperHeight: 0,
                Folders: folders.Items,
                BrowserGroup: (int)view.ViewType,
                BrowserFilteredByType: folders.Filtered));
        }
        timing.Done("sheet views");
        return candidates;
    }

    /// <summary>Copies of the chosen views with the size of their page.</summary>
    public IReadOnlyList<ViewCandidate> WithPaperSize(IReadOnlyList<ViewCandidate> chosen)
    {
        var timing = new ReaderTiming();
        var wanted = chosen.Select(view => view.GlobalId).ToHashSet();
        var byGlobalId = timing.Measure("find views", () => new FilteredElementCollector(_document)
            .OfClass(typeof(RevitView))
            .Cast<RevitView>()
            .Where(CanGoOnASheet)
            .Select(view => (view, globalId: TryGlobalId(view)))
            .Where(item => item.globalId is not null && wanted.Contains(item.globalId!))
            .ToDictionary(item => item.globalId!, item => item.view));

        var measured = chosen.Select(candidate =>
        {
            // A chosen view that is gone from the document, or no longer placeable, comes back
            // unchanged with its zero paper size.
            if (!byGlobalId.TryGetValue(candidate.GlobalId, out var view))
                return candidate;
            var paper = timing.Measure("paper size (view outline)", () => PaperSize(view));
            return candidate with { PaperWidth = paper.width, PaperHeight = paper.height };
        }).ToList();
        timing.Done("paper sizes");
        return measured;
    }

    /// <summary>The title block family types that can be loaded onto a sheet.</summary>
    public IReadOnlyList<TitleblockChoice> Titleblocks() =>
        new FilteredElementCollector(_document)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType()
            .Cast<FamilySymbol>()
            .Select(symbol => new
            {
                GlobalId = TryGlobalId(symbol),
                Name = symbol.FamilyName + " : " + symbol.Name,
                Size = SheetSize(symbol),
            })
            .Where(choice => choice.GlobalId is not null)
            .OrderBy(choice => choice.Name, StringComparer.CurrentCulture)
            .Select(choice => new TitleblockChoice(
                choice.GlobalId!, choice.Name, choice.Size.width, choice.Size.height))
            .ToList();

    private static ViewKind KindOf(RevitViewType type) => type switch
    {
        RevitViewType.FloorPlan => ViewKind.FloorPlan,
        RevitViewType.CeilingPlan => ViewKind.CeilingPlan,
        RevitViewType.Elevation => ViewKind.Elevation,
        RevitViewType.AreaPlan => ViewKind.AreaPlan,
        RevitViewType.EngineeringPlan => ViewKind.StructuralPlan,
        RevitViewType.Section => ViewKind.Section,
        RevitViewType.Detail => ViewKind.Detail,
        RevitViewType.DraftingView => ViewKind.Drafting,
        RevitViewType.ThreeD or RevitViewType.Walkthrough or RevitViewType.Rendering => ViewKind.ThreeD,
        RevitViewType.Legend => ViewKind.Legend,
        _ => ViewKind.Other,
    };

    /// <summary>The folder path a view is shown under in the project browser.</summary>
    /// <remarks>
    /// The non-empty folder names the organisation lists for the view, with every <c>"???"</c>
    /// entry left out. The flag is false when the first listed folder is <c>"???"</c>.
    /// </remarks>
    private static (IReadOnlyList<string> Items, bool Filtered) FolderPath(
        BrowserOrganization browser,
        RevitView view)
    {
        try
        {
            var listed = new List<string>();
            foreach (var item in browser.GetFolderItems(view.Id))
            {
                if (item.Name?.Trim() is { Length: > 0 } name)
                    listed.Add(name);
            }
            // "???" at the head of the list is how the organisation marks a view its filter leaves
            // out, so its position, not just its presence, sets the flag.
            var filtered = listed.Count > 0 && listed[0] == "???";
            // Placeholder entries are dropped from the path, so a view under a filtered
            // organisation still gets the real folder names that follow.
            return (listed.Where(name => name != "???").ToList(), !filtered);
        }
        catch (Exception)
        {
            // Any failure yields an empty path that is still treated as unfiltered, so one
            // unreadable view does not abort the whole listing.
            return ([], true);
        }
    }

    /// <summary>A view's paper size: the extent of its outline on the sheet, in feet.</summary>
    private static (double width, double height) PaperSize(RevitView view)
    {
        try
        {
            var outline = view.Outline;
            // Outline is in sheet coordinates, so U and V spans give the page extent; for example
            // U from 0.1 to 0.9 gives a width of 0.8 feet.
            return (outline.Max.U - outline.Min.U, outline.Max.V - outline.Min.V);
        }
        catch (Exception)
        {
            // A view whose outline cannot be read reports zero, which callers must treat as an
            // unknown size.
            return (0, 0);
        }
    }

    /// <summary>A title block family type's sheet size, in feet.</summary>
    /// <remarks>
    /// Read from the type's sheet width and height. When those are missing, the extent of the first
    /// placed instance of the type that has a bounding box in its owner view is used; otherwise the
    /// size is zero.
    /// </remarks>
    private (double width, double height) SheetSize(FamilySymbol symbol)
    {
        var width = symbol.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
        var height = symbol.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
        // Both sides must be positive; a type with only one dimension set falls through to
        // measuring a placed instance.
        if (width > 0 && height > 0)
            return (width, height);

        var instances = new FilteredElementCollector(_document).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>();
        foreach (var instance in instances)
        {
            // Only instances of this exact type count; the first one with a bounding box in its
            // owner view wins.
            if (instance.GetTypeId() != symbol.Id)
                continue;
            // A bounding box is asked for in the owner view, so instances whose owner is not a
            // view are skipped.
            if (_document.GetElement(instance.OwnerViewId) is not RevitView host)
                continue;
            var box = instance.get_BoundingBox(host);
            if (box is not null)
                return (box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
        }

        return (0, 0);
    }

    /// <summary>The numbers already in use, so a generated sheet cannot collide with one.</summary>
    public IReadOnlyList<string> SheetNumbers() =>
        new FilteredElementCollector(_document)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Select(sheet => sheet.SheetNumber)
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .ToList();

    /// <summary>Each view already placed on a sheet, keyed by the view.</summary>
    private Dictionary<ElementId, string> ViewsAlreadyOnSheets()
    {
        var onSheets = new Dictionary<ElementId, string>();
        foreach (var viewport in new FilteredElementCollector(_document)
                     .OfClass(typeof(Viewport))
                     .Cast<Viewport>())
        {
            if (_document.GetElement(viewport.SheetId) is not ViewSheet sheet)
                continue;
            // If a view has several viewports, the last one enumerated decides which sheet number
            // is recorded.
            onSheets[viewport.ViewId] = sheet.SheetNumber;
        }
        return onSheets;
    }

    /// <summary>Whether a view belongs among the views that can be placed on a sheet.</summary>
    /// <remarks>
    /// Sheets and view templates are excluded, and so are undefined views, schedules, browsers and
    /// internal views. Every other kind of view is kept.
    /// </remarks>
    private static bool CanGoOnASheet(RevitView view)
    {
        // Checked before the type switch because templates share view types with placeable views.
        if (view is ViewSheet || view.IsTemplate)
            return false;

        return view.ViewType switch
        {
            RevitViewType.Undefined or
            RevitViewType.Schedule or
            RevitViewType.DrawingSheet or
            RevitViewType.ProjectBrowser or
            RevitViewType.SystemBrowser or
            RevitViewType.ColumnSchedule or
            RevitViewType.PanelSchedule or
            RevitViewType.Internal => false,
            _ => true,
        };
    }

    private string? TryGlobalId(Element element)
    {
        try
        {
            return GlobalIds.Of(_document, element);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
