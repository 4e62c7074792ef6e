/*
 * Declares a library of sheet layout templates kept by name, which can be listed, found, saved and
 * deleted. It also names the kinds of view a sheet can hold.
 */
namespace Obtalix.Core.Sheets;

public interface ILayoutLibrary
{
    IReadOnlyList<SheetLayoutTemplate> List();

    SheetLayoutTemplate Find(string name);

    void Save(SheetLayoutTemplate template);

    void Delete(string name);
}

public enum ViewKind
{
    FloorPlan,
    CeilingPlan,
    AreaPlan,
    StructuralPlan,
    Elevation,
    Section,
    Detail,
    ThreeD,
    Drafting,
    Legend,
    Other
}
