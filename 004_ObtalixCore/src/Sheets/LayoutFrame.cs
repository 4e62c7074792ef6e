namespace Obtalix.Core.Sheets;

/// <summary>One viewport's place on a sheet: its box in sheet feet, X and Y the lower-left corner.</summary>
public sealed record LayoutFrame(double X, double Y, double Width, double Height);
