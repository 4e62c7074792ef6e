namespace Obtalix.Core.Cleanup;

/// <summary>The outcome of reconciling an approved plan: what deletes now, what waits for the purge round, and what was skipped.</summary>
public sealed record CleanupRun(
    IReadOnlyList<CleanupItem> Delete,
    IReadOnlyList<CleanupItem> Purge,
    IReadOnlyList<CleanupItem> Skipped);

/// <summary>
/// Between a delete round being approved and its tool running, the model may
/// change. Only what both the approved plan and a fresh plan still offer is
/// deleted; the rest is reported back as skipped. Purge items are handed on to
/// their own round, which runs afterwards.
/// </summary>
public static class CleanupApproval
{
    /// <summary>What deletes is only what both rounds still agree on.</summary>
    public static CleanupRun Reconcile(CleanupPlan approved, CleanupPlan fresh)
    {
        // Ordinal, so ids differing only in case are distinct.
        var offered = fresh.Approved.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var agreed = approved.Approved;
        // Purge items bypass the fresh check here; their own round checks them again later.
        var deleteNow = agreed.Where(item => item.Group != CleanupGroup.Purge).ToList();
        // Delete and Skipped split deleteNow between them, so each non-purge item lands in exactly
        // one.
        return new CleanupRun(
            deleteNow.Where(item => offered.Contains(item.Id)).ToList(),
            agreed.Where(item => item.Group == CleanupGroup.Purge).ToList(),
            deleteNow.Where(item => !offered.Contains(item.Id)).ToList());
    }

    /// <summary>
    /// The purge round: the purge items that are still unused now and have not
    /// already been done.
    /// </summary>
    public static IReadOnlyList<CleanupItem> PurgeRound(
        IEnumerable<CleanupItem> purge,
        IEnumerable<string> unused,
        IEnumerable<string> done)
    {
        // An id is purged only if it is still unused now and is not yet in done, so repeating the
        // round does not touch it twice.
        var now = unused.ToHashSet(StringComparer.Ordinal);
        var gone = done.ToHashSet(StringComparer.Ordinal);
        return purge.Where(item => now.Contains(item.Id) && !gone.Contains(item.Id)).ToList();
    }
}
