namespace Obtalix.Core.GridLevels
{
    /// <summary>Tolerances and direction tests for the model's gridlines.</summary>
    internal static class GridGeometry
    {
        /// <summary>Two positions this close, in millimetres, count as the same.</summary>
        public const double SameMm = 0.5;

        /// <summary>
        /// Whether <paramref name="grid"/> is a straight line for <paramref name="axis"/>:
        /// an X grid keeps one X and runs along Y, and a Y grid keeps one Y and runs along X.
        /// </summary>
        public static bool RunsAlong(ExistingGrid grid, GridAxis axis)
        {
            double dx = Math.Abs(grid.End.X - grid.Start.X);
            double dy = Math.Abs(grid.End.Y - grid.Start.Y);
            // A line shorter than 0.5 mm on both axes fits neither axis, so it is skipped by the
            // planner and left out of the starting list.
            return axis == GridAxis.X
                ? dx <= SameMm && dy > SameMm
                : dy <= SameMm && dx > SameMm;
        }
    }
}
