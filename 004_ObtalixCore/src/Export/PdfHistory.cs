using System.Text.Json;

namespace Obtalix.Core.Export;

/// <summary>One file in the history list, and whether it is gone from disk.</summary>
public sealed record PdfHistoryRow(PdfHistoryEntry Entry, bool Missing);

/// <summary>The history's files of one project, newest first.</summary>
public sealed record PdfHistoryGroup(string ProjectName, IReadOnlyList<PdfHistoryRow> Rows);

/// <summary>
/// The exported PDFs remembered between sessions, and the files brought in from elsewhere. Each
/// change returns a new history; the disk is the caller's.
/// </summary>
public sealed class PdfHistory
{
    /// <summary>The source-file label of a PDF that was not exported here.</summary>
    public const string OutsideSource = "ไฟล์นอก";

    private PdfHistory(IReadOnlyList<PdfHistoryEntry> entries) => Entries = entries;

    public static PdfHistory Empty { get; } = new([]);

    public IReadOnlyList<PdfHistoryEntry> Entries { get; }

    public PdfHistory Add(PdfHistoryEntry entry) => AddRange([entry]);

    public PdfHistory AddRange(IEnumerable<PdfHistoryEntry> entries) => new([.. Entries, .. entries]);

    /// <summary>Forgets one file; the file itself stays on disk.</summary>
    public PdfHistory Remove(string id) => new([.. Entries.Where(e => e.Id != id)]);

    /// <summary>Points one entry at where its file is now.</summary>
    public PdfHistory Relocate(string id, string path) =>
        new([.. Entries.Select(e => e.Id == id ? e with { Path = path } : e)]);

    /// <summary>
    /// The entries whose file name, project, source or page labels hold <paramref name="search"/>
    /// (any case), by project, newest first; <paramref name="exists"/> tells which files are still there.
    /// </summary>
    public IReadOnlyList<PdfHistoryGroup> Groups(Func<string, bool> exists, string? search)
    {
        ArgumentNullException.ThrowIfNull(exists);
        var text = search?.Trim() ?? "";
        bool Has(string? value) => value is not null && value.Contains(text, StringComparison.CurrentCultureIgnoreCase);
        return Entries
            .Where(e => text.Length == 0 || Has(e.FileName) || Has(e.ProjectName) || Has(e.SourceFile) || e.PageLabels.Any(Has))
            .OrderByDescending(e => e.ExportedAt)
            .GroupBy(e => e.ProjectName ?? "")
            .Select(g => new PdfHistoryGroup(g.Key, [.. g.Select(e => new PdfHistoryRow(e, !exists(e.Path)))]))
            .ToList();
    }

    /// <summary>
    /// The PDFs an export wrote, one entry per written PDF job, each page labelled with its
    /// sheet's number and name; DWG files and files not written are left out.
    /// </summary>
    public static IReadOnlyList<PdfHistoryEntry> FromExport(
        IReadOnlyList<ExportJob> jobs, ExportResult result, string folder,
        string projectName, string sourceFile, DateTime at, Func<string> newId)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(newId);
        var written = result.Written.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return jobs
            .Where(job => job.Format == ExportFormat.Pdf && written.Contains(job.FileName))
            .Select(job => new PdfHistoryEntry(newId(), Path.Combine(folder, job.FileName), projectName, sourceFile, at,
                [.. job.Sheets.Select(sheet => $"{sheet.Number} {sheet.Name}".Trim())]))
            .ToList();
    }

    /// <summary>A PDF brought in from elsewhere: no project, and its pages labelled by file name and page.</summary>
    public static PdfHistoryEntry Outside(string id, string path, int pages, DateTime at) =>
        new(id, path, "", OutsideSource, at, []);

    public string ToJson() => JsonSerializer.Serialize(Entries);

    /// <summary>An unreadable history reads as <see cref="Empty"/>.</summary>
    public static PdfHistory Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        try
        {
            var entries = JsonSerializer.Deserialize<List<PdfHistoryEntry>>(json);
            return entries is null ? Empty : new([.. entries.Where(e => e is not null)]);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }
}
