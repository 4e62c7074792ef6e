using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// What the command reads off the chosen image and off the model, handed over in one value —
/// a Revit reader and a pure consumer, never a Revit call inside the maths.
/// <paramref name="PinsPx"/> is in the image's pixels with Y down.
/// </summary>
public sealed record SiteImportInput(
    double ImageWidthPx,
    double ImageHeightPx,
    IReadOnlyList<Pt> PinsPx,
    IReadOnlyList<string> PinNames,
    double DeedAreaM2,
    MapPaper Paper,
    int Scale,
    Pt FrameCentrePx,
    SiteLabels Labels,
    bool Picture,
    IReadOnlyList<Pt>? FrontPx = null);

/// <summary>Where an overlay image's corners sit once placed: pixels, top-left origin, Y down.</summary>
public readonly record struct PixelRect(double Left, double Top, double Right, double Bottom);
