namespace Obtalix.Core.Export;

/// <summary>
/// One file that is going to be written — the unit the exporters work in and
/// the unit the export screen lists before the drawer confirms.
/// </summary>
public sealed record ExportJob(
    ExportFormat Format,
    string FileName,
    IReadOnlyList<ExportSheet> Sheets)
{
    /// <summary>
    /// The job in one line, for the export screen and the progress reports
    /// while the export runs.
    /// </summary>
    public string Describe() => $"ส่งออก {FileName} ({Sheets.Count} แผ่น)";
}
