/*
 * Names the element categories that can be tagged and the kinds of view tags go in.
 */
namespace Obtalix.Core.Tags;

public enum TagCategory
{
    Door,
    Window,
    Room,
    Wall
}

public enum TagViewKind
{
    Plan,
    Section,
    Elevation,
    Other
}
