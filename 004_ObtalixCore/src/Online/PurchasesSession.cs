/*
 * Drives the purchased-library screen: it holds the product list, the product that is open with
 * its folder filter, search and selection, and the per-product download progress, and raises
 * Changed after each change so the view reads the properties again. RefreshAsync fetches the list
 * through the API and saves it through the file store, or reads the saved copy back when the
 * request fails. DownloadAsync fills in a product's files and index, which OpenProductAsync reads
 * to feed Visible. Family names from the open model are cached when a product is opened and again
 * after a load, and LoadSelectedAsync reads them fresh to decide what to skip. Downloads need a
 * library folder to be chosen first.
 */
namespace Obtalix.Core.Online;

public sealed class PurchasesSession
{
    readonly IPurchaseApi _api;
    readonly Func<string?> _token;
    readonly IPurchaseFiles _files;
    readonly IPurchaseModel _model;
    /// <summary>
    /// Paths of the items ticked in the open product, compared case-insensitively; cleared on open,
    /// on close and after each load.
    /// </summary>
    readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    public PurchasesSession(IPurchaseApi api, Func<string?> token, IPurchaseFiles files, IPurchaseModel model)
    {
        _api = api;
        _token = token;
        _files = files;
        _model = model;
    }

    public event Action? Changed;

    public LibraryState State { get; private set; }
    public IReadOnlyList<PurchasedProduct> Products { get; private set; } = Array.Empty<PurchasedProduct>();
    public bool NeedsFolder => _files.LibraryRoot == null;
    public string? LibraryRoot => _files.LibraryRoot;

    public PurchasedProduct? Current { get; private set; }
    public ProductIndex? CurrentIndex { get; private set; }
    public int? FolderIndex { get; private set; }
    public string Search { get; private set; } = string.Empty;
    public IReadOnlyCollection<string> Selected => _selected;

    /// <summary>
    /// Maps a product id to its latest progress text. An entry exists only while that product's
    /// download runs, and DownloadAsync also checks it to refuse a second download of the same
    /// product.
    /// </summary>
    readonly Dictionary<int, string> _busy = new();
    public IReadOnlyDictionary<int, string> Busy => _busy;
    public string? Message { get; private set; }

