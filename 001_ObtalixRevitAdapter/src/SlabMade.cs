using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>A floor that was made, with its tag, its panel and a note.</summary>
public sealed record SlabMade(ElementId Floor, ElementId Tag, ElementId Panel, string Note);
