namespace Obtalix.Core.Tags;

/// <summary>
/// Which kinds of view each category's tag can be placed in. Placing a tag in the wrong kind of
/// view is refused.
/// </summary>
public static class TagRules
{
    public static bool Allows(TagCategory category, TagViewKind kind)
    {
        // Other is refused for every category before the switch runs, so a category added later
        // still cannot be tagged in an Other view. Categories not listed, elevations for walls and
        // everything but plans for rooms also return false.
        return kind != TagViewKind.Other && category switch
        {
            TagCategory.Door or TagCategory.Window => true,
            TagCategory.Wall => kind is TagViewKind.Plan or TagViewKind.Section,
            TagCategory.Room => kind is TagViewKind.Plan,
            _ => false,
        };
    }

    /// <summary>The subset of views a tag can be wished into — the others are shown, not offered.</summary>
    public static IReadOnlyList<TagView> Offerable(IEnumerable<TagView> views)
    {
        // Throws on a null sequence; an empty one yields an empty list.
        ArgumentNullException.ThrowIfNull(views);
        // Materialised once, so the caller gets a fixed list instead of a query that re-runs over
        // the source.
        return views.Where(CanBeTagged).ToList();
    }

    /// <summary>
    /// The offer test for a view. Other's kind has no tagging path at all and a dependent view
    /// is a duplicate of its parent — not a place to put a tag.
    /// </summary>
    public static bool CanBeTagged(TagView view) => view.Kind != TagViewKind.Other && !view.IsDependent;

    /// <summary>The categories' Thai display names.</summary>
    public static string Name(TagCategory category) => category switch
    {
        TagCategory.Door => "ประตู",
        TagCategory.Window => "หน้าต่าง",
        TagCategory.Room => "ห้อง",
        TagCategory.Wall => "ผนัง",
        _ => category.ToString(),
    };

    /// <summary>
    /// Elevation has a name even though it is offered, and any unlisted kind falls back to one
    /// generic label.
    /// </summary>
    public static string Name(TagViewKind kind) => kind switch
    {
        TagViewKind.Plan => "แปลน",
        TagViewKind.Section => "รูปตัด",
        TagViewKind.Elevation => "รูปด้าน",
        _ => "วิวชนิดอื่น",
    };
}
