/*
 * Records a dimension's font, size, colour, unit, tick mark and witness-line offsets.
 */
namespace Obtalix.Core.Setup;

public sealed record DimensionStyle(
    string Font,
    double SizeMm,
    RgbColor Color,
    DimensionUnit Unit,
    string TickMark,
    double WitnessGapMm,
    double WitnessExtensionMm
);
