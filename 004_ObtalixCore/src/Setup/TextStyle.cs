/*
 * Text formatting by font, size in millimetres and emphasis flags; a null colour becomes black.
 */
namespace Obtalix.Core.Setup;

public sealed record TextStyle(
    string Font,
    double SizeMm,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    RgbColor? Color = null
)
{
    public RgbColor Color { get; init; } = Color ?? RgbColor.Black;
}
