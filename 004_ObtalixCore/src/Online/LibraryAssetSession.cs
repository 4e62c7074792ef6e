/*
 * Holds the browsing state over a FamilyLibrarySession and turns its catalog into grouped cards
 * for a view. The state covers the current shelf, category, sub-folder and search text, an
 * optionally opened family whose types are listed, and per-family download progress. Favourites,
 * recent picks and list mode are read from the store once at construction and saved on every
 * change. Type data comes from two optional indexes: _index for type-set families and _types for
 * ordinary ones. Both are filled after a download or in RefreshAsync. Every state change raises
 * Changed, and the library's own Changed is forwarded, so a view can simply re-read the
 * properties.
 */
namespace Obtalix.Core.Online;

public sealed class LibraryAssetSession
{
    private readonly IAssetPicksStore _store;
    private readonly ITypeSetIndex? _index;
    private readonly IFamilyTypeIndex? _types;
    private AssetPicks _picks;
    private int? _openFamily;
    private string? _note;
    /// <summary>
    /// Maps a family id to the progress value passed to the callback given to
    /// Library.DownloadAsync. The presence of a key, not its value, marks a download in flight: it
    /// blocks a second DownloadAsync for that id, makes DropPath return null and makes Card show
    /// Downloading.
    /// </summary>
    private readonly Dictionary<int, double> _downloading = new();

    public LibraryAssetSession(FamilyLibrarySession library, IAssetPicksStore store,
        ITypeSetIndex? index = null, IFamilyTypeIndex? types = null)
    {
        Library = library;
        _store = store;
        _index = index;
        _types = types;
        _picks = store.Read();
        library.Changed += Raise;
    }

    public FamilyLibrarySession Library { get; }
    public AssetShelf Shelf { get; private set; } = AssetShelf.Category;
    public int? CategoryId { get; private set; }
    public int? SubId { get; private set; }
    public string Search { get; private set; } = string.Empty;

    /// <summary>
    /// Resolved again on every read, so if a refresh removes the family this becomes null even
    /// though _openFamily still holds the id.
    /// </summary>
    public CatalogFamily? OpenFamily => _openFamily is { } id ? Find(id) : null;

