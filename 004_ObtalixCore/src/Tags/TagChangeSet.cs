/*
 * Turns a tag plan's create operations into one labelled change set.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Tags;

public static class TagChangeSet
{
    public static IChangeSet Build(TagPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Cast upcasts each operation to the base type ChangeSet takes.
        return new ChangeSet("ใส่ tag", plan.Operations.Cast<ChangeOperation>().ToList());
    }
}
