using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;

namespace Obtalix.Revit.App.Commands;

public sealed partial class DrawingDetailCommand
{
    private sealed partial class Session
    {
        /// <summary>
        /// The picks as rows, one per deliverable sheet: footings by partition, beams by line,
        /// columns by family type (their stack), floors by floor mark, stairs one each. Each row
        /// carries the sheet it already has, if any, and whether that sheet still matches the bars.
        /// </summary>
        private List<Row> Rows()
        {
            var picked = _picker.Picks.Select(_document.GetElement).Where(e => e is not null).Cast<Element>()
                .DistinctBy(e => e.Id).ToList();
            var writer = new RevitModelWriter(_document);
            var footingStates = writer.FootingSheets().GroupBy(s => s.Partition).ToDictionary(g => g.Key, g => g.First().State);
            var beamStates = writer.BeamSheets().GroupBy(s => s.Partition).ToDictionary(g => g.Key, g => g.First().State);
            var columnStates = writer.ColumnSheets().GroupBy(s => s.Partition).ToDictionary(g => g.Key, g => g.First().State);
            var slabStates = writer.SlabSheets().GroupBy(s => s.Partition).ToDictionary(g => g.Key, g => g.First().State);
            var stairStates = writer.StairSheets().GroupBy(s => s.Partition).ToDictionary(g => g.Key, g => g.First().State);

            var rows = new List<Row>();

            // Footings: one sheet per partition. A picked footing that reads gives the anchor;
            // otherwise the footing the sheet was made from stands in (Held).
            var footings = picked.OfType<FamilyInstance>().Where(IsBareFooting).ToList();
            foreach (var group in footings.GroupBy(FootingRebarMaker.Partition))
            {
                footingStates.TryGetValue(group.Key, out var state);
                var anchor = group.Select(f => _reads.Footing(f)).OfType<FootingDetailSheets.Anchor>().FirstOrDefault();
                var held = false;
                if (anchor is null && FootingDetailSheets.Held(_document, state) is { } kept) { anchor = kept; held = true; }
                var bars = anchor?.Bars ?? [];
                var sheet = writer.FootingSheetOf(group.Key);
                bool? upToDate = sheet is null || state is null ? null
                    : FdList.Status(state, anchor is not null, FootingDetailSheets.Notes(_document, bars)) == FdStatus.UpToDate;
                rows.Add(new Row(DlWork.Footing, group.Key,
                    anchor?.Name ?? group.First().Symbol.Name,
                    [.. group], anchor, null, bars, sheet?.SheetNumber, upToDate, held));
            }

            // Columns: one sheet per family type, drawn over its whole stack.
            var columns = picked.OfType<FamilyInstance>().Where(c => _columns.AllowElement(c)).ToList();
            foreach (var column in DetailRows.Columns(_document, columns, _reads))
            {
                columnStates.TryGetValue(column.Partition, out var state);
                var sheet = writer.ColumnSheetOf(column.Partition);
                rows.Add(new Row(DlWork.Column, column.Partition, column.Title,
                    [.. column.Picked], null, null, column.Bars, sheet?.SheetNumber,
                    Fresh(sheet, state, () => ColumnNotes(column.Bars)), Stack: column.Stack));
            }

            // Beams: one sheet per line of beams, named by the grids it runs along.
            var beams = picked.OfType<FamilyInstance>().Where(b => _beams.AllowElement(b)).ToList();
            if (beams.Count > 0)
                foreach (var (line, name) in BeamDetailSheets.Named(_document, beams))
                {
                    beamStates.TryGetValue(name, out var state);
                    var sheet = writer.BeamSheetOf(name);
                    rows.Add(new Row(DlWork.Beam, name, line.Read.Title,
                        [.. line.Read.Beams], null, line, line.Bars, sheet?.SheetNumber,
                        Fresh(sheet, state, () => BeamDetailSheets.Notes(_document, line.Bars))));
                }

            // Floors: one sheet per floor mark.
            var floors = picked.OfType<Floor>().Where(f => _floors.AllowElement(f)).ToList();
            foreach (var slab in DetailRows.Slabs(floors, _reads))
            {
                slabStates.TryGetValue(slab.Mark, out var state);
                var sheet = writer.SlabSheetOf(slab.Mark);
                rows.Add(new Row(DlWork.Slab, slab.Mark, slab.Title,
                    [.. slab.Picked], null, null, [], sheet?.SheetNumber,
                    Fresh(sheet, state, () => SlabNotes(writer, slab.Reinforcement)),
                    Floors: slab.Floors, Reinforcement: slab.Reinforcement));
            }

            // Stairs: one sheet each.
            foreach (var stair in DetailRows.Stairs(picked.OfType<Stairs>(), _reads))
            {
                stairStates.TryGetValue(stair.Name, out var state);
                var sheet = writer.StairSheetOf(stair.Name);
                rows.Add(new Row(DlWork.Stair, stair.Name, stair.Name,
                    [stair.Stairs], null, null, stair.Bars, sheet?.SheetNumber,
                    Fresh(sheet, state, () => ColumnNotes(stair.Bars)), Stairs: stair.Read));
            }

            return rows;
        }

        /// <summary>Whether a kept sheet still matches the bars now: null with no sheet or no state kept.</summary>
        private static bool? Fresh(ViewSheet? sheet, BdSheetState? state, Func<IReadOnlyList<FdBarNote>> now) =>
            sheet is null || state is null ? null
                : FdList.Status(new FdSheetState("", "", 1, [], state.Bars, state.MadeAt), true, now()) == FdStatus.UpToDate;
    }
}
