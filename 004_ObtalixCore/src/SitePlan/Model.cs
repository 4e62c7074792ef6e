using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// One corner of the plot, in millimetres east and north. Ids rather than positions
/// identify a corner, so a plan can be edited while its numbering stays.
/// </summary>
public sealed record SitePin(string Id, string Name, Pt At);

/// <summary>Carried from the scan so saving keeps the picture on a page whose geometry is
/// plain vectors, with no image field to store it in.</summary>
public sealed record SiteSource(string ImagePath, IReadOnlyList<Pt> PinsPx, Pt FrameCentrePx, IReadOnlyList<Pt>? FrontPx = null);

/// <summary>Which of the plan's own text blocks are printed.</summary>
public sealed record SiteLabels(bool AreaAndSides = true, bool PinNames = true, bool North = true, bool Table = true);
