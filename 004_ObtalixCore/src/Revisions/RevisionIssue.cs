using System;
using Obtalix.Core.Export;

namespace Obtalix.Core.Revisions;

/// <summary>
/// The one rule about "Đã ban hành": a revision is only *issued* once its sheets are actually written
/// **and** the user asked for it. A failed export must never leave a revision marked issued.
/// </summary>
public static class RevisionIssue
{
    public static bool ShouldMarkIssued(bool ticked, ExportResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // All three conditions are needed: Success with nothing written still leaves the revision
        // unissued.
        return ticked && result.Success && result.Written.Count > 0;
    }
}
