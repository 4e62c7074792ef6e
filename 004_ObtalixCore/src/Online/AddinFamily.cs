using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Families;
using Obtalix.Core.Naming;

namespace Obtalix.Core.Online;

/// <summary>
/// One add-in family fetched from the site's <c>Addins Family</c> category.
/// <para>
/// Those files are <b>not</b> customer families — they are the standard-detail and map
/// families the commands load <i>by name</i>, one per command (the tie, north arrow,
/// site pin, steel sections).</para>
/// </summary>
public sealed record AddinFamilyEntry(string Name, int Id, int Version, string Sha256, DateTimeOffset? UpdatedAt);

/// <summary>
/// What <b>this machine</b> has actually fetched, per family <b>name</b>.
/// </summary>
public sealed record AddinFamilyManifest(IReadOnlyList<AddinFamilyEntry> Families)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>The synced record of this family, by name, ignoring case.</summary>
    public AddinFamilyEntry? Find(string name) =>
        Families.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A copy with <paramref name="entry"/> in — replacing a family of the same name.</summary>
    public AddinFamilyManifest With(AddinFamilyEntry entry) =>
        new(Families.Where(f => !string.Equals(f.Name, entry.Name, StringComparison.OrdinalIgnoreCase)).Append(entry).ToList());

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <remarks>
    /// Malformed JSON reads as null rather than throwing.
    /// </remarks>
    public static AddinFamilyManifest? FromJson(string json)
    {
        // Only JsonException is caught; a null string still throws from the serializer.
        try
        {
            return JsonSerializer.Deserialize<AddinFamilyManifest>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>One line of the Families window: a name, the command that uses it, and where it is.</summary>
public sealed record AddinFamilyRow(string Name, string Command, AddinFamilyStatus Status, int? Version, long? Bytes = null);

/// <summary>
/// The add-in standard families — their names, the web catalog category they come from, and
/// the rules that turn what each machine holds into what the window should say. Pure: it knows
/// neither files nor the server.
/// </summary>
public static class AddinFamilies
{
    /// <summary>
    /// The only <c>familyCategory.name</c> that counts as an add-in family (compared trimmed,
    /// ignoring case).
    /// </summary>
    public const string CategoryName = "Addins Family";

    /// <summary>The families among a catalog that sit in the add-in category.</summary>
    public static IReadOnlyList<CatalogFamily> Of(FamilyCatalog catalog)
    {
        var ids = CategoryIds(catalog);
        return catalog.Families.Where(f => f.CategoryId is int c && ids.Contains(c)).ToList();
    }

    /// <summary>The catalog without the add-in families.</summary>
    public static FamilyCatalog Without(FamilyCatalog catalog)
    {
        var ids = CategoryIds(catalog);
        // With no add-in category the same catalog instance is returned unchanged.
        return ids.Count == 0
            ? catalog
            : new FamilyCatalog(
                catalog.Categories.Where(c => !ids.Contains(c.Id)).ToList(),
                catalog.Families.Where(f => !(f.CategoryId is int c && ids.Contains(c))).ToList());
    }

    /// <summary>
    /// The name a family runs under — the file stem when it is a known name.
    /// The catalog name is only a fallback for a file named differently to the family it is.
    /// </summary>
    public static string NameOf(CatalogFamily family, IReadOnlyCollection<string> known)
    {
        // The file stem is tried first, since a command loads a family by its file name; the
        // catalog name is only used when the stem is unknown and that name is known.
        var stem = Path.GetFileNameWithoutExtension(family.FileName);
        if (known.Contains(stem, StringComparer.OrdinalIgnoreCase)) return stem;
        // When neither name is known the stem is kept, so a new family appears under its file
        // name.
        return known.Contains(family.Name, StringComparer.OrdinalIgnoreCase) ? family.Name : stem;
    }

    /// <summary>
    /// The one command a family runs from, read off its name. Empty when no command uses it.
    /// </summary>
    public static string Command(string name)
    {
        // The checks run in order and the first match wins, so a name matching two prefixes gets
        // the earlier command.
        if (LorrivanNames.StartsWith(name, "Tie", StringComparison.OrdinalIgnoreCase)) return "เอ็นผนัง";
        if (LorrivanNames.Is(name, "SitePin") || LorrivanNames.Is(name, "NorthArrow")) return "ผังบริเวณ";
        if (name.StartsWith("KH_Map_", StringComparison.OrdinalIgnoreCase)) return "แผนที่โดยสังเขป";
        if (LorrivanNames.StartsWith(name, "PrecastPlank", StringComparison.OrdinalIgnoreCase)) return "Precast Slab";
        if (LorrivanNames.StartsWith(name, "SlabEdge", StringComparison.OrdinalIgnoreCase)) return "Topping";
        if (LorrivanNames.StartsWith(name, "Beam", StringComparison.OrdinalIgnoreCase) ||
            LorrivanNames.StartsWith(name, "Column", StringComparison.OrdinalIgnoreCase) ||
            LorrivanNames.StartsWith(name, "Footing", StringComparison.OrdinalIgnoreCase)) return "Quick Structure";
        // Steel sections are matched on the bare name against a fixed list rather than by prefix.
        if (LorrivanSteelSections.Families.Contains(LorrivanNames.Bare(name), StringComparer.OrdinalIgnoreCase)) return "Roof Structure";
        return string.Empty;
    }

    /// <summary>A file size for a window. No bytes, say less — a guessed number is worse than none.</summary>
    public static string Size(long? bytes)
    {
        if (bytes is not long b) return "—";
        // Below 1 MiB sizes show in whole KB, at least 1, so 300 bytes reads "1 KB" and 1536 bytes
        // reads "2 KB"; from 1048576 bytes on one decimal of MB is used, so 1572864 bytes reads
        // "1.5 MB".
        return b < 1024 * 1024
            ? $"{Math.Max(1, Math.Round(b / 1024.0)):N0} KB"
            : (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>The window's subtitle — how many files there are and how big they are together.</summary>
    public static string Summary(IReadOnlyList<AddinFamilyRow> rows)
    {
        // Rows without a size count as zero, so the total can be below the real one rather than
        // guessed.
        var bytes = rows.Sum(r => r.Bytes ?? 0L);
        return $"{rows.Count} ไฟล์ · รวม {Size(bytes)}";
    }

    /// <summary>
    /// Whether <b>this</b> machine's copy is one the online sync wrote — and, where the bundle
    /// also holds the family, whether the web copy is <b>newer than the bundle's build</b>.
    /// </summary>
    public static bool UseSynced(AddinFamilyEntry? synced, bool syncedHere, bool bundledHere, DateTimeOffset bundledBuiltAt)
    {
        if (synced is null || !syncedHere) return false;
        // With no bundled copy any synced copy wins; otherwise it wins only when its update time
        // is known and strictly later than the bundle's build, so a null UpdatedAt keeps the
        // bundled file.
        return !bundledHere || synced.UpdatedAt is { } at && at > bundledBuiltAt;
    }

    /// <summary>
    /// One row per family that is bundled, recorded in the manifest or on the server, with
    /// its status against the server's copy.
    /// </summary>
    /// <param name="bundled">Every family this release shipped, whatever folder it lives in.</param>
    /// <param name="manifest">What this machine's last sync fetched.</param>
    /// <param name="web">The add-in families the server has, or null when it is offline.</param>
    public static IReadOnlyList<AddinFamilyRow> Rows(
        IReadOnlyList<string> bundled, AddinFamilyManifest manifest, IReadOnlyList<CatalogFamily>? web,
        Func<string, long?>? localSize = null)
    {
        // The server's copy of each family, keyed by the name it runs under.
        var onWeb = (web ?? Array.Empty<CatalogFamily>())
            .GroupBy(f => NameOf(f, bundled), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Names come from three sources so a family shows even if it is only bundled, only
        // recorded in the manifest, or only on the server; Distinct ignoring case leaves one row
        // per name, the first spelling winning.
        return bundled.Concat(manifest.Families.Select(f => f.Name)).Concat(onWeb.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name =>
            {
                var synced = manifest.Find(name);
                onWeb.TryGetValue(name, out var latest);
                AddinFamilyStatus status;
                int? version;
                // A server that is offline or a family the server lacks falls back to local
                // status; only a server copy that differs from the manifest record offers an
                // update, and then the row shows the server's version.
                if (latest is null || IsSynced(synced, latest))
                {
                    status = synced is null ? AddinFamilyStatus.Bundled : AddinFamilyStatus.InMachine;
                    version = synced?.Version;
                }
                else { status = AddinFamilyStatus.Update; version = latest.Version; }
                // The server's size is preferred when it reports a positive one; zero or missing
                // falls back to the local file, and null from both leaves the size column as a
                // dash.
                return new AddinFamilyRow(name, Command(name), status, version,
                    latest is { FileSize: > 0 } ? latest.FileSize : localSize?.Invoke(name));
            })
            .ToList();
    }

    /// <summary>This machine already holds the web's current version of the family.</summary>
    public static bool IsSynced(AddinFamilyEntry? synced, CatalogFamily latest) =>
        synced is not null && synced.Id == latest.Id && synced.Version == latest.Version &&
        (latest.Sha256 is null || string.Equals(synced.Sha256, latest.Sha256, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Several categories can share the add-in name after trimming and case folding; all of their
    /// ids count.
    /// </summary>
    private static HashSet<int> CategoryIds(FamilyCatalog catalog) => catalog
        .Categories.Where(c => string.Equals(c.Name.Trim(), CategoryName, StringComparison.OrdinalIgnoreCase))
        .Select(c => c.Id).ToHashSet();
}

/// <summary>
/// Where the add-in's families live on disk — a seam, so the sync reaches real files in the
/// running app and a fake in the test. Every method is about <b>one family</b>.
/// </summary>
public interface IAddinFamilyFiles
{
    /// <summary>Every family this release ships, each named as the command loads it.</summary>
    IReadOnlyList<string> Bundled { get; }

    /// <summary>What this machine has fetched from the web so far.</summary>
    AddinFamilyManifest Read();

    /// <summary>Record one family's sync — the manifest, and whatever else the app keeps alongside it.</summary>
    void Save(AddinFamilyManifest manifest);

    /// <summary>
    /// Download one family, for real — into a <b>temp</b> file, checked against
    /// <paramref name="family"/>'s hash, and promoted over the one the app loads only once
    /// the bytes are right.
    /// </summary>
    Task DownloadAsync(string token, CatalogFamily family, string name, IProgress<double>? progress, CancellationToken cancellationToken);

    /// <summary>The size of the file <paramref name="name"/> has on this machine right now, or null when nothing is there.</summary>
    long? SizeOf(string name) => null;
}

/// <summary>
/// The add-in families window's data — the catalog's add-in families set against what this
/// machine holds, and the sync behind «อัปเดต».
/// <para>One file at a time: each download is one clean file — never half of one.</para>
/// </summary>
public sealed class AddinFamilySession
{
    private readonly IFamilyApi _api;
    private readonly Func<string?> _token;
    private readonly IAddinFamilyFiles _files;
    private IReadOnlyList<CatalogFamily>? _web;

    public AddinFamilySession(IFamilyApi api, Func<string?> token, IAddinFamilyFiles files)
    {
        _api = api;
        _token = token;
        _files = files;
        // What this machine has, before the server has been asked a thing.
        Rows = AddinFamilies.Rows(_files.Bundled, _files.Read(), null, _files.SizeOf);
    }

    public LibraryState State { get; private set; }
    public IReadOnlyList<AddinFamilyRow> Rows { get; private set; }

    /// <summary>Files differing from the server — the count the button offers.</summary>
    public int Waiting => Rows.Count(r => r.Status == AddinFamilyStatus.Update);

    public string? Busy { get; private set; }
    public string? Message { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Ask the server what it has in the «Addins Family» category. Without a session or a
    /// connection the window keeps showing what the machine holds, with that said to the user.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var token = _token();
        if (token is null)
        {
            State = LibraryState.SignedOut;
            // Signing out clears the server catalog so rows fall back to what this machine holds.
            _web = null; Show();
            return;
        }

        State = LibraryState.Loading;
        Raise();

        ApiResult<FamilyCatalog> result;
        // Network, I/O and cancellation errors are all treated as offline; any other exception
        // propagates to the caller.
        try { result = await _api.FamiliesAsync(token, cancellationToken); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        { result = ApiResult<FamilyCatalog>.Failure(ApiError.Offline); }

        if (result.Ok)
        {
            _web = AddinFamilies.Of(result.Value!);
            State = LibraryState.Ready;
            Message = null;
        }
        else
        {
            _web = null;
            // Only an unauthorized answer means signed out; every other failure is shown as
            // offline.
            State = result.Error == ApiError.Unauthorized ? LibraryState.SignedOut : LibraryState.Offline;
            Message = State == LibraryState.SignedOut
                ? "ออกจากระบบแล้ว — เข้าสู่ระบบใหม่ที่แท็บบัญชี"
                : "ออฟไลน์ — แสดงไฟล์ในเครื่องนี้ · ซิงค์ได้เมื่อต่อเว็บได้";
        }
        Show();
    }

    /// <summary>
    /// «อัปเดต» — every family that differs from the server's, one file at a time.
    /// A per-family failure costs that family, never the rest.
    /// </summary>
    public async Task SyncAsync()
    {
        var token = _token();
        // A sync already running, no token, a state other than Ready or no catalog all stop here;
        // only the offline case changes the message, the rest just notify the view again.
        if (Busy is not null || token is null || State != LibraryState.Ready || _web is null)
        {
            if (State == LibraryState.Offline) Message = "ออฟไลน์ — ซิงค์ได้เมื่อต่อเว็บได้";
            Raise(); return;
        }

        // An empty category is treated as nothing published, not as a reason to remove local
        // files; the bundled ones stay in use.
        if (_web.Count == 0)
        {
            Message = "บนเว็บยังไม่มีไฟล์ในหมวด Addins Family (ที่เผยแพร่แล้ว) — คำสั่งใช้ไฟล์ที่แนบมากับ add-in";
            Raise(); return;
        }

        var bundled = _files.Bundled;
        var manifest = _files.Read();
        var todo = _web.Where(f => !AddinFamilies.IsSynced(manifest.Find(AddinFamilies.NameOf(f, bundled)), f)).ToList();
        var failures = new List<string>();
        var done = 0;

        foreach (var family in todo)
        {
            var name = AddinFamilies.NameOf(family, bundled);
            try
            {
                // The number is captured per iteration, since the progress callback can run after
                // done has moved on.
                var number = done + 1;
                Busy = $"ดาวน์โหลด {number}/{todo.Count} · {name}";
                Raise();
                var progress = new Progress<double>(p =>
                {
                    Busy = $"ดาวน์โหลด {number}/{todo.Count} · {name} {p:P0}";
                    Raise();
                });
                // No cancellation token is passed, so once started a download runs to its end or
                // its own failure.
                await _files.DownloadAsync(token, family, name, progress, CancellationToken.None);

                // The manifest is saved after each download rather than once at the end, so a
                // later failure or crash keeps the families already fetched recorded.
                manifest = manifest.With(new AddinFamilyEntry(name, family.Id, family.Version, family.Sha256, family.UpdatedAt));
                _files.Save(manifest);
                done++;
            }
            catch (Exception e)
            {
                // Any exception is caught here, so one family's failure is only reported in the
                // message and the loop goes on with the next.
                failures.Add(name + " (" + e.Message + ")");
            }
        }

        Busy = null;
        Message = failures.Count == 0
            ? $"ซิงค์แล้ว {done} ไฟล์" + (todo.Count == 0 ? " — ในเครื่องเป็นรุ่นล่าสุดแล้ว" : string.Empty)
            : $"ซิงค์แล้ว {done} จาก {todo.Count} — ไม่สำเร็จ: " + string.Join(" · ", failures);
        Show();
    }

    /// <summary>Rebuild the rows from manifest + bundle + latest catalog, then tell the view.</summary>
    private void Show()
    {
        // Rows are rebuilt from a fresh read of the manifest, so a sync's saves show up here.
        Rows = AddinFamilies.Rows(_files.Bundled, _files.Read(), _web, _files.SizeOf);
        Raise();
    }

    private void Raise() => Changed?.Invoke();
}
