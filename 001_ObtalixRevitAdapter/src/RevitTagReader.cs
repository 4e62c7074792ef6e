using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Obtalix.Core.Tags;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Reads views, the tag family types that can be placed in those views, and the
/// elements each view represents. Nothing is placed or renamed here, so reading
/// needs no transaction.
/// </summary>
public sealed class RevitTagReader
{
    // The element categories that can be tagged, with the tag category each is
    // reported against.
    private static readonly (BuiltInCategory Element, BuiltInCategory Tag, TagCategory Category)[] Categories =
    [
        (BuiltInCategory.OST_Doors, BuiltInCategory.OST_DoorTags, TagCategory.Door),
        (BuiltInCategory.OST_Windows, BuiltInCategory.OST_WindowTags, TagCategory.Window),
        (BuiltInCategory.OST_Rooms, BuiltInCategory.OST_RoomTags, TagCategory.Room),
        (BuiltInCategory.OST_Walls, BuiltInCategory.OST_WallTags, TagCategory.Wall),
    ];

    private readonly Document _document;

    public RevitTagReader(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    /// <summary>
    /// Views, identified by their stable global id. Templates are dropped, and so
    /// is a view without a readable global id.
    /// </summary>
    public IReadOnlyList<TagView> Views()
    {
        // Views are matched back later by global id alone, so a view whose id cannot be read could
        // never be found again and is left out here.
        return new FilteredElementCollector(_document)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(view => !view.IsTemplate)
            .Select(view => new { View = view, GlobalId = TryGlobalId(view) })
            .Where(item => item.GlobalId != null)
            .Select(item => new TagView(item.GlobalId!, item.View.Name, KindOf(item.View.ViewType), item.View.GetPrimaryViewId() != ElementId.InvalidElementId))
            .ToList();
    }

    /// <summary>
    /// Every loaded tag family type the tag could be placed with, across all four
    /// tag categories. Symbols without a global id are dropped.
    /// </summary>
    public IReadOnlyList<TagTypeOption> TagTypes()
    {
        return Categories.SelectMany(entry =>
        {
            // The default family type of the tag category.
            var defaultId = _document.GetDefaultFamilyTypeId(new ElementId(entry.Tag));
            // Ordering by the combined label keeps each category's options alphabetical in the
            // current culture; categories stay in table order because the sorting happens inside
            // each one.
            return new FilteredElementCollector(_document)
                .OfCategory(entry.Tag)
                .WhereElementIsElementType()
                .OfType<FamilySymbol>()
                .Select(symbol => new { Symbol = symbol, GlobalId = TryGlobalId(symbol) })
                .Where(item => item.GlobalId != null)
                .OrderBy(item => item.Symbol.FamilyName + " : " + item.Symbol.Name, StringComparer.CurrentCulture)
                .Select(item => new TagTypeOption(
                    item.GlobalId!,
                    item.Symbol.FamilyName + " : " + item.Symbol.Name,
                    entry.Category,
                    item.Symbol.Id == defaultId));
        }).ToList();
    }

    /// <summary>
    /// Which elements each view represents, per category, each flagged with
    /// whether the view already carries a tag of that category on it.
    /// </summary>
    public IReadOnlyList<TagViewContents> Contents(IEnumerable<TagView> views)
    {
        return views.Select(tagView =>
        {
            var view = FindView(tagView.GlobalId);
            // A view that can no longer be found, for example one deleted since it was listed,
            // still gets an entry with no elements, so the output has one entry for each input
            // view in the same order.
            return view == null
                ? new TagViewContents(tagView, Array.Empty<TaggableElement>())
                : new TagViewContents(tagView, ElementsIn(view));
        }).ToList();
    }

    private IReadOnlyList<TaggableElement> ElementsIn(View view)
    {
        // The tag set is built once per view before the category loop, so each candidate is a
        // single hash lookup rather than a new scan of the view.
        var tagged = TaggedIn(view);
        var elements = new List<TaggableElement>();

        foreach (var entry in Categories)
        {
            // Rooms are gathered by the view's level rather than by the view.
            IEnumerable<Element> candidates = entry.Category == TagCategory.Room
                ? RoomsIn(view)
                : new FilteredElementCollector(_document, view.Id)
                    .OfCategory(entry.Element)
                    .WhereElementIsNotElementType();
            foreach (var candidate in candidates)
            {
                var globalId = TryGlobalId(candidate);
                if (globalId == null)
                {
                    continue;
                }
                // Keys pair category with local id, so a wall and a door tag on different elements
                // never cross-match, and only tags of the same category count as tagging a
                // candidate.
                elements.Add(new TaggableElement(globalId, entry.Category, tagged.Contains((entry.Category, candidate.Id))));
            }
        }

        return elements;
    }

    // The placed rooms (area above zero) on the level of a plan view; any other
    // view has none.
    private IEnumerable<Element> RoomsIn(View view)
    {
        // Any view that is not a plan, or a plan with no generating level, yields no rooms.
        if (view is not ViewPlan || view.GenLevel is not { } level)
        {
            return Array.Empty<Element>();
        }
        return new FilteredElementCollector(_document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(room => room.LevelId == level.Id && room.Area > 0d);
    }

    /// <summary>
    /// The tagged local element ids present in the view, keyed by the tag
    /// category they are reported against.
    /// </summary>
    private HashSet<(TagCategory Category, ElementId Id)> TaggedIn(View view)
    {
        var tagged = new HashSet<(TagCategory Category, ElementId Id)>();
        foreach (var tag in new FilteredElementCollector(_document, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
        {
            // Tags outside the four tracked categories yield null and are ignored rather than
            // counted against any element.
            if (CategoryOfTag(tag.Category) is not { } category)
            {
                continue;
            }
            foreach (var taggedId in tag.GetTaggedLocalElementIds())
            {
                tagged.Add((category, taggedId));
            }
        }

        // Room tags are not independent tags; each is paired with its room
        // through TaggedLocalRoomId.
        foreach (var tag in new FilteredElementCollector(_document, view.Id).OfCategory(BuiltInCategory.OST_RoomTags).WhereElementIsNotElementType().OfType<RoomTag>())
        {
            // An unplaced or orphaned room tag reports an invalid id; adding it would only put a
            // key in the set that no room can match.
            if (tag.TaggedLocalRoomId != ElementId.InvalidElementId)
            {
                tagged.Add((TagCategory.Room, tag.TaggedLocalRoomId));
            }
        }
        return tagged;
    }

    private static TagCategory? CategoryOfTag(Category? category)
    {
        if (category == null)
        {
            return null;
        }
        foreach (var entry in Categories)
        {
            // The first table entry whose tag category matches wins; each tag category appears
            // once, so at most one can match.
            if (category.BuiltInCategory == entry.Tag)
            {
                return entry.Category;
            }
        }
        return null;
    }

    private static TagViewKind KindOf(ViewType type) => type switch
    {
        ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan => TagViewKind.Plan,
        ViewType.Section => TagViewKind.Section,
        ViewType.Elevation => TagViewKind.Elevation,
        _ => TagViewKind.Other,
    };

    /// <summary>
    /// Looks a view up by its global id.
    /// </summary>
    private View? FindView(string globalId) => new FilteredElementCollector(_document)
        .OfClass(typeof(View))
        .Cast<View>()
        .FirstOrDefault(view => TryGlobalId(view) == globalId);

    private string? TryGlobalId(Element element)
    {
        try
        {
            // Any exception is absorbed here; callers treat null as meaning the element cannot be
            // referenced and skip it.
            return GlobalIds.Of(_document, element);
        }
        catch (Exception)
        {
            // An element with no readable global id simply cannot be referenced,
            // so it is excluded rather than failing the query.
            return null;
        }
    }
}
