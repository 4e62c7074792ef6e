using Obtalix.Core.CadSet;
using Xunit;

namespace Obtalix.Tests;

public class CadSetTests
{
    [Fact]
    public void JobWrittenWithToLinesReadsBackWithParse()
    {
        var job = new CadSetJob(@"C:\out\set.dwg", 3,
        [
            new CadSetJobSheet("A-101 Plan", @"C:\frames\a101.dwg", @"C:\pages\a101.dwg", 100),
            new CadSetJobSheet("A-201 Section", @"C:\frames\a201.dwg", @"C:\pages\a201.dwg", 50),
        ]);

        var back = CadSetJob.Parse(job.ToLines());

        Assert.Equal(job.OutputPath, back.OutputPath);
        Assert.Equal(3, back.PerRow);
        Assert.Equal(job.Sheets, back.Sheets);
    }

    [Fact]
    public void JobFileWithoutItsHeaderIsRefused()
    {
        Assert.Throws<FormatException>(() => CadSetJob.Parse([@"C:\out\set.dwg", ""]));
    }
}
