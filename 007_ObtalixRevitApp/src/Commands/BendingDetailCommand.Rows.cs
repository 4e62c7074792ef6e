/*
 * Turns the current picks into one row per drafting view for the bending detail. Picks are
 * resolved to elements, and each family instance is given to exactly one kind: beam first, then
 * column, then footing. Each kind is grouped by its own helper and appended in a fixed order:
 * footings, columns, beams, floors, then stairs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;

namespace Obtalix.Revit.App.Commands;

public sealed partial class BendingDetailCommand
{
    private sealed partial class Session
    {
        /// <summary>
        /// The picks as rows, one drafting view each, grouped the way the detail sheets group them:
        /// footings by partition, columns by family type, beams by line, floors by floor mark and
        /// stairs one each. A row's bars are the rebar its hosts hold.
        /// </summary>
        private List<Row> Rows()
        {
            // Picks that resolve to no element are dropped, and an element picked twice is kept
            // once.
            var picked = _picker.Picks.Select(_document.GetElement).Where(e => e is not null).Cast<Element>()
                .DistinctBy(e => e.Id).ToList();
            var rows = new List<Row>();

            var beams = picked.OfType<FamilyInstance>().Where(b => _beams.AllowElement(b)).ToList();
            // The filters are tested in order, so an instance that passes both the beam and column
            // filters counts only as a beam.
            var columns = picked.OfType<FamilyInstance>().Where(c => !_beams.AllowElement(c) && _columns.AllowElement(c)).ToList();
            var footings = picked.OfType<FamilyInstance>()
                .Where(f => !_beams.AllowElement(f) && !_columns.AllowElement(f) && _footings.AllowElement(f)).ToList();

            foreach (var group in footings.GroupBy(FootingRebarMaker.Partition))
            {
                List<Element> hosts = [.. group];
                // A footing whose read gives null adds no bars, and a bar that several footings in
                // the partition return is listed once.
                List<Element> bars = [.. group.SelectMany(f => (IEnumerable<Element>?)_reads.Footing(f)?.Bars ?? [])
                    .DistinctBy(b => b.Id)];
                // The title is the first footing's type name, and the group's footings serve as
                // both host lists.
                rows.Add(new Row(group.Key, DlWork.Footing, group.First().Symbol.Name, hosts, hosts, bars));
            }

            foreach (var column in DetailRows.Columns(_document, columns, _reads))
                rows.Add(new Row(column.Partition, DlWork.Column, column.Title,
                    [.. column.Picked], [.. column.Stack.Select(s => (Element)s.Column)], [.. column.Bars]));

            if (beams.Count > 0)
                foreach (var (line, name) in BeamDetailSheets.Named(_document, beams))
                    rows.Add(new Row(name, DlWork.Beam, line.Read.Title,
                        [.. line.Read.Beams], [.. line.Read.Beams], [.. line.Bars]));

            foreach (var slab in DetailRows.Slabs(picked.OfType<Floor>().Where(f => _floors.AllowElement(f)), _reads))
                rows.Add(new Row(slab.Mark, DlWork.Slab, slab.Title,
                    [.. slab.Picked], [.. slab.Picked], slab.Reinforcement));

            // A stair's name serves as both its row key and its title.
            foreach (var stair in DetailRows.Stairs(picked.OfType<Stairs>(), _reads))
                rows.Add(new Row(stair.Name, DlWork.Stair, stair.Name,
                    [stair.Stairs], [stair.Stairs], [.. stair.Bars]));

            return rows;
        }
    }
}
