using System.Linq;

namespace Obtalix.Core.GridLevels
{
    /// <summary>
    /// The tab as it first opens: the model's gridlines and levels, already in
    /// the list.
    /// </summary>
    public static class GridLevelStart
    {
        /// <summary>
        /// Lists the model's straight grids on the axis they run for, and every
        /// level, each list ordered by position and then by name. Curved grids,
        /// and grids on neither axis, are left out.
        /// </summary>
        public static GridLevelInput From(IEnumerable<ExistingGrid> grids, IEnumerable<ExistingLevel> levels)
        {
            ArgumentNullException.ThrowIfNull(grids);
            ArgumentNullException.ThrowIfNull(levels);

            // Curved grids are dropped first, so only straight grids reach the axis tests.
            var straight = grids.Where(grid => !grid.IsCurved).ToList();
            var x = straight.Where(grid => GridGeometry.RunsAlong(grid, GridAxis.X))
                .Select(grid => new AxisLine(grid.Name, Mm(grid.Start.X)));
            var y = straight.Where(grid => GridGeometry.RunsAlong(grid, GridAxis.Y))
                .Select(grid => new AxisLine(grid.Name, Mm(grid.Start.Y)));
            // Elevations are rounded to whole millimetres like grid positions, so a model level at
            // 0.4 mm lists as 0 and still counts as Keep within SameMm.
            var level = levels.Select(level => new AxisLine(level.Name, Mm(level.ElevationMm)));

            return new GridLevelInput(Sorted(x), Sorted(y), Sorted(level));
        }

        private static List<AxisLine> Sorted(IEnumerable<AxisLine> lines)
            => lines.OrderBy(line => line.PositionMm).ThenBy(line => line.Name, StringComparer.CurrentCulture).ToList();

        private static int Mm(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }
}
