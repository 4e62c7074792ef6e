using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// Length of a denser tie zone. It is set in three forms:
///
///   TwoH      2h (twice the section depth),
///   Fraction  a fraction of the beam span,
///   Fixed     a fixed length in millimetres.
/// </summary>
public sealed record BmZoneLength(BmLenKind Kind, double Value = 0)
{
    /// <summary>The 2h length.</summary>
    public static BmZoneLength TwoH { get; } =
        new BmZoneLength(BmLenKind.TwoH);

    /// <summary>Length in mm for one span and depth.</summary>
    public double Of(double span, double h) => Kind switch
    {
        BmLenKind.TwoH => 2 * h,                 // twice the section depth
        BmLenKind.Fraction => span * Value,      // fraction of the beam span
        _ => Value,                              // fixed mm
    };
}
