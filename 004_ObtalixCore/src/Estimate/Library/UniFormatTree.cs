namespace Obtalix.Core.Estimate.Library;

public sealed record UniFormatRow(UniFormatCode Item, int Depth, bool HasChildren, bool Expanded);

/// Renderer-free view-model: rows in sort-key order with the Expanded flags
/// applied (descendants of a collapsed code that is present are skipped).
/// Search: every word must match the item, case-insensitively on code, Thai
/// name or English name; matches keep their own ancestor chain, and all rows
/// count as expanded while a search is active.
public static class UniFormatTree
{
  /// <summary>
  /// `all`: the catalog codes; `expanded`: codes whose children are shown.
  /// Renders only codes with `Active` set unless `showRetired`.
  /// </summary>
  public static IReadOnlyList<UniFormatRow> Rows(IReadOnlyList<UniFormatCode> all,
    IReadOnlySet<string> expanded, string query, bool showRetired = false)
  {
    var catalog = all.Where(c => showRetired || c.Active)
      .OrderBy(c => UniFormat.SortKey(c.Code)).ToList();
    var present = catalog.Select(c => c.Code).ToHashSet(StringComparer.Ordinal);
    // A code has children when some listed code names it as parent, so a retired child hidden by
    // the filter does not count.
    var withKids = catalog.Select(c => UniFormat.ParentOf(c.Code))
      .Where(p => p.Length > 0).ToHashSet(StringComparer.Ordinal);
    // A null or blank query yields no words and disables search.
    var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    HashSet<string>? keep = null;
    if (words.Length > 0)
    {
      keep = new HashSet<string>(StringComparer.Ordinal);
      // Every word must match one of code, Thai name or English name; words may match different
      // fields. The Thai name compares by current culture.
      foreach (var c in catalog.Where(c => words.All(w => c.Code.Contains(w, StringComparison.OrdinalIgnoreCase)
        || c.NameTh.Contains(w, StringComparison.CurrentCultureIgnoreCase)
        || c.NameEn.Contains(w, StringComparison.OrdinalIgnoreCase))))
        for (var p = c.Code; p.Length > 0; p = UniFormat.ParentOf(p)) keep.Add(p);
    }
    var rows = new List<UniFormatRow>();
    foreach (var c in catalog)
    {
      // While a search is active, only matches and their ancestors are listed; everything else is
      // dropped before the collapse check.
      if (keep != null && !keep.Contains(c.Code)) continue;
      bool Open(string code) => keep != null || expanded.Contains(code);
      var hidden = false;
      // Walks every ancestor, not just the parent, so a collapsed grandparent hides the whole
      // subtree. Ancestors missing from the catalog (retired or absent) never hide anything.
      for (var p = UniFormat.ParentOf(c.Code); p.Length > 0; p = UniFormat.ParentOf(p))
        if (present.Contains(p) && !Open(p)) { hidden = true; break; }
      if (hidden) continue;
      rows.Add(new UniFormatRow(c, c.Level - 1, withKids.Contains(c.Code), Open(c.Code)));
    }
    return rows;
  }
}
