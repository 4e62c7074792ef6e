/*
 * Immutable records holding a cleanup snapshot (sheet count, views, templates, filters, purge
 * entries, named counts) and per-element entries, either listed for cleanup with a checked flag or
 * kept with a reason.
 */
namespace Obtalix.Core.Cleanup;

/// <summary>
/// OwnedBy is not a positional parameter, so it stays null unless set in an object initializer.
/// </summary>
public sealed record CleanupFilter(string Id, string Name) { public string? OwnedBy { get; init; } }
public sealed record CleanupPurge(string Id, string Name, string TypeName);
public sealed record CleanupCheck(string Name, int Count, string? Problem = null);

public sealed record CleanupModel(
    int     Sheets,
    IReadOnlyList<CleanupView>     Views,
    IReadOnlyList<CleanupTemplate> Templates,
    IReadOnlyList<CleanupFilter>   Filters,
    IReadOnlyList<CleanupPurge>    Purge,
    IReadOnlyList<CleanupCheck>    Checks);

public sealed record CleanupItem(string Id, string Name, string TypeName, CleanupGroup Group,
                                 string Reason, string Follow, bool Checked);

public sealed record KeptItem(string Id, string Name, string TypeName, CleanupGroup Group, string Reason);
