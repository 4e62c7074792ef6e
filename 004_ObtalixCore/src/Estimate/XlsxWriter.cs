/*
 * Builds an XLSX package by hand. Write opens a ZIP over a new file, and the local Put adds each
 * part as UTF-8 XML without a byte-order mark. The parts go in a fixed order: content types,
 * package relationships, the workbook naming its single sheet, the workbook's relationships, the
 * styles, and last the worksheet, which is assembled row by row in a StringBuilder. Column turns
 * zero-based column indexes into the letters of a cell reference, and Esc escapes the sheet name
 * and every text cell.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Obtalix.Core.Estimate;

/// <summary>
/// Writes one table as a one-sheet XLSX — ZIP + XML, no outside library, the counterpart of
/// <see cref="SheetFile.ReadXlsx"/>. The first row is the header and stays in view while scrolling.
/// </summary>
public static class XlsxWriter
{
    /// <param name="widths">Column widths in characters, first column first; missing ones keep Excel's.</param>
    public static void Write(string path, string sheetName, IReadOnlyList<IReadOnlyList<object?>> rows, IReadOnlyList<double> widths)
    {
        // FileMode.Create truncates an existing file at the path. The archive is declared after
        // the stream, so it is disposed first and finishes the ZIP before the file closes.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        void Put(string name, string xml)
        {
            // Disposing the writer at the end of Put closes the entry. In Create mode a ZipArchive
            // lets only one entry be open at a time, so the next CreateEntry depends on this.
            using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            w.Write(xml);
        }
        const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        Put("[Content_Types].xml", head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
            + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Put("_rels/.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // Excel refuses sheet names over 31 characters or holding any of : \ / ? * [ ].
        var name = new string(sheetName.Where(c => ":\\/?*[]".IndexOf(c) < 0).Take(31).ToArray());
        // When stripping leaves nothing, for example a name of "[]", the sheet is called "Sheet1"
        // instead.
        Put("xl/workbook.xml", head + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
            + $"<sheets><sheet name=\"{Esc(name.Length > 0 ? name : "Sheet1")}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Put("xl/_rels/workbook.xml.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
            + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
        // Style 1 is the bold header.
        Put("xl/styles.xml", head + "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
            + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs>"
            + "<cellXfs count=\"2\"><xf/><xf fontId=\"1\" applyFont=\"1\"/></cellXfs></styleSheet>");

        var xml = new StringBuilder(head + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
        // A frozen split below row 1, with scrolling starting at A2, keeps the header row on
        // screen.
        xml.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"1\" topLeftCell=\"A2\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
        if (widths.Count > 0)
        {
            xml.Append("<cols>");
            // Col min and max are 1-based, so widths[0] sets column 1. The invariant culture
            // writes a width of 12.5 with a point, not a comma.
            for (var i = 0; i < widths.Count; i++)
                xml.Append(CultureInfo.InvariantCulture, $"<col min=\"{i + 1}\" max=\"{i + 1}\" width=\"{widths[i]}\" customWidth=\"1\"/>");
            xml.Append("</cols>");
        }
        xml.Append("<sheetData>");
        for (var r = 0; r < rows.Count; r++)
        {
            xml.Append(CultureInfo.InvariantCulture, $"<row r=\"{r + 1}\">");
            for (var c = 0; c < rows[r].Count; c++)
            {
                // For example, c = 2 and r = 0 give "C1".
                var at = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                // Only the first row points at cellXfs index 1, the bold font; every other cell
                // uses the default style 0.
                var style = r == 0 ? " s=\"1\"" : "";
                switch (rows[r][c])
                {
                    // An empty cell is left out; the reader fills the gap from the next reference.
                    case null: break;
                    // Numbers carry no t attribute, so Excel reads them as numeric values, written
                    // in invariant form such as 1.5. Types not listed here, such as DateTime or
                    // char, fall to the text case.
                    case byte or short or int or long or float or double or decimal:
                        xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{at}\"{style}><v>{Convert.ToString(rows[r][c], CultureInfo.InvariantCulture)}</v></c>");
                        break;
                    case bool b:
                        // Booleans are stored with t="b" as 1 or 0.
                        xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{at}\" t=\"b\"{style}><v>{(b ? 1 : 0)}</v></c>");
                        break;
                    default:
                        var text = Convert.ToString(rows[r][c], CultureInfo.InvariantCulture) ?? "";
                        // The preserve flag keeps leading and trailing spaces of the text.
                        xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{at}\" t=\"inlineStr\"{style}><is><t xml:space=\"preserve\">{Esc(text)}</t></is></c>");
                        break;
                }
            }
            xml.Append("</row>");
        }
        xml.Append("</sheetData></worksheet>");
        Put("xl/worksheets/sheet1.xml", xml.ToString());
    }

    /// <summary>
    /// Replaces &amp;, &lt;, &gt;, quote and apostrophe with XML entities.
    /// </summary>
    private static string Esc(string s) => SecurityElement.Escape(s) ?? "";

    /// <summary>0 → "A", 27 → "AB".</summary>
    private static string Column(int index)
    {
        var name = "";
        // This is bijective base 26 with no zero digit. Index 27: n = 28 gives 'B', then n = 1
        // gives 'A', so "AB". Index 25: n = 26 gives 'Z', then n = 0 stops, so "Z".
        for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }
}
