namespace Obtalix.Core.Online;

/// <summary>
/// What uninstalling OBTALIX takes away, named before anything is touched.
/// </summary>
/// <remarks>
/// The manifest is parked first; the loader's folder and, when asked, the shared data folders
/// are deleted once Revit has closed. A library kept inside those folders is spared.
/// </remarks>
public sealed record UninstallPlan(bool ForThisUser, string Manifest, string ParkedManifest, IReadOnlyList<string> DeleteAfterRevit)
{
    /// <param name="loaderDir">Where the loader assembly itself is.</param>
    /// <param name="children">A folder's direct sub-folders, for the one case that needs them: a library
    /// kept somewhere under the data folders, which is spared by taking its siblings instead.</param>
    public static UninstallPlan For(string loaderDir, string appData, string localAppData,
        bool deleteData, string? library, Func<string, IEnumerable<string>> children)
    {
        // Trailing slashes are stripped first, so GetDirectoryName returns the parent folder
        // rather than the loader folder itself.
        loaderDir = Trim(loaderDir);
        // The manifest sits beside the loader folder, not inside it; for a drive root,
        // GetDirectoryName is null and the folder itself is used.
        var manifest = Path.Combine(Path.GetDirectoryName(loaderDir) ?? loaderDir, "Obtalix.addin");

        var delete = new List<string> { loaderDir };
        if (deleteData)
            foreach (var shared in new[] { Path.Combine(appData, "OBTALIX", "Revit"),
                                           Path.Combine(localAppData, "OBTALIX", "Revit") })
                delete.AddRange(Except(Trim(shared), library is null ? null : Trim(library), children));

        // ForThisUser holds when the loader lies under the roaming AppData folder.
        return new(Under(loaderDir, appData), manifest, $"{manifest}.uninstalling", delete);
    }

    /// <remarks>
    /// A library under the folder would be taken with it, so instead every sibling on the way
    /// down to the library is listed. A library outside the folder leaves the folder listed whole.
    /// </remarks>
    static IEnumerable<string> Except(string root, string? keep, Func<string, IEnumerable<string>> children)
    {
        // With no library, or a library outside this folder, the whole folder is listed.
        if (keep is null || !Under(keep, root))
            return new[] { root };
        // A library that is the folder itself spares all of it.
        if (Same(keep, root))
            return Array.Empty<string>();
        // Only the branch holding the library is descended; every other child is listed whole.
        // Children are passed through Trim before the recursion so Under and Same compare them
        // without trailing separators.
        return children(root).SelectMany(child => Under(keep, child)
            ? Except(Trim(child), keep, children)
            : new[] { child });
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies inside it.</summary>
    static bool Under(string path, string folder)
        => Same(path, folder) || Trim(path).StartsWith(Trim(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comparison ignores case and trailing separators, so C:\A\ and c:\a match.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both slash kinds are stripped so mixed input compares alike.
    /// </summary>
    static string Trim(string path) => path.TrimEnd('\\', '/');
}
