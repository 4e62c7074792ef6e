namespace Obtalix.Revit.App.Commands;

/// <summary>Combine PDFs sets — pick some, join them into one file.</summary>
public sealed class CombinePdfCommand : ExportSheetsCommand
{
    protected override string CommandName => "Combine PDF";

    /// <summary>
    /// Opens on the history list rather than a fresh pick; everything else comes from
    /// ExportSheetsCommand.
    /// </summary>
    protected override bool StartInHistory => true;
}
