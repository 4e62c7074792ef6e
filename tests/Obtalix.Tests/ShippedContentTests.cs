/*
 * Checks content that ships with the add-in. The first test builds footing template groups for a
 * four-pile and a three-pile cap and checks their bar sets, then places a pad footing made from a
 * family built in the test and lays a template's bars on it. The second checks each permit form's
 * PDF template for its page count and page size. The third reads the add-in manifest beside the
 * loader assembly and checks its command entries.
 */
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Permits;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.Loader;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Obtalix.Tests;

public class ShippedContentTests
{
    [Fact]
    public void ShippedFootingTemplatesFitEachPlanAndLayTheirBarsOnAFooting()
    {
        var shipped = FootingTemplates.Shipped();
        var none = new Dictionary<string, FtGroupChoice>();
        // One group for each cap: the four-pile cap gets the rectangle plan and the three-pile cap
        // gets the triangle plan, in the order the caps are given.
        var groups = FootingTemplateGroups.Build([new("four piles", 4, false), new("three piles", 3, true)], shipped, none);
        Assert.Equal([FtPlan.Rectangle, FtPlan.Triangle], groups.Select(g => g.Template.Plan));
        // Bottom bars both ways, one layer on the other, and ring ties.
        Assert.All(groups, g => Assert.Equal([(g.Sets[0].Kind, 0), (g.Sets[0].Kind, 1), (FtKind.Ring, 0)],
            g.Sets.Select(s => (s.Kind, s.Layer)).Order()));
        // The two bottom sets run in different directions.
        Assert.All(groups, g => Assert.NotEqual(g.Sets[0].Along, g.Sets[1].Along));

        // A 1.5 m square pad, 600 thick, placed from its family as a user would.
        const double Ft = 304.8;
        var folder = Directory.CreateTempSubdirectory("obtalix-footing").FullName;
        File.WriteAllText(Path.Combine(folder, "Footing.rft"), "");
        Document family = new Application().NewFamilyDocument(Path.Combine(folder, "Footing.rft"));
        using (var t = new Transaction(family, "Pad"))
        {
            t.Start();
            family.OwnerFamily!.FamilyCategory = Category.GetCategory(family, BuiltInCategory.OST_StructuralFoundation);
            var loop = new CurveArray();
            // A 1500 mm square, with corners at ±750 mm, drawn 600 mm below the origin. Extruded
            // 600 mm, its top lies at the family origin.
            XYZ[] corners = [new(-750 / Ft, -750 / Ft, -600 / Ft), new(750 / Ft, -750 / Ft, -600 / Ft), new(750 / Ft, 750 / Ft, -600 / Ft), new(-750 / Ft, 750 / Ft, -600 / Ft)];
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            var profile = new CurveArrArray();
            profile.Append(loop);
            family.FamilyCreate.NewExtrusion(true, profile, SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero)), 600 / Ft);
            t.Commit();
        }
        // Saved so the project document can load it like any family file.
        family.SaveAs(Path.Combine(folder, "Pad.rfa"));
        var doc = new Document();
        FamilyInstance footing;
        RevitFootingTemplates.Made made;
        using (var t = new Transaction(doc, "Footing Rebar"))
        {
            t.Start();
            // Bar diameters are given in millimetres and stored in feet.
            foreach (var (name, d) in new[] { ("DB16", 16.0), ("RB9", 9.0) })
            {
                var bar = RebarBarType.Create(doc);
                (bar.Name, bar.BarNominalDiameter, bar.BarModelDiameter) = (name, d / Ft, d / Ft);
            }
            doc.LoadFamily(Path.Combine(folder, "Pad.rfa"), out Family? pad);
            var symbol = (FamilySymbol)doc.GetElement(pad!.GetFamilySymbolIds().First())!;
            // The type is activated before an instance of it is placed.
            symbol.Activate();
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            footing = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, level, StructuralType.Footing);
            var cap = RevitFootingTemplates.Read(footing)!;
            // Exactly one template group fits the placed pad.
            var group = Assert.Single(FootingTemplateGroups.Build([cap.Info], shipped, none));
            made = RevitFootingTemplates.Make(cap, group.Template, group.Sets, shipped.Select(s => s.Id).ToList());
            t.Commit();
        }

        // Three sets, and the total bar positions of the hosted rebar match the bar count Make
        // reports.
        Assert.Equal(3, made.Sets);
        var hosted = RebarHostData.GetRebarHostData(footing)!.GetRebarsInHost();
        Assert.Equal(made.Bars, hosted.Sum(r => r.NumberOfBarPositions));
        // Each set's comment names the template and the set.
        Assert.Equal(["rectangle-mesh · bottom-x", "rectangle-mesh · bottom-y", "rectangle-mesh · ring"],
            hosted.Select(r => r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)!.AsString()).Order());
    }

    [Fact]
    public void AppCarriesEachPermitFormWithThePagesItsTemplateFills()
    {
        var app = Path.GetDirectoryName(typeof(Obtalix.Revit.App.Commands.PermitDocsCommand).Assembly.Location)!;
        // The page each template's slots are measured on: N.๒ on A4, B.1 from a 792 pt page top (US Letter).
        var pages = new Dictionary<string, (double, double)> { ["N2.pdf"] = (595.28, 841.89), ["B1.pdf"] = (612, 792) };
        foreach (var form in PermitForms.All)
        {
            // Opened from the Forms folder beside the app's assembly, which is where the form
            // templates are read from.
            using var pdf = PdfReader.Open(Path.Combine(app, "Forms", form.TemplateFile), PdfDocumentOpenMode.Modify);
            Assert.Equal(form.PageCount, pdf.PageCount);
            Assert.All(pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>(), p => Assert.Equal(pages[form.TemplateFile], (Math.Round(p.Width.Point, 2), Math.Round(p.Height.Point, 2))));
        }
    }

    [Fact]
    public void ManifestRegistersTheCommandsOnNoButtonAsLoaderProxies()
    {
        var loader = typeof(ProxyCommand).Assembly;
        // The manifest is read from beside the loader assembly.
        var addIns = XDocument.Load(Path.Combine(Path.GetDirectoryName(loader.Location)!, "Obtalix.addin")).Descendants("AddIn").ToList();
        // Each Command entry's class name is resolved in the loader assembly. A name that is not
        // found gives null, hence the null-safe Name below.
        var commands = addIns.Where(a => (string?)a.Attribute("Type") == "Command")
            .Select(a => loader.GetType(a.Element("FullClassName")!.Value)).ToList();

        // The order is that of the manifest entries.
        Assert.Equal(["TagViewsCommandProxy", "GridDimensionsCommandProxy", "BeamDetailCommandProxy", "FootingDetailCommandProxy",
            "FootingRebarBarCommandProxy"],
            commands.Select(c => c?.Name));
        Assert.All(commands, c => Assert.True(c!.IsSubclassOf(typeof(ProxyCommand))));
        // Revit refuses a manifest whose entries share an id.
        Assert.Equal(addIns.Count, addIns.Select(a => a.Element("AddInId")!.Value).Distinct().Count());
    }
}
