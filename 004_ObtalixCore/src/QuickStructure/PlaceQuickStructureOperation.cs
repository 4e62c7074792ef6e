/*
 * Describes placing a Quick Structure plan as a change and summarizes the plan's footing, column
 * and beam counts.
 */
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.QuickStructure;

public sealed record PlaceQuickStructureOperation(QsPlan Plan) : ChangeOperation
{
    public override string Describe() =>
        $"Quick Structure: ฐานราก {Plan.Count(QsKind.Footing, false)} · เสา {Plan.Count(QsKind.Column, false)} · คาน {Plan.Count(QsKind.Beam, false)}";
}
