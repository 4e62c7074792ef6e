/*
 * Pairs a required description with a fixed list of change operations and rejects a blank
 * description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Changes;

public sealed class ChangeSet : IChangeSet
{
    public ChangeSet(string description, IEnumerable<ChangeOperation> operations)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("change set ต้องมีคำอธิบายสำหรับ undo และ log", nameof(description));

        Description = description;
        // A null sequence makes ToList throw. Otherwise the list is built here, so later edits to
        // the source sequence do not change Operations.
        Operations = operations.ToList();
    }

    public string Description { get; }
    public IReadOnlyList<ChangeOperation> Operations { get; }
}
