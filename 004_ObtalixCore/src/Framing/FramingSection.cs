/*
 * Value-equality record pairing a framing shape with its dimensions and optional type.
 */
namespace Obtalix.Core.Framing;

public sealed record FramingSection(
    FramingShape Shape,
    double HMm,
    double BMm,
    double TMm = 0,
    double LipMm = 0,
    string? Type = null)
{
    /// <summary>
    /// Recomputed through FramingProfiles.Name on every read rather than stored.
    /// </summary>
    public string Name => FramingProfiles.Name(this);
}
