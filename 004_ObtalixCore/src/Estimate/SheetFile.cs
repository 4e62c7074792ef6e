/*
 * Reads a CSV or XLSX file into rows of string cells, without an outside library. For XLSX it
 * opens the package as a ZIP archive and loads the shared string list. It then follows the
 * workbook's relationships to the first sheet's XML. Cells are read in order, and skipped columns
 * are padded with empty strings. IsFileProblem lets callers sort read failures into messages they
 * can show.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Obtalix.Core.Estimate;

/// <summary>
/// อ่านไฟล์ CSV และ XLSX ได้สองอย่าง XLSX คือ ZIP + XML ไม่ใช้ไลบรารีข้างนอก
/// อ่านเฉพาะที่มี: sharedStrings, แผ่นแรก, ค่าสูตร
/// </summary>
public static class SheetFile
{
    /// <summary>แถวทั้งหมด แถวแรกคือหัว ช่องที่ไม่มีค่าจะยาวเท่าไม่ถึงกัน</summary>
    public static IReadOnlyList<IReadOnlyList<string>> ReadTable(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xlsx" => ReadXlsx(path),
        ".csv" => ReadCsv(File.ReadAllText(path, Encoding.UTF8)),
        _ => throw new InvalidDataException("รองรับไฟล์ .xlsx และ .csv"),
    };

    /// <summary>เป็นปัญหาของไฟล์ มีให้แสดงเป็นข้อความแบบใช้ได้ (ไฟล์เปิดค้าง ฯลฯ)</summary>
    public static bool IsFileProblem(Exception ex) => ex is IOException or InvalidDataException
        or UnauthorizedAccessException or XmlException;

    /// <summary>CSV แบบ RFC: ช่องใน quote, quote ซ้อน "", บรรทัดใหม่ใน quote</summary>
    public static IReadOnlyList<IReadOnlyList<string>> ReadCsv(string text)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        // Inside quotes, commas and line breaks are kept as text and only a quote changes state.
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field becomes one literal quote. For example,
                // "a""b" gives a"b.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
                continue;
            }
            // A quote opens quoted mode even in the middle of a cell, so a"b,c" gives the single
            // cell ab,c.
            if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one line break, and a lone CR or LF also ends the row. A blank
                // line gives a row holding one empty cell.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
            }
            else cell.Append(c);
        }
        // This adds the last row when the text does not end in a line break. Text that ends with a
        // newline adds no extra empty row, and empty text gives no rows.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static IReadOnlyList<IReadOnlyList<string>> ReadXlsx(string path)
    {
        // FileShare.ReadWrite lets the file be read while another program has it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

        // string ที่เก็บซ้ำ เซลล์อ้าง index เข้าไป ไม่ก็เป็น inlineStr
        var shared = zip.GetEntry("xl/sharedStrings.xml") is { } ss
            ? XDocument.Load(ss.Open()).Root!.Elements(Main + "si")
                .Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToList()
            : [];

        // sheet แรกเท่านั้น เอาค่าสูตร ไม่เอาสูตร
        var wb = Load("xl/workbook.xml").Root!;
        // The first sheet element in workbook order is used. Its relationship id links to the
        // sheet's part path.
        var sheet = wb.Element(Main + "sheets")!.Elements(Main + "sheet").First();
        string? relId = (string?)sheet.Attribute(Rel + "id");
        var rels = Load("xl/_rels/workbook.xml.rels").Root!;
        string target = rels.Elements(PackageRel + "Relationship")
            .First(r => (string?)r.Attribute("Id") == relId).Attribute("Target")!.Value;
        // A Target starting with "/" is relative to the package root, and any other Target is
        // relative to xl/. For example, "worksheets/sheet1.xml" becomes
        // "xl/worksheets/sheet1.xml".
        string sheetPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;

        var rows = new List<IReadOnlyList<string>>();
        foreach (var row in Load(sheetPath).Root!.Element(Main + "sheetData")!.Elements(Main + "row"))
        {
            var cells = new List<string>();
            foreach (var c in row.Elements(Main + "c"))
            {
                // ช่องว่างไม่ส่งมา ต้องเติมให้ครบตามตำแหน่ง ไม่ได้ไล่ตามลำดับ
                int col = ColumnIndex((string?)c.Attribute("r"), cells.Count);
                while (cells.Count < col) cells.Add("");

                // For t="s", the v value is an index into the shared strings, and an unparsable or
                // out-of-range index gives "". Other types return the raw v text, which for
                // formulas is the cached result.
                cells.Add((string?)c.Attribute("t") switch
                {
                    "s" => c.Element(Main + "v")?.Value is { } idx && int.TryParse(idx, out int i) && i < shared.Count
                        ? shared[i] : "",
                    "inlineStr" => string.Concat(c.Descendants(Main + "t").Select(t => t.Value)),
                    _ => c.Element(Main + "v")?.Value ?? "",
                });
            }
            // Rows are not padded to a common width. Rows the sheet leaves out of sheetData are
            // skipped, so a row's list position may not equal its sheet row number.
            rows.Add(cells);
        }
        return rows;

        // The local function reads from the open archive, so it is only valid while zip is
        // undisposed. A missing part throws InvalidDataException.
        XDocument Load(string entry) => XDocument.Load(
            (zip.GetEntry(entry) ?? throw new InvalidDataException($"ไม่พบ {entry} ในไฟล์")).Open());
    }

    /// <summary>"B12" → คอลัมน์บี = 1</summary>
    private static int ColumnIndex(string? reference, int fallback)
    {
        // Only the leading letters count. For example, "AB3" gives A=1, then 1×26+2=28, and
        // subtracting 1 gives the zero-based index 27.
        if (string.IsNullOrEmpty(reference)) return fallback;
        int col = 0;
        foreach (char c in reference.TakeWhile(char.IsLetter))
            col = col * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        return col - 1;
    }
}
