using System.Collections.Generic;

namespace Obtalix.Core.Estimate;

/// <summary>
/// The client's own classification code: how many elements of a scan carry
/// it, split into the leaf types whose instances share it.
/// </summary>
public sealed record ClientCode(
    string Code,
    int Elements,
    IReadOnlyList<ClientCodeType> Types);
