/*
 * A change operation that sets one view's true-north angle, given in degrees.
 */
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Drafting;

public sealed record SetTrueNorthOperation(string ViewId, double AngleDeg)
    : ChangeOperation
{
    public override string Describe() => $"ตั้งทิศเหนือจริง {AngleDeg:0.##}°";
}
