namespace Obtalix.Core.Families;

/// <summary>One catalogue section: its family and type, height and width in millimetres, and its LORRIVAN code.</summary>
public readonly record struct LorrivanSteelSection(string Family, string Type, double Height, double Width, string Code);

/// <summary>A catalogue section's properties: wall thickness (mm), area (cm²) and weight (kg/m).</summary>
public readonly record struct LorrivanSteelProperties(string Family, string Type, double Thickness, double Area, double Weight);

public static partial class LorrivanSteelSections
{
    /// <summary>
    /// The catalogue rows. The rows themselves are not part of this source, so the catalogue is
    /// empty here: lookups find no section and fall back as they do for any unlisted type.
    /// </summary>
    public static IReadOnlyList<LorrivanSteelSection> All { get; } = [];

    /// <summary>The catalogue's section properties; empty for the same reason as <see cref="All"/>.</summary>
    public static IReadOnlyList<LorrivanSteelProperties> Properties { get; } = [];
}
