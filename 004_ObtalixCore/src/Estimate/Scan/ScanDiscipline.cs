namespace Obtalix.Core.Estimate.Scan;

/// <summary>The discipline a scanned category belongs to.</summary>
public enum ScanDiscipline
{
    Architecture,
    Structure,
    Electrical,
    Plumbing,
    Mechanical,
}
