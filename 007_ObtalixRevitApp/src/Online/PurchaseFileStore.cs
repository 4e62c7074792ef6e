/*
 * Downloads a purchased product's archive into a per-product folder under a chosen library root,
 * checks it against the expected SHA-256 when one is given, unpacks it into the layout ShortLayout
 * plans, deletes the archive and writes an index.json beside the files. The library root is read
 * from a small settings file when the store is built and is replaced by SetLibraryRoot. Until a
 * root exists, ProductFolder and IndexFile return null: ReadIndex then returns null, OpenFolder
 * does nothing and DownloadAsync throws. The purchase list is cached per website host for offline
 * use, and previews are made on demand and kept in a .previews folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obtalix.Core.Online;
using Serilog;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Obtalix.Revit.App.Online
{
    /// <summary>
    /// The bytes side of the purchases: the download, the integrity check and the extraction.
    /// The package is unpacked, mapped through <see cref="ShortLayout"/>, and the archive deleted.
    /// </summary>
    public sealed class PurchaseFileStore : IPurchaseFiles
    {
        private readonly HttpOnlineApi _api;
        private readonly string _listCache;
        private readonly string _settings;

        public PurchaseFileStore(HttpOnlineApi api, Uri website)
        {
            _api = api;
            _settings = SettingsFile;
            // The cache name includes the website host, so each website keeps its own offline
            // list.
            _listCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBTALIX", "Revit", "purchases-" + website.Host + ".json");
            // LibraryRoot is set only here and in SetLibraryRoot, so a root written to the
            // settings file by another instance is not seen by this one.
            LibraryRoot = ReadRoot(_settings);
        }

        private static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "online-library.json");

        /// <summary>The library folder last chosen; null if none has been.</summary>
        public static string ConfiguredRoot() => ReadRoot(SettingsFile);

        public string? LibraryRoot { get; private set; }

        /// <summary>Switch the root without moving bytes.</summary>
        public void SetLibraryRoot(string path)
        {
            // The folder is created before the settings are written, so a path that cannot be
            // created throws and leaves the saved root unchanged.
            Directory.CreateDirectory(path);
            Directory.CreateDirectory(Path.GetDirectoryName(_settings)!);
            // The whole file is rewritten with a single root key.
            File.WriteAllText(_settings, JsonSerializer.Serialize(new Dictionary<string, string> { ["root"] = path }));
            LibraryRoot = path;
            Log.Information("Purchases: library folder {Root}", path);
        }

        public IReadOnlyList<PurchasedProduct>? ReadList()
        {
            try
            {
                // A missing, unreadable or malformed cache reads as null, the same as having no
                // offline list.
                return File.Exists(_listCache) ? JsonSerializer.Deserialize<List<PurchasedProduct>>(File.ReadAllText(_listCache)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void SaveList(IReadOnlyList<PurchasedProduct> products)
        {
            try
            {
                // Failures are logged and swallowed, so a failed save never interrupts the caller.
                Directory.CreateDirectory(Path.GetDirectoryName(_listCache)!);
                File.WriteAllText(_listCache, JsonSerializer.Serialize(products));
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Purchases: could not keep the offline list");
            }
        }

        public ProductIndex? ReadIndex(int productId)
        {
            var path = IndexFile(productId);
            try
            {
                // The path is null when no root has been chosen, and that case also gives null.
                return path is not null && File.Exists(path) ? ProductIndex.FromJson(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<ProductIndex> DownloadAsync(string token, PurchasedProduct product, PurchasedFile file, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            var root = LibraryRoot ?? throw new InvalidOperationException("ยังไม่ได้เลือกโฟลเดอร์คลัง");
            // The null-forgiving operator holds because the root was checked on the line above.
            var folder = ProductFolder(product.Id)!;
            Directory.CreateDirectory(folder);
            var archive = Path.Combine(folder, file.FileName + ".part");

            var watch = Stopwatch.StartNew();
            // OpenOrCreate does not truncate, so bytes left by an interrupted earlier attempt stay
            // in the file and its starting length is logged as the resume point.
            await using (var stream = new FileStream(archive, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var resumedAt = stream.Length;
                // The fraction is shown as a whole percent; for example, 0.427 shows as 43%.
                var bytes = new Progress<double>(p => progress?.Report($"ดาวน์โหลด {p:P0}"));
                await _api.DownloadPurchaseAsync(token, file.Id, stream, file.FileSize, bytes, cancellationToken);
                Log.Information("Purchases: downloaded product {Id} file {File} ({Bytes} bytes, resumed at {From}) in {Ms} ms", product.Id, file.Id, stream.Length, resumedAt, watch.ElapsedMilliseconds);
            }

            var expected = file.Sha256;
            // A null or empty checksum skips verification, and the archive goes straight to
            // extraction.
            if (expected is { Length: > 0 })
            {
                progress?.Report("ตรวจไฟล์");
                await using var stream = File.OpenRead(archive);
                // The hash is lowercase hex and the comparison ignores case, so an uppercase
                // expected value still matches.
                var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // The read handle is closed first because File.Delete cannot remove a file
                    // that is still open here.
                    await stream.DisposeAsync();
                    File.Delete(archive);
                    throw new InvalidDataException("ไฟล์ที่ได้ไม่ตรงกับบนเว็บ (checksum ไม่ตรง)");
                }
            }

            progress?.Report("แตกไฟล์");
            // Extraction runs on the thread pool; the token can stop it only before it starts.
            var index = await Task.Run(() => Extract(archive, root, product, file), cancellationToken);
            // The archive is deleted only after extraction succeeds, so a failed extraction leaves
            // the .part file in place.
            File.Delete(archive);

            // The index is written last, so ReadIndex finds an index only once extraction has
            // completed.
            File.WriteAllText(IndexFile(product.Id)!, index.ToJson(), Encoding.UTF8);
            Log.Information("Purchases: product {Id} extracted — {Items} files, {TooLong} left out as too long", product.Id, index.Items.Count, index.TooLong.Count);
            return index;
        }

        /// <summary>Unpacks the archive into the layout <see cref="ShortLayout"/> plans for it.</summary>
        private static ProductIndex Extract(string archivePath, string root, PurchasedProduct product, PurchasedFile file)
        {
            using var archive = ArchiveFactory.OpenArchive(archivePath);
            var entries = archive.Entries.Where(e => !e.IsDirectory && e.Key is not null).ToList();
            var plan = ShortLayout.Plan(root, product.Id, entries.Select(e => e.Key!));

            // Each archive key maps to the first path planned for it; keys without a planned path
            // are skipped by Write.
            var targets = plan.Items.GroupBy(i => i.Entry, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Path, StringComparer.Ordinal);

            void Write(string key, Action<Stream> copy)
            {
                if (!targets.TryGetValue(key, out var target))
                {
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var output = File.Create(target);
                copy(output);
            }

            // Solid and 7z archives are read front to back in one pass instead of entry by entry.
            if (archive.IsSolid || archive.Type == ArchiveType.SevenZip)
            {
                // Solid archives are stream-decoded; key-based extraction would re-inflate per entry.
                using var reader = archive.ExtractAllEntries();
                while (reader.MoveToNextEntry())
                {
                    if (!reader.Entry.IsDirectory && reader.Entry.Key is { } key)
                    {
                        Write(key, reader.WriteEntryTo);
                    }
                }
            }
            else
            {
                foreach (var entry in entries)
                {
                    // Other archives are written entry by entry from the list filtered above.
                    Write(entry.Key!, output => entry.WriteTo(output));
                }
            }

            return new ProductIndex(product.Id, file.Id, file.Version, plan.Folders, plan.Items, plan.TooLong);
        }

        /// <summary>A preview beside the family: Windows' own rendering of it.</summary>
        public Task<string?> PreviewAsync(LibraryItem item)
        {
            if (item.Kind != LibraryItemKind.Family)
            {
                return Task.FromResult<string?>(null);
            }

            // The name is the first 16 hex characters of the SHA-256 of the family's full path, so
            // the same path always reuses the same image.
            var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(item.Path))).Substring(0, 16) + ".png";
            // The folder is the grandparent of the family file; for example, root/12/Doors/a.rfa
            // gives root/12/.previews.
            var target = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(item.Path))!, ".previews", name);
            if (File.Exists(target))
            {
                return Task.FromResult<string?>(target);
            }

            // The thumbnail is made synchronously before the completed task is returned, and the
            // result is null when the shell cannot render it.
            return Task.FromResult<string?>(ShellThumbnail.TrySave(item.Path, target, 256) ? target : null);
        }

        public void OpenFolder(int productId)
        {
            var folder = ProductFolder(productId);
            if (folder is not null && Directory.Exists(folder))
            {
                // UseShellExecute lets the shell open the folder in the default file browser.
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// The id is formatted with the invariant culture; for example, product 42 under root R
        /// becomes R/42.
        /// </summary>
        private string? ProductFolder(int productId) => LibraryRoot is null ? null : Path.Combine(LibraryRoot, productId.ToString(CultureInfo.InvariantCulture));

        private string? IndexFile(int productId)
        {
            var folder = ProductFolder(productId);
            return folder is null ? null : Path.Combine(folder, "index.json");
        }

        private static string? ReadRoot(string settings)
        {
            try
            {
                if (!File.Exists(settings))
                {
                    return null;
                }

                var value = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settings))?.GetValueOrDefault("root");
                // An empty or missing root value counts as no root chosen.
                return value is { Length: > 0 } ? value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
