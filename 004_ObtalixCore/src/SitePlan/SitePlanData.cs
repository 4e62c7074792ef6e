using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// A site plan: its pins in project space (mm), whether the outline is closed, the deed area
/// it was scaled to, its map frame, which parts of the plan are drawn and where it came from.
/// A pure value object. A plan written by a newer version is marked by `FromNewerVersion`.
/// </summary>
public sealed record SitePlanData(
    IReadOnlyList<SitePin> Pins,
    bool Closed = false,
    double? DeedAreaM2 = null,
    MapFrame? Frame = null,
    SiteLabels? Labels = null,
    bool FromNewerVersion = false,
    SiteSource? Source = null)
{
    /// <summary>Which parts to draw — all of them when no labels were given.</summary>
    public SiteLabels Shown => Labels ?? new SiteLabels(true, true, true, true);
}
