/*
 * Converts between a grid of strings and tab-separated clipboard text, and maps pasted text onto a
 * selected range. Copy joins cells with tabs and rows with CRLF, quoting risky cells, and Parse
 * reverses that with a quote-aware scan. Paste parses the text, then repeats a single row across
 * the selection or applies parsed rows one by one, returning CellValue records without writing
 * anything.
 */
using System.Text;

namespace Obtalix.Core.Legends;

/// <summary>
/// One cell to overwrite; Row is selected.Top plus an offset and Column comes from the editable
/// list.
/// </summary>
public sealed record CellValue(int Row, int Column, string Value);

public static class ClipboardTable
{
    public static string Copy(IEnumerable<IEnumerable<string>> rows) => string.Join(
        "\r\n",
        rows.Select(row => string.Join("\t", row.Select(Quoted))));

    /// <summary>
    /// A CRLF or LF ends a row, because \r outside quotes is dropped.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        for (var index = 0; index < text.Length; index++)
        {
            var current = text[index];
            if (inQuotes)
            {
                // A doubled quote inside quotes yields one literal quote, and index++ skips its
                // partner.
                if (current == '"' && index + 1 < text.Length && text[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                }
                else if (current == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    cell.Append(current);
                }

                continue;
            }
            switch (current)
            {
                case '\r':
                    continue;
                // A quote in mid-cell is kept as an ordinary character.
                case '"' when cell.Length == 0:
                    inQuotes = true;
                    continue;
                case '\t':
                    row.Add(cell.ToString());
                    cell.Clear();
                    continue;
                case '\n':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = [];
                    continue;
            }
            cell.Append(current);
        }
        // A last row without a trailing newline is still kept, but text ending in "\n" adds no
        // empty row; "a\tb\n" gives one row [a, b].
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    public static IReadOnlyList<CellValue> Paste(
        string text,
        CellRange selected,
        int rowCount,
        IReadOnlyList<int> editable)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(editable);
        var values = Parse(text ?? "");
        if (values.Count == 0) return [];
        var changed = new List<CellValue>();
        var scalar = values.Count == 1 && values[0].Count == 1;
        var replicatedRows = values.Count == 1;
        // A single parsed row repeats over every selected row, so Top 2 and Bottom 4 give 3 rows.
        var rowsToApply = replicatedRows ? selected.Bottom - selected.Top + 1 : values.Count;
        // Rows at or past rowCount are skipped.
        for (var rowOffset = 0; rowOffset < rowsToApply && selected.Top + rowOffset < rowCount; rowOffset++)
        {
            var source = replicatedRows ? values[0] : values[rowOffset];
            // Values skip non-editable columns and land in the next editable indices at or after
            // Left, in the editable list's order.
            var columns = editable.Where(column => column >= selected.Left).ToList();
            // With editable [0,2,3,5], Left 1 and Right 3, a single value fills columns 2 and 3;
            // several values fill 2, 3, 5 and may pass Right.
            var valuesToApply = scalar ? columns.Count(column => column <= selected.Right) : source.Count;
            for (var offset = 0; offset < valuesToApply && offset < columns.Count; offset++)
                changed.Add(new CellValue(selected.Top + rowOffset, columns[offset], scalar ? source[0] : source[offset]));
        }
        return changed;
    }

    /// <summary>
    /// Lone \r is not quoted.
    /// </summary>
    private static string Quoted(string cell) => cell.IndexOfAny(['\t', '\n', '"']) >= 0
        ? "\"" + cell.Replace("\"", "\"\"") + "\""
        : cell;
}
