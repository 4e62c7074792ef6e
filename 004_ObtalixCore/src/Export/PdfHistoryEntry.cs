namespace Obtalix.Core.Export;

/// <summary>
/// One exported PDF remembered in the history: where it is, the project and source file it came
/// from, when, and the label of each of its pages (sheet number and name).
/// </summary>
public sealed record PdfHistoryEntry(
    string Id,
    string Path,
    string ProjectName,
    string SourceFile,
    DateTime ExportedAt,
    IReadOnlyList<string> PageLabels)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}
