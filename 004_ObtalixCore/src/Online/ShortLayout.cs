using System.Globalization;

namespace Obtalix.Core.Online;

/// <summary>One folder of the flat library layout: an id and its source directory (forward slashes, empty for root).</summary>
public sealed record LibraryFolder(int Id, string Name, string Path);

/// <summary>One flattened library item: where it is read from and where the short layout puts it.</summary>
public sealed record LibraryItem(int Folder, string Name, string Path, LibraryItemKind Kind, string Entry = "");

/// <summary>The flat library layout computed from a product's file list: folders (deduplicated by source directory),
/// items for this machine, and names too long to store (reported, never silently cut short).</summary>
public sealed record LayoutPlan(
    IReadOnlyList<LibraryFolder> Folders, IReadOnlyList<LibraryItem> Items, IReadOnlyList<string> TooLong);

/// <summary>Flattens a product's file list into short, unique names — <c>&lt;root&gt;/&lt;product_id&gt;/&lt;folder_id&gt;/&lt;file&gt;</c>.</summary>
public static class ShortLayout
{
    /// <summary>The path limit; anything longer is reported rather than cut short.</summary>
    public const int MaxPath = 240;

    /// <summary>Computes the layout for one product; the same input always produces the same layout.</summary>
    public static LayoutPlan Plan(string libraryRoot, int productId, IEnumerable<string> entries)
    {
        var folders = new List<LibraryFolder>();
        var ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var items = new List<LibraryItem>();
        var tooLong = new List<string>();

        string productRoot = Path.Combine(libraryRoot, productId.ToString(CultureInfo.InvariantCulture));

        foreach (string entry in entries)
        {
            // Backslashes become forward slashes and empty, "." and ".." parts are dropped, so
            // "a\\..\\b.pdf" yields ["a", "b.pdf"] and no entry can climb out of the product
            // folder.
            var parts = entry.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s is not (".." or ".")).ToList();
            // An entry made only of separators or dots has no parts and gets no folder or item.
            if (parts.Count == 0)
            {
                continue;
            }

            string name = Json.SafeFileName(parts[^1], "file");
            string folderPath = string.Join("/", parts.Take(parts.Count - 1));

            // Folder ids are handed out in order of first sight, starting at 1, and the lookup
            // ignores case, so "Docs" and "docs" share one folder.
            if (!ids.TryGetValue(folderPath, out int folderId))
            {
                folderId = folders.Count + 1;
                ids[folderPath] = folderId;
                folders.Add(new LibraryFolder(folderId,
                    parts.Count > 1 ? parts[^2] : "(ไฟล์หลัก)", folderPath));
            }

            string path = Path.Combine(productRoot, folderId.ToString(CultureInfo.InvariantCulture), name);
            // The check runs on the full path, so a deep library root can push every name of a
            // product over the limit.
            if (path.Length > MaxPath)
            {
                // Only the cleaned name is recorded, so two over-long files with the same name
                // appear twice.
                tooLong.Add(name);
            }
            else
            {
                // The original entry text is kept so the file can still be found in the download.
                items.Add(new LibraryItem(folderId, name, path, LibraryItemKinds.Of(name), entry));
            }
        }

        return new LayoutPlan(folders, items, tooLong);
    }
}
