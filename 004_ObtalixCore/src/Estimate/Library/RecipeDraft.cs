/*
 * Holds the recipe items of every category being edited and compares the current map with a
 * snapshot of the last save to report unsaved categories. Set and Merge change only the current
 * map; Saved and Kept move the snapshot, for all categories or one. Neither map keeps empty
 * recipes, and Same treats a missing entry as an empty list.
 */
namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// รีซีปของทุกหมวด ใน editor เดียว + บันทึกทีละหมวด
/// รีซีปเป็นของหมวด ไม่ใช่ของสินค้า · การคำนวณอยู่ที่ <see cref="Recipes"/>
///
/// ใครเรียก: หน้าแก้รีซีป (editor)
/// </summary>
public sealed class RecipeDraft
{
    /// <summary>
    /// Its order sets the order of Changed and Rows, and only its codes are checked by Changed.
    /// </summary>
    private readonly IReadOnlyList<UniFormatCode> _catalog;
    private readonly Dictionary<string, IReadOnlyList<RecipeItem>> _now;
    /// <summary>
    /// Snapshot at the last save; entries can be the very list objects in _now, since Set replaces
    /// lists rather than editing them.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<RecipeItem>> _then;

    public RecipeDraft(
        IReadOnlyList<UniFormatCode> catalog,
        IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> recipes)
    {
        _catalog = catalog;
        _now = recipes.Where(p => p.Value.Count > 0)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _then = new Dictionary<string, IReadOnlyList<RecipeItem>>(_now, StringComparer.Ordinal);
    }

    /// <summary>รีซีปของทุกหมวดในตอนนี้ ไม่เก็บหมวดที่ว่าง</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> All => _now;

    /// <summary>หมวดที่ปัจจุบันไม่เหมือนตอนบันทึกล่าสุด ("แก้แล้ว ยังไม่บันทึก")</summary>
    public IReadOnlyList<string> Changed =>
        _catalog.Select(c => c.Code)
            .Where(c => !Same(_now.GetValueOrDefault(c), _then.GetValueOrDefault(c)))
            .ToList();

    /// <summary>รายการของหมวดนี้เอง (ไม่ใช่ที่คำนวณให้)</summary>
    public IReadOnlyList<RecipeItem> Own(string code) =>
        _now.GetValueOrDefault(code) ?? [];

    /// <summary>บันทึกสำเร็จแล้ว สถานะ "แก้แล้ว" ถูกรีเซ็ต</summary>
    public void Saved()
    {
        _then.Clear();
        foreach (var (code, items) in _now)
        {
            _then[code] = items;
        }
    }

    /// <summary>บันทึกหมวดนี้สำเร็จแล้ว ใส่ค่าและถือว่าหมวดนี้ไม่มีการแก้ค้าง</summary>
    public void Kept(string code, IReadOnlyList<RecipeItem> items)
    {
        // Going through Set applies the emptiness rule, then the snapshot takes the stored copy so
        // Same sees the code as unchanged.
        Set(code, items);
        if (items.Count == 0)
        {
            _then.Remove(code);
            return;
        }

        _then[code] = _now[code];
    }

    public void Set(string code, IReadOnlyList<RecipeItem> items)
    {
        if (items.Count == 0)
        {
            _now.Remove(code);
            return;
        }

        // ToList stores a copy, so later changes to the caller's list do not reach the draft.
        _now[code] = items.ToList();
    }

    /// <summary>ใส่รีซีปจากภายนอก เฉพาะหมวดที่ต่างจากตอนนี้ คืนจำนวนหมวดที่เปลี่ยน</summary>
    public int Merge(IReadOnlyList<(string Code, IReadOnlyList<RecipeItem> Items)> rows)
    {
        var added = 0;
        foreach (var (code, items) in rows)
        {
            // Unchanged rows are skipped, so importing the same data twice returns 0; an empty
            // list for a code that has a recipe removes it and counts.
            if (Same(_now.GetValueOrDefault(code), items))
            {
                continue;
            }

            Set(code, items);
            added++;
        }

        return added;
    }

    /// <summary>
    /// แถวสำหรับ editor · ไม่มีคำค้น = ทุกหมวดระดับ 2 และหมวดระดับ 3 ที่มีรีซีปของตัวเอง
    /// มีคำค้น = หมวดที่รหัส ชื่อ หรือรายการในรีซีปตรงกับคำค้น
    /// </summary>
    public IReadOnlyList<RecipeRow> Rows(string? query)
    {
        var q = (query ?? string.Empty).Trim();
        var rows = new List<RecipeRow>();

        foreach (var catalog in _catalog.Where(c => c.Level >= 2))
        {
            var own = Own(catalog.Code);
            if (q.Length == 0 && catalog.Level >= 3 && own.Count == 0)
            {
                continue;
            }

            // The query is matched against the code, NameTh and the names of own items only, not
            // inherited ones.
            if (q.Length > 0
                && !catalog.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !catalog.NameTh.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                && !own.Any(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            {
                continue;
            }

            var (from, items) = Recipes.Resolve(catalog.Code, _now);
            // No resolving category gives Fixed, the row's own code gives Own, and any other code
            // gives Inherited.
            var source = from is null ? RecipeSource.Fixed
                : from == catalog.Code ? RecipeSource.Own : RecipeSource.Inherited;
            rows.Add(new RecipeRow(catalog, items, source));
        }

        return rows;
    }

    private static bool Same(IReadOnlyList<RecipeItem>? a, IReadOnlyList<RecipeItem>? b) =>
        (a ?? []).SequenceEqual(b ?? []);
}

/// <summary>แถวใน editor: หมวด รีซีป และที่มาของรีซีป</summary>
public sealed record RecipeRow(UniFormatCode Code, IReadOnlyList<RecipeItem> Items, RecipeSource Source);
