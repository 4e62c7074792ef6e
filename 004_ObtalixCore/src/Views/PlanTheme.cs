using System.Globalization;

namespace Obtalix.Core.Views;

/// <summary>An opaque colour, written as #RRGGBB.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>#RRGGBB; throws on anything else.</summary>
    public static Rgb Parse(string hex)
        => TryParse(hex, out var c) ? c : throw new FormatException("not a colour: " + hex);

    /// <summary>
    /// The tolerant path: surrounding spaces and the leading # are optional, anything that
    /// is not six hex digits returns false.
    /// </summary>
    public static bool TryParse(string hex, out Rgb rgb)
    {
        rgb = default;
        // Null is treated as empty and then fails the length check. TrimStart drops every leading
        // #, so "##A1B2C3" parses. "# A1B2C3" keeps the inner space, is seven characters long and
        // fails.
        var s = (hex ?? "").Trim().TrimStart('#');
        // Six hex digits fit in 24 bits, so v always lies in 0..0xFFFFFF. HexNumber allows no sign
        // and no "0x" prefix, so "-12345" and "0x1234" return false.
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        // Each byte cast keeps the low eight bits of the shifted value. For example, 0x8E7AB5
        // gives R 0x8E, G 0x7A and B 0xB5.
        rgb = new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    /// <summary>#RRGGBB.</summary>
    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>Each channel scaled down by the given fraction, clamped to 0..1.</summary>
    public Rgb Darker(double by)
    {
        // A negative fraction leaves the colour unchanged, and anything above 1 gives black. With
        // by = 0.25, k is 0.75, so a channel of 181 becomes 135.75 and rounds to 136.
        var k = 1 - Math.Clamp(by, 0, 1);
        // Math.Round uses banker's rounding by default, so a channel of 5 at by = 0.5 becomes 2.5
        // and rounds to 2, not 3.
        return new Rgb((byte)Math.Round(R * k), (byte)Math.Round(G * k), (byte)Math.Round(B * k));
    }

    /// <summary>#RRGGBB.</summary>
    public override string ToString() => Hex;
}

/// <summary>
/// A set of fill colours for the plan, one per surface — walls, floors, furniture, ground —
/// plus a light and a dark leaf tone for trees.
/// </summary>
public sealed record PlanTheme(string Name, Rgb Wall, Rgb Floor, Rgb Furniture, Rgb Ground, Rgb Tree, Rgb TreeDark)
{
    /// <summary>The leaf tones of the first preset.</summary>
    private static readonly Rgb Leaf = Rgb.Parse("#B9D59A"), LeafDark = Rgb.Parse("#4F7A34");

    /// <summary>The shipped palettes.</summary>
    public static IReadOnlyList<PlanTheme> Presets { get; } =
    [
        new PlanTheme("Warm Garden", Rgb.Parse("#8E7AB5"), Rgb.Parse("#F6E3CF"), Rgb.Parse("#E8C9A0"), Rgb.Parse("#F2F0E2"), Leaf, LeafDark),
        new PlanTheme("Lavender Garden", Rgb.Parse("#2E3A6E"), Rgb.Parse("#F1ECF7"), Rgb.Parse("#E9C88F"), Rgb.Parse("#F6F3FA"), Rgb.Parse("#C5DDB4"), Rgb.Parse("#5C8150")),
        new PlanTheme("Green Teal", Rgb.Parse("#2F6F6A"), Rgb.Parse("#E4F1EC"), Rgb.Parse("#D7C3A3"), Rgb.Parse("#EEF4EE"), Rgb.Parse("#A9D3A0"), Rgb.Parse("#3F7442")),
        new PlanTheme("Sage & Clay", Rgb.Parse("#7A5C48"), Rgb.Parse("#EFE6DA"), Rgb.Parse("#C89F7C"), Rgb.Parse("#E8EDE1"), Rgb.Parse("#B9CC9C"), Rgb.Parse("#5E7444")),
        new PlanTheme("River Flow", Rgb.Parse("#2D5C8A"), Rgb.Parse("#E7F0F8"), Rgb.Parse("#D9C7A6"), Rgb.Parse("#EEF3F6"), Rgb.Parse("#AED3B0"), Rgb.Parse("#3E7A57")),
        new PlanTheme("Bright", Rgb.Parse("#E4572E"), Rgb.Parse("#FFF3D6"), Rgb.Parse("#29B6C6"), Rgb.Parse("#F7F7EE"), Rgb.Parse("#9ED36A"), Rgb.Parse("#3F8A25")),
        new PlanTheme("Pastel", Rgb.Parse("#B48FC9"), Rgb.Parse("#FDEBF1"), Rgb.Parse("#BFE3D9"), Rgb.Parse("#F7F4FB"), Rgb.Parse("#C8E6B5"), Rgb.Parse("#6E9C62")),
        new PlanTheme("Minimal", Rgb.Parse("#3A3A3A"), Rgb.Parse("#F5F5F3"), Rgb.Parse("#D8D4CC"), Rgb.Parse("#FFFFFF"), Rgb.Parse("#C9D8BC"), Rgb.Parse("#5F7356")),
    ];

    /// <summary>A theme by name, the first preset when none has that name.</summary>
    public static PlanTheme Find(string name, IReadOnlyList<PlanTheme> own)
        => Presets.Concat(own).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Presets[0];

    /// <summary>
    /// The theme a wall colour belongs to, presets first. Null when the colour matches no theme.
    /// </summary>
    public static PlanTheme? Matching(Rgb wall, IReadOnlyList<PlanTheme> own)
        => Presets.Concat(own).FirstOrDefault(t => t.Wall == wall);

    /// <summary>The theme's colour for a legend row, black for any other part.</summary>
    public Rgb For(LegendPart part) => part switch
    {
        LegendPart.Walls => Wall,
        LegendPart.Floors => Floor,
        LegendPart.Furniture => Furniture,
        LegendPart.Ground => Ground,
        _ => Black,
    };

    /// <summary>
    /// This field is read only when For runs, so it doesn't matter that it is declared after
    /// Presets. Leaf and LeafDark are different: Presets reads them while it is being built, so
    /// they must stay declared above it.
    /// </summary>
    static readonly Rgb Black = new(0, 0, 0);
}
