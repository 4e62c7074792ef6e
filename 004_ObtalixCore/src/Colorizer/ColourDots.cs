using System.Globalization;
using System.Text.Json;

namespace Obtalix.Core.Colorizer;

/// <summary>
/// The colour dots' memory and its fixed palette.
///
/// Recent colours are a bounded ring of eight, most recent first: repeats go
/// out and a new code comes in. A missing or unreadable cell is read as an
/// empty list.
/// </summary>
public static class ColourDots
{
    /// <summary>How many recent colours are remembered.</summary>
    public const int MostRecent = 8;

    /// <summary>
    /// A hex code as #RRGGBB, upper case, or null where it is not one:
    /// a leading # is optional, and three- or eight-character forms are
    /// declined rather than guessed at.
    /// </summary>
    public static string? Hex(string? text)
    {
        // A null text reads as empty, so it falls through to null rather than throwing.
        var value = (text ?? "").Trim().TrimStart('#');
        // Six hex digits always fit in an int, so the parse can only fail on a non-hex character;
        // a sign or space inside is declined too.
        return value.Length == 6 && int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + value.ToUpperInvariant()
            : null;
    }

    /// <summary>Recent, with the picked colour put first; unchanged where the pick is not a hex code.</summary>
    public static IReadOnlyList<string> Remember(IReadOnlyList<string> recent, string picked)
    {
        // A pick that is not a hex code leaves the list as it was, only copied.
        var hex = Hex(picked);
        // Stored codes are normalised again so that "#abc123" and "ABC123" count as one repeat;
        // the pick goes first, and nine entries are cut back to eight.
        return hex is null
            ? [.. recent]
            : new[] { hex }.Concat(recent.Select(Hex).OfType<string>().Where(c => c != hex))
                .Take(MostRecent).ToList();
    }

    /// <summary>Whether a fill is pale enough to need the dark mark, by luma.</summary>
    public static bool IsLight(string hex)
    {
        // The input must be a hex code, or the null-forgiving parse throws.
        var value = int.Parse(Hex(hex)![1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Weighted luma 0–255: white gives 255 and #F5B82E gives about 190, so both are light;
        // #4A6FA5 gives about 106, so it is not.
        var luma = ((value >> 16) * 299 + ((value >> 8) & 255) * 587 + (value & 255) * 114) / 1000.0;
        return luma > 170;
    }

    public static string ToJson(IReadOnlyList<string> recent) => JsonSerializer.Serialize(recent);

    /// <summary>Empty for a missing or wrong-shaped cell.</summary>
    public static IReadOnlyList<string> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // A JSON null literal deserialises to null and reads as empty; a wrong shape throws
            // JsonException, which is caught below.
            var items = JsonSerializer.Deserialize<List<string>>(json) ?? [];
            // Bad entries are dropped before the cap, so eight valid codes survive past junk.
            return items.Select(Hex).OfType<string>().Take(MostRecent).ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// The fixed palette: four lines of eight — strong, medium, pastel, and
    /// greys and whites.
    /// </summary>
    public static IReadOnlyList<(string Line, IReadOnlyList<string> Hexes)> Groups { get; } =
    [
        ("เข้ม", ["#111111", "#2B3640", "#1B2346", "#2E3A6E", "#24476B", "#2F6F6A", "#5C6E4E", "#7A3A26"]),
        ("กลาง", ["#4A6FA5", "#1E9BD7", "#2E8B57", "#9CAF88", "#C2694A", "#E4572E", "#F5B82E", "#8E7AB5"]),
        ("พาสเทล", ["#A9CCE8", "#D6E7F5", "#BFE3D9", "#D5E0C8", "#F6E3CF", "#E8B49A", "#FDEBF1", "#D9CCE8"]),
        ("เทา · ขาว", ["#3A3E44", "#6B6F75", "#9AA1A8", "#C9CED4", "#E6E8EB", "#F5F5F3", "#FFFFFF", "#E9C88F"]),
    ];
}
