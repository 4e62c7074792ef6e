using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

/// <summary>
/// One leaf type sharing a client code, with the number of its instances
/// that carry the code.
/// </summary>
public sealed record ClientCodeType(
    string TypeKey,
    ScanCategory Category,
    string FamilyName,
    string TypeName,
    int Count);
