using System.Text.Encodings.Web;
using System.Text.Json;

namespace Obtalix.Core.Views;

/// <summary>
/// The user's saved colour sets as JSON, every colour written as #RRGGBB.
/// </summary>
public static class PlanThemes
{
    /// <summary>One saved set, colours as #RRGGBB text.</summary>
    sealed record Row(string Name, string Wall, string Floor, string Furniture, string Ground, string Tree, string TreeDark);

    /// <summary>The sets as indented JSON.</summary>
    public static string ToJson(IReadOnlyList<PlanTheme> themes) => JsonSerializer.Serialize(
        themes.Select(t => new Row(t.Name, t.Wall.Hex, t.Floor.Hex, t.Furniture.Hex, t.Ground.Hex, t.Tree.Hex, t.TreeDark.Hex)),
        new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// The saved sets, rows without a name skipped. Empty when the text is blank, is not
    /// valid JSON or holds a colour that doesn't parse.
    /// </summary>
    public static IReadOnlyList<PlanTheme> FromJson(string json)
    {
        // Blank text returns an empty list here, before the deserializer is called, because it
        // would throw on empty input.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<PlanTheme>();
        try
        {
            // The JSON literal null deserializes to null and becomes an empty list. One colour
            // that fails to parse, including a null one, throws and empties the whole result, not
            // just its row. The colours of a nameless row are never parsed, because the name
            // filter runs first.
            return (JsonSerializer.Deserialize<List<Row>>(json) ?? new())
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => new PlanTheme(r.Name, Rgb.Parse(r.Wall), Rgb.Parse(r.Floor), Rgb.Parse(r.Furniture), Rgb.Parse(r.Ground), Rgb.Parse(r.Tree), Rgb.Parse(r.TreeDark)))
                .ToList();
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException) { return Array.Empty<PlanTheme>(); }
    }

    /// <summary>The reason a name won't do, null when it will.</summary>
    public static string? Problem(string name, IReadOnlyList<PlanTheme> own, string? editing)
    {
        var n = name.Trim();
        if (n.Length == 0) return "ตั้งชื่อเฉดก่อน";
        // The checks run in a fixed order: empty name, then bad characters, then preset names,
        // then the user's own names. All of them test the trimmed name.
        if (System.Text.RegularExpressions.Regex.IsMatch(n, @"[\\:\{\}\[\]|;<>?`~]"))
            return "ชื่อมีตัวอักษรที่ใช้ไม่ได้ \\ : { } [ ] | ; < > ? ` ~";
        // The comparison ignores case, so "pastel" is refused because it matches the preset
        // "Pastel".
        if (PlanTheme.Presets.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase)))
            return "ชื่อนี้เป็นเฉดตั้งต้น — ตั้งชื่ออื่น";
        // A set whose name equals editing is skipped. This lets a set keep its own name, or change
        // only its case, while it is being edited.
        if (own.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase) && !string.Equals(t.Name, editing, StringComparison.OrdinalIgnoreCase)))
            return "มีเฉดชื่อนี้แล้ว";
        return null;
    }

    /// <summary>Replaces the set being edited, adds the set otherwise.</summary>
    public static IReadOnlyList<PlanTheme> Save(IReadOnlyList<PlanTheme> own, PlanTheme theme, string? editing)
    {
        var o = own.ToList();
        // When editing is null, or names no saved set, i stays -1 and the theme is appended.
        var i = editing is null ? -1 : o.FindIndex(t => string.Equals(t.Name, editing, StringComparison.OrdinalIgnoreCase));
        // Only the first case-insensitive match is replaced, and the set keeps its position in the
        // list.
        if (i >= 0) o[i] = theme; else o.Add(theme);
        return o;
    }

    /// <summary>
    /// Removes every set with that name, ignoring case. An unknown name returns an equal copy of
    /// the list.
    /// </summary>
    public static IReadOnlyList<PlanTheme> Remove(IReadOnlyList<PlanTheme> own, string name)
        => own.Where(t => !string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
}
