using Autodesk.Revit.DB;

using Obtalix.Core.RoofCovering;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// One picked panel face together with the host it belongs to, the resolved
/// <see cref="PanelHost"/> category, the planar face geometry, and the face
/// area (mm²).
/// </summary>
public sealed record PanelFace(
    Reference Reference,
    Element Host,
    PanelHost Kind,
    PlanarFace Face,
    double AreaMm2);
