using System.Globalization;
using System.Text;

namespace Obtalix.Core.Estimate;

/// <summary>
/// Writes a table as RFC CSV in UTF-8 with a byte-order mark, so Excel opens Thai text right; the
/// counterpart of <see cref="SheetFile.ReadCsv"/>.
/// </summary>
public static class CsvWriter
{
    public static void Write(string path, IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        var text = new StringBuilder();
        foreach (var row in rows)
            text.Append(string.Join(",", row.Select(Cell))).Append("\r\n");
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    /// <summary>A cell holding a comma, a quote or a line break is quoted, its quotes doubled.</summary>
    private static string Cell(object? value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
