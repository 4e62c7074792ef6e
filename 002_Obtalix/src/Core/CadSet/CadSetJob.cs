using System.Globalization;
using System.Linq;

namespace Obtalix.Core.CadSet;

/// <summary>
/// One frame DWG workers have prepared for the <c>CADSET</c> merger.
/// </summary>
/// <param name="LayoutName">Name the finished page keeps.</param>
/// <param name="DwgPath">The frame's DWG path.</param>
/// <param name="PageDwgPath">The page's own DWG path, which its dimensions are kept in.</param>
/// <param name="Scale">Denominator of the model/paper ratio.</param>
public sealed record CadSetJobSheet(string LayoutName, string DwgPath, string PageDwgPath, int Scale);

/// <summary>
/// Everything the <c>CADSET</c> command needs to rebuild one frame from its DWG chunk
/// files, as a small text file on the shared export drive.
/// </summary>
/// <remarks>
/// AutoCAD runs in its own window, so there is no channel back to the selection program.
/// A plain text file is the meeting point that both sides can read and write.
/// </remarks>
public sealed record CadSetJob(string OutputPath, int PerRow, IReadOnlyList<CadSetJobSheet> Sheets) {
  // A bar is none of the path characters, so a DWG path can never be broken in two.
  const char Separator = '|';

  /// <summary>Renders the job as the file the merger reads, header first.</summary>
  public IReadOnlyList<string> ToLines() {
    // The first two lines are the header Parse expects: output path, then sheets per row, both
    // culture-invariant so the numbers read back the same on any machine.
    List<string> lines = [OutputPath, PerRow.ToString(CultureInfo.InvariantCulture)];
    lines.AddRange(Sheets.Select(sheet => string.Join(
      Separator,
      sheet.LayoutName,
      sheet.DwgPath,
      sheet.PageDwgPath,
      sheet.Scale.ToString(CultureInfo.InvariantCulture))));
    return lines.AsReadOnly();
  }

  /// <summary>Reads a job file back into the record AutoCAD works from.</summary>
  /// <exception cref="FormatException">The file lacks its header, or a number cannot be read.</exception>
  public static CadSetJob Parse(IEnumerable<string> lines) {
    ArgumentNullException.ThrowIfNull(lines);

    // Blank or whitespace-only lines are dropped before indexing, so a trailing newline or a gap
    // never counts as the header or as a sheet.
    List<string> content = [.. lines.Where(line => line.Trim().Length > 0)];
    // Fewer than two non-blank lines means the header itself is incomplete; a header with no
    // sheets still parses, to an empty job.
    if (content.Count < 2)
      throw new FormatException("ไฟล์งาน Export CAD ไม่ครบ");

    // Lines split into fewer than four fields are skipped silently, while a non-numeric scale
    // throws FormatException and fails the whole job.
    List<CadSetJobSheet> sheets = [.. content
      .Skip(2)
      .Select(line => line.Split(Separator))
      .Where(parts => parts.Length >= 4)
      .Select(parts => new CadSetJobSheet(
        parts[0],
        parts[1].Trim(),
        parts[2].Trim(),
        int.Parse(parts[3].Trim(), CultureInfo.InvariantCulture)))];

    // Only the output path and the sheet paths are trimmed; the layout name keeps its spaces
    // exactly as written.
    return new CadSetJob(
      content[0].Trim(),
      int.Parse(content[1].Trim(), CultureInfo.InvariantCulture),
      sheets);
  }
}
