namespace Obtalix.Core.Colorizer;

/// <summary>What the colouring window opens with next time: the palette and the field grouped by.</summary>
public sealed record ColorizeChoice(ColorPalette Palette, string Field);
