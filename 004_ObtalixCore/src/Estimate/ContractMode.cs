namespace Obtalix.Core.Estimate;

/// <summary>What the contract covers (§2.4): material and labour (turnkey), or labour only.</summary>
public enum ContractMode
{
    Turnkey,
    Labor,
}
