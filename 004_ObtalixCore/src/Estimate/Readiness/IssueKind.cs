namespace Obtalix.Core.Estimate.Readiness;

/// <summary>A data problem the audit finds among a model's elements.</summary>
public enum IssueKind
{
    NoQuantity,
    NoLevel,
    Demolished,
    SecondaryOption,
    Linked,
}
