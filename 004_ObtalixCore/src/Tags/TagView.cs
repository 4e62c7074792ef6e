namespace Obtalix.Core.Tags;

/// <summary>
/// One named view a tag could be wished into. IsDependent marks a view that is a duplicate of
/// its parent.
/// </summary>
public sealed record TagView(string GlobalId, string Name, TagViewKind Kind, bool IsDependent);

/// <summary>
/// One selected element: the element's global id plus the tag category to place.
/// AlreadyTagged is a display fact only.
/// </summary>
public sealed record TaggableElement(string GlobalId, TagCategory Category, bool AlreadyTagged);

/// <summary>
/// What one snapshot carries for one view: the view and the elements that could be tagged in it.
/// </summary>
public sealed record TagViewContents(
    TagView View,
    IReadOnlyList<TaggableElement> Elements);

/// <summary>
/// A tag type the chooser can hold. Category says which elements it can stamp; IsDefault marks
/// the type the chooser pre-selects.
/// </summary>
public sealed record TagTypeOption(string GlobalId, string Name, TagCategory Category, bool IsDefault);
