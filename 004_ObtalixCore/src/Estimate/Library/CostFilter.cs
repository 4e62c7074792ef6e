namespace Obtalix.Core.Estimate.Library;

/// <summary>What the dashboard's search makes of the database: by word, by WBS, by ม.14 section, by status.</summary>
public static class CostFilter
{
    public static IReadOnlyList<CostItem> Apply(IEnumerable<CostItem> items, string query, string? wbs,
        bool showRetired = false, string? masterFormat = null)
    {
        var prefix = masterFormat is null ? null : MasterFormat.Prefix(masterFormat);
        // A null or blank query gives no words, and All over no words is true, so every item
        // passes this filter.
        var words = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return items
            .Where(i => showRetired || i.Active)
            .Where(i => wbs is null || i.Wbs.Any(w => Obtalix.Core.Estimate.Library.Wbs.IsUnder(w, wbs)))
            .Where(i => prefix is null || i.Code.StartsWith(prefix, StringComparison.Ordinal))
            .Where(i => words.All(word =>
                i.Code.Contains(word, StringComparison.OrdinalIgnoreCase)
                || i.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                || i.Unit.Contains(word, StringComparison.OrdinalIgnoreCase)
                || i.Shop.Contains(word, StringComparison.OrdinalIgnoreCase)
                || i.Brand.Contains(word, StringComparison.OrdinalIgnoreCase)
                || i.Barcode.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>How many active items sit under each WBS code.</summary>
    public static IReadOnlyDictionary<string, int> CountsUnder(IEnumerable<WbsCode> tree, IEnumerable<CostItem> items)
    {
        // Duplicate codes in the tree make ToDictionary throw.
        var active = items.Where(i => i.Active).ToList();
        return tree.ToDictionary(w => w.Code, w =>
            active.Count(i => i.Wbs.Any(c => Obtalix.Core.Estimate.Library.Wbs.IsUnder(c, w.Code))), StringComparer.Ordinal);
    }

    /// <summary>Why an item cannot be filed, or null when it can - a problem stops the form from saving.</summary>
    public static string? Problem(CostItem item, IReadOnlyCollection<CostItem> all, string? editing,
        IReadOnlyCollection<WbsCode> tree)
    {
        // Checks run in order and only the first problem is reported.
        if (string.IsNullOrWhiteSpace(item.Code)) return "ใส่รหัสรายการ";
        if (string.IsNullOrWhiteSpace(item.Name)) return "ใส่ชื่อรายการ";
        if (string.IsNullOrWhiteSpace(item.Unit)) return "ใส่หน่วย";
        if (item.MatRate < 0 || item.LabRate < 0) return "ราคาต้องไม่ติดลบ";
        // An item may keep its own code while being edited; a null editing value means a new item,
        // so any existing match is a duplicate.
        if (!string.Equals(item.Code, editing, StringComparison.Ordinal) && all.Any(c => c.Code == item.Code))
            return $"รหัส {item.Code} มีอยู่แล้ว";
        // Every WBS code must exist in the tree; an item with no WBS codes passes.
        if (item.Wbs.FirstOrDefault(w => tree.All(t => t.Code != w)) is { } unknown)
            return $"ไม่มีหมวด WBS {unknown} ในคลัง";
        return null;
    }

    /// <summary>How many active items a ม.14 section holds, itself and its children. One section may claim
    /// another's code (02 42 11 belongs to both 02 42 and 02 42 11); a price is no less a price for being
    /// counted twice.</summary>
    public static IReadOnlyDictionary<string, int> CountsUnder(IEnumerable<MasterFormatCode> tree,
        IEnumerable<CostItem> items)
    {
        // Retired items are never counted, whatever the search shows.
        var codes = items.Where(i => i.Active).Select(i => i.Code).ToList();
        return tree.ToDictionary(m => m.Code, m =>
            codes.Count(c => c.StartsWith(MasterFormat.Prefix(m.Code), StringComparison.Ordinal)), StringComparer.Ordinal);
    }
}
