using Clipper2Lib;

namespace Obtalix.Core.Pond;

/// <summary>Cut, fill, and the surface the pond makes of itself.</summary>
/// <param name="Cut">Earth to take away, cubic feet.</param>
/// <param name="Fill">Earth to bring in, cubic feet.</param>
/// <param name="Area">Plan area covered by the pond, square feet.</param>
/// <param name="MaxCutDepth">The deepest point of cut, as a negative height.</param>
/// <param name="MaxFillHeight">The highest point of fill.</param>
/// <param name="Surface">The pond's own top surface, placeable over the topography.</param>
/// <param name="Reach">The largest slope offset used — how far the new surface extends past the cut.</param>
public sealed record CutFillResult(
    double Cut, double Fill, double Area, double MaxCutDepth, double MaxFillHeight, HeightGrid Surface,
    double Reach = 0);

/// <summary>
/// Cut and fill between a survey and a pond, worked on a regular grid.
///
/// The survey's extent is resampled on a grid of the given cell size; at each
/// cell the pond's level is compared with the ground, and the differences summed.
/// </summary>
public static class CutFill
{
    /// <summary>
    /// Cut and fill between a surface and a design.
    ///
    /// The result surface covers the existing grid's extent at the given cell
    /// size; cells outside the pond keep the ground level.
    /// </summary>
    public static CutFillResult Compute(HeightGrid existing, PondDesign pond, double cell)
    {
        // The grid count is the surveyed width over the new cell size, rounded, and never below
        // one. For example, 100 cells of 2 ft resampled at 5 ft gives 40 cells.
        int nx = Math.Max(1, (int)Math.Round(existing.Nx * existing.Cell / cell));
        int ny = Math.Max(1, (int)Math.Round(existing.Ny * existing.Cell / cell));
        var surface = new HeightGrid(existing.X0, existing.Y0, cell, nx, ny);

        (double zMin, double zMax) = existing.Range();
        // An empty survey has no height range, so the reach is zero. Otherwise the wider of the
        // reaches at the lowest and highest ground bounds how far the slopes can spread.
        double reach = double.IsNaN(zMin) ? 0 : Math.Max(pond.Reach(zMin), pond.Reach(zMax));
        double[] xs = pond.Outline.Select(p => p.X).ToArray();
        double[] ys = pond.Outline.Select(p => p.Y).ToArray();
        // This box is the outline widened by the reach on every side. Level is only asked for
        // cells inside it, and everything else keeps the ground.
        double xMin = xs.Min() - reach, xMax = xs.Max() + reach, yMin = ys.Min() - reach, yMax = ys.Max() + reach;

        double cut = 0, fill = 0, area = 0, deepest = 0, highest = 0, plotReach = 0, cellArea = cell * cell;
        for (int j = 0; j < ny; j++)
        {
            double y = surface.CentreY(j);
            for (int i = 0; i < nx; i++)
            {
                double x = surface.CentreX(i);
                double? ground = existing.At(x, y);
                // A cell with no survey height stays unset in the surface and adds nothing to any
                // total.
                if (ground is null) { continue; }

                // Outside the pond and its slopes there is no pond level, and the
                // surface keeps the ground.
                double? level = x >= xMin && x <= xMax && y >= yMin && y <= yMax ? pond.Level(x, y, ground.Value) : null;
                if (level is null) { surface[i, j] = ground.Value; continue; }

                surface[i, j] = level.Value;
                double height = level.Value - ground.Value;
                area += cellArea;
                plotReach = Math.Max(plotReach, pond.Offset(x, y));
                // A negative height is cut and is counted as a positive volume. For example, 0.5
                // ft below ground on a 5 ft cell gives 12.5 cu ft of cut.
                if (height < 0) { cut -= height * cellArea; } else { fill += height * cellArea; }
                // Both extremes start at zero, so a pond that is all fill reports a deepest cut of
                // zero.
                deepest = Math.Min(deepest, height);
                highest = Math.Max(highest, height);
            }
        }
        return new CutFillResult(cut, fill, area, deepest, highest, surface, plotReach);
    }
}
