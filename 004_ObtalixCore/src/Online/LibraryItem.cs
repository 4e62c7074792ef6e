using System.Text.RegularExpressions;

namespace Obtalix.Core.Online;

public static class LibraryItemKinds
{
    /// <summary>
    /// Revit's own backup copies (`name.0001.rvt`, `.0002` …) — real project files
    /// under the same extensions, told apart because they carry a four-digit counter
    /// before the extension.
    /// </summary>
    private static readonly Regex BackupCounter = new(@"\.\d{4}\.r(fa|te|vt)$");

    public static LibraryItemKind Of(string fileName)
    {
        // Lower-cased first so both the backup pattern and the extension switch match regardless
        // of case.
        var name = fileName.ToLowerInvariant();
        var extension = Path.GetExtension(name);
        // The backup check must come before the extension switch, since "house.0001.rvt" would
        // otherwise be classed as a Model.
        if (extension is ".rfa" or ".rte" or ".rvt" && BackupCounter.IsMatch(name))
            return LibraryItemKind.Backup;

        return extension switch
        {
            ".rfa" => LibraryItemKind.Family,
            ".rte" => LibraryItemKind.Template,
            ".rvt" => LibraryItemKind.Model,
            ".skp" => LibraryItemKind.SketchupModel,
            ".pdf" => LibraryItemKind.PdfFile,
            _ => LibraryItemKind.Other,
        };
    }
}
