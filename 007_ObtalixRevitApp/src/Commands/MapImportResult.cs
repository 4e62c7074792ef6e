namespace Obtalix.Revit.App.Commands;

using Obtalix.Core.VicinityMap;

/// <summary>Result of preparing map data.</summary>
public sealed record MapImportResult(
    MapFrame Frame,
    LatLon Origin,
    IReadOnlyList<OsmFeature> Features,
    string? PicturePath = null);
