namespace Obtalix.Core.WallTies;

/// <summary>
/// A member this plan recorded earlier, read back off the wall's own
/// association. Live Revit objects never cross the boundary —
/// the record carries the extents and which element it became.
/// </summary>
public sealed record TieExisting(string Key, string ElementGlobalId, TieMember Recorded, double WidthMm, double DepthMm, bool EditedByUser)
{
    /// <summary>Where the element actually sits now, when it still exists.</summary>
    public TiePlacement? Placed { get; init; }

    /// <summary>
    /// Recorded keys begin with the wall's id followed by a colon; the wall id
    /// of the current placement wins when there is one.
    /// </summary>
    public string WallId => Placed?.WallId ?? Key[..Math.Max(0, Key.IndexOf(':'))];
}

/// <summary>
/// One member's slot in the reconcile: what the model holds under its key and
/// what the plan wants there (null where the plan no longer asks anything).
/// </summary>
public sealed record TieAction(TieActionKind Kind, TieMember? Planned, TieExisting? Existing);

/// <summary>
/// Result of reconciling a wall's standing ties against a fresh plan. Nothing
/// in it is a Revit object, so the whole decision is testable without a model.
/// </summary>
public sealed record TieSync(IReadOnlyList<TieAction> Actions)
{
    /// <summary>How many actions of one kind.</summary>
    public int Count(TieActionKind kind) => Actions.Count(a => a.Kind == kind);
}
