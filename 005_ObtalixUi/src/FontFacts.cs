namespace Obtalix.Ui;

/// <summary>What this machine knows of a font: the families installed, and what would go wrong with one.</summary>
internal static class FontFacts
{
    /// <summary>The installed font families by name, in order.</summary>
    public static IReadOnlyList<string> Families() =>
        Fonts.SystemFontFamilies.Select(f => f.Source).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Why the font may not show as chosen — not installed here, or without Thai letters; null when fine.</summary>
    public static string? Warning(string font)
    {
        if (string.IsNullOrWhiteSpace(font)) return null;
        var family = Fonts.SystemFontFamilies.FirstOrDefault(f => string.Equals(f.Source, font.Trim(), StringComparison.OrdinalIgnoreCase));
        if (family is null) return "ไม่พบฟอนต์นี้ในเครื่อง — Revit จะใช้ฟอนต์อื่นแทน";
        // Thai text needs the Thai block; ก (U+0E01) stands for it.
        var thai = family.GetTypefaces().Any(t => t.TryGetGlyphTypeface(out var glyphs) && glyphs.CharacterToGlyphMap.ContainsKey(0x0E01));
        return thai ? null : "ฟอนต์นี้ไม่มีตัวอักษรไทย — ข้อความไทยจะแสดงด้วยฟอนต์อื่น";
    }
}
