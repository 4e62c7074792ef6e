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

    [Fact]
    public void ColumnRebarPlacesEightMainBarsInsideTheTiesOfA300SquareColumn()
    {
        var column = new CrColumn(CrShape.Rect, 300, 300, 3000, 40, 40, 40);
        CrPlan plan = ColumnRebarPlanner.Plan(column, ColumnRebarSettings.Default, CrPlace.Alone(column));

        Assert.Equal(8, plan.Mains.Count);
        // Bar centres: cover 40 + tie 9 + half of DB16 = 57 from each face of the centred section.
        Assert.All(plan.Mains, b => Assert.Equal(150 - 57, b.Points.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))), 3));
        Assert.NotEmpty(plan.Ties);
        Assert.Empty(plan.Dowels);
    }

    [Fact]
    public void SingleSpanBeamGetsTwoTopTwoBottomBarsAndStirrupsOverTheSpan()
    {
        // 250x500 beam, 5 m clear span between two 300 columns.
        var line = new BmLine(250, 500, [new(0, 300), new(5300, 5600)], 30, 30, 30);
        BmPlan plan = BeamRebarPlanner.Plan(line, BeamRebarSettings.For(BmKind.Single));

        Assert.Equal(2, plan.Bars.Count(b => b.Set == BmSet.Top));
        Assert.Equal(2, plan.Bars.Count(b => b.Set == BmSet.Bottom));
        Assert.All(plan.Bars.Where(b => b.Set == BmSet.Bottom), b => Assert.True(b.Points.Max(p => p.X) - b.Points.Min(p => p.X) >= 5000));
        Assert.True(plan.Ties.Sum(t => t.Count) > 5000 / 200);
    }
}
