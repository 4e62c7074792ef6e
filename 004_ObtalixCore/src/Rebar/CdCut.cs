namespace Obtalix.Core.Rebar;

/// <summary>A named cut with its zone and elevation.</summary>
public sealed record CdCut(string Name, string Zone, double Z);
