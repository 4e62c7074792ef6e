using System.Collections.Generic;

namespace Obtalix.Core.Estimate.Scan;

/// <summary>
/// One changed element with its old and new state.
/// </summary>
public sealed record ScanChange(
    string UniqueId,
    ScanChangeKind Kind,
    ScanElement Old,
    ScanElement New,
    IReadOnlyList<string> What);

/// <summary>
/// added/removed/changed counts.
/// </summary>
public sealed record ScanDiffCounts(int Added, int Removed, int Changed);
