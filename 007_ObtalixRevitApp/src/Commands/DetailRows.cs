using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Revit.Adapter;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Rows presented by the per-element detail-sheet commands before any exchange creation.
/// Columns are one deliverable per family symbol (partition = negated family-symbol id), slabs one per
/// floor mark, stairs one per element.
/// </summary>
internal static class DetailRows
{
    /// One column column-line final sheet: the picked members, their union stack, and the masterform-included rebars.
    public sealed record ColumnRow(
        string Partition,
        string Title,
        IReadOnlyList<FamilyInstance> Picked,
        IReadOnlyList<RevitColumnRebar.Read> Stack,
        IReadOnlyList<Rebar> Bars);

    /// One floor-mark sheet: the picked floors, their reads, and the reinforcement they own.
    public sealed record SlabRow(
        string Mark,
        string Title,
        IReadOnlyList<Floor> Picked,
        IReadOnlyList<RevitSlabRebar.Read> Floors,
        IReadOnlyList<Element> Reinforcement);

    /// <summary>Memoized readers for one command's pick: composite stacks and per-element reads repeat across the partition / header / pdf passes and each re-read walks the moment frame.</summary>
    public sealed class Reads
    {
        private readonly Dictionary<ElementId, object?> _known = new();
        public RevitColumnRebar.Read Column(FamilyInstance c) => Get(c.Id, () => RevitColumnRebar.Of(c));
        public RevitSlabRebar.Read Floor(Floor f) => Get(f.Id, () => RevitSlabRebar.ReadFloor(f));
        public RevitStairRebar.Read Stairs(Stairs s) => Get(s.Id, () => RevitStairRebar.ReadStairs(s));
        public FootingDetailSheets.Anchor? Footing(FamilyInstance f) => Get(f.Id, () => FootingDetailSheets.Of(f));

        public void Clear() => _known.Clear();

        private T? Get<T>(ElementId id, System.Func<T> read) where T : class
        {
            // A stored null is returned as-is without re-reading. Entries for every reader kind
            // share one dictionary keyed only by element id, and a value of another type comes
            // back as null.
            if (_known.TryGetValue(id, out var v)) return v as T;
            var r = read();
            _known[id] = r;
            return r;
        }
    }

    /// One stairs sheet: the stairs' title, its read and its rebars.
    public sealed record StairRow(string Name, Stairs Stairs, RevitStairRebar.Read Read, IReadOnlyList<Rebar> Bars);

    /// <summary>One sheet per picked family symbol; columns standing on the first pick's plan point form its stack, ordered bottom to top.</summary>
    public static IEnumerable<ColumnRow> Columns(Document document, IEnumerable<FamilyInstance> columns,
        Reads? reads = null)
    {
        foreach (var g in columns.GroupBy(c => c.Symbol.Id))
        {
            var picked = g.ToList();
            var first = picked[0];
            var at = (first.Location as LocationPoint)?.Point ?? first.GetTransform().Origin;
            // Only the first pick's plan point is searched. Other picks of the same symbol
            // standing elsewhere join the row only if they fall within 0.15 internal units (feet,
            // about 46 mm) in X and Y, at any height. The matches come from the whole document, so
            // the row's members can include unpicked columns.
            var all = at == null ? picked : new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_StructuralColumns).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(c => ((c.Location as LocationPoint)?.Point ?? c.GetTransform().Origin) is { } p
                    && System.Math.Abs(p.X - at.X) < 0.15 && System.Math.Abs(p.Y - at.Y) < 0.15)
                .ToList();
            // Sorting by frame origin Z puts the stack bottom to top, whatever order the collector
            // returns.
            var stack = all.Select(c => reads == null ? RevitColumnRebar.Of(c) : reads.Column(c))
                .OrderBy(c => c.Frame.Origin.Z).ToList();
            // Partition is "N" plus the negated symbol id, e.g. symbol id 123 gives "N-123".
            // The title is "เสา " and the type mark; without a type mark, the symbol name.
            yield return new ColumnRow($"N{-g.Key.Value}",
                "เสา " + (document.GetElement(g.Key).get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() is { Length: > 0 } mark ? mark : first.Symbol.Name),
                all, stack,
                stack.SelectMany(r => RebarHostData.GetRebarHostData(r.Column)?.GetRebarsInHost() ?? []).ToList());
        }
    }

    public static IEnumerable<SlabRow> Slabs(IEnumerable<Floor> floors, Reads? known = null)
    {
        // Several floor elements on one floor mark are ONE level's deliverable, not one sheet each.
        foreach (var level in floors.GroupBy(FloorMark))
        {
            var reads = level.Select(f => known == null ? RevitSlabRebar.ReadFloor(f) : known.Floor(f))
                .OfType<RevitSlabRebar.Read>().ToList();
            // A floor mark where no floor yields a read produces no row at all.
            if (reads.Count == 0) continue;
            var reinforcement = level.SelectMany(f => RevitSlabRebar.Owned(f).Cast<Element>()
                .Concat(RevitSlabRebar.OwnedPaths(f)).Concat(RevitSlabRebar.OwnedMesh(f))).ToList();
            yield return new SlabRow(level.Key,
                reads[0].Title + (reads.Count > 1 ? $" · {reads.Count} แผ่น" : ""),
                [.. level], reads, reinforcement);
        }
    }

    /// <summary>Display mark for a floor-level deliverable, shared by <see cref="SlabRow.Mark"/> and the pdf base name.</summary>
    public static string FloorMark(Floor floor) =>
        floor.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { Length: > 0 } mark
            ? mark
            : RevitSlabRebar.Owned(floor).Select(a => a.get_Parameter(BuiltInParameter.ARRAY_MARK)?.AsString()).FirstOrDefault(p => !string.IsNullOrEmpty(p))
              ?? $"พื้น {floor.Id.Value}";

    public static IEnumerable<StairRow> Stairs(IEnumerable<Stairs> stairs, Reads? known = null)
    {
        // A stairs element picked twice yields one row. Stairs whose read is null get no row.
        foreach (var s in stairs.DistinctBy(x => x.Id))
        {
            var read = known != null ? known.Stairs(s) : RevitStairRebar.ReadStairs(s);
            if (read == null)
            {
                continue;
            }
            var name = s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { Length: > 0 } mark ? mark : $"บันได {s.Id.Value}";
            yield return new StairRow(name, s, read, RevitStairRebar.Owned(s));
        }
    }
}
