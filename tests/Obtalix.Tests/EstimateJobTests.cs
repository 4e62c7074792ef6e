using Obtalix.Core.Cleanup;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;
using Xunit;

namespace Obtalix.Tests;

/// <summary>The estimate jobs, through the Core calls their App commands and windows make.</summary>
public sealed class EstimateJobTests
{
    static readonly DateTimeOffset Now = new(2025, 1, 15, 9, 0, 0, TimeSpan.FromHours(7));

    static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "obtalix-estimate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Library_opens_with_the_seed_and_keeps_a_saved_cost_item()
    {
        var dir = TempFolder();
        var path = LibraryStore.PathIn(dir);
        CostItem added;
        using (var library = LibraryStore.Open(path, Now))
        {
            Assert.NotEmpty(library.Wbs());
            Assert.Contains(library.UniFormats(), u => u.Code == "B20");
            var master = library.MasterFormats().First().Code;
            var brand = library.Brands().First().Code;
            added = library.AddCost(new CostItem("", "อิฐมอญ", "ก้อน", 1.5m, 0.5m, null, "", "", "", [], "test"),
                master, brand, Now);
        }

        using var reopened = LibraryStore.Open(path, Now);
        var read = reopened.Costs().Single(c => c.Code == added.Code);
        Assert.Equal("อิฐมอญ", read.Name);
        Assert.Equal(1.5m, read.MatRate);
    }

    [Fact]
    public void Recipe_line_prices_an_area_with_waste()
    {
        var item = new RecipeItem("1", "กระเบื้อง", "", RecipeBase.Area, 1m, "m²", WastePct: 10m);
        var cost = new CostItem("X", "กระเบื้อง", "m²", 100m, 50m, null, "", "", "", [], "test");
        var m = new Measures(0, 0, 20m, 0, 1);

        var line = Recipes.Calc(item, cost, m, new Dictionary<string, double>());

        Assert.Equal(20m, line.Raw);
        Assert.Equal(20m * 100m * 1.1m + 20m * 50m, line.Money.Total);
    }

    [Fact]
    public void Readiness_flags_uncoded_types_and_zero_quantities()
    {
        var dir = TempFolder();
        using var library = LibraryStore.Open(LibraryStore.PathIn(dir), Now);
        var walls = ScanCategories.All.First(c => c.Key == ScanCategory.Walls).BuiltIn;
        var model = new ModelSnapshot(
            [new ModelType(walls, "Walls", "Basic Wall", "Brick 10cm", "",
                [new ModelElement("a", 12, true, false, false), new ModelElement("b", 0, true, false, false)])],
            "", new HashSet<string>(), []);

        var report = ReadinessCheck.Run(model, library.UniFormats(), library.UniFormatWbs());

        var type = report.Categories.Single().Types.Single();
        Assert.Equal(TypeStatus.Guess, type.Status);
        Assert.Equal(["b"], report.Issues.Single(i => i.Kind == IssueKind.NoQuantity).ElementIds);
        Assert.Equal(0, report.Score);
    }

    [Fact]
    public void Cleanup_plans_views_off_sheets_and_keeps_those_on_them()
    {
        var model = new CleanupModel(1,
            [new CleanupView("1", "Plan A", "Floor Plan", CleanupGroup.View) { OnSheet = true },
             new CleanupView("2", "Working", "Floor Plan", CleanupGroup.View)],
            [], [], [], []);

        var plan = CleanupPlanner.Plan(model, new HashSet<string>());

        Assert.Equal(["2"], plan.Delete.Where(i => i.Group == CleanupGroup.View).Select(i => i.Id));
        Assert.DoesNotContain(plan.Delete, i => i.Id == "1");
    }

    [Fact]
    public void Quantity_takes_off_wall_length_with_the_default_rules()
    {
        ScanElement Wall(string id, double length) => new(id, 1, ScanCategory.Walls, "Basic Wall", "W1", "", "Level 1", 0, "New",
            "", "", "", length, length * 3, length * 0.3, false, "", "", new Dictionary<string, double>
            { ["THICKNESS"] = 0.1, ["HEIGHT"] = 3, ["OPENING_AREA"] = 0 });
        var scan = new ModelScan(1, Now, [Wall("a", 4), Wall("b", 5)], 0);

        var walls = Assert.Single(QuantityTakeoff.Compute(scan, QuantityRules.Defaults), c => c.Category.Key == ScanCategory.Walls);

        int length = walls.Rules.ToList().FindIndex(r => r.Code == "QTY-WALL-LENGTH");
        Assert.Null(walls.Problems[length]);
        Assert.Equal(9, walls.Totals[length]!.Value, 6);
    }
}
