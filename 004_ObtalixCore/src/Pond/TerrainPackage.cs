using System.IO.Compression;

namespace Obtalix.Core.Pond;

// A drone processor's delivery: a folder, or one zip holding it.
public static class TerrainPackage
{
    /// <summary>
    /// With no project path, the caller's fallback folder is used; otherwise a sibling folder named
    /// after the project.
    /// </summary>
    public static string Folder(string projectPath, string fallback) =>
        string.IsNullOrEmpty(projectPath)
            ? fallback
            : Path.Combine(Path.GetDirectoryName(projectPath) ?? ".",
                Path.GetFileNameWithoutExtension(projectPath) + "_terrain");

    // Extracted under the root, named for the zip: re-opening the same
    // delivery replaces the same tree. The first .obj or .ply found is the
    // shell that opens.
    public static string? Open(string zipPath, string root)
    {
        // Two zips with the same base name in different folders extract into the same tree.
        var destination = Path.Combine(root, Path.GetFileNameWithoutExtension(zipPath));
        Directory.CreateDirectory(destination);
        ZipFile.ExtractToDirectory(zipPath, destination, overwriteFiles: true);

        // Sorting makes the choice of shell repeatable across file systems, whatever their
        // enumeration order.
        var shells = Directory.EnumerateFiles(destination, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".ply", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase);
        // Null when the delivery holds no .obj or .ply.
        return shells.FirstOrDefault();
    }
}
