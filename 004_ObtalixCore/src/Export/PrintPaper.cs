/*
 * Picks the smallest paper, by area, that can hold a sheet in either orientation with a 2 mm
 * allowance, and reports whether the sheet is landscape.
 */
namespace Obtalix.Core.Export;

/// <summary>
/// แผ่นกระดาษพิมพ์ ขนาดเป็น มม.
/// </summary>
public sealed record PrintPaper(string Name, double Width, double Height)
{
    /// <summary>ค่าเผื่อ (มม.) เมื่อเทียบขนาดแผ่นงานกับกระดาษ</summary>
    public const double Tolerance = 2;

    /// <summary>
    /// แผ่น<b>เล็กที่สุด</b> (ตามพื้นที่) ที่รับแผ่นงานได้ไม่ว่าจะวางแนวใด
    /// โดยเผื่อ <see cref="Tolerance"/> — คืนแนวนอนเมื่อแผ่นงานกว้างกว่าสูง,
    /// null เมื่อไม่มีกระดาษใดพอ
    /// </summary>
    public static (PrintPaper Paper, bool landscape)? Fit(
        double sheetWidth, double sheetHeight, IEnumerable<PrintPaper> papers)
    {
        ArgumentNullException.ThrowIfNull(papers);
        // A square sheet counts as portrait.
        var landscape = sheetWidth > sheetHeight;
        var longSide = Math.Max(sheetWidth, sheetHeight);
        var shortSide = Math.Min(sheetWidth, sheetHeight);

        // Papers with a zero or negative size are skipped; the long and short sides are compared
        // separately, so a 420×297 sheet fits a 297×420 paper.
        var fit = papers
            .Where(p => p.Width > 0 && p.Height > 0)
            .Where(p => Math.Max(p.Width, p.Height) + Tolerance >= longSide &&
                        Math.Min(p.Width, p.Height) + Tolerance >= shortSide)
            .OrderBy(p => p.Width * p.Height)
            .FirstOrDefault();
        return fit is null ? null : (fit, landscape);
    }
}
