using Obtalix.Core.Rebar;
using Xunit;

namespace Obtalix.Tests;

public class RebarJobTests
{
    [Fact]
    public void RectangularFootingGetsBottomMeshBothWaysAndThreeRingTies()
    {
        // 1.5 m square cap, 600 thick, no piles: the default rectangular type (DB16@150 both ways, RB9 ring x3).
        var cap = new FoCap([new(0, 0), new(1500, 0), new(1500, 1500), new(0, 1500)], 600, []);
        FoPlan plan = FootingRebarPlanner.Plan(cap, FoType.Default("F1", FoKind.Rectangular));

        Assert.Equal(["bottom-x", "bottom-y", "ring"], plan.Sets.Select(s => s.Role));
        FoSet x = plan.Sets[0], y = plan.Sets[1];
        Assert.InRange(x.Bars.Count, 8, 10);
        Assert.Equal(x.Bars.Count, y.Bars.Count);
        // Bottom cover 75: the first layer sits at 75 + 8, the crossing layer one bar higher.
        Assert.All(x.Bars, b => Assert.Equal(83, b.Min(p => p.Z), 3));
        Assert.All(y.Bars, b => Assert.Equal(99, b.Min(p => p.Z), 3));
        Assert.Equal(3, plan.Sets[2].Bars.Count);
        Assert.Empty(plan.Notes);
    }
}
