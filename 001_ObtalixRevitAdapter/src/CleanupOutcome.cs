/*
 * Holds one cleanup's result as an immutable record: item lists, one count and one string.
 */
using System.Collections.Generic;
using Obtalix.Core.Cleanup;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Failed pairs each item with a string, and AlongWith is only a count, not items.
/// </summary>
public sealed record CleanupOutcome(
    IReadOnlyList<CleanupItem> Deleted,
    int AlongWith,
    IReadOnlyList<CleanupItem> Purged,
    IReadOnlyList<(CleanupItem, string)> Failed,
    string RolledBack);
