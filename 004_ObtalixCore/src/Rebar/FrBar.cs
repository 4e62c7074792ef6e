namespace Obtalix.Core.Rebar;

/// <summary>A bar type the file holds: its name and diameter.</summary>
public sealed record FrBar(string Name, double DiameterMm);
