/*
 * Builds a cleanup model of a Revit document by reading its sheets, views, view templates and view
 * filters. For each view it records whether the view is placed on a sheet, which views it
 * references, and what would be deleted along with it. A trial purge can then delete the planner's
 * approved views inside a transaction that is always rolled back, to list the elements that would
 * become purgeable. Progress is reported in fixed percentage bands, 0–5, 5–10 and 10–65 while
 * reading views and 65–100 during the trial purge.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Cleanup;

namespace Obtalix.Revit.Adapter;

public static class RevitCleanupReader
{
    /// <summary>
    /// Deleting one round's unused elements can leave further elements unused, so the trial purge
    /// repeats up to five times and stops early when a round finds nothing new.
    /// </summary>
    private const int PurgeRounds = 5;

    /// <summary>
    /// Gathers each view's facts into CleanupView records, then optionally runs a trial purge. The
    /// planner is given the model before the purge and link checks are appended, and the Purge and
    /// Checks values are filled in last.
    /// </summary>
    public static CleanupModel Read(
        Document document,
        IReadOnlyCollection<ElementId> openViews,
        IReadOnlySet<string> kept,
        CleanupProgress? progress = null,
        bool trialPurge = true)
    {
        // A null progress is replaced by the None instance, so the later Stage and Step calls need
        // no null checks.
        progress ??= CleanupProgress.None;
        progress.Stage(0, 5, "อ่านชีตและวิว");
        var checks = new List<CleanupCheck>();

        var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().Where(s => !s.IsTemplate).ToList();
        // A view counts as on a sheet if any sheet places it, or if a schedule instance shows it;
        // title-block revision schedule instances are skipped.
        var onSheet = new HashSet<ElementId>();
        foreach (var sheet in sheets)
        {
            onSheet.UnionWith(sheet.GetAllPlacedViews());
        }

        foreach (ScheduleSheetInstance instance in new FilteredElementCollector(document)
                     .OfClass(typeof(ScheduleSheetInstance)))
        {
            if (!instance.IsTitleblockRevisionSchedule)
            {
                onSheet.Add(instance.ScheduleId);
            }
        }

        var all = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().ToList();
        // Only views whose type Kind maps to a group are kept. Sheets and other unmapped view
        // types yield null, and revision schedules are excluded so they are never offered.
        var views = all.Where(view => !view.IsTemplate && Kind(view).HasValue && !IsRevisionSchedule(view)).ToList();
        var templates = all.Where(view => view.IsTemplate).ToList();
        var filters = new FilteredElementCollector(document).OfClass(typeof(FilterElement)).ToElements();
        // These ids are the elements the model itself tracks, so a view's cascade lists only
        // views, templates and filters that the model already knows about.
        var modelIds = views.Select(v => v.Id)
            .Concat(templates.Select(t => t.Id))
            .Concat(filters.Select(f => f.Id))
            .ToHashSet();
        // Templates assigned as a default to any view family type are flagged IsDefault; an
        // invalid id means that type has no default.
        var defaults = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().Select(type => type.DefaultTemplateId)
            .Where(id => id != ElementId.InvalidElementId)
            .ToHashSet();
        // If the document has no starting-view settings, this falls back to the invalid id, which
        // no real view matches in KeepReason.
        ElementId starting = StartingViewSettings.GetStartingViewSettings(document)?.ViewId
            ?? ElementId.InvalidElementId;
        var open = openViews.ToHashSet();

        // viewerOfView maps each viewer (marker) element to the view it belongs to.
        // calloutsByParent lists the callout views of each parent view, because a parent's cascade
        // must include them.
        var viewerOfView = new Dictionary<ElementId, ElementId>();
        var calloutsByParent = new Dictionary<ElementId, List<ElementId>>();
        List<View> markerViews = views.Where(HasMarker).ToList();
        progress.Stage(5, 10, "หา marker ของวิว");
        for (int index = 0; index < markerViews.Count; index++)
        {
            View view = markerViews[index];
            progress.Step(index + 1, markerViews.Count);
            // If reading dependents throws, an empty list is used, so one unreadable view does not
            // stop the scan. A viewer seen twice keeps the last view assigned.
            foreach (ElementId viewer in Safe(() => view.GetDependentElements(
                         new ElementCategoryFilter(BuiltInCategory.OST_Viewers)), new List<ElementId>()))
            {
                viewerOfView[viewer] = view.Id;
            }

            if (view.IsCallout)
            {
                ElementId parent = Safe(view.GetCalloutParentId, ElementId.InvalidElementId);
                if (parent != null && parent != ElementId.InvalidElementId)
                {
                    if (!calloutsByParent.TryGetValue(parent, out var list))
                    {
                        calloutsByParent[parent] = list = [];
                    }

                    list.Add(view.Id);
                }
            }
        }

        // Counts views whose markers could not be read; the marker check reports this count as a
        // warning, because views referenced only from those views stay unprotected.
        int markerUnreadable = 0;
        // Matches elements that are not element types and have no owner view, i.e. model instances
        // rather than view-specific annotations.
        var modelFilter = new LogicalAndFilter(
            new ElementIsElementTypeFilter(true),
            new ElementOwnerViewFilter(ElementId.InvalidElementId));

        var cleanupViews = new List<CleanupView>();
        progress.Stage(10, 65, "ตรวจความสัมพันธ์ของวิว");
        for (int index = 0; index < views.Count; index++)
        {
            View view = views[index];
            progress.Step(index + 1, views.Count);
            CleanupGroup group = Kind(view)!.Value;
            // GetDependentElements with a null filter returns all dependents, and the view's own
            // id is removed from them. CascadeCount below counts the whole list, while CascadeIds
            // keeps only the tracked ids.
            var dependents = Safe(() => view.GetDependentElements(null), new List<ElementId>())
                .Where(id => id != view.Id).ToList();
            var cascade = dependents.Where(modelIds.Contains).Concat(
                    calloutsByParent.GetValueOrDefault(view.Id) ?? [])
                .Distinct().Select(Text).ToList();
            // Flags a view whose deletion would take a model-category instance with it; dependents
            // that are views, or whose ids no longer resolve, are ignored.
            bool cascadeHitsModel = Safe(() => view.GetDependentElements(modelFilter), new List<ElementId>())
                .Select(document.GetElement)
                .Any(e => e is not null and not View && e.Category?.CategoryType == CategoryType.Model);

            var referenced = new List<string>();
            if (ShowsMarkers(view))
            {
                // Referenced is a lazy iterator, so its exceptions surface while AddRange
                // enumerates it, inside this try.
                try
                {
                    referenced.AddRange(Referenced(document, view, viewerOfView));
                }
                catch (Exception)
                {
                    markerUnreadable++;
                }
            }

            cleanupViews.Add(new CleanupView(Text(view.Id), view.Name, TypeName(view), group)
            {
                OnSheet = onSheet.Contains(view.Id),
                PrimaryId = Valid(view.GetPrimaryViewId()),
                TemplateId = Valid(view.ViewTemplateId),
                FilterIds = Filters(view),
                ReferencedViewIds = referenced,
                HasMarker = HasMarker(view),
                IsOpen = open.Contains(view.Id),
                OwnedBy = OwnedBy(document, view.Id),
                KeepReason = KeepReason(document, view, starting),
                CascadeIds = cascade,
                CascadeCount = dependents.Count,
                CascadeHitsModel = cascadeHitsModel
            });
        }

        var cleanupTemplates = templates.Select(t => new CleanupTemplate(Text(t.Id), t.Name)
        {
            FilterIds = Filters(t),
            IsDefault = defaults.Contains(t.Id),
            OwnedBy = OwnedBy(document, t.Id)
        }).ToList();
        var cleanupFilters = filters.Select(f => new CleanupFilter(Text(f.Id), f.Name)
        {
            OwnedBy = OwnedBy(document, f.Id)
        }).ToList();

        checks.Add(new CleanupCheck("วิว", cleanupViews.Count(v => v.Group == CleanupGroup.View), null));
        checks.Add(new CleanupCheck("ตาราง / Legend", cleanupViews.Count(v => v.Group == CleanupGroup.ScheduleLegend), null));
        checks.Add(new CleanupCheck("View Templates", cleanupTemplates.Count, null));
        checks.Add(new CleanupCheck("Filters", cleanupFilters.Count, null));
        checks.Add(new CleanupCheck("marker / อ้างอิงในวิว", viewerOfView.Count,
            markerUnreadable == 0 ? null : $"อ่านไม่ได้ {markerUnreadable} วิว — วิวที่อาจถูกอ้างอิงจากวิวเหล่านั้นยังไม่ถูกปกป้อง"));

        var model = new CleanupModel(sheets.Count, cleanupViews, cleanupTemplates, cleanupFilters, [], checks);

        IReadOnlyList<CleanupPurge> found = [];
        // The trial purge runs only when the document has at least one sheet and the caller has
        // not turned it off.
        if (sheets.Count > 0 & trialPurge)
        {
            try
            {
                // Element ids are stored as text in the model, so the approved items' ids are
                // parsed back with Id before deletion.
                var offeredIds = CleanupPlanner.Plan(model, kept).Approved.Select(item => Id(item.Id)).ToList();
                found = TrialPurge(document, offeredIds, progress);
                checks.Add(new CleanupCheck("Purge หลังลบวิว", found.Count, null));
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
                // A failure becomes a check with a zero count and the message. Cancellation is not
                // caught, so it still reaches the caller.
                checks.Add(new CleanupCheck("Purge หลังลบวิว", 0, "ตรวจไม่สำเร็จ — " + exc.Message));
            }
        }

        // Revit and CAD link types are counted only for the report; Unused also keeps them out of
        // the purge list.
        checks.Add(new CleanupCheck("ลิงก์ RVT / CAD — ไม่แตะ",
            new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)).GetElementCount()
            + new FilteredElementCollector(document).OfClass(typeof(CADLinkType)).GetElementCount(), null));

        progress.Stage(100, 100, "วิเคราะห์เสร็จ");
        return model with { Purge = found, Checks = checks };
    }

    /// <summary>
    /// Deletes the offered views, then repeatedly collects and deletes unused elements, keying
    /// results by id so each element is reported once. The transaction is started here and rolled
    /// back in finally, so the document is left as it was even on exceptions or cancellation.
    /// </summary>
    private static IReadOnlyList<CleanupPurge> TrialPurge(
        Document document, IReadOnlyList<ElementId> offered, CleanupProgress progress)
    {
        var found = new Dictionary<ElementId, CleanupPurge>();
        using var transaction = new Transaction(document, "ตรวจ Purge (ย้อนคืน)");
        RevitCleanup.Quiet(transaction);
        transaction.Start();
        try
        {
            progress.Stage(65, 85, "ลองลบ (ย้อนคืนภายหลัง)");
            RevitCleanup.DeleteEach(document, offered, null, progress.Step);
            for (int round = 0; round < PurgeRounds; round++)
            {
                // The first round reports across 85–97 and later rounds across 97–100, so the bar
                // never goes backwards.
                progress.Stage(round == 0 ? 85 : 97, round == 0 ? 97 : 100, "หา Purge");
                // Ids already recorded are skipped, so a round with no new candidates ends the
                // loop before PurgeRounds is reached.
                var candidates = Unused(document).Where(id => !found.ContainsKey(id)).ToList();
                if (candidates.Count == 0)
                {
                    break;
                }

                foreach (ElementId id in candidates)
                {
                    // Names and types are read before deletion, because once deleted the element
                    // can no longer be read. An id that does not resolve falls back to its own
                    // string form.
                    Element? element = document.GetElement(id);
                    found[id] = new CleanupPurge(Text(id), element?.Name ?? id.ToString(), PurgeType(element));
                }

                RevitCleanup.DeleteChunked(document, candidates, null, progress.Step);
            }

            progress.Stage(100, 100, "ย้อนคืนการลองลบ");
        }
        finally
        {
            transaction.RollBack();            // everything above is a measurement, not the deletion
        }

        return found.Values.ToList();
    }

    /// <summary>Unused elements that can be purged, excluding links and views.</summary>
    public static IReadOnlyList<ElementId> Unused(Document document) =>
        document.GetUnusedElements(new HashSet<ElementId>())
            .Where(id => document.GetElement(id) is { } element and not RevitLinkType and not CADLinkType
                and not View)
            .ToList();

    /// <summary>
    /// Culture-invariant decimal text of the id value; an id with value 12345 becomes "12345", and
    /// Id reverses it.
    /// </summary>
    public static string Text(ElementId id) => id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// long.Parse throws for text that is not a plain integer, so only strings made by Text should
    /// be passed here.
    /// </summary>
    public static ElementId Id(string text) => new(long.Parse(text, System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Every view a marker reads — both ends of the link, so we find one-way references too.</summary>
    private static IEnumerable<string> Referenced(Document document, View view,
        IReadOnlyDictionary<ElementId, ElementId> viewerOf)
    {
        // Viewer elements found in this view are first resolved through the marker map built in
        // Read. Viewers not in that map are treated as reference views and resolved through
        // ReferenceableViewUtils, and an invalid or unreadable result is skipped.
        foreach (ElementId viewer in new FilteredElementCollector(document, view.Id)
                     .OfCategory(BuiltInCategory.OST_Viewers).ToElementIds())
        {
            if (viewerOf.TryGetValue(viewer, out ElementId? target))
            {
                yield return Text(target);
            }
            else
            {
                ElementId reference = Safe(() => ReferenceableViewUtils.GetReferencedViewId(document, viewer),
                    ElementId.InvalidElementId);
                if (reference != null && reference != ElementId.InvalidElementId)
                {
                    yield return Text(reference);
                }
            }
        }

        // Each elevation marker in the view has up to MaximumViewCount slots; every occupied slot
        // yields its elevation view, and empty slots hold the invalid id.
        foreach (ElevationMarker marker in new FilteredElementCollector(document, view.Id)
                     .OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>())
        {
            for (int index = 0; index < marker.MaximumViewCount; index++)
            {
                ElementId slot = marker.GetViewId(index);
                if (slot != ElementId.InvalidElementId)
                {
                    yield return Text(slot);
                }
            }
        }
    }

    /// <summary>
    /// Maps a view type to its cleanup group; any other type returns null, which leaves the view
    /// out of the model entirely.
    /// </summary>
    private static CleanupGroup? Kind(View view) => view.ViewType switch
    {
        ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or ViewType.ThreeD
            or ViewType.DraftingView or ViewType.EngineeringPlan or ViewType.AreaPlan
            or ViewType.Section or ViewType.Detail or ViewType.Walkthrough
            or ViewType.Rendering => CleanupGroup.View,
        ViewType.Schedule or ViewType.Legend or ViewType.ColumnSchedule => CleanupGroup.ScheduleLegend,
        _ => null,
    };

    // ตาราง revision กับชื่อเรื่องลบไม่ได้ — อย่าเสนอ
    private static bool IsRevisionSchedule(View view) => view is ViewSchedule { IsTitleblockRevisionSchedule: true };

    /// <summary>
    /// Elevation, section and detail views, and any callout, are the views that have a marker in
    /// some other view.
    /// </summary>
    private static bool HasMarker(View view) => view.ViewType
        is ViewType.Elevation or ViewType.Section or ViewType.Detail || view.IsCallout;

    /// <summary>
    /// View types that can show markers of other views, so only these are scanned in Referenced.
    /// </summary>
    private static bool ShowsMarkers(View view) => view.ViewType
        is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or ViewType.DraftingView
        or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Detail;

    /// <summary>
    /// A floor-plan callout is labelled Callout rather than Floor Plan; unmapped types use the enum
    /// name.
    /// </summary>
    private static string TypeName(View view) => view.ViewType switch
    {
        ViewType.FloorPlan => view.IsCallout ? "Callout" : "Floor Plan",
        ViewType.CeilingPlan => "Ceiling Plan",
        ViewType.EngineeringPlan => "Structural Plan",
        ViewType.AreaPlan => "Area Plan",
        ViewType.Section => "Section",
        ViewType.Elevation => "Elevation",
        ViewType.Detail => "Detail View",
        ViewType.DraftingView => "Drafting",
        ViewType.ThreeD => "3D View",
        ViewType.Walkthrough => "Walkthrough",
        ViewType.Rendering => "Rendering",
        ViewType.Schedule => "Schedule",
        ViewType.Legend => "Legend",
        ViewType.ColumnSchedule => "Column Schedule",
        _ => view.ViewType.ToString(),
    };

    /// <summary>What kind of thing a purged element is.</summary>
    private static string PurgeType(Element? element) => element switch
    {
        Family => "Family",
        FamilySymbol symbol => "Type · " + symbol.Family?.Name,
        Material => "Material",
        LinePatternElement => "Line Pattern",
        FillPatternElement => "Fill Pattern",
        ElementType type => "Type · " + (type.Category?.Name ?? type.GetType().Name),
        null => "—",
        _ => element.Category?.Name ?? element.GetType().Name,
    };

    /// <summary>Why a view must not be offered for deletion, or null when it may be.</summary>
    private static string? KeepReason(Document document, View view, ElementId starting)
    {
        // The checks run in order, so a starting view reports that reason even if it is also a key
        // schedule or undeletable.
        if (view.Id == starting)
        {
            return "Starting View ของไฟล์";
        }

        // An error while reading the schedule definition counts as not a key schedule.
        if (view is ViewSchedule schedule && Safe(() => schedule.Definition.IsKeySchedule, false))
        {
            return "Key Schedule — ลบแล้วค่าที่เลือกไว้ในชิ้นงานหาย";
        }

        // Anything Revit itself refuses to delete is kept, and null means the view may be offered.
        return DocumentValidation.CanDeleteElement(document, view.Id) ? null : "Revit ไม่ให้ลบ";
    }

    /// <summary>
    /// Views that do not allow graphic overrides, and any view that throws, yield an empty filter
    /// list.
    /// </summary>
    private static IReadOnlyList<string> Filters(View view) =>
        Safe(() => view.AreGraphicsOverridesAllowed()
            ? view.GetFilters().Select(Text).ToList() : [], []);

    /// <summary>Who holds this element in a workshared model — only another user counts.</summary>
    private static string? OwnedBy(Document document, ElementId id)
    {
        // Non-workshared models, and elements not owned by another user, return null.
        if (!document.IsWorkshared || WorksharingUtils.GetCheckoutStatus(document, id) != CheckoutStatus.OwnedByOtherUser)
        {
            return null;
        }

        // If the owner name cannot be read, a generic placeholder meaning another user is returned
        // instead.
        return Safe(() => WorksharingUtils.GetWorksharingTooltipInfo(document, id).Owner, "ผู้ใช้อื่น");
    }

    private static string? Valid(ElementId id) => id == ElementId.InvalidElementId ? null : Text(id);

    /// <summary>
    /// Swallows every exception from read and returns the fallback; the reads that use it accept a
    /// missing value rather than aborting the scan.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); } catch { return fallback; }
    }
}
