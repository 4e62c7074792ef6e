using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Tags;

/// <summary>
/// Place one element's tag in one view: the element and the view by globalId, the view's name
/// for the card, the category, and the tag type to use.
/// </summary>
public sealed record CreateTagOperation(
    string ViewGlobalId,
    string ViewName,
    string ElementGlobalId,
    TagCategory Category,
    string TagTypeGlobalId) : ChangeOperation
{
    /// <summary>The offer card's one line — the category in Thai, the view by name.</summary>
    public override string Describe() =>
        "ใส่ tag " + TagRules.Name(Category) + " ในวิว " + ViewName;
}
