/*
 * Wraps a plan in a change set that holds one placement operation, or none if the plan cannot
 * create anything.
 */
using Obtalix.Core.Changes;

namespace Obtalix.Core.QuickStructure;

public static class QsChangeSet
{
    public const string Description = "Quick Structure";

    public static ChangeSet Build(QsPlan plan) =>
        new(Description,
            plan.CanCreate ? [new PlaceQuickStructureOperation(plan)] : []);
}
