using System.Linq;

namespace Obtalix.Core.GridLevels
{
    /// <summary>
    /// Plans a what-if move of the building's grids and levels to new positions.
    /// It writes nothing itself: it turns the tab's lists, plus a snapshot of
    /// what the model holds now, into rows to show before anyone presses
    /// Move; the move then re-locates each item by Id.
    /// </summary>
    /// <remarks>
    /// <para><b>Both axes in one pass.</b> The X and Y grids are named and
    /// checked together, so a name repeated across the axes is caught.</para>
    /// <para><b>Grids reach 2 m past the outermost grid.</b> The bubble at each
    /// end stands 2 m past the outermost grid on the other axis. A grid the
    /// model already draws across that span keeps its own ends.</para>
    /// <para>Levels hold one elevation apiece. A level in the model but not in
    /// the list gets no row, so it stays where it is.</para>
    /// <para>
    /// A grid that cannot move is marked Skip rather than moved: a curved grid
    /// would lose its curvature, and a grid running the other way cannot take a
    /// position on this axis.
    /// </para>
    /// </remarks>
    public static class GridLevelPlanner
    {
        /// <summary>How far each grid's end bubble stands past the outermost grid.</summary>
        public const int OverhangMm = 2000;

        /// <summary>Builds the move for one tab. <paramref name="existingGrids"/> are the model's gridlines, curved or not.</summary>
        /// <exception cref="ArgumentNullException">An argument is null.</exception>
        public static GridLevelPlan Plan(
            GridLevelInput input,
            IEnumerable<ExistingGrid> existingGrids,
            IEnumerable<ExistingLevel> existingLevels)
        {
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(existingGrids);
            ArgumentNullException.ThrowIfNull(existingLevels);

            // The enumerables are materialised once, because the grids are searched once per
            // listed line and counted again for the readout.
            var grids = existingGrids.ToList();
            var levels = existingLevels.ToList();
            var errors = new List<string>();

            // Grids are planned before levels, so the grid errors come first in the list the
            // readout shows.
            var grid = PlanGrids(input, grids, errors);
            var level = PlanLevels(input, levels, errors);

            // What the model holds but the tab does not list. It is counted for
            // the readout and left untouched.
            var listed = input.XLines.Concat(input.YLines)
                .Select(line => line.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var listedLevels = input.Levels.Select(line => line.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The model's names are matched without trimming here, unlike SameName, so a model
            // name with stray spaces counts as gone even when its row was matched.
            int gone = grids.Count(grid => !listed.Contains(grid.Name))
                + levels.Count(level => !listedLevels.Contains(level.Name));

            return new GridLevelPlan(grid, level, errors, gone);
        }

        /// <summary>Rows for both axes' grids, with names and span checked as a set.</summary>
        private static List<GridRow> PlanGrids(
            GridLevelInput input, List<ExistingGrid> existing, List<string> errors)
        {
            // Names are checked across both axes together, so "A" on X and "a" on Y is reported as
            // a repeat; positions are checked per axis, since X and Y may share a coordinate.
            CheckNames(input.XLines.Concat(input.YLines), "กริด", errors);
            CheckPlaces(input.XLines, "แนว X", errors);
            CheckPlaces(input.YLines, "แนว Y", errors);

            // The X grids span the Y lines, and the Y grids span the X lines.
            // With nothing on the other axis, a grid's own axis is used, widened
            // to include the origin.
            (int X, int Y) acrossX = input.YLines.Count > 0 ? Span(input.YLines) : WithOrigin(Span(input.XLines));
            (int X, int Y) acrossY = input.XLines.Count > 0 ? Span(input.XLines) : WithOrigin(Span(input.YLines));

            return input.XLines.Select(line => GridRowFor(line, GridAxis.X, acrossX, existing))
                .Concat(input.YLines.Select(line => GridRowFor(line, GridAxis.Y, acrossY, existing)))
                .ToList();
        }

        /// <summary>One line's row, matched to the model's grid by name.</summary>
        private static GridRow GridRowFor(AxisLine line, GridAxis axis, (int X, int Y) across, List<ExistingGrid> existing)
        {
            string name = line.Name.Trim();
            // Overhangs both ends of the span, so a grid the move creates stands
            // past its neighbours.
            (double Low, double High) range = (across.X - OverhangMm, across.Y + OverhangMm);

            // The first model grid with the name wins; a later duplicate in the model is never
            // matched.
            ExistingGrid? grid = existing.FirstOrDefault(grid => SameName(grid.Name, name));
            if (grid is null)
            {
                // A new grid takes the full span plus the overhang at both ends. For example, Y
                // lines at 0 and 6000 give an X grid running from -2000 to 8000.
                return Row(GridLevelAction.Create, range, null, null);
            }

            if (grid.IsCurved)
            {
                // A curved grid is skipped before the direction test, because its Start and End
                // alone would say nothing of its shape.
                return Row(GridLevelAction.Skip, range, grid.GlobalId, $"กริด {grid.Name} ในไฟล์เป็นเส้นโค้ง — ย้ายตามรายการไม่ได้");
            }
            if (!GridGeometry.RunsAlong(grid, axis))
            {
                return Row(GridLevelAction.Skip, range, grid.GlobalId, $"กริด {grid.Name} ในไฟล์วิ่งคนละทิศกับแนว {axis} — เปลี่ยนชื่อในรายการหรือในไฟล์");
            }

            // This grid's extent along its run and its position across it: a
            // grid on the X axis runs along Y and sits at an X, and vice versa.
            double running = axis == GridAxis.X ? grid.Start.Y : grid.Start.X;
            // Only Start is read for the position across, which RunsAlong has already held to
            // within SameMm of End.
            double far = axis == GridAxis.X ? grid.End.Y : grid.End.X;
            double across_ = axis == GridAxis.X ? grid.Start.X : grid.Start.Y;
            (double Low, double High) extent = (Math.Min(running, far), Math.Max(running, far));

            // Kept as the model draws it when it already spans the other grids;
            // otherwise stretched out to the overhang.
            bool lifted = extent.Low <= across.X + GridGeometry.SameMm && extent.High >= across.Y - GridGeometry.SameMm;
            (double Low, double High) stretched = lifted ? extent : (Math.Min(extent.Low, range.Low), Math.Max(extent.High, range.High));
            // Leave needs both tests to pass: the grid already spans the other axis and sits within
            // 0.5 mm of the listed position; otherwise it is Move.
            bool positioned = Math.Abs(across_ - line.PositionMm) <= GridGeometry.SameMm;
            return Row(lifted && positioned ? GridLevelAction.Leave : GridLevelAction.Move, stretched, grid.GlobalId);

            // Y grids are written from High to Low, so their Start is the larger X; X grids run
            // from Low to High.
            GridRow Row(GridLevelAction action, (double Low, double High) span, string? existingId, string? why = null)
            {
                (PointMm Start, PointMm End) ends = axis == GridAxis.X
                    ? (new PointMm(line.PositionMm, span.Low), new PointMm(line.PositionMm, span.High))
                    : (new PointMm(span.High, line.PositionMm), new PointMm(span.Low, line.PositionMm));
                return new GridRow(name, axis, line.PositionMm, ends.Start, ends.End, action, existingId, why);
            }
        }

        /// <summary>Rows for the listed levels: new, moved or kept.</summary>
        private static List<LevelRow> PlanLevels(
            GridLevelInput input, List<ExistingLevel> existing, List<string> errors)
        {
            CheckNames(input.Levels, "ระดับ", errors);

            // Levels at one height are refused, naming each of them.
            foreach (var pair in input.Levels.GroupBy(line => line.PositionMm).Where(group => group.Count() > 1))
            {
                // Heights are grouped by exact millimetre. Two levels a millimetre apart are
                // accepted here, though either may still match a model level within SameMm.
                errors.Add($"ระดับ {string.Join(" และ ", pair.Select(line => line.Name.Trim()))} "
                    + $"อยู่ความสูงเดียวกัน ({GridLevelText.Elevation(pair.Key)} ม.)");
            }

            return input.Levels.Select(line =>
            {
                string name = line.Name.Trim();
                ExistingLevel? level = existing.FirstOrDefault(level => SameName(level.Name, name));
                // A model level within 0.5 mm of the listed height is kept; a farther one is
                // moved; a missing one is created.
                GridLevelAction action = level is null ? GridLevelAction.Create
                    : Math.Abs(level.ElevationMm - line.PositionMm) <= GridGeometry.SameMm ? GridLevelAction.Leave
                    : GridLevelAction.Move;
                return new LevelRow(name, line.PositionMm, action, level?.GlobalId);
            }).ToList();
        }

        /// <summary>Reports blank names and names repeated within the given lines, ignoring case.</summary>
        private static void CheckNames(IEnumerable<AxisLine> lines, string what, List<string> errors)
        {
            // Blank names are reported once, whatever their count, and are left out of the repeat
            // check.
            var names = lines.Select(line => line.Name.Trim()).ToList();
            if (names.Any(name => name.Length == 0))
            {
                errors.Add($"มี{what}ที่ไม่มีชื่อ — ใส่ชื่อในรายการ");
            }
            foreach (var dup in names.Where(name => name.Length > 0)
                         .GroupBy(name => name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
            {
                errors.Add($"ชื่อ{what} {dup.Key} ซ้ำกัน");
            }
        }

        /// <summary>Reports lines on one axis that share a position.</summary>
        private static void CheckPlaces(IEnumerable<AxisLine> lines, string axis, List<string> errors)
        {
            // Positions are grouped by exact millimetre, not by SameMm, because the listed values
            // are whole millimetres.
            foreach (var dup in lines.GroupBy(line => line.PositionMm).Where(group => group.Count() > 1))
            {
                errors.Add($"กริด{axis} {string.Join(" และ ", dup.Select(line => line.Name.Trim()))} "
                    + $"อยู่ตำแหน่งเดียวกัน ({GridLevelText.Metres(dup.Key)} ม.)");
            }
        }

        private static (int Low, int High) Span(IReadOnlyList<AxisLine> lines)
            => lines.Count == 0 ? (0, 0)
                : (lines.Min(line => line.PositionMm), lines.Max(line => line.PositionMm));

        /// <summary>
        /// Widening to include 0 keeps the origin inside the span. For example, X lines at 3000 and
        /// 9000 span 0 to 9000.
        /// </summary>
        private static (int Low, int High) WithOrigin((int Low, int High) span) => (Math.Min(0, span.Low), Math.Max(0, span.High));

        private static bool SameName(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
