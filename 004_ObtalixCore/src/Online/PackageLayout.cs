namespace Obtalix.Core.Online;

/// <summary>
/// What the loader keeps when it installs a release — decided here so it can be unit-tested
/// apart from the Revit assembly that uses it.
/// </summary>
/// <remarks>
/// Only the entries under <c>files/OBTALIX/App/</c> are installed, relative to that folder.
/// </remarks>
public static class PackageLayout
{
    /// <summary>
    /// The trailing slash makes a folder merely named App, or AppX, fail to match.
    /// </summary>
    const string AppFolder = "files/OBTALIX/App/";

    /// <summary>The entry's path relative to the installed add-in folder, or null when it is
    /// none of the release's business.</summary>
    /// <remarks>
    /// Anchored on the folder rather than read from the entry's front, so nothing is assumed
    /// of the .zip's own root or of a leading slash. An entry with no path left after it — a
    /// folder record, or a name that ends in one — is refused, as is one stepping through
    /// <c>.</c> or <c>..</c>.
    /// </remarks>
    public static string? InApp(string entry)
    {
        var normalized = entry.Replace('\\', '/');
        // The first occurrence anywhere in the path counts, so root/files/OBTALIX/App/a.dll is
        // found whatever lies before it.
        var at = normalized.IndexOf(AppFolder, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return null;
        var kept = normalized[(at + AppFolder.Length)..];
        var parts = kept.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A name with nothing after the folder, or ending in a slash, is a folder record; any . or
        // .. segment is refused so nothing lands outside the install folder.
        if (parts.Length == 0 || kept.EndsWith('/') || parts.Any(p => p is "." or ".."))
            return null;
        // Parts are joined with backslashes for a Windows relative path, e.g. Sub/x.dll becomes
        // Sub\x.dll.
        return string.Join('\\', parts);
    }

    /// <summary>Whether the entry is <c>files/OBTALIX/LOADER-CONTRACT.txt</c>, which the loader
    /// reads rather than saves. Compared without regard to case.</summary>
    public static bool IsContractFile(string entry)
        => entry.Replace('\\', '/').EndsWith("files/OBTALIX/LOADER-CONTRACT.txt", StringComparison.OrdinalIgnoreCase);

    /// <summary>The number stated in <c>LOADER-CONTRACT.txt</c>; 1 when the text is missing,
    /// not a number or not positive.</summary>
    public static int Contract(string? text)
        => int.TryParse(text?.Trim(), out var value) && value > 0 ? value : 1;
}