    public IReadOnlyList<LibraryItem> Visible
    {
        get
        {
            if (CurrentIndex == null)
                return Array.Empty<LibraryItem>();

            // Each space-separated word must appear somewhere in the name, ignoring case: "oak
            // chair" matches "Chair_Oak_01.rfa" but not "Chair_Pine.rfa". An empty search gives no
            // words, so All is true and every item passes.
            var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return CurrentIndex.Items
                .Where(i => i.Kind is LibraryItemKind.Family or LibraryItemKind.SketchupModel or LibraryItemKind.PdfFile)
                .Where(i => FolderIndex is not { } f || i.Folder == f)
                .Where(i => words.All(w => i.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
    }

    public ProductIndex? IndexOf(int productId) => _files.ReadIndex(productId);

    // True when the family is already loaded into the open project, matched by
    // name. Only an approximation: the user can rename a family after loading
    public bool InModel(LibraryItem item) =>
        item.Kind == LibraryItemKind.Family &&
        _inModel.Contains(Path.GetFileNameWithoutExtension(item.Name));

    public Task<string?> PreviewAsync(LibraryItem item) => _files.PreviewAsync(item);

    public void OpenFolder(int productId) => _files.OpenFolder(productId);

    /// <summary>
    /// Empty until a product is opened, so InModel reports false before then.
    /// </summary>
    IReadOnlySet<string> _inModel = new HashSet<string>();

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // With no token the API is not called at all and the saved list is not read.
        var token = _token();
        if (token == null)
        {
            State = LibraryState.SignedOut;
            Raise();
            return;
        }

        State = LibraryState.Loading;
        Raise();

        ApiResult<IReadOnlyList<PurchasedProduct>> result;
        try
        {
            // DNS failure, refused connection and timeout all mean the same thing
            // here: no network. Catching them keeps a flight's snapshot readable
            result = await _api.PurchasesAsync(token, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A cancelled request also lands here, so cancelling leaves the view showing the saved
            // list as Offline.
            result = ApiResult<IReadOnlyList<PurchasedProduct>>.Failure(ApiError.Offline);
        }

        if (result.Ok)
        {
            Products = result.Value;
            _files.SaveList(Products);
            State = LibraryState.Ready;
            Message = null;
        }
        else if (result.Error == ApiError.Unauthorized)
        {
            // Products is left as it was, so a list loaded earlier in this session stays on
            // screen.
            State = LibraryState.SignedOut;
            Message = "ออกจากระบบแล้ว — เข้าสู่ระบบใหม่ที่แท็บบัญชี";
        }
        else
        {
            // The snapshot from the last time we were online is the whole point
            // of having a library: it has to read offline
            Products = _files.ReadList() ?? Array.Empty<PurchasedProduct>();
            State = LibraryState.Offline;
            Message = "ออฟไลน์ — แสดงรายการครั้งล่าสุด เปิดได้เฉพาะสินค้าที่ดาวน์โหลดไว้ในเครื่องนี้แล้ว";
        }

        Raise();
    }

    public void ChooseFolder(string path)
    {
        _files.SetLibraryRoot(path);
        Raise();
    }

    // The first time a product is opened its files come down; the architect
    // sees what he is taking on before bytes move
    public string DownloadQuestion(int productId)
    {
        // Expects the id to be in Products and the product to have at least one file; otherwise
        // First or the index throws.
        var product = Products.First(p => p.Id == productId);
        var file = product.Files[0];

        // Below 1 GiB the size is shown in whole MB, otherwise in GB to one decimal: 524,288,000
        // bytes gives "500 MB" and 2,147,483,648 bytes gives "2.0 GB".
        var size = file.FileSize < 1024L * 1024 * 1024
            ? (file.FileSize / 1024.0 / 1024).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB"
            : (file.FileSize / 1024.0 / 1024 / 1024).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";

        // Needs both numbers to count the quota: Remaining 3 with MaxDownloads 5 reads as 2 of 5
        // left after this download. If either is null, the unlimited text is used.
        var quota = file.Remaining is { } left && file.MaxDownloads is { } max
            ? $"นับโควตาดาวน์โหลด — หลังครั้งนี้เหลือ {left - 1} จาก {max} ครั้ง"
            : "ไม่จำกัดจำนวนครั้ง";

        return $"ดาวน์โหลด {product.Title}\n\n" +
               $"{size} · ต้องมีที่ว่างประมาณ {size} × 2 (รวมไฟล์ที่แตกแล้ว)\n" +
               $"{quota}\n" +
               "เก็บในคลังของเครื่องนี้แล้ว ครั้งต่อไปไม่ต้องดาวน์โหลดอีก";
    }

    public async Task DownloadAsync(int productId)
    {
        var product = Products.FirstOrDefault(p => p.Id == productId);
        var token = _token();
        // Returns silently when the product is unknown, the user is signed out, no folder is set,
        // a download of it is already running, or its index already exists on disk.
        if (product == null || token == null || NeedsFolder || _busy.ContainsKey(productId) ||
            _files.ReadIndex(productId) != null)
            return;

        var file = product.Files[0];

        // The quota is already gone and the site will not let more come down.
        // Saying so before a failed request reads better than the request failing
        if (file.Remaining is 0)
        {
            Message = $"{product.Title}: ดาวน์โหลดครบจำนวนครั้งที่ร้านกำหนดแล้ว — ติดต่อทีมงานถ้าต้องการเพิ่ม";
            Raise();
            return;
        }

        // The busy entry is added before the first await, so a second call made during the
        // download sees it and returns.
        _busy[productId] = "เริ่มดาวน์โหลด";
        Message = null;
        Raise();

        try
        {
            // The UI thread has a SynchronizationContext, so this progress is
            // posted back on it and dictionary access stays serialized
            var progress = new Progress<string>(text => { _busy[productId] = text; Raise(); });

            var index = await _files.DownloadAsync(token, product, file, progress);
            // The index lists files whose names were too long to write; only the first three names
            // go into the message.
            if (index.TooLong.Count > 0)
                Message = $"{product.Title}: ข้าม {index.TooLong.Count} ไฟล์ที่ชื่อยาวเกินกว่า Windows รองรับ — " +
                          string.Join(" · ", index.TooLong.Take(3));
        }
        catch (Exception ex)
        {
            // Any failure ends up as a message and is not rethrown; the finally block still clears
            // the busy entry.
            Message = product.Title + ": ดาวน์โหลดไม่สำเร็จ (" + ex.Message + ") — กดดาวน์โหลดอีกครั้งเพื่อต่อจากเดิม ไม่นับโควตาซ้ำ";
        }
        finally
        {
            _busy.Remove(productId);
            Raise();
        }
    }

    public async Task OpenProductAsync(int productId)
    {
        Current = Products.FirstOrDefault(p => p.Id == productId);
        // The index comes from disk only, so a product that has not been downloaded opens with a
        // null index and Visible is empty.
        CurrentIndex = Current == null ? null : _files.ReadIndex(productId);
        FolderIndex = null;
        Search = string.Empty;
        _selected.Clear();
        // A null from the model is turned into an empty set.
        _inModel = await _model.FamilyNamesAsync() ?? new HashSet<string>();
        Raise();
    }

    public void CloseProduct()
    {
        Current = null;
        CurrentIndex = null;
        _selected.Clear();
        Raise();
    }

    public void SetFolder(int? folder)
    {
        FolderIndex = folder;
        Raise();
    }

    public void SetSearch(string search)
    {
        Search = (search ?? string.Empty).Trim();
        Raise();
    }

    public void ToggleSelected(string path)
    {
        // Remove returns false when the path is absent, so the path is added instead; each call
        // flips it.
        if (!_selected.Remove(path))
            _selected.Add(path);
        Raise();
    }

    // A family already in the model is skipped with its name: LoadFamily
    // replaces it, which would rip the instances the architect has placed
    public async Task LoadSelectedAsync()
    {
        // Only items that pass the current folder and search filter count, so ticked items hidden
        // by the filter are not loaded.
        var chosen = Visible.Where(i => i.Kind == LibraryItemKind.Family && _selected.Contains(i.Path)).ToList();
        if (chosen.Count == 0)
            return;

        var names = await _model.FamilyNamesAsync();
        if (names == null)
        {
            Message = "เปิดโมเดลก่อน แล้วค่อยโหลดแฟมิลี่";
            Raise();
            return;
        }

        // Matches by file name without its extension against the names read from the model just
        // now, not the cached set.
        var skipped = chosen.Where(i => names.Contains(Path.GetFileNameWithoutExtension(i.Name))).ToList();
        var fresh = chosen.Except(skipped).ToList();

        var loaded = 0;
        var failures = new List<string>();
        if (fresh.Count > 0)
        {
            // The family is placed only when exactly one new family is loaded.
            var result = await _model.LoadFilesAsync(fresh, place: fresh.Count == 1);
            loaded = result.Loaded;
            failures.AddRange(result.Failures);
        }

        var notes = new List<string>();
        if (skipped.Count > 0)
            notes.Add("มีในโมเดลแล้ว ข้าม: " + string.Join(", ", skipped.Select(i => Path.GetFileNameWithoutExtension(i.Name))));
        notes.AddRange(failures);

        // The message is cleared when nothing was skipped and nothing failed; otherwise it shows
        // the count loaded out of all chosen, then the notes.
        Message = notes.Count == 0 ? null : $"โหลดได้ {loaded} จาก {chosen.Count} — " + string.Join(" · ", notes);
        _selected.Clear();
        // If the model returns null now, the previous cache is kept.
        _inModel = await _model.FamilyNamesAsync() ?? _inModel;
        Raise();
    }

    /// <summary>
    /// Families and any other kinds do nothing here and return a task that has already completed.
    /// </summary>
    public Task OpenAsync(LibraryItem item) => item.Kind switch
    {
        LibraryItemKind.SketchupModel or LibraryItemKind.PdfFile => _model.OpenAsync(item),
        _ => Task.CompletedTask,
    };

    void Raise() => Changed?.Invoke();
}
