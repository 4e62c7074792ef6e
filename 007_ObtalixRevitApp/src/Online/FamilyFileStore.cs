/*
 * Keeps the online library on disk under a per-website folder in local application data: the
 * catalog as catalog.json, each .rfa under its id and version folder, and preview images in an
 * images folder. Downloads go to a .part file, are hashed against the catalog checksum, and are
 * moved into place only on a match. Every name taken from the catalog passes through Inside so it
 * stays directly in its folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App.Online
{
    // ไฟล์ .rfa ของไลบรารีบนเครื่อง
    // `LocalApplicationData` ใต้ที่: %LOCALAPPDATA%\OBTALIX\Revit\online-families\<host>\<id>\v<ver>\<ชื่อ>.rfa
    // แยกโฟลเดอร์ตามเวอร์ชัน — งานที่เปิดแฟมิลี่เวอร์ชันเก่าอยู่จึงไม่โดนเขียนทับกลางคัน
    public sealed class FamilyFileStore : IFamilyFiles
    {
        private readonly HttpOnlineApi _api;
        private readonly string _root;

        public FamilyFileStore(HttpOnlineApi api, Uri website)
        {
            _api = api;
            // A non-default port is added after a dash, so port 8443 gives a folder named
            // <host>-8443 and two servers on one host keep separate caches.
            _root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBTALIX", "Revit", "online-families",
                website.Host + (website.IsDefaultPort ? "" : "-" + website.Port));
        }

        private string CatalogFile => Path.Combine(_root, "catalog.json");

        public FamilyCatalog? ReadCatalog()
        {
            // A missing file and any read or parse error both give null, so callers treat a broken
            // catalog as having no offline catalog.
            try { return File.Exists(CatalogFile) ? FamilyCatalog.FromJson(File.ReadAllText(CatalogFile)) : null; }
            catch (Exception cause) { Log.Warning(cause, "Online library: could not read the offline catalog"); return null; }
        }

        public void SaveCatalog(FamilyCatalog catalog)
        {
            try { Directory.CreateDirectory(_root); File.WriteAllText(CatalogFile, catalog.ToJson()); }
            catch (Exception cause) { Log.Warning(cause, "Online library: could not keep the offline catalog"); }
        }

        /// <summary>
        /// This only checks that the file exists. The checksum is verified once, when the file is
        /// downloaded.
        /// </summary>
        public string? CachedRfa(CatalogFamily family)
        {
            string file = RfaPath(family);
            return File.Exists(file) ? file : null;
        }

        public async Task<string> DownloadRfaAsync(string token, CatalogFamily family, IProgress<double>? progress,
            CancellationToken cancellationToken)
        {
            string file = RfaPath(family);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await DownloadVerifiedAsync(_api, token, family, file, progress, cancellationToken);
            Log.Information("Online library: downloaded family {Id} v{Version} ({Bytes} bytes)",
                family.Id, family.Version, new FileInfo(file).Length);
            return file;
        }

        /// <summary>Downloads <paramref name="family"/> to <paramref name="file"/>, checked against the website's checksum.</summary>
        internal static async Task DownloadVerifiedAsync(HttpOnlineApi api, string token, CatalogFamily family, string file,
            IProgress<double>? progress, CancellationToken cancellationToken)
        {
            string part = file + ".part";
            try
            {
                // The using block closes the .part file before it is reopened for hashing and then
                // moved.
                await using (var out_ = File.Create(part))
                    await api.DownloadFamilyAsync(token, family.Id, out_, progress, cancellationToken);

                // With no checksum from the website, the download is accepted as it is.
                if (!string.IsNullOrEmpty(family.Sha256))
                {
                    await using var check = File.OpenRead(part);
                    string got = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, cancellationToken));
                    if (!string.Equals(got, family.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("ไฟล์ที่ได้ไม่ตรงกับบนเว็บ (checksum ไม่ตรง)");
                }
                // An existing file is replaced only after the full download and the checksum both
                // pass. On failure or cancellation, finally deletes the .part and any older copy
                // stays untouched.
                File.Move(part, file, overwrite: true);
            }
            finally { if (File.Exists(part)) File.Delete(part); }
        }

        public async Task<string?> ImageAsync(CatalogFamily family)
        {
            if (family.ImageUrl is null || !Uri.TryCreate(family.ImageUrl, UriKind.Absolute, out var uri)) return null;
            string extension = Path.GetExtension(uri.AbsolutePath);
            // Extensions of two to five characters including the dot, such as .jpeg, are kept. No
            // extension, or a longer one, falls back to .png.
            if (extension is not { Length: > 1 and <= 5 }) extension = ".png";
            // The first 8 hex characters of the URL's SHA-256 go into the name. A new image URL
            // for the same family version therefore becomes a new file instead of reusing the old
            // picture.
            string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).Substring(0, 8).ToLowerInvariant();
            string path;
            try { path = Inside(Path.Combine(_root, "images"), $"{family.Id}-v{family.Version}-{key}{extension}"); }
            catch (InvalidDataException) { return null; }
            if (File.Exists(path)) return path;
            try
            {
                // This download cannot be cancelled. Any download or write failure is logged and
                // yields null, so a missing picture never fails the caller.
                byte[] body = await _api.DownloadPublicAsync(uri, CancellationToken.None);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, body);
                return path;
            }
            catch (Exception cause)
            {
                Log.Information("Online library: no picture for family {Id} ({Reason})", family.Id, cause.Message);
                return null;
            }
        }

        private string RfaPath(CatalogFamily family)
        {
            // Builds <root>\<id>\v<version>\<FileName>, with the id formatted
            // culture-independently and each level checked by Inside.
            string folder = Inside(Path.Combine(_root, family.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)), $"v{family.Version}");
            return Inside(folder, family.FileName);
        }

        // ชื่อต้องเป็นรายการเดียวที่อยู่ตรงใต้โฟลเดอร์ที่ให้มา — ไม่ขึ้นไปโฟลเดอร์แม่และไม่ใช่พาธเต็ม
        private static string Inside(string folder, string name)
        {
            // For example, ..\x.rfa resolves to the folder's parent and sub\x.rfa to a subfolder,
            // while an absolute name replaces the folder in Combine. Each gives a directory that
            // differs from the folder, so each throws.
            string full = Path.GetFullPath(Path.Combine(folder, name));
            string parent = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(full), parent, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ชื่อไฟล์จากเว็บอยู่นอกโฟลเดอร์ไลบรารี");
            return full;
        }
    }
}
