using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Revisions;

public static class RevisionPicker
{
    /// <summary>The Revisions a Cloud may be drawn for: every one not yet issued, in sequence order.</summary>
    public static IReadOnlyList<RevisionInfo> Choosable(IEnumerable<RevisionInfo> revisions)
    {
        ArgumentNullException.ThrowIfNull(revisions);

        // Issued revisions are excluded. OrderBy is stable, so equal sequence numbers keep their
        // input order.
        return revisions.Where(revision => !revision.Issued).OrderBy(revision => revision.SequenceNumber).ToList();
    }
}
