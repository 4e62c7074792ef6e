extern alias AutoCad;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obtalix.Core.CadSet;
using Obtalix.Core.Export;
using Obtalix.Revit.Adapter;
using Xunit;
using static Obtalix.Tests.StandInModel;
using Plugin = AutoCad::Obtalix.AutoCad.CadSetCommand;
using Rvt = Autodesk.Revit.DB;

namespace Obtalix.Tests;

/// <summary>Export CAD: Revit's half (the sheets read, the set planned, each sheet exported as DWG, the job file
/// written) through the command's own steps below its window, then KHCADSET on the AutoCAD stand-in.</summary>
[Collection("AutoCAD")]
public class CadSetRunTests
{
    /// <summary>A project with three A3 sheets, each carrying one drafting view, at 1:100, 1:50 and 1:20.</summary>
    private static Rvt.Document ThreeSheets()
    {
        var document = new Rvt.Document();
        using var transaction = new Rvt.Transaction(document, "sheets");
        transaction.Start();
        var a3 = Load(document, Rfa("A3", Rvt.BuiltInCategory.OST_TitleBlocks, type: "A3",
            values: [("Sheet Width", 420), ("Sheet Height", 297)], folder: Folder("titleblock")));
        var drafting = All<Rvt.ViewFamilyType>(document).First(v => v.ViewFamily == Rvt.ViewFamily.Drafting);
        foreach (var (number, scale) in new[] { ("A-01", 100), ("A-02", 50), ("A-03", 20) })
        {
            var view = Rvt.ViewDrafting.Create(document, drafting.Id);
            view.Scale = scale;
            var sheet = Rvt.ViewSheet.Create(document, a3.Id);
            sheet.SheetNumber = number;
            Rvt.Viewport.Create(document, sheet.Id, view.Id, Mm(210, 148.5));
        }
        transaction.Commit();
        return document;
    }

    [Fact]
    public void ExportCadLaysEachSheetOnItsOwnLayoutAtItsViewsScaleAndFailsAJobWithoutItsHeader()
    {
        var document = ThreeSheets();
        var work = Folder("exportcad");

        // ExportCadCommand: the sheets read, the set planned, Revit's DWG of each sheet, AutoCAD's page of each, the job file.
        var sheets = RevitCadSheets.Read(document, new RevitExportReader(document).Sheets());
        var job = CadSetPlanner.Plan(sheets, work, Path.Combine(work, CadSetNaming.OutputFileName("Tower", [])), 2);
        var revit = new RevitExporter(document, work, null, true, PdfEngine.RevitExport);
        for (int i = 0; i < job.Sheets.Count; i++)
        {
            revit.Export(new ExportJob(ExportFormat.Dwg, CadSetPlanner.RevitFileName(job.Sheets[i]), [sheets[i].Sheet]));
            Page(job.Sheets[i], sheets[i]);
        }
        var jobFile = Path.Combine(work, "job.txt");
        File.WriteAllLines(jobFile, job.ToLines());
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
            Assert.Equal(new Dictionary<string, double> { ["A-01"] = 1.0 / 100, ["A-02"] = 1.0 / 50, ["A-03"] = 1.0 / 20 }, scales);
            var model = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(merged), OpenMode.ForRead))
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
            Assert.Equal(["A-01", "A-02", "A-03"], model.OfType<DBText>().Select(t => t.TextString));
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

    /// <summary>
    /// AutoCAD's part of a page (AutoCadDriver.Page): the sheet's first layout exported as a drawing with EXPORTLAYOUT,
    /// AutoCAD's own, which the stand-in can't do from Revit's DWG; so the page is drawn through the stand-in as that
    /// export gives it: the sheet's paper at 1:1, its border and its number.
    /// </summary>
    private static void Page(CadSetJobSheet job, CadSheet sheet)
    {
        var page = new Database(true, true);
        using (var tr = page.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(page), OpenMode.ForWrite);
            foreach (Entity entity in new Entity[] { new Line(Point3d.Origin, new Point3d(sheet.WidthMm, sheet.HeightMm, 0)),
                new DBText { Position = new Point3d(10, 10, 0), TextString = sheet.Sheet.Number } })
            {
                model.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
            tr.Commit();
        }
        page.SaveAs(job.PageDwgPath, DwgVersion.Current);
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
