using Obtalix.Core.Estimate.Library;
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
}
