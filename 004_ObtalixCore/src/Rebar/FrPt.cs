namespace Obtalix.Core.Rebar;

/// <summary>
/// One point/vector (footing-local).
/// </summary>
public readonly record struct FrPt(double X, double Y, double Z);
