using System.Collections.Generic;

namespace Obtalix.Core.Revisions;

/// <summary>
/// One sheet as plain data, read off the model by the host.
/// </summary>
public sealed record RevisionSheet(
    string GlobalId,
    string Number,
    string Name,
    IReadOnlyDictionary<string, int> CloudsByRevision,
    IReadOnlyCollection<string> AddedRevisions);
