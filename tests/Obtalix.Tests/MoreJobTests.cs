using Obtalix.Core.Rebar;
using Xunit;

namespace Obtalix.Tests;

public class MoreJobTests
{
    [Fact]
    public void StraightStairFlightBetweenFloorsGetsMainBarsAt150AlongTheSlopeAndDistributionAcross()
    {
        // 1.2 m wide flight, 10 risers of 175 on 250 goings, 150 waist, floor at both ends.
        var flight = new StFlight(1, 175, 250, 10, 150, 1200, false, new StEnd(StSupport.Floor), new StEnd(StSupport.Floor));
        StPlan plan = StairRebarPlanner.Plan([flight], [], StType.Default("ST1", StKind.Straight));

        StSet main = Assert.Single(plan.Sets, s => s.Role == "main");
        Assert.Equal((150.0, 12.0), (main.Spacing, main.Bar.D));
        Assert.Equal(9, main.Bars); // (1200 - 2 x 25) / 150 -> 9 bars across the width
        Assert.True(main.Length > flight.Run); // runs the sloped length, past the plan run
        Assert.Contains(plan.Sets, s => s.Role == "dist" && s.Across);
        Assert.DoesNotContain(plan.Sets, s => s.Part.StartsWith("landing", StringComparison.Ordinal));
    }
}
