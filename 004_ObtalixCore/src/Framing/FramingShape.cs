namespace Obtalix.Core.Framing;

/// <summary>The section shape of a framing member; see FramingProfiles for the catalogue of each.</summary>
public enum FramingShape
{
    Box,
    Angle,
    LipChannel,
    Channel,
    Round,
    HBeam,
    IBeam,
    Solid,
    Custom,
}
