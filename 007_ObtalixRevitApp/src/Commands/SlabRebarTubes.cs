using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The slab rebar preview in 3D: every planned bar as a centreline in the floor's own millimetres
/// (x, y on the plan, z above the underside), with its diameter and the colour the plan preview
/// gives its layer. Mesh areas are laid bar by bar at their spacing and clipped to the area's
/// outline; axis-line bars are repeated along their step. At most <c>most</c> bars are returned,
/// so a large floor previews without stalling Revit.
/// </summary>
internal static class SlabRebarTubes
{
    public static List<(IReadOnlyList<FrPt> Path, double D, Color Colour)> Of(
        SlabRebarPreview.Floor floor, IReadOnlyList<SbArea> areas, int most, IReadOnlyList<SbLine> bars)
    {
        var tubes = new List<(IReadOnlyList<FrPt> Path, double D, Color Colour)>();
        double Bottom(double d, double under = 0) => floor.CoverBottom + under + d / 2;
        double Top(double d, double under = 0) => floor.Thickness - floor.CoverTop - under - d / 2;

        foreach (var area in areas)
        {
            // The major layer lies outermost; the minor one sits against it.
            Lay(area.Outline, area.BottomMajor, area.MajorAlongX, Bottom(area.BottomMajor.Bar.D), SlabRebarPictures.Bottom);
            Lay(area.Outline, area.BottomMinor, !area.MajorAlongX, Bottom(area.BottomMinor.Bar.D, area.BottomMajor.Bar.D), SlabRebarPictures.BottomMinor);
            if (area.TopMajor is { } topMajor)
                Lay(area.Outline, topMajor, area.MajorAlongX, Top(topMajor.Bar.D), SlabRebarPictures.Top);
            if (area.TopMinor is { } topMinor)
                Lay(area.Outline, topMinor, !area.MajorAlongX, Top(topMinor.Bar.D, area.TopMajor?.Bar.D ?? 0), SlabRebarPictures.TopMinor);
        }

        foreach (var bar in bars)
        {
            var role = bar.Role;
            var colour = role.Contains("extra", StringComparison.OrdinalIgnoreCase) || role.Contains("corner", StringComparison.OrdinalIgnoreCase)
                ? SlabRebarPreview.Extra
                : bar.Top ? (role.Contains("minor", StringComparison.OrdinalIgnoreCase) ? SlabRebarPictures.TopMinor : SlabRebarPictures.Top)
                : role.Contains("minor", StringComparison.OrdinalIgnoreCase) ? SlabRebarPictures.BottomMinor : SlabRebarPictures.Bottom;
            var z = bar.Top ? Top(bar.Bar.D) : Bottom(bar.Bar.D);
            for (var i = 0; i < Math.Max(bar.Count, 1) && tubes.Count < most; i++)
            {
                double dx = bar.Step.X * i, dy = bar.Step.Y * i;
                tubes.Add(([new FrPt(bar.A.X + dx, bar.A.Y + dy, z), new FrPt(bar.B.X + dx, bar.B.Y + dy, z)], bar.Bar.D, colour));
            }
        }
        return tubes;

        // One mesh layer: bars at the layer's spacing across the outline, each cut where it leaves it.
        void Lay(IReadOnlyList<SbPt> outline, SbLayer layer, bool alongX, double z, Color colour)
        {
            if (!layer.On || outline.Count < 3) return;
            double lo = alongX ? outline.Min(p => p.Y) : outline.Min(p => p.X);
            double hi = alongX ? outline.Max(p => p.Y) : outline.Max(p => p.X);
            var count = layer.ByCount && layer.Count > 0 ? layer.Count
                : layer.Spacing > 0 ? (int)Math.Floor((hi - lo) / layer.Spacing) + 1 : 0;
            if (count <= 0) return;
            var step = count > 1 ? (hi - lo) / (count - 1) : 0;
            for (var i = 0; i < count && tubes.Count < most; i++)
            {
                // Kept just inside the outline's edges so the first and last bars cut cleanly.
                var at = Math.Clamp(lo + step * i, lo + 1, hi - 1);
                foreach (var (from, to) in Cut(outline, at, alongX))
                    tubes.Add((alongX
                        ? [new FrPt(from, at, z), new FrPt(to, at, z)]
                        : [new FrPt(at, from, z), new FrPt(at, to, z)], layer.Bar.D, colour));
            }
        }
    }

    /// <summary>
    /// Where a line across the outline is inside it: at y = <paramref name="at"/> when
    /// <paramref name="alongX"/>, else at x = at. The crossings are paired even-odd.
    /// </summary>
    private static IEnumerable<(double From, double To)> Cut(IReadOnlyList<SbPt> outline, double at, bool alongX)
    {
        var hits = new List<double>();
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Count];
            var (av, bv) = alongX ? (a.Y, b.Y) : (a.X, b.X);
            var (au, bu) = alongX ? (a.X, b.X) : (a.Y, b.Y);
            if ((av <= at && bv > at) || (bv <= at && av > at))
                hits.Add(au + (at - av) / (bv - av) * (bu - au));
        }
        hits.Sort();
        for (var i = 0; i + 1 < hits.Count; i += 2)
            if (hits[i + 1] - hits[i] > 1) yield return (hits[i], hits[i + 1]);
    }
}
