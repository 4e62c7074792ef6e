using Obtalix.Core.Rebar;
using Xunit;

namespace Obtalix.Tests;

public class RebarJobTests
{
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
