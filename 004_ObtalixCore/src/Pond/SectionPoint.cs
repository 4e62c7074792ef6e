namespace Obtalix.Core.Pond;

/// <summary>One station across the pond: blank ground where the model has
/// none, empty design where it is beyond the design, and the station's offset
/// from the outline.</summary>
public readonly record struct SectionPoint(double Along, double? Ground, double? Design, double Offset = 0);
