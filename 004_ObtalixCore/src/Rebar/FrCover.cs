namespace Obtalix.Core.Rebar;

/// <summary>Clear cover of a footing in millimetres: top face, bottom face and the sides.</summary>
public sealed record FrCover(double Top, double Bottom, double Side);
