namespace Obtalix.Core.Rebar;

/// <summary>A point in SHEET coordinates (mm).</summary>
public readonly record struct FoXY(double X, double Y);

/// <summary>One pile of a stack for the dimension chains.</summary>
/// <param name="X">The pile's x on the sheet, mm.</param>
/// <param name="Y">The pile's y on the sheet, mm.</param>
/// <param name="Diameter">Pile diameter in mm (0 = unknown).</param>
/// <param name="Embed">Embed length measured FROM the pile's TOP, in mm; 0 = unknown.</param>
public sealed record FoPile(double X, double Y, double Diameter, double Embed);
