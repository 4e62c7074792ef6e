/*
 * Turns catalog codes into rows, can merge them with rows already in a file, and formats them as
 * tab-separated text with CRLF line ends. Ordered sets both the line order and the level column,
 * so the level written is tree depth among the given rows. Write returns a string, so callers
 * encode it with the Encoding field.
 */
namespace Obtalix.Core.Estimate.Readiness;

using System.Globalization;
using System.Text;

using Obtalix.Core.Estimate.Library;

/// <summary>
/// ไฟล์รายการ UniFormat ไทย — UTF-16LE, แท็บ, CRLF, ไม่มีหัว,
/// 4 คอลัมน์: Code / ชื่อ / ระดับ / CategoryId
/// </summary>
public static class UniFormatFile
{
    public const string FileName = "OBTALIX_ThaiUniFormat.txt";
    public static readonly Encoding Encoding = Encoding.Unicode;

    /// <summary>เขียนรายการทั้งระบบ — CategoryId ได้จากหมวดของกลุ่มผ่าน Estimables</summary>
    public static string Write(IReadOnlyList<UniFormatCode> catalog, Func<string, long?> categoryId)
        => Write(Rows(catalog, categoryId));

    /// <summary>แถวของทั้งระบบ — CategoryId ได้จากหมวดของกลุ่มผ่าน Estimables</summary>
    public static IReadOnlyList<TableRow> Rows(IReadOnlyList<UniFormatCode> catalog, Func<string, long?> categoryId)
        => catalog.Select(code =>
        {
            // Only codes at level 2 and deeper get a group, taken from their first three
            // characters, so level 1 codes never get a CategoryId.
            string? group = code.Level >= 2 ? code.Code[..3] : null;
            string? category = group is null ? null : Estimables.CategoryOf(group);
            // The id callback runs only when Estimables maps the group to a category; otherwise
            // the last column is left empty.
            return new TableRow(code.Code, code.NameTh, code.Parent, category is null ? null : categoryId(category));
        }).ToList();

    /// <summary>
    /// เขียนไฟล์ — ลำดับแบบต้นไม้ top-down: แต่ละรายการตามด้วยลูกของมันทันที
    /// ระดับในไฟล์คือความลึกในต้นไม้ รายการที่พ่อไม่อยู่ในไฟล์อยู่ระดับบนสุด
    /// </summary>
    public static string Write(IReadOnlyList<TableRow> rows)
    {
        StringBuilder builder = new StringBuilder();
        foreach ((TableRow row, int level) in Ordered(rows))
        {
            // The level is tree depth, not code.Level: rows A, A10 (parent A), A1010 (parent A10)
            // and X (parent Z, absent) get levels 1, 2, 3 and 1.
            builder.Append(row.Code).Append('\t').Append(Clean(row.Name)).Append('\t').Append(level).Append('\t')
                .Append(row.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append("\r\n");
        }

        return builder.ToString();
    }

    /// <summary>
    /// รวมของ Obtalix กับรายการที่อยู่ในไฟล์อยู่แล้ว — เติมรายการเดิมที่รหัสไม่ซ้ำ
    /// รหัสที่ซ้ำใช้ของ Obtalix
    /// </summary>
    public static IReadOnlyList<TableRow> Merge(IReadOnlyList<TableRow> obtalix, IReadOnlyList<TableRow> old)
    {
        HashSet<string> codes = obtalix.Select(r => r.Code).ToHashSet(StringComparer.Ordinal);
        // Old rows are appended after the Obtalix rows, and codes already present in Obtalix are
        // dropped from them.
        return obtalix.Concat(old.Where(r => !codes.Contains(r.Code))).ToList();
    }

    /// <summary>เดินเป็นต้นไม้ — รหัสที่เคยเขียนแล้วไม่เขียนซ้ำ</summary>
    private static IEnumerable<(TableRow Row, int Level)> Ordered(IReadOnlyList<TableRow> rows)
    {
        HashSet<string> codes = rows.Select(r => r.Code).ToHashSet(StringComparer.Ordinal);
        // A row whose parent is missing from the list, or is the row itself, is keyed under the
        // empty string and becomes a root.
        ILookup<string, TableRow> children = rows.ToLookup(r => codes.Contains(r.Parent) && r.Parent != r.Code ? r.Parent : string.Empty, StringComparer.Ordinal);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        IEnumerable<(TableRow, int)> Walk(string parent, int level)
        {
            foreach (TableRow row in children[parent])
            {
                // Only the first row reached for a code is written; later rows with that code are
                // skipped along with their subtrees.
                if (!seen.Add(row.Code))
                {
                    continue;
                }

                yield return (row, level);
                foreach ((TableRow, int) child in Walk(row.Code, level + 1))
                {
                    yield return child;
                }
            }
        }

        // The walk starts at the roots, which keep their input order. Rows whose parents only
        // point at one another are never reached from a root, so they are not written.
        return Walk(string.Empty, 1);
    }

    /// <summary>
    /// Tabs and line breaks in a name become spaces, so each row stays on one line with four
    /// columns.
    /// </summary>
    private static string Clean(string name) => name.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>แถวในไฟล์รายการ</summary>
public sealed record TableRow(string Code, string Name, string Parent, long? CategoryId);

/// <summary>ตารางรายการของ Project หนึ่ง</summary>
public sealed record ProjectTable(string Project, string Path, IReadOnlyList<TableRow> Rows, IReadOnlyList<string> TypeCodes);
