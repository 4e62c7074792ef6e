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

/// <summary>What the reconcile step found needs to be done, and nothing more.</summary>
public enum TieActionKind
{
    /// <summary>Recorded and still present — leave it exactly as found.</summary>
    Unchanged,

    /// <summary>The model has this member but no record of it — adopt it,
    /// never draw a rival copy.</summary>
    Adopt,

    /// <summary>New requirement, nothing there — draw it.</summary>
    Create,

    /// <summary>Requirement grew past what the recorded member covers.</summary>
    Grow,

    /// <summary>Present but the user resized it — report it and move on,
    /// never fight the edit.</summary>
    SkipEdited,

    /// <summary>Requirement still equals what was drawn, but the wall slid
    /// underneath it.</summary>
    Reposition,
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
