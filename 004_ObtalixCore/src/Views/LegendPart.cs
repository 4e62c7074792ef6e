/*
 * Names the five legend parts: walls, floors, furniture, ground and annotation.
 */
namespace Obtalix.Core.Views;

public enum LegendPart
{
    Walls,
    Floors,
    Furniture,
    Ground,
    Annotation
}
