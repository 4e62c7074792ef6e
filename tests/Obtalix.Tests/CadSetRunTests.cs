extern alias AutoCad;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obtalix.Core.CadSet;
using Xunit;
using Plugin = AutoCad::Obtalix.AutoCad.CadSetCommand;

namespace Obtalix.Tests;

[Collection("AutoCAD")]
public class CadSetRunTests
{
    [Fact]
    public void KhCadSetLaysEachFrameOnItsOwnLayoutAtItsScaleAndFailsAJobWithoutItsHeader()
    {
        var work = Directory.CreateTempSubdirectory("obtalix-cadset").FullName;
        var sheets = new[] { ("A-101 Plan", 420.0, 297.0, 100), ("S-201 Beams", 297.0, 210.0, 50), ("S-301 Details", 420.0, 297.0, 20) }
            .Select((s, i) => Frame(work, i, s.Item1, s.Item2, s.Item3, s.Item4)).ToList();
        var job = new CadSetJob(Path.Combine(work, "My set.dwg"), 2, sheets);
        var jobFile = Path.Combine(work, "job.txt");
        File.WriteAllLines(jobFile, job.ToLines());   // as ExportCadCommand writes it

        Run(jobFile);

        Assert.Equal("ok", File.ReadAllText(job.OutputPath + ".result"));
        var merged = new Database(false, true);
        merged.ReadDwgFile(job.OutputPath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
        using (var tr = merged.TransactionManager.StartTransaction())
        {
            var scales = ((DBDictionary)tr.GetObject(merged.LayoutDictionaryId, OpenMode.ForRead))
                .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead)).Where(l => !l.ModelType)
                .ToDictionary(l => l.LayoutName, l => Assert.Single(((BlockTableRecord)tr.GetObject(l.BlockTableRecordId, OpenMode.ForRead))
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Viewport>()).CustomScale);
            Assert.Equal(sheets.ToDictionary(s => s.LayoutName, s => 1.0 / s.Scale), scales);
            var model = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(merged), OpenMode.ForRead))
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
            Assert.Equal(sheets.Select(s => s.LayoutName), model.OfType<DBText>().Select(t => t.TextString));
            // The first page at 1:100, its top-left corner on the origin.
            var border = model.OfType<Line>().First();
            Assert.Equal((0, -29700, 42000, 0), (border.StartPoint.X, border.StartPoint.Y, border.EndPoint.X, border.EndPoint.Y));
        }
        // AutoCAD is handed this one file: it needs no other part beside it.
        Assert.DoesNotContain(typeof(Plugin).Assembly.GetReferencedAssemblies(), a => a.Name!.StartsWith("Obtalix", StringComparison.Ordinal));

        var headless = Path.Combine(work, "headless.txt");
        File.WriteAllLines(headless, [job.OutputPath]);
        Run(headless);
        Assert.StartsWith("failed", File.ReadAllText(headless + ".result"));
    }

    /// <summary>A frame drawn and saved through the stand-in: its border and its name, as both the sheet's and the page's drawing.</summary>
    private static CadSetJobSheet Frame(string folder, int index, string name, double width, double height, int scale)
    {
        var frame = new Database(true, true);
        using (var tr = frame.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(frame), OpenMode.ForWrite);
            foreach (Entity entity in new Entity[] { new Line(Point3d.Origin, new Point3d(width, height, 0)), new DBText { Position = new Point3d(10, 10, 0), TextString = name } })
            {
                model.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
            tr.Commit();
        }
        var sheet = new CadSetJobSheet(name, Path.Combine(folder, $"frame{index}.dwg"), Path.Combine(folder, $"page{index}.dwg"), scale);
        frame.SaveAs(sheet.DwgPath, DwgVersion.Current);
        frame.SaveAs(sheet.PageDwgPath, DwgVersion.Current);
        return sheet;
    }

    /// <summary>KHCADSET typed in a drawing, as AutoCAD finds it in the loaded plug-in, answering its prompt with the job file.</summary>
    private static void Run(string jobFile)
    {
        Application.DocumentManager.MdiActiveDocument = Application.DocumentManager.Add("acadiso.dwt");
        var command = typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetMethods())
            .Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == "KHCADSET");
        var typed = Console.In;
        Console.SetIn(new StringReader(jobFile + Environment.NewLine));
        try { command.Invoke(null, null); }
        finally { Console.SetIn(typed); }
    }
}
