namespace Obtalix.Core.Abstractions;

/// <summary>The writes applied together, under one description that names the undo step and the log entry.</summary>
public interface IChangeSet
{
    string Description { get; }

    IReadOnlyList<ChangeOperation> Operations { get; }
}
