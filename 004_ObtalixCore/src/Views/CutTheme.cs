using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Views;

/// <summary>
/// A section-fill theme — a fill, a border, and a name that reads like a colour.
/// </summary>
public sealed record CutTheme(string Name, Rgb Fill, Rgb Line)
{
    /// <summary>
    /// The six built-in themes.
    /// </summary>
    public static IReadOnlyList<CutTheme> Presets { get; } =
    [
        new("ดำ", Rgb.Parse("#111111"), Rgb.Parse("#111111")),
        new("เทา", Rgb.Parse("#6B6F75"), Rgb.Parse("#6B6F75")),
        new("มินิมอล", Rgb.Parse("#FFFFFF"), Rgb.Parse("#2B3640")),
        new("ฟ้าพาสเทล", Rgb.Parse("#A9CCE8"), Rgb.Parse("#A9CCE8")),
        new("ดินเผา", Rgb.Parse("#C2694A"), Rgb.Parse("#C2694A")),
        new("เขียวเสจ", Rgb.Parse("#9CAF88"), Rgb.Parse("#9CAF88")),
    ];

    /// <summary>
    /// Matching is case-insensitive and presets come first, so a saved theme sharing a preset's
    /// name is never found; an unknown name falls back to the first preset.
    /// </summary>
    public static CutTheme Find(string name, IReadOnlyList<CutTheme> own)
        => Presets.Concat(own)
            .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? Presets[0];

    /// <summary>
    /// Returns null when no preset or saved theme has exactly this fill and line; presets win ties.
    /// </summary>
    public static CutTheme? Matching(Rgb fill, Rgb line, IReadOnlyList<CutTheme> own)
        => Presets.Concat(own).FirstOrDefault(t => t.Fill == fill && t.Line == line);
}

/// <summary>Saving, deleting, and the JSON a setting holds.</summary>
public static class CutThemes {
    /// <summary>The hex strings inside, not the colour objects — stable if Rgb ever changes.</summary>
    public static string ToJson(IReadOnlyList<CutTheme> themes) => JsonSerializer.Serialize(
        themes.Select(t => new Row(t.Name, t.Fill.Hex, t.Line.Hex)),
        new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// The saved themes, tolerant of a corrupt setting — which reads as none.
    /// </summary>
    public static IReadOnlyList<CutTheme> FromJson(string? json) {
        // A null, empty or blank setting reads as no saved themes, without parsing.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try {
            return (JsonSerializer.Deserialize<List<Row>>(json) ?? [])
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => new CutTheme(r.Name, Rgb.Parse(r.Fill), Rgb.Parse(r.Line)))
                .ToList();
        } catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException) {
            return [];
        }
    }

    private sealed record Row(string Name, string Fill, string Line);

    /// <summary>Why this name can't be saved, or <c>null</c> if it can.</summary>
    public static string? Problem(
        string name, IReadOnlyList<CutTheme> own,
        string? editing) {
        var n = name.Trim();
        if (n.Length == 0) return "ตั้งชื่อเฉดก่อน";
        // These characters are rejected in the trimmed name, and the message lists them for the
        // user.
        if (Regex.IsMatch(n, """[\\:{}\[\]|;<>?`~]""")) return "ชื่อมีตัวอักษรที่ใช้ไม่ได้ \\ : { } [ ] | ; < > ? ` ~";
        if (CutTheme.Presets.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase)))
            return "ชื่อนี้เป็นเฉดเริ่มต้น — ตั้งชื่ออื่น";
        // The name may equal the one being edited, so renaming a theme to itself or changing only
        // its case is allowed.
        return own.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(t.Name, editing, StringComparison.OrdinalIgnoreCase))
            ? "มีเฉดชื่อนี้แล้ว"
            : null;
    }

    /// <summary>Replaces the theme being edited; otherwise adds the theme at the end.</summary>
    public static IReadOnlyList<CutTheme> Save(
        IReadOnlyList<CutTheme> own, CutTheme theme, string? editing) {
        var list = own.ToList();
        // With no name being edited, or a name no longer present, the theme is appended instead.
        var at = editing is null
            ? -1
            : list.FindIndex(t => string.Equals(t.Name, editing, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) list[at] = theme;
        else list.Add(theme);
        return list;
    }

    public static IReadOnlyList<CutTheme> Remove(IReadOnlyList<CutTheme> own, string name)
        => own.Where(t => !string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
}
