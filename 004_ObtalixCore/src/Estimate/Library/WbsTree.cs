namespace Obtalix.Core.Estimate.Library;

public static class WbsTree
{
    /// <summary>The NEEDS dialog's code list — filtered to the query when one is typed, in document order.</summary>
    public static IReadOnlyList<WbsRow> Rows(IReadOnlyList<WbsCode> all, IReadOnlySet<string> expanded,
        string query, bool showRetired = false)
    {
        // Ordinal sort on the code string puts each parent directly before its children, which
        // gives document order as long as codes share prefixes.
        var codes = all.Where(w => showRetired || w.Active).OrderBy(w => w.Code, StringComparer.Ordinal).ToList();
        var byCode = codes.Select(w => w.Code).ToHashSet(StringComparer.Ordinal);
        var parents = codes.Select(w => Wbs.Parent(w.Code)).Where(p => p != null).ToHashSet(StringComparer.Ordinal);

        var words = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        HashSet<string>? keep = null;                       // hits + their ancestors, while filtering
        if (words.Length > 0)
        {
            keep = new HashSet<string>(StringComparer.Ordinal);
            // Every word must match, either in the code (case-sensitive) or in the name
            // (case-insensitive), and each hit keeps its whole ancestor chain so the path to it
            // stays visible.
            foreach (var hit in codes.Where(w => words.All(word => w.Code.Contains(word, StringComparison.Ordinal)
                || w.Name.Contains(word, StringComparison.OrdinalIgnoreCase))))
                for (var c = hit.Code; c != null; c = Wbs.Parent(c)) keep.Add(c);
        }

        var list = new List<WbsRow>();
        foreach (var w in codes)
        {
            if (keep != null && !keep.Contains(w.Code)) continue;
            // Hidden while an ANCESTOR is both collapsed and known to the document — the parent may not be here at all.
            var hidden = false;
            // An ancestor missing from the list is skipped rather than treated as collapsed, so
            // orphan codes still show.
            for (var p = Wbs.Parent(w.Code); p != null; p = Wbs.Parent(p))
                if (byCode.Contains(p) && !IsExpanded(p)) { hidden = true; break; }
            // Depth is Level minus one, so top-level codes sit at indent zero.
            if (!hidden) list.Add(new WbsRow(w, w.Level - 1, parents.Contains(w.Code), IsExpanded(w.Code)));
        }
        return list;

        // A non-null keep means a query is active, and every row counts as expanded so no match is
        // hidden under a collapsed parent.
        bool IsExpanded(string code) => keep != null || expanded.Contains(code);   // expand-all while filtering
    }
}
