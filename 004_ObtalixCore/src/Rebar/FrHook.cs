namespace Obtalix.Core.Rebar;

/// <summary>
/// A bar-end hook: its bend angle in degrees (0 = none, 45, 90, 135, 180) and its tail length;
/// a tail of 0 is unsized and gets the standard tail.
/// </summary>
public sealed record FrHook(int Angle, double LengthMm = 0)
{
    /// <summary>No hook.</summary>
    public static readonly FrHook None = new(0);

    /// <summary>A 90° hook with the standard tail.</summary>
    public static readonly FrHook Standard90 = new(90);
}
