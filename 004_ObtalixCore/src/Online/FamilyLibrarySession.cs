using System.IO;

namespace Obtalix.Core.Online;

/// <summary>The add-in's family library: the catalog, the chosen tab and search, the ticked families
/// and loading them into the model. Offline it answers from the cached catalog and the cached files.
/// <para>
/// Not thread-safe: everything happens on the caller's thread. Raised as <see cref="Changed"/> after
/// every mutation; ready-to-bind properties, no INPC.
/// </para></summary>
public sealed class FamilyLibrarySession
{
    private readonly IFamilyApi _api;
    private readonly Func<string?> _token;
    private readonly IFamilyFiles _files;
    private readonly IFamilyModel _model;
    private readonly Func<bool> _premiumOpen;
    private bool _picked;                       // the catch-all tab has been picked once
    private readonly HashSet<int> _selected = new();
    private IReadOnlyDictionary<int, int> _inModel = new Dictionary<int, int>();

    public FamilyLibrarySession(IFamilyApi api, Func<string?> token,
        IFamilyFiles files, IFamilyModel model, Func<bool>? premiumOpen = null)
    {
        _api = api;
        _token = token;
        _files = files;
        _model = model;
        _premiumOpen = premiumOpen ?? (() => true);   // default every session to open unless the caller says premium is gated
    }

    /// <summary>Empty until the first catalog is read — from the cache or online.</summary>
    public FamilyCatalog Catalog { get; private set; } =
        new(Array.Empty<FamilyCategory>(), Array.Empty<CatalogFamily>());

    public LibraryState State { get; private set; }

    /// <summary>Null is the catch-all tab (every family); a category id picks that tab.</summary>
    public int? CategoryId { get; private set; }

    public string Search { get; private set; } = string.Empty;

    /// <summary>True until the user picks a tab or types.</summary>
    public bool AtStart => !_picked && Search.Length == 0;

    public IReadOnlyCollection<int> Selected => _selected;

    /// <summary>What a button is doing right now: null is idle, "ดาวน์โหลด …" while a family is
    /// downloading, "โหลดเข้าโมเดล" while the chosen ones are being loaded into the model.</summary>
    public string? Busy { get; private set; }

    /// <summary>The explanation shown: offline, signed out, what a load missed.</summary>
    public string? Message { get; private set; }

    /// <summary>What the panel shows now — Offline shows the cached catalog, same lookup as online.</summary>
    public IReadOnlyList<CatalogFamily> Visible => FamilyFilter.Apply(Catalog, CategoryId, Search);

    /// <summary>What a tile shows, against the versions the model holds.</summary>
    public FamilyInModel StatusOf(CatalogFamily family) => FamilyFilter.Status(family, _inModel);

    /// <summary>True when the family is premium and premium is not open to this user.</summary>
    public bool IsLocked(CatalogFamily family) =>
        family.Tier == FamilyTier.Premium && !_premiumOpen();

    /// <summary>The version the model holds for this family; null when not in.</summary>
    public int? VersionInModel(int id) => _inModel.TryGetValue(id, out var v) ? v : null;

    /// <summary>The catalog picture for a family — <see cref="IFamilyFiles.ImageAsync"/>,
    /// null when there is no picture.</summary>
    public Task<string?> ImageAsync(CatalogFamily family) => _files.ImageAsync(family);

    /// <summary>Reads the catalog — online saves it to the cache, offline answers from the cache — then
    /// the model's own versions.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var token = _token();
        if (token is null) { State = LibraryState.SignedOut; Raise(); return; }

