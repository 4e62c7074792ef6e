/*
 * Writes an export job as plain text lines and reads them back. ToLines puts the output path
 * first, the per-row count second, then one pipe-separated line per sheet. Parse expects that same
 * order. Numbers use invariant culture on both sides, so they round-trip on any system locale.
 */
using System.Globalization;

namespace Obtalix.Core.CadSet;

/// <summary>หนึ่งแผ่นในงาน Export CAD — ชื่อ layout + โครง + หน้า .dwg + สเกล.</summary>
public sealed record CadSetJobSheet(string LayoutName, string DwgPath, string PageDwgPath, int Scale);

/// <summary>
/// ไฟล์งานของ <c>cadset.lsp</c> ที่ Obtalix.exe เขียน.
/// บรรทัดแรกคือไฟล์ปลายทาง บรรทัดที่สองคือจำนวนแผ่นต่อแถว
/// ถัดไปหนึ่งบรรทัด = หนึ่งแผ่น แยก 4 ช่องด้วย <c>|</c>
/// (<c>ชื่อ layout | .dwg โครง | .dwg หน้า | สเกล</c>).
/// </summary>
public sealed record CadSetJob(
    string OutputPath,
    int PerRow,
    IReadOnlyList<CadSetJobSheet> Sheets)
{
    private const char Separator = '|';

    public IReadOnlyList<string> ToLines()
    {
        // These two header lines must come first, because Parse reads index 0 as the output path
        // and index 1 as the per-row count.
        var lines = new List<string> { OutputPath, PerRow.ToString(CultureInfo.InvariantCulture) };
        lines.AddRange(Sheets.Select(sheet => string.Join(
            Separator,
            sheet.LayoutName,
            sheet.DwgPath,
            sheet.PageDwgPath,
            sheet.Scale.ToString(CultureInfo.InvariantCulture))));
        return lines.AsReadOnly();
    }

    /// <summary>อ่านกลับจากบรรทัดที่ <see cref="ToLines"/> เขียน.</summary>
    public static CadSetJob Parse(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Blank and whitespace-only lines are dropped before the header is located, so a trailing
        // empty line cannot shift the header or produce an empty sheet.
        var all = lines.Where(line => line.Trim().Length > 0).ToList();
        if (all.Count < 2)
        {
            throw new FormatException("ไฟล์งาน Export CAD ไม่ครบ");
        }

        // Sheet lines are split on '|', so no field may contain '|'. Lines with fewer than four
        // parts are skipped, and parts beyond the fourth are ignored. The layout name is kept
        // untrimmed, while both paths and the scale are trimmed; a non-numeric scale throws
        // FormatException.
        var sheets = all.Skip(2)
            .Select(line => line.Split(Separator))
            .Where(parts => parts.Length >= 4)
            .Select(parts => new CadSetJobSheet(
                parts[0],
                parts[1].Trim(),
                parts[2].Trim(),
                int.Parse(parts[3].Trim(), CultureInfo.InvariantCulture)))
            .ToList();

        return new CadSetJob(
            all[0].Trim(),
            int.Parse(all[1].Trim(), CultureInfo.InvariantCulture),
            sheets);
    }
}
