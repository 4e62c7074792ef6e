namespace Obtalix.Core.Rebar;

/// <summary>
/// A rectangular footing: the host of the rebar.
/// </summary>
public sealed record FrFooting(string Id, string Type, string Mark,
    double WidthMm, double LengthMm, double ThicknessMm)
{
    /// <summary>
    /// The 50/75/75 clear-cover default.
    /// </summary>
    public FrCover HostCover { get; init; } = new(50, 75, 75);
}
