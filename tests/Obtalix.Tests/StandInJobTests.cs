using System.Reflection;
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Counter;
using Obtalix.Core.Setup;
using Obtalix.Revit.Adapter;
using Xunit;

namespace Obtalix.Tests;

// Jobs that run once the Revit stand-in holds what Revit would: each through its command's steps
// below the window. The App's own steps are internal to it, so they are called by name.
public class StandInJobTests
{
    private static object? App(string type, string method, params object?[] args)
    {
        var t = typeof(Obtalix.Revit.App.Commands.CounterCommand).Assembly.GetType("Obtalix.Revit.App.Commands." + type, true)!;
        try { return t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    private static object AppNew(string type, params object[] args) =>
        Activator.CreateInstance(typeof(Obtalix.Revit.App.Commands.CounterCommand).Assembly.GetType("Obtalix.Revit.App.Commands." + type, true)!, args)!;

    private static Document WithTemplates(params string[] templates)
    {
        var folder = Directory.CreateTempSubdirectory("rft").FullName;
        foreach (var name in templates) File.WriteAllText(Path.Combine(folder, name), "");
        var document = new Document();
        document.Application.FamilyTemplatePath = folder;
        return document;
    }

    private static ChangeSetResult Apply(Document document, IChangeSet changes)
    {
        using var transaction = new Transaction(document, "Obtalix");
        transaction.Start();
        ChangeSetResult result = ChangeSetApplier.Apply(changes, new RevitModelWriter(document));
        transaction.Commit();
        return result;
    }

    private static List<T> All<T>(Document document) => new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();

    [Fact]
    public void KitchenBuilderMakesAFamilyPerCabinetUnderItsNameAndPlacesEveryBaseCabinet()
    {
        var document = WithTemplates("Metric Casework.rft");
        var spec = new KitchenSpec { Name = "ครัวทดสอบ", WallOn = false };
        KitchenLayout.Start(spec);
        var place = AppNew("KitchenPlace", new XYZ(1, 2, 0), XYZ.BasisX, XYZ.BasisY, All<Level>(document)[0]);

        var args = new object?[] { document, spec, place, 0 };
        var symbols = (IReadOnlyDictionary<string, FamilySymbol>)App("CounterBuilder", "Families", args)!;
        using (var transaction = new Transaction(document, "Kitchen Builder"))
        {
            transaction.Start();
            App("CounterBuilder", "Build", document, spec, place, symbols);
            transaction.Commit();
        }

        Assert.True(symbols.Count > 1);
        Assert.Equal(symbols.Count, args[3]);
        Assert.All(symbols, s => Assert.Equal(s.Key, s.Value.Family.Name));
        Assert.Equal(spec.Cabinets.Count, All<FamilyInstance>(document).Count);
        Assert.Equal(symbols.Keys.Order(), All<FamilyInstance>(document).Select(i => i.Symbol.FamilyName).Distinct().Order());
    }

    [Fact]
    public void SetupSavesTheStandardsIntoTheFileAndItsTextTypesCarryThem()
    {
        var document = new Document();
        var standards = RevitStandards.Read(document);
        var heading = standards.Text[TextRole.Heading] with { SizeMm = 7.5, Font = "Tahoma", Bold = true };

        ChangeSetResult result = Apply(document, StandardsChangeSet.Build(standards.With(TextRole.Heading, heading)));

        Assert.Empty(result.Failures);
        Assert.True(RevitStandards.IsKeptIn(document));
        Assert.Equal(7.5, RevitStandards.Read(document).Text[TextRole.Heading].SizeMm);
        var type = document.GetElement(RevitStandards.TextType(document, TextRole.Heading))!;
        Assert.Equal(("Tahoma", 7.5, 1), (type.get_Parameter(BuiltInParameter.TEXT_FONT)!.AsString(),
            Math.Round(type.get_Parameter(BuiltInParameter.TEXT_SIZE)!.AsDouble() * 304.8, 3), type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)!.AsInteger()));
    }
}
