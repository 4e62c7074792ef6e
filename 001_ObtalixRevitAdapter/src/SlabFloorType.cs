using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>A floor type with the name it is reported by and its thickness in
/// millimetres.</summary>
public sealed record SlabFloorType(ElementId Id, string Name, double ThicknessMm)
{
    /// <summary>
    /// Returns the name alone, which is the text shown where the record is displayed as a string.
    /// </summary>
    public override string ToString() => Name;
}
