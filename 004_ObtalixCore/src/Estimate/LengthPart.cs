namespace Obtalix.Core.Estimate;

/// <summary>One distinct length and how many of it the type has.</summary>
/// <param name="LengthM">Metres for one member.</param>
/// <param name="Count">Members of the type that have exactly this length.</param>
public sealed record LengthPart(decimal LengthM, int Count)
{
    /// <summary>Metres this length contributes to the type's total.</summary>
    public decimal Metres => LengthM * Count;
}