        State = LibraryState.Loading; Raise();
        ApiResult<FamilyCatalog> result;
        try { result = await _api.FamiliesAsync(token, cancellationToken); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { result = ApiResult<FamilyCatalog>.Failure(ApiError.Offline); }

        if (result.Ok)
        {
            // The cache is written only from a successful online read, so an offline start shows
            // the last good catalog and never an error result.
            Catalog = AddinFamilies.Without(result.Value!);   // the addin's own catalog entry is kept off the tabs
            _files.SaveCatalog(Catalog);
            State = LibraryState.Ready;
            Message = null;
        }
        else if (result.Error == ApiError.Unauthorized)
        {
            State = LibraryState.SignedOut;
            Message = "ออกจากระบบแล้ว — เข้าสู่ระบบใหม่ที่แท็บบัญชี";
        }
        else
        {
            // A missing or unreadable cache leaves an empty catalog, so the panel shows no tiles
            // and only the offline message.
            Catalog = _files.ReadCatalog() ?? new FamilyCatalog(Array.Empty<FamilyCategory>(), Array.Empty<CatalogFamily>());
            State = LibraryState.Offline;
            Message = "ออฟไลน์ — แสดงคลังครั้งล่าสุด โหลดได้เฉพาะแฟมิลี่ที่เคยดาวน์โหลดไว้ในเครื่องนี้";
        }

        // The model's versions are read whatever the catalog outcome, so tile status follows the
        // open model even when signed out or offline.
        await ReadModel();
        Raise();
    }

    public void SetCategory(int? categoryId) { CategoryId = categoryId; _picked = true; Raise(); }
    public void SetSearch(string? search) { Search = (search ?? string.Empty).Trim(); Raise(); }

    public void ToggleSelected(int id)
    {
        // a locked family can't be ticked
        var family = Catalog.Families.FirstOrDefault(f => f.Id == id);
        // An id with no catalog entry is not treated as locked and still toggles.
        if (family is not null && IsLocked(family)) return;
        // Remove returns false when the id was not ticked, so one call both ticks and unticks.
        if (!_selected.Remove(id)) _selected.Add(id);
        Raise();
    }

    /// <summary>The ticked families counted by category ("กำแพง 3 · …", then ไม่มีหมวด N for the
    /// families in no known category), counted on the Catalog regardless of the current shelf so
    /// filtering doesn't change the breakdown. Empty when nothing is ticked.</summary>
    public string? SelectionByCategory()
    {
        var ticked = Catalog.Families.Where(f => _selected.Contains(f.Id)).ToList();
        var byCategory = Catalog.Categories
            .Select(c => (Name: c.Name, Count: ticked.Count(f => f.CategoryId == c.Id)))
            .Where(p => p.Count > 0)
            .Select(p => $"{p.Name} {p.Count}")
            .ToList();
        // A family counts as untagged when it has no category id, or its id matches no category in
        // the catalog. For example, ticks in Walls (2), one with a null id and one with an unknown
        // id give "Walls 2 · ไม่มีหมวด 2".
        var untagged = ticked.Count(f => f.CategoryId is not { } id
                                         || Catalog.Categories.All(c => c.Id != id));
        if (untagged > 0) byCategory.Add($"ไม่มีหมวด {untagged}");
        // Nothing ticked joins an empty list, giving an empty string.
        return string.Join(" · ", byCategory);
    }

    /// <summary>Loads or replaces the ticked families; a family that can't be got (locked, or offline and
    /// never downloaded) is reported in the Message, the rest still load — nothing is thrown.</summary>
    public Task LoadSelectedAsync()
        => Load(Catalog.Families.Where(f => _selected.Contains(f.Id)).ToList(), place: false);

    /// <summary>Loads a single shelf tile and places it in the model.</summary>
    public Task LoadOneAsync(int id)
        => Load(Catalog.Families.Where(f => f.Id == id).ToList(), place: true);

    public Task UpdateAsync(int id)
        => Load(Catalog.Families.Where(f => f.Id == id).ToList(), place: false);

