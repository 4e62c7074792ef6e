using Autodesk.Revit.DB;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// One tree for the painter. It holds where the tree goes, its style and its size in
/// metres. It also holds the symbol already placed there, if there is one.
/// </summary>
internal sealed record TreeJob(
    XYZ Centre,
    int Style,
    double SizeM,
    ElementId? Existing);
