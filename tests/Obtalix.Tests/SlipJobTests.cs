using Autodesk.Revit.DB;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Revit.Adapter;
using Xunit;

namespace Obtalix.Tests;

/// <summary>Jobs that ended wrongly on good input (issue 14), each through its own chain on a stand-in document.</summary>
public class SlipJobTests
{
    private const double Ft = 304.8;

    private static XYZ Mm(double x, double y, double z = 0) => new(x / Ft, y / Ft, z / Ft);

    [Fact]
    public void ReadinessReadsBackTheAssemblyCodesItWroteWithAWallWithoutALevelInTheModel()
    {
        var document = new Document();
        using (var t = new Transaction(document, "model"))
        {
            t.Start();
            var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First();
            var wallType = new FilteredElementCollector(document).OfClass(typeof(WallType)).First().Id;
            var floorType = new FilteredElementCollector(document).OfClass(typeof(FloorType)).First().Id;
            Wall.Create(document, Line.CreateBound(Mm(0, 0), Mm(4000, 0)), wallType, level.Id, 3000 / Ft, 0, false, false);
            Wall.Create(document, Line.CreateBound(Mm(0, 5000), Mm(4000, 5000)), wallType, ElementId.InvalidElementId, 3000 / Ft, 0, false, false);
            Floor.Create(document, [CurveLoop.Create([Line.CreateBound(Mm(0, 0), Mm(4000, 0)), Line.CreateBound(Mm(4000, 0), Mm(4000, 5000)),
                Line.CreateBound(Mm(4000, 5000), Mm(0, 5000)), Line.CreateBound(Mm(0, 5000), Mm(0, 0))])], floorType, level.Id);
            t.Commit();
        }
        using var library = LibraryStore.Open(LibraryStore.PathIn(Directory.CreateTempSubdirectory("obtalix-slip").FullName), DateTimeOffset.Now);
        ReadinessReport Check() => ReadinessCheck.Run(RevitReadinessReader.Read(document), library.UniFormats(), library.UniFormatWbs());

        var before = Check();
        var plan = CodeWrites.Plan(before, before.Categories.SelectMany(c => c.Types).Select(t => AiClassify.KeyOf(t.Type)).ToHashSet());
        var written = RevitAssemblyCodeWriter.Write(document, plan, null);
        var after = Check();

        Assert.Equal(2, written.Written);
        Assert.Equal(plan.Select(p => p.NewCode).Order(), after.Categories.SelectMany(c => c.Types).Select(t => t.Type.AssemblyCode).Order());
        Assert.DoesNotContain(after.Categories.SelectMany(c => c.Types), t => t.Status == TypeStatus.Guess);
        Assert.Single(Assert.Single(after.Issues, i => i.Kind == IssueKind.NoLevel).ElementIds);
    }
}
