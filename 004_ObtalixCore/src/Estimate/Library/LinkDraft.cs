/*
 * Holds an editable map from UniFormat codes to WBS heading codes, plus a snapshot taken at load
 * so Changed can report which catalog codes differ. Add, Remove and Merge edit the working map in
 * place. Rows reads it and fills items that have no links of their own from the nearest ancestor
 * at level 2 or deeper. When asked, Rows also ranks WBS headings against an item's names through
 * Core and Common. An empty list is never stored, and that absence is what makes an item fall back
 * to its parent's links.
 */
namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// ร่างการเชื่อมรายการ UniFormat กับหมวดงาน WBS <c>_links</c> คือสิ่งที่แก้ — รายการที่ไม่มีของเชื่อม
/// <em>ของตัวเอง</em> จะ<em>ใช้ของแม่</em>
/// </summary>
public sealed class LinkDraft
{
    private readonly IReadOnlyList<UniFormatCode> _catalog;
    private readonly Dictionary<string, UniFormatCode> _byCode;
    private readonly IReadOnlyList<WbsCode> _wbs;
    private readonly Dictionary<string, WbsCode> _wbsByCode;
    /// <summary>
    /// Keyed by UniFormat code; each list is de-duplicated, non-empty and keeps its order, which
    /// matters because Changed and Merge compare lists in sequence.
    /// </summary>
    private readonly Dictionary<string, List<string>> _links;
    /// <summary>
    /// Holds its own list copies, since Add edits the working lists in place and would otherwise
    /// change the snapshot too.
    /// </summary>
    private readonly Dictionary<string, List<string>> _original;

    public LinkDraft(IReadOnlyList<UniFormatCode> catalog,
        IReadOnlyDictionary<string, IReadOnlyList<string>> links, IReadOnlyList<WbsCode> wbs)
    {
        _catalog = catalog;
        _byCode = catalog.ToDictionary(c => c.Code, StringComparer.Ordinal);
        _wbs = wbs;
        _wbsByCode = wbs.ToDictionary(w => w.Code, StringComparer.Ordinal);
        // Empty entries are dropped and repeated targets removed, so a key in the map always means
        // the item has links of its own.
        _links = links.Where(p => p.Value.Count > 0)
            .ToDictionary(p => p.Key, p => p.Value.Distinct(StringComparer.Ordinal).ToList(),
                StringComparer.Ordinal);
        _original = _links.ToDictionary(p => p.Key, p => p.Value.ToList(), StringComparer.Ordinal);
    }

