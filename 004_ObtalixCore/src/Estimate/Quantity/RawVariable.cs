namespace Obtalix.Core.Estimate.Quantity;

/// <summary>One column the contractor can put in a ตัวแปร formula.</summary>
public sealed record RawVariable(string Name, string Meaning, string Unit, QuantitySource Source);
