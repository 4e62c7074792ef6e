namespace Obtalix.Core.Sheets;

/// <summary>
/// One sheet of a drawing set, as the board shows it: an identity, a number,
/// a name, and whether it is included in the set.
/// </summary>
public sealed record SoSheet(
    string Id,
    string Number,
    string Name,
    bool Included = true);

/// <summary>
/// The board's arrangement of sheets and its included/excluded checkboxes: the
/// sheets in their current order, whether each is to be numbered.
/// </summary>
public sealed class SheetBoard
{
    private readonly List<SoSheet> _sheets;

    /// <param name="sheets">The sheets, in any order — the stored set order is applied.</param>
    /// <param name="setOrder">The stored drawing-set order, by sheet Id; sheets it lists come first, in that order, and only they are included; NULL includes every sheet and sorts the set by number.</param>
    public SheetBoard(IEnumerable<SoSheet> sheets, IReadOnlyList<string>? setOrder)
    {
        var all = sheets.ToList();
        if (setOrder is null)
        {
            _sheets = all.Select(s => s with { Included = true })
                .OrderBy(s => s.Number, Naming.NaturalOrder.Instance).ToList();
            return;
        }

        // A sheet Id repeated in the stored order takes its first position, so ToDictionary never
        // sees a duplicate key.
        var position = setOrder.Select((id, i) => (id, i)).GroupBy(p => p.id)
            .ToDictionary(g => g.Key, g => g.First().i);
        // Sheets the stored order does not list are excluded and sort after all listed ones, by
        // number.
        _sheets = all.Select(s => s with { Included = position.ContainsKey(s.Id) })
            .OrderBy(s => position.TryGetValue(s.Id, out var p) ? p : int.MaxValue)
            .ThenBy(s => s.Number, Naming.NaturalOrder.Instance).ToList();
    }

    public IReadOnlyList<SoSheet> Sheets => _sheets;
    /// <summary>
    /// Each read builds a new list, so it does not follow later board changes.
    /// </summary>
    public IReadOnlyList<SoSheet> Included => _sheets.Where(s => s.Included).ToList();

    /// <summary>Moves the sheets at the given positions to a gap, counted over the sheet list with the dragged sheets in it. The moved sheets keep their relative order.</summary>
    public void MoveToGap(IReadOnlyCollection<int> from, int gap)
    {
        // Out-of-range and repeated positions are dropped, so a stale or doubled selection moves
        // each sheet once or does nothing.
        var movedIndices = from.Where(i => i >= 0 && i < _sheets.Count).Distinct().OrderBy(i => i).ToList();
        if (movedIndices.Count == 0)
        {
            return;
        }

        var moved = movedIndices.Select(i => _sheets[i]).ToList();
        // Moving sheets that sit above the gap leaves positions above the gap point one place sooner.
        var movedAbove = movedIndices.Count(i => i < gap);
        // Removing from the highest index down keeps the lower indices still pointing at the same
        // sheets.
        foreach (var i in movedIndices.OrderByDescending(i => i))
        {
            _sheets.RemoveAt(i);
        }

        // Removing the moved sheets first shifts every gap after them, so the insert point drops
        // by the count removed above it. For example, with A B C D E, moving positions {0,1} to
        // gap 4 removes two sheets above the gap, inserts at 2, and gives C D A B E.
        _sheets.InsertRange(Math.Clamp(gap - movedAbove, 0, _sheets.Count), moved);
    }

    /// <summary>The board's Sort — the sheets in their number order, the included group above the excluded one.</summary>
    public void SortByNumber()
    {
        var sorted = _sheets.OrderBy(s => s.Included ? 0 : 1)
            .ThenBy(s => s.Number, Naming.NaturalOrder.Instance).ToList();
        _sheets.Clear();
        _sheets.AddRange(sorted);
    }

    /// <summary>Sets the included/excluded flag of every sheet at the given positions.</summary>
    public void Include(IEnumerable<int> at, bool included)
    {
        foreach (var i in at)
        {
            if (i >= 0 && i < _sheets.Count)
            {
                // Records are immutable, so the flag change replaces the list entry rather than
                // mutating it.
                _sheets[i] = _sheets[i] with { Included = included };
            }
        }
    }

    /// <summary>
    /// The renumbering the current numbers imply: the sheets in board order,
    /// the excluded ones locked to the numbers they have.
    /// </summary>
    public SnPlan Renumber()
    {
        var sheets = Sheets.Select(s => new SnSheet(s.Id, s.Number, s.Name, !s.Included)).ToList();
        // Excluded sheets are locked, so only included sheets are grouped and given new numbers.
        var groups = SheetNumbering.Groups(sheets.Where(s => !s.Locked));
        // Sheet Ids must be unique here: ToDictionary throws on a repeated Id.
        var order = _sheets.Select((s, i) => (s.Id, i)).ToDictionary(p => p.Id, p => p.i);
        return SheetNumbering.Plan(
            groups.Select(g => g with { Sheets = g.Sheets.OrderBy(id => order[id]).ToList() }).ToList(),
            sheets);
    }
}