    /// <summary>เฉพาะรหัสที่มีของเชื่อมอยู่จริง</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Links =>
        _links.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value.ToList(), StringComparer.Ordinal);

    /// <summary>รหัสที่แก้เทียบกับเมื่อโหลด</summary>
    public IReadOnlyList<string> Changed =>
        _catalog.Select(c => c.Code)
            .Where(c => !Own(c, _links).SequenceEqual(Own(c, _original), StringComparer.Ordinal)).ToList();

    /// <summary>ของเชื่อม<em>ของรายการนั้นเอง</em> — ไม่ใช่ที่ได้รับ</summary>
    public IReadOnlyList<string> OwnOf(string code) => Own(code, _links);

    public WbsCode? WbsOf(string code) => _wbsByCode.GetValueOrDefault(code);

    public void Add(string code, string wbs)
    {
        if (!_links.TryGetValue(code, out var list)) _links[code] = list = [];
        // A repeated Add of the same pair leaves a single link, and new targets go to the end of
        // the list.
        if (!list.Contains(wbs, StringComparer.Ordinal)) list.Add(wbs);
    }

    /// <summary>เลิกเชื่อม เหลือ 0 แล้วจะ<em>ใช้ของแม่</em></summary>
    public void Remove(string code, string wbs)
    {
        if (!_links.TryGetValue(code, out var list)) return;
        list.Remove(wbs);
        // Deleting the emptied key keeps the no-empty-list rule, so the item shows as inheriting
        // again.
        if (list.Count == 0) _links.Remove(code);
    }

    /// <summary>นำเข้า — รายการใหม่ก็เพิ่ม, เลิกเป็นว่าง แล้วจะใช้ของแม่ ผลเป็นจำนวนรหัสที่เปลี่ยน</summary>
    public int Merge(IReadOnlyList<(string Code, IReadOnlyList<string> Wbs)> rows)
    {
        var n = 0;
        // Each row is compared with the state left by earlier rows; a row whose de-duplicated
        // targets equal the current own links in the same order is skipped. For example, an empty
        // row for a code holding one link deletes the key and adds 1.
        foreach (var (code, wbs) in rows)
        {
            var list = wbs.Distinct(StringComparer.Ordinal).ToList();
            if (OwnOf(code).SequenceEqual(list, StringComparer.Ordinal)) continue;
            ++n;
            if (list.Count == 0) _links.Remove(code);
            else _links[code] = list;
        }
        return n;
    }

    public IReadOnlyList<LinkRow> Rows(LinkFilter filter, bool suggest)
    {
        var query = filter.Query?.Trim() ?? string.Empty;
        var rows = new List<LinkRow>();
        foreach (var code in _catalog)
        {
            if (code.Level < 2) continue;     // ระดับ 1 เป็นหมวดให้เลือก ไม่รับของเอง
            var own = OwnOf(code.Code);
            var inherited = own.Count > 0 ? Array.Empty<string>() : InheritedOf(code.Code);
            var source = own.Count > 0 ? LinkSource.Explicit
                : inherited.Count > 0 ? LinkSource.Inherited : LinkSource.None;

            // มีรหัสที่ใช้อยู่: แสดงเฉพาะรายการที่มีรหัสใช้อยู่ขึ้นต้นด้วยรหัสนั้น
            if (filter.UsedCodes is { } used)
            {
                // A code is kept when it begins any used code, so with used code B1010 both B10
                // and B1010 appear.
                if (!used.Any(u => u.StartsWith(code.Code, StringComparison.Ordinal))) continue;
            }
            else if (query.Length == 0 && !filter.ShowInherited && code.Level >= 3 && own.Count == 0)
                continue;   // รายการเฉพาะทางที่ไม่มีของเชื่อมเอง

            if (filter.OnlyUnlinked && source != LinkSource.None) continue;
            if (query.Length > 0 && !Matches(code, own, query)) continue;

            rows.Add(new LinkRow(code, own, inherited, source,
                suggest ? Suggest(code, own, inherited) : Array.Empty<WbsCode>()));
        }
        return rows;
    }

    /// <summary>ของเชื่อมที่ได้รับ — เดินขึ้นทีละระดับ ใช้อันแรกที่ไม่ว่าง</summary>
    private IReadOnlyList<string> InheritedOf(string code)
    {
        // Returns the first ancestor with own links; the climb stops once UniFormat.LevelOf
        // reports below 2, so level-1 groups never pass links down.
        var parent = UniFormat.ParentOf(code);
        while (UniFormat.LevelOf(parent) >= 2)
        {
            var own = OwnOf(parent);
            if (own is { Count: > 0 }) return own;
            parent = UniFormat.ParentOf(parent);
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// The Thai name and WBS heading names compare by current culture, codes and the English name
    /// by ordinal rules; only own links are searched, not inherited ones.
    /// </summary>
    private bool Matches(UniFormatCode code, IReadOnlyList<string> own, string query) =>
        code.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
        || code.NameTh.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || code.NameEn.Contains(query, StringComparison.OrdinalIgnoreCase)
        || own.Any(w => w.Contains(query, StringComparison.Ordinal)
            || _wbsByCode.TryGetValue(w, out var h) && h.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// แนะนำ — ตัดคำนำ งาน, ค.ส.ล. และตัวเลข แล้วดูว่าตัวอักษรต่อกันร่วมกันยาวที่สุดกี่ตัว
    /// รายการผ้าม่านกับรายการไม้ฝา อาจแนะนำหมวดเดียวกัน — คนเลือกเอง
    /// </summary>
    private IReadOnlyList<WbsCode> Suggest(UniFormatCode code, IReadOnlyList<string> own, IReadOnlyList<string> inherited)
    {
        var keys = new List<string> { Core(code.NameTh) };
        if (code.Group.Length > 0) keys.Add(Core(code.Group));
        if (code.Level >= 3 && _byCode.TryGetValue(code.Parent, out var parent)) keys.Add(Core(parent.NameTh));

        // หมวดที่เชื่อมอยู่ ระดับ 4 ใช้หมวดแม่แทน
        var acceptable = own.Concat(inherited).Concat(InheritedOf(code.Code))
            .Select(a => Wbs.Level(a) == 4 ? Wbs.Parent(a)! : a).Distinct().ToList();

        // Acceptable headings merge own, inherited and ancestor links, lifting a level-4 link to
        // its level-3 parent so its siblings count; a candidate strictly below one is Exact.
        var scored = new List<(WbsCode Wbs, int Score, bool Exact)>();
        foreach (var w in _wbs)
        {
            if (!w.Active || Wbs.Level(w.Code) < 2 || own.Contains(w.Code, StringComparer.Ordinal)) continue;
            var score = keys.Max(k => Common(k, w.Name));
            // Score is the longest shared run of non-space characters against any key; under 3
            // counts as no match.
            if (score < 3) continue;
            scored.Add((w, score, acceptable.Any(a => a != w.Code && Wbs.IsUnder(w.Code, a))));
        }
        if (scored.Count == 0) return Array.Empty<WbsCode>();

        // ที่อยู่ใต้หมวดที่เชื่อมอยู่มาก่อน แล้วตามคะแนน — ตัดที่ห่างจากคะแนนสูงสุดเกิน 1
        var best = scored.Max(s => s.Score);
        // Exact candidates always stay, others must be within 1 of the best: non-exact scores 7, 6
        // and 4 keep only 7 and 6. Exact ones sort first, ties go by code, and at most three
        // return.
        return scored.Where(s => s.Exact || s.Score >= best - 1)
            .OrderByDescending(s => s.Exact).ThenByDescending(s => s.Score).ThenBy(s => s.Wbs.Code,
                StringComparer.Ordinal)
            .Take(3).Select(s => s.Wbs).ToList();
    }

    private static string Core(string name)
    {
        // Strips a leading งาน, every ค.ส.ล. and everything from the first digit on; a name
        // starting with a digit keeps it, because the cut needs an index above 0.
        var core = name.StartsWith("งาน", StringComparison.Ordinal) ? name[3..] : name;
        core = core.Replace("ค.ส.ล.", string.Empty, StringComparison.Ordinal);
        var cut = core.IndexOfAny("0123456789".ToCharArray());
        return (cut > 0 ? core[..cut] : core).Trim();
    }

    private static int Common(string a, string b)
    {
        // Two-row dynamic programme where row[j] is the run ending at a[i-1] and b[j-1];
        // whitespace never matches, so "abc d" against "xabcy" gives 3, and an empty string gives
        // 0.
        var best = 0; var prev = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            var row = new int[b.Length + 1];
            for (var j = 1; j <= b.Length; j++)
                if (a[i - 1] == b[j - 1] && !char.IsWhiteSpace(a[i - 1]))
                    best = Math.Max(best, row[j] = prev[j - 1] + 1);
            prev = row;
        }
        return best;
    }

    private static IReadOnlyList<string> Own(string code, Dictionary<string, List<string>> links) =>
        links.TryGetValue(code, out var l) ? l : [];
}
