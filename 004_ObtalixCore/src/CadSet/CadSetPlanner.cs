namespace Obtalix.Core.CadSet;

/// <summary>
/// Plans one Export CAD run in its work folder: for each sheet, in order, the layout it becomes,
/// the .dwg Revit writes for it and the page .dwg AutoCAD makes from that.
/// </summary>
public static class CadSetPlanner
{
    public static CadSetJob Plan(IReadOnlyList<CadSheet> sheets, string workFolder, string outputPath, int perRow)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        var layouts = CadSetNaming.LayoutNames(sheets.Select(sheet => sheet.Sheet.Number).ToList());
        // Files are named by position, so no sheet number can clash in the folder or leave it.
        return new CadSetJob(outputPath, perRow, sheets.Select((sheet, i) => new CadSetJobSheet(
            layouts[i],
            Path.Combine(workFolder, $"sheet-{i + 1}{CadSetNaming.Extension}"),
            Path.Combine(workFolder, $"page-{i + 1}{CadSetNaming.Extension}"),
            sheet.Scale)).ToList());
    }

    /// <summary>The file name Revit exports the sheet under, in the work folder.</summary>
    public static string RevitFileName(CadSetJobSheet sheet) => Path.GetFileName(sheet.DwgPath);
}
