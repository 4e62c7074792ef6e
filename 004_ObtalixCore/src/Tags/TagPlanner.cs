namespace Obtalix.Core.Tags;

/// <summary>One category whose elements sat in a kind of view that does not take its tag, and
/// how many of them were let alone there.</summary>
public sealed record WrongKindSkip(TagCategory Category, TagViewKind Kind, int Count);

/// <summary>The decisions for one view set: what to write, and what was let alone. Reporting is
/// this class's whole reason to exist — a dialog whose "ไม่มีอะไรต้องทำ" outcome is silent
/// cannot be told apart from one that is broken.</summary>
public sealed record TagPlan(
    IReadOnlyList<CreateTagOperation> Operations,
    int AlreadyTagged,
    IReadOnlyList<WrongKindSkip> WrongKindOfView,
    int ViewsTagged);

/// <summary>
/// The pure half of the workflow: decisions in, a plan out. No Revit anywhere, so the ordering
/// and the skip decisions are tested by handing it inputs.
/// </summary>
public static class TagPlanner
{
    /// <summary>
    /// Views the rules refuse are dropped without a trace; only elements in views that pass can be
    /// counted or skipped.
    /// </summary>
    public static TagPlan Plan(
        IEnumerable<TagViewContents> views,
        IReadOnlyDictionary<TagCategory, string> chosenTypes)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(chosenTypes);

        List<CreateTagOperation> operations = [];
        List<(TagCategory category, TagViewKind kind)> skipped = [];
        int alreadyTagged = 0;
        int viewsTagged = 0;

        foreach (TagViewContents contents in views)
        {
            TagView view = contents.View;
            if (!TagRules.CanBeTagged(view)) continue;

            int before = operations.Count;
            foreach (TaggableElement element in contents.Elements)
            {
                // A category with no chosen tag type is not asked for, so it counts neither as
                // tagged nor as skipped.
                if (!chosenTypes.TryGetValue(element.Category, out string? chosen)) continue;

                // The kind check comes before the already-tagged check, so an element in the wrong
                // kind of view counts as skipped even if it has a tag.
                if (!TagRules.Allows(element.Category, view.Kind))
                {
                    skipped.Add((element.Category, view.Kind));
                    continue;
                }

                if (element.AlreadyTagged) { alreadyTagged++; continue; }

                operations.Add(new CreateTagOperation(
                    view.GlobalId, view.Name, element.GlobalId, element.Category, chosen));
            }

            // A view counts only if it gained at least one operation; a view whose elements were
            // all tagged or skipped adds nothing.
            if (operations.Count > before) viewsTagged++;
        }

        // Grouping on the whole pair gives one line per category and view kind, e.g. three doors
        // in one section kind become one skip of three.
        List<WrongKindSkip> skippedKinds = skipped
            .GroupBy(pair => pair)
            .Select(group => new WrongKindSkip(group.Key.category, group.Key.kind, group.Count()))
            .ToList();

        return new TagPlan(operations, alreadyTagged, skippedKinds, viewsTagged);
    }
}
