using Autodesk.Revit.DB;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// A tree standing on the plan: its centre, its diameter in metres and its style.
/// </summary>
internal sealed record TreeSpot(
    XYZ Centre,
    double DiameterM,
    int Style = 1);
