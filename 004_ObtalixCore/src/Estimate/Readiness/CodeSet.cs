namespace Obtalix.Core.Estimate.Readiness;

/// <summary>Which assembly-code table the model has loaded: none, the Thai UniFormat, or another one.</summary>
public enum CodeSet
{
    None,
    Thai,
    Other,
}
