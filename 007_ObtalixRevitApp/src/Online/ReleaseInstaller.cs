using System.IO.Compression;
using System.Security.Cryptography;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// Brings a newer add-in in: downloads the release package, checks its size, hash and signature,
/// and unpacks it into <c>App.next</c> beside this add-in's <c>App</c> folder with a READY note,
/// which the loader swaps in at the next start (see the loader's AppUpdate). The notes the loader
/// leaves in <c>App</c> tell what the last start did.
/// </summary>
public sealed class ReleaseInstaller : IUpdateFiles
{
    private const string AppDll = "Obtalix.Revit.App.dll";
    private const string ContractFile = "LOADER-CONTRACT.txt";

    private readonly HttpOnlineApi _api;
    private readonly string _downloads;

    public ReleaseInstaller(HttpOnlineApi api, Uri website)
    {
        _api = api;
        // Packages of another website are kept apart, as the other stores do.
        _downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBTALIX", "Revit", "updates", website.Host + (website.IsDefaultPort ? string.Empty : "-" + website.Port));
    }

    /// <summary>The folder this add-in runs from — the loader's <c>App</c>.</summary>
    private static string AppFolder => Path.GetDirectoryName(typeof(ReleaseInstaller).Assembly.Location) ?? string.Empty;

    private static string LoaderFolder => Path.GetDirectoryName(AppFolder) ?? string.Empty;

    private static string NextFolder => Path.Combine(LoaderFolder, "App.next");

    public string? InstallProblem(ReleaseInfo release) =>
        File.Exists(Path.Combine(LoaderFolder, ContractFile))
            ? null
            : "add-in นี้ไม่ได้เปิดผ่านตัวโหลดของ OBTALIX — ติดตั้งจาก zip";

    public async Task<string> DownloadAsync(string token, ReleaseInfo release, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var address = release.PackageUrl ?? throw new InvalidOperationException("รุ่นนี้ไม่มีไฟล์ให้ดาวน์โหลด");
        Directory.CreateDirectory(_downloads);
        string zip = Path.Combine(_downloads, $"OBTALIX-{release.Version}.zip");
        string part = zip + ".part";
        try
        {
            await using (var stream = File.Create(part))
                await _api.DownloadAsync(new Uri(address), token, stream, progress, cancellationToken);
            File.Move(part, zip, overwrite: true);
            Log.Information("Updates: downloaded {Version} ({Bytes} bytes)", release.Version, new FileInfo(zip).Length);
            return zip;
        }
        finally { if (File.Exists(part)) File.Delete(part); }
    }

    public async Task<bool> VerifyAsync(string zip, ReleaseInfo release)
    {
        // The size and the hash are checked when the website gave them; the signature always.
        if (release.Size > 0 && new FileInfo(zip).Length != release.Size) return false;
        await using var stream = File.OpenRead(zip);
        if (!string.IsNullOrEmpty(release.Sha256))
        {
            string got = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
            if (!string.Equals(got, release.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
            stream.Position = 0;
        }
        return release.Signature is { } signature && ReleaseSignature.Verify(stream, signature, ReleaseKeys.PublicKeyPem);
    }

    public Task<StageResult> StageAsync(string zip, ReleaseInfo release)
    {
        Unstage();
        using (var archive = ZipFile.OpenRead(zip))
        {
            // The package holds the App folder's files, at its root or under "App/".
            var root = archive.Entries.Any(e => e.FullName == AppDll) ? string.Empty : "App/";
            if (!archive.Entries.Any(e => e.FullName == root + AppDll))
                return Task.FromResult(StageResult.Broken);
            // A package built for a newer loader contract waits for a new loader.
            if (archive.GetEntry(root + ContractFile) is { } needs
                && int.TryParse(new StreamReader(needs.Open()).ReadToEnd().Trim(), out var wanted)
                && (!int.TryParse(ReadOrNull(Path.Combine(LoaderFolder, ContractFile)), out var have) || wanted > have))
                return Task.FromResult(StageResult.NeedsNewLoader);

            var target = Path.GetFullPath(NextFolder) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith(root, StringComparison.Ordinal) && e.Name.Length > 0))
            {
                var path = Path.GetFullPath(Path.Combine(target, entry.FullName[root.Length..]));
                // An entry that would land outside App.next makes the package broken.
                if (!path.StartsWith(target, StringComparison.OrdinalIgnoreCase)) { Unstage(); return Task.FromResult(StageResult.Broken); }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwrite: true);
            }
        }
        // READY is written last, so a half-unpacked folder is never taken.
        File.WriteAllText(Path.Combine(NextFolder, "READY"), release.Version);
        Log.Information("Updates: {Version} staged for the next start", release.Version);
        return Task.FromResult(StageResult.Staged);
    }

    public string? StagedVersion() =>
        File.Exists(Path.Combine(NextFolder, AppDll)) ? ReadOrNull(Path.Combine(NextFolder, "READY")) : null;

    public void Unstage()
    {
        if (Directory.Exists(NextFolder)) Directory.Delete(NextFolder, recursive: true);
    }

    public string? UpdatedFrom() => ReadOrNull(Path.Combine(AppFolder, "UPDATED-FROM.txt"));

    public string? RolledBack() => ReadOrNull(Path.Combine(AppFolder, "ROLLED-BACK.txt"));

    private static string? ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;
}