    public IReadOnlyList<FamilyTypeItem> FamilyTypes
    {
        get
        {
            // Empty when no family is open, when there is no type index, or when the family's
            // types have not been built yet.
            if (OpenFamily is not { } family || _types?.Read(family) is not { } types)
                return Array.Empty<FamilyTypeItem>();
            // กรองที่แสดง — ไล่ตาม Search
            string[] words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every space-separated search word must occur in the type name, ignoring case, and an
            // empty search keeps every name. Example: "wall 200" keeps "Wall 200mm" but drops
            // "Wall 300mm". Names then go through Naming.NaturalOrder.
            return types
                .Where(name => words.All(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(name => name, Naming.NaturalOrder.Instance)
                .Select(name => new FamilyTypeItem(name, _types.InModel(family, name)))
                .ToList();
        }
    }

    /// <summary>แกลลอรี่ (01)</summary>
    /// <returns>จำนวน Type ที่อ่านได้ — 0 คือ ตัวนี้ไม่มีไฟล์ หรืออ่านไม่ได้</returns>
    public async Task<int> OpenFamilyAsync(int id)
    {
        // Returns 0 without opening anything when there is no type index, the id is unknown, the
        // file is not cached or is still downloading, or the family is a type set. A type set
        // shows its types as cards in Groups instead.
        if (_types is null || Find(id) is not { } family || DropPath(id) is not { } path
            || TypeSet.IsTypeSet(family))
            return 0;
        // Builds the type list only when none exists yet. A build failure posts a note and returns
        // 0.
        if (_types.Read(family) is null)
            try { await _types.BuildAsync(family, path); }
            catch (Exception exception)
            { Tell($"{family.Name}: อ่าน Type ในไฟล์ไม่ได้ ({exception.Message})"); return 0; }
        int count = _types.Read(family)?.Count ?? 0;
        // A family with 0 or 1 types is not opened; the caller only gets the count.
        if (count > 1)
        {
            _openFamily = id; // เหลือ 1 — ลากได้เลย ไม่ต้องถาม
            // Clears a note left by an earlier failure so Message falls back to the library's
            // message.
            _note = null;
            Raise();
        }
        return count;
    }

    /// <summary>จำนวน Type (null = ยังไม่รู้)</summary>
    public int? TypeCount(CatalogFamily family) =>
        TypeSet.IsTypeSet(family) ? null : _types?.Read(family)?.Count;

    /// <summary>โหลดลงเครื่องแล้วเปิดแกลลอรี่ (การ์ดที่ยังไม่ดาวน์โหลด)</summary>
    /// <returns>จำนวน Type (-1 = โหลดไม่ได้)</returns>
    public async Task<int> FetchAndOpenAsync(int id)
    {
        // -1 for an id that is not in the catalog.
        if (Find(id) is not { } family) return -1;
        bool fetched = false;
        if (DropPath(id) is null)
        {
            await DownloadAsync(id);
            fetched = true;
        }
        // -1 if the download left no file. A type set that was just downloaded also gets -1, so
        // the caller does not treat it as opened. A type set that was already cached goes on to
        // OpenFamilyAsync, which returns 0.
        if (DropPath(id) is null || (fetched && TypeSet.IsTypeSet(family)))
            return -1;
        return await OpenFamilyAsync(id);
    }

    public void Back()
    {
        if (_openFamily is not null) { _openFamily = null; Raise(); } // 01 → 02
        else CloseFolder();                                            // 02 → แถว
    }

    /// <summary>ชื่อปุ่มย้อนกลับ — null = ไม่ต้องโชว์ (01→02 → 02→แถว → แถว→ศูนย์)</summary>
    public string? BackTitle =>
        _openFamily is not null ? ShelfName
        : SubId is not null ? Library.Catalog.Categories.FirstOrDefault(c => c.Id == CategoryId)?.Name
        : null;

    /// <summary>โฟลเดอร์ย่อยของใบปัจจุบัน — "ใบปลายทาง (05.01,05.03,10.01) ไม่มีหมวดย่อย"</summary>
    public IReadOnlyList<AssetFolder> Folders =>
        Shelf == AssetShelf.Category && CategoryId is { } id && SubId is null && Search.Length <= 0
        && _openFamily is null // 01 ไม่มีโฟลเดอร์ ("02" → 01 ลากได้เลย)
            ? Library.Catalog.Categories
                .Where(c => c.ParentId == id)
                .Select(c => new AssetFolder(c.Id, c.Name,
                    Grouped([(null, Library.Catalog.Families.Where(f => f.CategoryId == c.Id))])
                        .Sum(g => g.Cards.Count)))
                .ToList()
            : new List<AssetFolder>();

    /// <summary>เปิดโฟลเดอร์ย่อยของใบปัจจุบัน</summary>
    public void OpenFolder(int subId)
    {
        // Ignores any id that is not a direct child of the current category.
        if (Library.Catalog.Categories.Any(c => c.Id == subId && c.ParentId == CategoryId))
            Show(Shelf, CategoryId, subId);
    }

    /// <summary>กลับเป็น "ใบ" (99.09)</summary>
    public void CloseFolder() => Show(Shelf, CategoryId, null);

    /// <summary>
    /// The session's own note takes precedence until Show, a successful open with several types, or
    /// another Tell replaces it.
    /// </summary>
    public string? Message => _note ?? Library.Message;

    /// <summary>ข้อความที่ตัว 01 แจ้งเอง (โหลดพัง ฯลฯ)</summary>
    public void Tell(string note) { _note = note; Raise(); }

    public event Action? Changed;

    /// <summary>
    /// While a family is open its name replaces the shelf name.
    /// </summary>
    public string ShelfTitle => OpenFamily?.Name ?? ShelfName;

    /// <summary>
    /// On the category shelf this names the open sub-folder, or else the category. It falls back to
    /// the fixed label when the id is null or missing from the catalog.
    /// </summary>
    private string ShelfName => Shelf switch
    {
        AssetShelf.Search => "ค้นทั้งคลัง",
        AssetShelf.Recent => "ใช้ล่าสุด",
        AssetShelf.Favourites => "ชอบ",
        _ => Library.Catalog.Categories.FirstOrDefault(c => c.Id == (SubId ?? CategoryId))?.Name
            ?? "คลังแฟมิลี่",
    };

    /// <summary>การ์ดทั้งหมดแบบแบน — โหมดลิสต์ และให้คนอื่น (เช่น ตัวค้นหา) นับ/ต่อ</summary>
    public IReadOnlyList<AssetCard> Cards =>
        Groups.SelectMany(g => g.Cards).ToList();

    /// <summary>หมวดใหญ่ (subCategory ว่าง) — หมวดย่อยนับรวมเข้าตัวพ่อ</summary>
    public IReadOnlyList<FamilyCategory> MainCategories
    {
        get
        {
            IReadOnlyList<FamilyCategory> all = Library.Catalog.Categories;
            // A category counts as main when it has no parent or when its parent id is not in the
            // list. Only direct children are added to the count: a main category of 4 with
            // children of 3 and 5 shows 12, and grandchildren are not included.
            return all.Where(c => IsMain(c, all))
                .Select(c => c with
                {
                    Count = c.Count + all.Where(s => s.ParentId == c.Id).Sum(s => s.Count),
                })
                .ToList();
        }
    }

    /// <summary>
    /// กลุ่มการ์ดของชั้นที่เปิดอยู่ — 01 ซ้อนในตัวแฟมิลี่ (Obtalix).kh เดียวกัน
    /// แยกกลุ่ม ต่อไฟล์
    /// </summary>
    public IReadOnlyList<AssetGroup> Groups
    {
        get
        {
            if (_openFamily is not null) return Array.Empty<AssetGroup>(); // 01 ไม่มีการ์ด

            List<(string? Title, IEnumerable<CatalogFamily> Families)> shelves =
                new List<(string?, IEnumerable<CatalogFamily>)>();
            // With a sub-folder open, only that folder's families are listed. At the top of a
            // category, its own families are listed, plus one titled group per child folder while
            // searching, because Folders returns nothing during a search. Search filtering itself
            // happens in Grouped through Matches.
            if (Shelf == AssetShelf.Category && CategoryId is { } id)
                if (SubId is { } sub)
                    shelves.Add((null, Library.Catalog.Families.Where(f => f.CategoryId == sub)));
                else
                {
                    shelves.Add((null, Library.Catalog.Families.Where(f => f.CategoryId == id)));
                    if (Search.Length > 0) // ค้น: ตัวตรง แล้วตัวในโฟลเดอร์ของมัน
                        foreach (FamilyCategory c in Library.Catalog.Categories.Where(c => c.ParentId == id))
                            shelves.Add(((string?)c.Name, Library.Catalog.Families.Where(f => f.CategoryId == c.Id)));
                }
            else
                shelves.Add((null, Families()));

            // Other shelves, and the category shelf with no category, take their families from
            // Families().
            return Grouped(shelves);
        }
    }

    /// <summary>แบ่งการ์ด ต่อไฟล์</summary>
    private IReadOnlyList<AssetGroup> Grouped(
        List<(string? Title, IEnumerable<CatalogFamily> Families)> shelves)
    {
        // For each shelf entry, ordinary families form one group under the entry's title. Each
        // type set becomes its own group named after the family, holding one card per matching
        // type.
        List<AssetGroup> groups = [];
        foreach ((string? title, IEnumerable<CatalogFamily> families) in shelves)
        {
            List<AssetCard> plain = [];
            List<AssetGroup> sets = []; // Phase 2g: Type Set — หนึ่งการ์ด = หนึ่ง Type
            foreach (CatalogFamily family in families)
            {
                // Type Set อ่านจาก Index — ชื่อไฟล์ไม่ใช่ชื่อ Type
                if (TypesOf(family) is { } types)
                {
                    // Each type is matched separately. A type set whose types all miss the search
                    // adds nothing and is not matched as a whole family. A type set without index
                    // data falls through to the plain branch and gets a single card.
                    List<SetType> matched = types.Where(t => Matches(family, t)).ToList();
                    if (matched.Count > 0) // กลุ่มของ Type Set: ชื่อแฟมิลี่ + การ์ด ต่อ Type
                        sets.Add(new AssetGroup(family.Name,
                            matched.Select(t => TypeCard(family, t)).ToList()));
                }
                else if (Matches(family, null))
                    plain.Add(Card(family));
            }
            groups.Add(new AssetGroup(title, plain));
            groups.AddRange(sets); // กลุ่ม Type Set ต่อท้าย Family ธรรมดา
        }
        // Empty groups are dropped, so the untitled plain group vanishes when only type sets
        // match. Folders counts cards through this same method, so a type set adds one per
        // matching type.
        return groups.Where(g => g.Cards.Count > 0).ToList();
    }

    /// <summary>Type ของ Type Set — null = ใช้ FamilyTypes</summary>
    private IReadOnlyList<SetType>? TypesOf(CatalogFamily family) =>
        _index is not null && TypeSet.IsTypeSet(family)
            && _index.Read(family) is { Count: > 0 } types ? types : null;

    /// <summary>พิมพ์แล้ว — Type เทียบ ที่แถบชื่อ แฟมิลี่เทียบ ตัวกรอง</summary>
    private bool Matches(CatalogFamily family, SetType? type)
    {
        // Runs FamilyFilter on a one-family catalog with no category, so ordinary cards follow the
        // library's own filter rules; any result means a match.
        if (type is null)
            return FamilyFilter.Apply(new FamilyCatalog([], [family]), null, Search).Count > 0;
        // Joining the three texts lets words hit different parts. Example: "door 900" matches type
        // "900x2100" of family "Door Single".
        string haystack = $"{family.Name} {family.Description} {type.Name}";
        return Search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>เป็นหมวดใหญ่ — ไม่มีหมวดแม่</summary>
    private static bool IsMain(FamilyCategory category, IReadOnlyList<FamilyCategory> all) =>
        category.ParentId is not { } parent || all.All(c => c.Id != parent);

    /// <summary>
    /// ก่อนเปิด — รีเฟรชคลัง แล้วป้ายตัวที่โหลดแล้วกลับเป็นปุ่ม ใช้ (1 ครั้ง ต่อเซสชั่น)
    /// </summary>
    public async Task RefreshAsync()
    {
        // The refresh runs first so MainCategories and the checks below see the new catalog.
        await Library.RefreshAsync();
        // หมวดที่เลือกไม่อยู่ในหมวดใหญ่ — กลับไปหมวดแรก
        IReadOnlyList<FamilyCategory> main = MainCategories;
        // On the category shelf, a category that is no longer main falls back to the first main
        // category, or to null when there are none.
        if (Shelf == AssetShelf.Category && main.All(c => c.Id != CategoryId))
            CategoryId = main.FirstOrDefault()?.Id;
        // โฟลเดอร์ย่อยที่เปิดอยู่ไม่อยู่ในหมวดนี้แล้ว — ปิด
        if (SubId is { } open && Library.Catalog.Categories.All(c =>
                c.Id != open || c.ParentId != CategoryId))
            SubId = null;
        // Raised before reading types so the view updates at once; each ReadTypes below raises
        // again.
        Raise();

        // อ่าน Type ของไฟล์ที่โหลดไว้แล้วแต่ยังไม่ได้อ่าน
        foreach (CatalogFamily family in Library.Catalog.Families.ToList())
        {
            // Read is true when the matching index is absent, so this also skips families that
            // ReadTypes could not handle.
            if (Read(family)) continue;
            // Only files already on disk are read here; nothing is downloaded.
            string? path = Library.CachedPath(family);
            if (path is not null)
                await ReadTypes(family, path);
        }
    }

    public void ShowCategory(int id) => Show(AssetShelf.Category, id);
    /// <summary>
    /// The shelf changes but CategoryId is kept, and Show's default drops the open sub-folder.
    /// </summary>
    public void ShowRecent() => Show(AssetShelf.Recent, CategoryId);
    public void ShowFavourites() => Show(AssetShelf.Favourites, CategoryId);
    public void ShowSearch() => Show(AssetShelf.Search, CategoryId);

    public void SetSearch(string search)
    {
        // Null becomes empty and whitespace is trimmed. The shelf and any open folder stay as they
        // are.
        Search = (search ?? string.Empty).Trim();
        Raise();
    }

    public bool IsFavourite(int id) => _picks.Favourites.Contains(id);

    public bool ListView => _picks.List;
    public void SetListView(bool list)
    {
        // Writes to the store and raises only when the value actually changes.
        if (list != _picks.List) Keep(_picks with { List = list });
    }

    public void ToggleFavourite(int id)
    {
        List<int> favourites = _picks.Favourites.ToList();
        // Remove returns false when the id is absent, so one call either removes or adds it.
        if (!favourites.Remove(id)) favourites.Add(id);
        Keep(_picks with { Favourites = favourites });
    }

    /// <summary>วางแล้ว — ขึ้นบนสุดของ "ใช้ล่าสุด" ไม่เกิน 30</summary>
    public void Placed(int id) => Keep(_picks with
    {
        Recent = new[] { id }.Concat(_picks.Recent.Where(r => r != id)).Take(30).ToList(),
    });

    /// <summary>หาแฟมิลี่จาก Id — null ถ้าไม่มีในคลัง</summary>
    public CatalogFamily? Find(int id) => Library.Catalog.Families.FirstOrDefault(f => f.Id == id);

    /// <summary>ไฟล์ที่ลากวางได้ — null ถ้ายังไม่ได้โหลด หรือกำลังดาวน์โหลด</summary>
    public string? DropPath(int id) =>
        Find(id) is { } family && !_downloading.ContainsKey(id)
            ? Library.CachedPath(family) : null;

    public async Task DownloadAsync(int id)
    {
        // Unknown ids and repeated requests for a download already running return at once.
        if (Find(id) is not { } family || _downloading.ContainsKey(id)) return;
        // Progress starts at 0 so the card switches to Downloading before the first report.
        _downloading[id] = 0;
        Raise();
        try
        {
            // Each report overwrites the id's progress and raises Changed from within the Report
            // call.
            string? path = await Library.DownloadAsync(family, new AtOnce(p =>
            {
                _downloading[id] = p; // การ์ดเห็นความคืบหน้า
                Raise();
            }));
            // Removed before reading types so the card shows Ready during the read. The finally
            // block removes the key again to cover failures, and removing a missing key does
            // nothing.
            _downloading.Remove(id);
            // ป้าย/แถบของใบเปิดอยู่ กลับเป็นปุ่ม ใช้ ทันที
            if (path is not null && !Read(family))
                await ReadTypes(family, path);
        }
        finally { _downloading.Remove(id); Raise(); }
    }

    /// <summary>อ่าน Type แล้วหรือยัง — Type Set ดูที่ Index</summary>
    private bool Read(CatalogFamily family) => TypeSet.IsTypeSet(family)
        ? _index is null || _index.Read(family) is not null
        : _types is null || _types.Read(family) is not null;

    /// <summary>อ่าน Type — Type Set ลง Index แล้วรีเฟรชป้าย</summary>
    private async Task ReadTypes(CatalogFamily family, string path)
    {
        // The null-forgiving operators rely on both callers checking Read first, which returns
        // true when the needed index is null.
        try
        {
            if (TypeSet.IsTypeSet(family))
                await _index!.BuildAsync(family, path);
            else
                await _types!.BuildAsync(family, path);
        }
        catch (Exception exception)
        // ล้มเหลวแบบปลอดภัย — อ่านไม่ได้ การ์ดยังอยู่
        { Tell($"{family.Name}: อ่าน Type ในไฟล์ไม่ได้ ({exception.Message})"); }
        // Raises even after a failure so cards and labels refresh.
        Raise();
    }

    /// <summary>แฟมิลี่ของชั้นที่เปิดอยู่ (99.09)</summary>
    private IEnumerable<CatalogFamily> Families()
    {
        FamilyCatalog catalog = Library.Catalog;
        // Recent keeps its stored order, newest first, and drops ids no longer in the catalog.
        // Favourites follows catalog order. The search shelf starts from the whole catalog and is
        // narrowed later by Matches.
        return Shelf switch
        {
            AssetShelf.Category when CategoryId is { } id =>
                catalog.Families.Where(f => f.CategoryId == id),
            AssetShelf.Category => Array.Empty<CatalogFamily>(),
            AssetShelf.Favourites => catalog.Families.Where(f => IsFavourite(f.Id)),
            // ที่จำหาย (ไม่มีในคลังแล้ว) ข้าม
            AssetShelf.Recent => _picks.Recent.Select(Find).OfType<CatalogFamily>(),
            _ => catalog.Families,
        };
    }

    /// <summary>
    /// Downloading is tested before Ready, so a family shows progress while its download runs.
    /// </summary>
    private AssetCard Card(CatalogFamily family)
    {
        // Locked comes first, so a locked family never shows Downloading or Ready.
        AssetCardKind kind = Library.IsLocked(family) ? AssetCardKind.Locked
            : _downloading.ContainsKey(family.Id) ? AssetCardKind.Downloading
            : Library.CachedPath(family) is not null ? AssetCardKind.Ready
            : AssetCardKind.NotDownloaded;
        // Progress is 0 for a family that is not downloading.
        return new AssetCard(family, kind, Library.StatusOf(family), IsFavourite(family.Id),
            _downloading.GetValueOrDefault(family.Id));
    }

    /// <summary>การ์ด Type — ป้ายอยู่ในโมเดลตาม Type นั้น</summary>
    private AssetCard TypeCard(CatalogFamily family, SetType type)
    {
        AssetCard card = Card(family);
        // A type missing from the model is Absent. A type in the model keeps Outdated when the
        // family card says Outdated and is Current otherwise. Example: a family marked Outdated
        // whose type is in the model stays Outdated.
        return card with
        {
            Type = type,
            InModel = _index!.InModel(type)
                ? card.InModel == FamilyInModel.Outdated ? FamilyInModel.Outdated : FamilyInModel.Current
                : FamilyInModel.Absent,
        };
    }

    /// <summary>
    /// Any navigation closes the type list and clears the session note.
    /// </summary>
    private void Show(AssetShelf shelf, int? categoryId, int? subId = null)
    {
        _note = null;
        _openFamily = null;
        Shelf = shelf;
        CategoryId = categoryId;
        SubId = subId;
        Raise();
    }

    /// <summary>
    /// Each change replaces the whole record and saves it at once, so favourites, recent picks and
    /// list mode persist after every click.
    /// </summary>
    private void Keep(AssetPicks picks)
    {
        _picks = picks;
        _store.Save(picks);
        Raise();
    }

    private void Raise() => Changed?.Invoke();

    /// <summary>รายงานความคืบหน้าทันที — เรียกตรง ไม่ผ่าน SynchronizationContext</summary>
    private sealed class AtOnce(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Calls the callback directly in Report.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
