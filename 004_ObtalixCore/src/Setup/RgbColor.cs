/*
 * Stores a colour as three bytes, packed into an integer with red in the low byte, or written and
 * read as #RRGGBB text.
 */
using System.Globalization;

namespace Obtalix.Core.Setup;

public sealed record RgbColor(byte R, byte G, byte B)
{
    /// <summary>
    /// Red packs to 255; blue to 0xFF0000.
    /// </summary>
    public int RevitValue => R | (G << 8) | (B << 16);

    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    public static RgbColor Black { get; } = new(0, 0, 0);

    public static RgbColor Red { get; } = new(255, 0, 0);

    public static RgbColor FromRevit(int value)
    {
        return new RgbColor(
            (byte)(value & 0xff),
            (byte)((value >> 8) & 0xff),
            (byte)((value >> 16) & 0xff)
        );
    }

    /// <summary>
    /// Accepts only '#' plus six hex digits, else null; "#FF8000" gives R 255, G 128, B 0.
    /// </summary>
    public static RgbColor? Parse(string? hex)
    {
        return hex is { Length: 7 }
            && hex[0] == '#'
            && int.TryParse(
                hex.AsSpan(1),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var value
            )
            ? new RgbColor((byte)(value >> 16), (byte)(value >> 8), (byte)value)
            : null;
    }
}
