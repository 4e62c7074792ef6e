namespace Obtalix.Core.Abstractions;

/// <summary>
/// One write a change set asks of the model. Each kind is its own record, which
/// <c>ChangeSetApplier</c> hands to exactly one <see cref="IModelWriter"/> call.
/// </summary>
public abstract record ChangeOperation
{
    /// <summary>The line shown for this write in progress, undo and failure lists.</summary>
    public abstract string Describe();
}
