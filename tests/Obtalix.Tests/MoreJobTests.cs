using Obtalix.Core.Export;
using Obtalix.Core.Rebar;
using Obtalix.Core.Sheets;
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

    [Fact]
    public void ExportPlanNamesOnePdfAndOneDwgPerSheetWithRevisionAndStepsAroundAFileAlreadyThere()
    {
        var request = new ExportRequest(
            [new ExportSheet("g1", "A-101", "Floor plan", "B"), new ExportSheet("g2", "A-102", "Sections")],
            "Tower", Pdf: true, CombinePdf: false, Dwg: true);
        var jobs = ExportPlanner.Plan(request, ["tower_a-101_revb.pdf"]);

        Assert.Equal(["Tower_A-101_RevB_2.pdf", "Tower_A-102.pdf", "Tower_A-101_RevB.dwg", "Tower_A-102.dwg"], jobs.Select(j => j.FileName));
        Assert.Equal([ExportFormat.Pdf, ExportFormat.Pdf, ExportFormat.Dwg, ExportFormat.Dwg], jobs.Select(j => j.Format));
    }

    [Fact]
    public void CreateSheetsPutsThreePlansOnTwoNumberedSheetsSkippingAPlacedViewAndBuildsTheirOperations()
    {
        static ViewCandidate View(string id, string name, string? on = null) =>
            new(id, name, on, ViewKind.FloorPlan, 100, 0.5, 0.4, [], 0, false);
        SheetLayoutTemplate twoUp = SheetLayoutTemplates.BuiltIn[1];
        SheetPlan plan = SheetPlanner.Plan(
            [View("v1", "Level 1"), View("v2", "Level 2"), View("v0", "Site", on: "A-01"), View("v3", "Roof")],
            twoUp, new SheetNumberFormat("A", 1, 2, "-"), "tb", existingSheetNumbers: ["A-01"]);

        Assert.Equal(["A-02", "A-03"], plan.Sheets.Select(s => s.Number));
        Assert.Equal(["Level 1", "Level 2"], plan.Sheets[0].Viewports.Select(v => v.ViewName));
        Assert.Equal("Roof", Assert.Single(plan.Sheets[1].Viewports).ViewName);
        Assert.Equal("v0", Assert.Single(plan.Skipped).GlobalId);
        // Two sheets created, three views placed; scales left alone.
        Assert.Equal(5, SheetChangeSet.Build(plan).Operations.Count);
    }

}
