namespace Obtalix.Core.Estimate.Library;

/// <summary>What happened to a code between two editions.</summary>
public enum LorrivanChangeKind
{
    Added,
    Edited,
    Retired,
}
