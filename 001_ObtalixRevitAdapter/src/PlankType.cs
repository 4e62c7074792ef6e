using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>A planking type offered as a choice: its element, family and type names,
/// width and thickness in millimetres.</summary>
public sealed record PlankType(
    ElementId Id,
    string Family,
    string Type,
    double WidthMm,
    double ThicknessMm);
