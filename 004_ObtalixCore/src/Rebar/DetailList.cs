namespace Obtalix.Core.Rebar;

/// <summary>The detail list's decisions, host-neutral so a test holds
/// them without loading the host.</summary>
public static class DetailList
{
    /// <summary>The works the list carries: footing, beam, column,
    /// slab, stair.</summary>
    public static readonly IReadOnlyList<DlWork> Works =
        [DlWork.Footing, DlWork.Beam, DlWork.Column, DlWork.Slab, DlWork.Stair];

    /// <summary>The works a command here can make a sheet for: footings
    /// and beams.</summary>
    public static readonly IReadOnlySet<DlWork> Made =
        new HashSet<DlWork> { DlWork.Footing, DlWork.Beam };

    /// <summary>The works whose sheet is laid over a layout: footings
    /// and beams.</summary>
    public static readonly IReadOnlySet<DlWork> ByLayout =
        new HashSet<DlWork> { DlWork.Footing, DlWork.Beam };

    /// <summary>The rows this work carries (all rows when no work is
    /// given), ordered by sheet name with a trailing digit run ordered as
    /// a number — B2 before B10.</summary>
    public static IReadOnlyList<DlListRow> Of(
        IEnumerable<DlListRow> rows, DlWork? work) =>
        rows.Where(r => work is null || r.Work == work)
            .OrderBy(r => r.Sheet, NumberOrder.Instance).ToList();

    /// <summary>The number of rows the work carries here.</summary>
    public static int Count(IEnumerable<DlListRow> rows, DlWork? work) =>
        rows.Count(r => work is null || r.Work == work);

    /// <summary>Which layout a sheet is laid over: the chosen one, else
    /// the one it was drawn by, else the work's default — each only while
    /// the library still holds it; null when none is.</summary>
    public static string? LayoutFor(string? chosen, string? drawnBy,
        string? workDefault, IReadOnlyCollection<string> library)
    {
        // Each candidate counts only while the library holds it, so a removed layout falls through
        // to the next.
        if (chosen is not null && library.Contains(chosen)) return chosen;
        if (drawnBy is not null && library.Contains(drawnBy)) return drawnBy;
        return workDefault is not null && library.Contains(workDefault)
            ? workDefault : null;
    }

    /// <summary>A schedule row's side key as the word a reader sees on the
    /// sheet's own schedule, with its span (counted from one) and any
    /// qualifier.</summary>
    public static string BeamSideWord(string side)
    {
        // The key reads side, then zero-based span, then qualifier, split by bars; for example
        // "Top|0|L" becomes "เหล็กบน ช่วง 1 (L)".
        string[] p = side.Split('|');
        var word = p[0] switch
        {
            "Top" => "เหล็กบน",
            "Bottom" => "เหล็กล่าง",
            "TopExtra" => "เหล็กบนเสริม",
            "BottomExtra" => "เหล็กล่างเสริม",
            "Ties" => "ปลอก",
            "SpecialTies" => "ปลอกพิเศษ",
            _ => p[0],
        };
        // A span that is not a number is left out, and an empty qualifier adds nothing.
        if (p.Length > 1 && int.TryParse(p[1], out var z)) word += $" ช่วง {z + 1}";
        if (p.Length > 2 && p[2].Length > 0) word += " (" + p[2] + ")";
        return word;
    }

    /// <summary>One row per side: its distinct bars joined, the counts
    /// summed, the widest spacing, and the ids joined when there are
    /// several.</summary>
    public static IReadOnlyList<FdBarNote> BySide(IEnumerable<FdBarNote> sets) =>
        sets.GroupBy(b => b.Side, System.StringComparer.Ordinal)
            .Select(g => new FdBarNote(g.Key,
                string.Join("+", g.Select(b => b.Bar).Distinct()
                    .OrderBy(b => b, System.StringComparer.Ordinal)),
                g.Sum(b => b.Count), g.Max(b => b.Spacing),
                g.Count() == 1
                    ? g.First().Id
                    : string.Join(',', g.Select(b => b.Id)
                        .OrderBy(i => i, System.StringComparer.Ordinal))))
            .OrderBy(b => b.Side, System.StringComparer.Ordinal).ToList();

    private sealed class NumberOrder : IComparer<string>
    {
        public static readonly NumberOrder Instance = new();
        public int Compare(string? a, string? b)
        {
            (string Text, long Number) ka = Split(a ?? "");
            (string Text, long Number) kb = Split(b ?? "");
            // The text before the trailing digits decides the order first, ordinal.
            int text = string.CompareOrdinal(ka.Text, kb.Text);
            if (text != 0) return text;
            // When both the text and the number match, as with "B02" and "B2", the full strings
            // decide, so distinct names never compare equal.
            return ka.Number == kb.Number
                ? string.CompareOrdinal(a, b) : ka.Number.CompareTo(kb.Number);
        }

        static (string Text, long Number) Split(string s)
        {
            // A name with no trailing digits gets -1, which places it before any numbered name
            // sharing its text; a digit run too long for a long also gets -1.
            int i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1])) i--;
            return (s[..i], i < s.Length && long.TryParse(s[i..], out var n) ? n : -1);
        }
    }

}
