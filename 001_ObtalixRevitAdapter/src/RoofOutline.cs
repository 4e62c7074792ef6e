/*
 * Bundles a footprint roof with read-only lists of its edges and ceiling undersides.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.WallCornice;

namespace Obtalix.Revit.Adapter;

public sealed record RoofOutline(
    FootPrintRoof Roof,
    IReadOnlyList<RoofEdge> Edges,
    IReadOnlyList<CeilingUnderside> Tops);
