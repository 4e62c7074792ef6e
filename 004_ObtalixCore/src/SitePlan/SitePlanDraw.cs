namespace Obtalix.Core.SitePlan;

/// <summary>
/// The site plan's drawing steps. Partial: this file holds the scale ladder the site-plan bar
/// lists; the steps that draw into the view live beside it.
/// </summary>
public static partial class SitePlanDraw
{
    /// <summary>The fixed scales (1:n) a site plan may take, smallest n first.</summary>
    public static readonly int[] Scales = { 100, 200, 250, 500, 1000, 1500, 2000, 2500, 5000 };
}
