using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// One leader note of a footing or slab detail: the point it points at, its group (0 for the bar
/// and column labels, 1 for the notes under the footing), its words and the bar it tags, if any.
/// </summary>
internal sealed record Mark(XYZ At, int Group, string Text, Rebar? Bar);
