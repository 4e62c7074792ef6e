namespace Obtalix.Core.Colorizer;

/// <summary>The colour sets groups are painted from.</summary>
public enum ColorPalette { Soft, Vivid, Earth, Cool }
