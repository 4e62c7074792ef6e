namespace Obtalix.Core.Estimate.Scan;

/// <summary>How an element differs from the previous scan.</summary>
public enum ScanChangeKind
{
    Added,
    Removed,
    Changed,
}
