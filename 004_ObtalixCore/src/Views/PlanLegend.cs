using System.Globalization;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Views;

/// <summary>
/// Which drawing categories each legend part recolours, and how tree families are sized and named.
/// </summary>
public static class PlanLegend
{
    /// <summary>Tree diameter in metres when no size was recorded.</summary>
    public const double DefaultTree = 3;

    /// <summary>Smallest tree diameter in metres.</summary>
    public const double LeastTree = 1;

    /// <summary>Largest tree diameter in metres.</summary>
    public const double MostTree = 15;

    /// <summary>
    /// The categories each part covers; any other part gets the fixed list of annotation,
    /// door and window categories.
    /// </summary>
    public static IReadOnlyList<string> Categories(LegendPart part) => part switch
    {
        LegendPart.Walls => ["OST_Walls", "OST_Columns", "OST_StructuralColumns"],
        LegendPart.Floors => ["OST_Floors", "OST_Rooms"],
        LegendPart.Furniture => ["OST_Furniture", "OST_FurnitureSystems", "OST_Casework", "OST_PlumbingFixtures", "OST_SpecialtyEquipment"],
        LegendPart.Ground => ["OST_Toposolid", "OST_Site", "OST_Hardscape", "OST_Parking", "OST_Roads"],
        _ => ["OST_Dimensions", "OST_SpotElevations", "OST_Grids", "OST_Levels", "OST_TextNotes", "OST_RoomTags", "OST_DoorTags", "OST_WindowTags", "OST_MultiCategoryTags", "OST_GenericAnnotation", "OST_Callouts", "OST_Sections", "OST_Elev", "OST_Doors", "OST_Windows"],
    };

    /// <summary>
    /// Further categories a part fills beyond its own: floors also take the room colour fill.
    /// </summary>
    public static IReadOnlyList<string> Covers(LegendPart part) => part switch
    {
        LegendPart.Floors => ["OST_RoomColorFill"],
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// The crown's diameter: the larger of width or depth when either was recorded, clamped,
    /// the default otherwise.
    /// </summary>
    public static double TreeDiameter(double? width, double? depth)
        => width is not null || depth is not null ? Math.Clamp(Math.Max(width ?? 0, depth ?? 0), LeastTree, MostTree) : DefaultTree;

    /// <summary>The size a family is loaded at: the nearest half metre, clamped.</summary>
    public static double FamilySize(double diameter) => Math.Clamp(Math.Round(diameter * 2, MidpointRounding.AwayFromZero) / 2, LeastTree, MostTree);

    /// <summary>
    /// A tree family name back into parts: (style, the size its family was loaded at),
    /// null when the name is not one of these families.
    /// </summary>
    public static (int Style, double Family)? ReadTreeFamily(string name)
    {
        // The trailing space is required, so a match needs the colour part that TreeFamily always
        // writes after the size. For example, "PlanLegend Tree B2 4.5m B9D59A-4F7A34" gives (2,
        // 4.5). FamilySize rounds a diameter of 4.26 to 4.5. The "0.#" format writes 3.0 as "3m",
        // so the size text is not always a decimal.
        var m = Regex.Match(name, @"^PlanLegend Tree B(\d+) ([\d.]+)m ");
        // NumberStyles.None accepts digits only, and a style too large for int fails, so the
        // result is null. The pattern [\d.]+ also matches text like "1.2.3", which the double
        // parse rejects, again giving null.
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var s)
            && double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? (s, d) : null;
    }

    /// <summary>
    /// One family per (style, size, leaf colours) — bare leaf hexes, so another theme's family
    /// is a new name, never a new colour on the old one.
    /// </summary>
    public static string TreeFamily(int style, double diameter, Rgb light, Rgb dark)
        => FormattableString.Invariant($"PlanLegend Tree B{style} {FamilySize(diameter):0.#}m {light.Hex[1..]}-{dark.Hex[1..]}");

    /// <summary>The categories trees are placed in.</summary>
    public static IReadOnlyList<string> TreeCategories { get; } = ["OST_Planting", "OST_Entourage"];
}
