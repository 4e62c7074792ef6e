/*
 * Checks that a sheet plan goes through ChangeSetApplier onto a Revit document by way of
 * RevitModelWriter when one planned sheet names a title block id that does not exist. The test
 * saves a title block family to disk, loads it into a project, turns its first type into the
 * global id the plan refers to, and applies the plan inside one open transaction. It then reads
 * back the applied count, the one failure and the sheets left in the document.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Obtalix.Core.Changes;
using Obtalix.Core.Sheets;
using Obtalix.Revit.Adapter;
using Xunit;

namespace Obtalix.Tests;

public class AdapterTests
{
    [Fact]
    public void SheetPlanAppliesThroughTheWriterAndReportsTheSheetItCannotMake()
    {
        string folder = Directory.CreateTempSubdirectory("obtalix-adapter").FullName;
        string template = Path.Combine(folder, "Title Block.rft");
        // The template is written empty, since only its path is handed to NewFamilyDocument.
        File.WriteAllText(template, "");
        // A title block family, saved from a family document and loaded into the project.
        Document family = new Application().NewFamilyDocument(template);
        // The family category is set to title blocks before saving, so that the loaded family can
        // be used as a sheet's title block.
        family.OwnerFamily!.FamilyCategory = Category.GetCategory(family, BuiltInCategory.OST_TitleBlocks);
        string rfa = Path.Combine(folder, "A3 Title Block.rfa");
        family.SaveAs(rfa);

        var document = new Document();
        using var transaction = new Transaction(document, "Sheets");
        transaction.Start();
        document.LoadFamily(rfa, out Family? loaded);
        // The plan names title blocks by global id, so the loaded family's first type is turned
        // into one.
        var titleblock = GlobalIds.Of(document, document.GetElement(loaded!.GetFamilySymbolIds().First())!);

        var plan = new SheetPlan(
        [
            new PlannedSheet("A-101", "Floor plan", titleblock, []),
            new PlannedSheet("A-102", "Sections", "no-such-titleblock", []),
            new PlannedSheet("A-103", "Details", titleblock, []),
        ], []);
        // A-102's bad title block fails on its own while A-101 and A-103 are still made, which
        // gives 2 applied, one failure and two sheets.
        ChangeSetResult result = ChangeSetApplier.Apply(SheetChangeSet.Build(plan), new RevitModelWriter(document));
        transaction.Commit();

        Assert.Equal(2, result.Applied);
        Assert.Equal("สร้างชีต A-102 — Sections", Assert.Single(result.Failures).Operation.Describe());
        var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .ToDictionary(s => s.SheetNumber, s => s.Name);
        Assert.Equal(new Dictionary<string, string> { ["A-101"] = "Floor plan", ["A-103"] = "Details" }, sheets);
    }
}