    private async Task Load(IReadOnlyList<CatalogFamily> families, bool place)
    {
        // Busy acts as a re-entry guard: while one load or download is running, further calls
        // return without doing anything.
        if (families.Count == 0 || Busy is not null) return;
        // no open model: nothing to load into
        if (await _model.ReadVersionsAsync() is null)
        {
            Message = "เปิดโมเดลก่อน แล้วค่อยโหลดแฟมิลี่";
            Raise(); return;
        }
        var token = _token();
        var loads = new List<FamilyLoad>();
        var failures = new List<string>();
        foreach (var family in families)
        {
            if (IsLocked(family)) { failures.Add($"{family.Name}: แฟมิลี่พรีเมียมต้องมีสิทธิ์ OBTALIX Revit"); continue; }

            var path = _files.CachedRfa(family);
            if (path is null)
            {
                // Without a cached file a download is the only source, and it needs both an online
                // state and a token.
                if (State == LibraryState.Offline || token is null)
                { failures.Add($"{family.Name}: ยังไม่เคยดาวน์โหลดไว้ในเครื่องนี้ (ออฟไลน์)"); continue; }
                try
                {
                    var name = family.Name;
                    // The family name is copied into a local so the progress callback reports the
                    // family it was created for.
                    var progress = new Progress<double>(p =>
                    {
                        Busy = $"ดาวน์โหลด {name} {p:P0}";
                        Raise();
                    });

                    Busy = "ดาวน์โหลด " + name;
                    Raise();

                    // The token cannot be null here because the branch above already skipped that
                    // case.
                    path = await _files.DownloadRfaAsync(token!, family, progress);
                }
                catch (Exception ex) { failures.Add($"{family.Name}: ดาวน์โหลดไม่สำเร็จ ({ex.Message})"); continue; }
            }
            loads.Add(new FamilyLoad(family, path));
        }

        var loaded = 0;
        if (loads.Count > 0)
        {
            Busy = "โหลดเข้าโมเดล";
            Raise();
            // A family is placed only when exactly one was asked for and it actually reached the
            // load list. Otherwise the families are loaded without placing.
            var result = await _model.LoadAsync(loads, place: place && families.Count == 1 && loads.Count == 1);
            loaded = result.Loaded;
            failures.AddRange(result.Failures);   // the reasons reported by the model
        }

        Busy = null;
        // The ticks are cleared after every attempt, including partial failures. The failed names
        // survive only in Message.
        _selected.Clear();
        // The count is against everything asked for. For example, 3 families with 1 locked and 2
        // loaded give "โหลดได้ 2 จาก 3 — …".
        Message = failures.Count == 0
            ? null
            : $"โหลดได้ {loaded} จาก {families.Count} — " + string.Join(" · ", failures);
        await ReadModel();
        Raise();
    }

    /// <summary>The cached RFA for the family, or null when it is locked or not cached.</summary>
    public string? CachedPath(CatalogFamily family) => IsLocked(family) ? null : _files.CachedRfa(family);

    /// <summary>Downloads the family's RFA into the cache without loading it.
    /// Null + <see cref="Message"/> when it can't be got (locked, offline, failed download).</summary>
    public async Task<string?> DownloadAsync(CatalogFamily family, IProgress<double>? progress = null)
    {
        if (IsLocked(family))
        { Message = family.Name + ": แฟมิลี่พรีเมียมต้องมีสิทธิ์ OBTALIX Revit"; Raise(); return null; }
        var path = _files.CachedRfa(family);
        // A cached file is returned even when offline or signed out, and the current Message is
        // left as it is.
        if (path is not null) return path;
        var token = _token();
        if (State == LibraryState.Offline || token is null)
        { Message = family.Name + ": ยังไม่เคยดาวน์โหลดไว้ในเครื่องนี้ (ออฟไลน์)"; Raise(); return null; }
        try
        {
            // A download that succeeds clears any earlier message.
            var downloaded = await _files.DownloadRfaAsync(token, family, progress);
            Message = null; Raise();
            return downloaded;
        }
        catch (Exception ex) { Message = family.Name + ": ดาวน์โหลดไม่สำเร็จ (" + ex.Message + ")"; Raise(); return null; }
    }

    /// <summary>Re-reads the model's versions so the status is current against the open model.</summary>
    public async Task ReadModelAsync() { await ReadModel(); Raise(); }

    /// <summary>
    /// A null map, meaning no model is open, becomes empty, so every family then reads as not in
    /// the model.
    /// </summary>
    private async Task ReadModel() => _inModel = await _model.ReadVersionsAsync() ?? new Dictionary<int, int>();

    private void Raise() => Changed?.Invoke();
    public event Action? Changed;
}
