namespace Obtalix.Core.Export;

/// <summary>
/// One sheet as the export sees it — enough to name its file and find it
/// again in the model.
/// </summary>
public sealed record ExportSheet(
    string GlobalId,
    string Number,
    string Name,
    string? RevisionNumber = null);

/// <summary>
/// What the drawer asked the export to produce — the sheets it is happening
/// for, what it is called, and which kinds of file it comes out as.
/// </summary>
public sealed record ExportRequest(
    IReadOnlyList<ExportSheet> Sheets,
    string BaseName,
    bool Pdf,
    bool CombinePdf,
    bool Dwg,
    string? RevisionNumber = null,
    PdfEngine PdfEngine = PdfEngine.MicrosoftPrintToPdf);
