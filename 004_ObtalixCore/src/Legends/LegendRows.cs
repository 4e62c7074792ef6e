using System.Text.Json;

namespace Obtalix.Core.Legends;

/// <summary>The plugin's door/window legend table, and how an architect edits it.
///
/// Which parameter goes on which row is not fixed at compile time: the table is an
/// ordered list of (label, parameter) pairs with one built-in size row, which an
/// architect can re-bind and which is remembered between sessions.</summary>
public static class LegendRows
{
    /// <summary>The key of the derived Width x Height row — not a shared parameter,
    /// because every type has a size and not every type carries a parameter.</summary>
    public const string SizeKey = "kh:size";

    /// <summary>What a cell reports when its parameter is absent — an honest
    /// "unknown", so an empty row reads as a gap.</summary>
    public const string Nothing = "-";

    /// <summary>The value for one row: what the legend will print for this TYPE.</summary>
    public static string ValueOf(OpeningType type, LegendRow row)
    {
        // A null type or row throws here rather than printing a dash, so a caller bug is not
        // mistaken for a missing parameter.
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(row);
        // The size row is matched before any parameter lookup, so kh:size is never passed to Text;
        // a 900 by 2100 type prints "900 x 2100mm.".
        return row.ParameterKey == SizeKey
            ? $"{type.WidthMm} x {type.HeightMm}mm."
            : row.ParameterKey is { } key ? type.Text(key) ?? Nothing : Nothing;
    }

    /// <summary>
    /// The file name carries v2, so a table stored under another name is never read and the
    /// defaults apply instead.
    /// </summary>
    public static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "door-window-legend-rows-v2.json");

    /// <summary>A pretty-printed array: the table is a short list an architect may
    /// open in an editor.</summary>
    public static string Serialize(IEnumerable<LegendRow> rows)
        => JsonSerializer.Serialize(rows.ToList(), new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The stored table, or <see cref="Defaults"/> when the text is missing,
    /// empty or not a table: a damaged settings file must change how a row is titled, never
    /// whether the legend exists.</summary>
    public static IReadOnlyList<LegendRow> Parse(string json)
    {
        try
        {
            // A null text is read as the empty string, which throws JsonException and so falls
            // back to the defaults; the literal "null" deserializes to null and is caught by the
            // count check.
            var rows = JsonSerializer.Deserialize<List<LegendRow>>(json ?? "");
            // Rows with a blank label are dropped after the count check, so a stored table whose
            // labels are all blank yields an empty table, not the defaults.
            return rows is { Count: > 0 }
                ? rows.Where(row => !string.IsNullOrWhiteSpace(row.Label)).ToList()
                : Defaults;
        }
        catch (JsonException)
        {
            return Defaults;
        }
    }

    /// <summary>The table the plugin remembers, or <see cref="Defaults"/> the first time
    /// or after the remembered one goes away. A locked settings file falls back to the
    /// defaults instead of throwing.</summary>
    public static IReadOnlyList<LegendRow> Load()
    {
        try
        {
            // Only IOException is caught; an UnauthorizedAccessException from the read still
            // reaches the caller.
            return System.IO.File.Exists(File) ? Parse(System.IO.File.ReadAllText(File)) : Defaults;
        }
        catch (IOException)
        {
            return Defaults;
        }
    }

    /// <summary>
    /// Writes the whole table, replacing the file; directory creation comes first because the
    /// folder may not exist on a first save.
    /// </summary>
    public static void Save(IEnumerable<LegendRow> rows)
    {
        try
        {
            // GetDirectoryName cannot return null here because the path is always built from three
            // segments under the application data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, Serialize(rows));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write of the settings file is not an error for the caller.
        }
    }

    /// <summary>The stock table — size first, then the eight shared parameters.
    /// Used when no remembered table parses.</summary>
    public static IReadOnlyList<LegendRow> Defaults { get; } =
    [
        new LegendRow("Width x Height", SizeKey),
        new LegendRow("โปรไฟล์อลูมิเนียม", LegendParameters.Profile.Key),
        new LegendRow("วัสดุวงกบ", LegendParameters.Frame.Key),
        new LegendRow("วัสดุกรอบบาน", LegendParameters.Panel.Key),
        new LegendRow("วัสดุบานกระจก", LegendParameters.Glass.Key),
        new LegendRow("บานพับ", LegendParameters.Hinge.Key),
        new LegendRow("ชุดล็อค มือจับ", LegendParameters.Lock.Key),
        new LegendRow("อุปกรณ์อื่นๆ", LegendParameters.Hardware.Key),
        new LegendRow("หมายเหตุ", LegendParameters.Remark.Key),
    ];
}
