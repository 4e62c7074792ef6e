namespace Obtalix.Core.Export;

/// <summary>
/// Turns what the drawer asked for into the files that will be written —
/// decided before anything is written, so the plan is real and visible while
/// it can still be refused.
/// </summary>
public static class ExportPlanner
{
    /// <summary>
    /// One job per file, each named so that it claims none of
    /// <paramref name="existingFileNames"/> nor a name another job took.
    /// </summary>
    public static IReadOnlyList<ExportJob> Plan(ExportRequest request, IEnumerable<string> existingFileNames)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(existingFileNames);

        // No sheets or no output kind yields an empty plan before the name is checked, so a blank
        // name only throws when there is work to do.
        if (request.Sheets.Count == 0 || (!request.Pdf && !request.Dwg))
            return Array.Empty<ExportJob>();

        string baseName = ExportNaming.Sanitize(request.BaseName);
        if (baseName.Length == 0)
            throw new ArgumentException("ชื่อไฟล์ว่างอยู่ — ใส่ชื่อก่อนส่งออก", nameof(request));

        // One set spans every job in the plan, so per-sheet PDFs, the combined PDF and DWGs never
        // share a name with each other or an existing file.
        HashSet<string> taken = new(existingFileNames, StringComparer.OrdinalIgnoreCase);
        List<ExportJob> jobs = new();

        if (request.Pdf)
        {
            // Combined output is one job holding every sheet; the request's revision is used, not
            // any sheet's own.
            if (request.CombinePdf)
            {
                // The combined PDF carries the request's revision on its
                // name, so which file is which revision reads off the folder.
                string combined = baseName + RevisionSuffix(request.RevisionNumber);
                // An example: base "Tower", revision "C" gives "Tower_RevC.pdf", or
                // "Tower_RevC_2.pdf" if taken.
                jobs.Add(new ExportJob(ExportFormat.Pdf, Free(combined, ".pdf", taken), request.Sheets));
            }
            else jobs.AddRange(PerSheet(ExportFormat.Pdf, ".pdf", baseName, request.Sheets, taken));
        }

        // DWG is always per sheet; CombinePdf has no effect on it.
        if (request.Dwg)
            jobs.AddRange(PerSheet(ExportFormat.Dwg, ".dwg", baseName, request.Sheets, taken));

        return jobs;
    }

    // One file per sheet, named after the sheet number. The number is
    // sanitised as well as the base: a sheet number is not guaranteed to be a
    // legal file name either.
    private static IEnumerable<ExportJob> PerSheet(
        ExportFormat format, string extension, string baseName,
        IReadOnlyList<ExportSheet> sheets, HashSet<string> taken)
    {
        foreach (ExportSheet sheet in sheets)
        {
            // A sheet number that sanitises to empty gives "Tower_" with a trailing underscore;
            // two such sheets are told apart only by the _2 suffix.
            string stem = baseName + "_" + ExportNaming.Sanitize(sheet.Number) + RevisionSuffix(sheet.RevisionNumber);
            // PerSheet is lazy; names are claimed as AddRange enumerates, in sheet order.
            yield return new ExportJob(format, Free(stem, extension, taken), new[] { sheet });
        }
    }

    private static string RevisionSuffix(string? revisionNumber)
    {
        string rev = ExportNaming.Sanitize(revisionNumber);
        // A blank revision adds nothing, so unrevised sheets keep the plain stem.
        return rev.Length == 0 ? string.Empty : "_Rev" + rev;
    }

    private static string Free(string stem, string extension, HashSet<string> taken)
        => ExportNaming.Claim(stem, extension, taken);
}
