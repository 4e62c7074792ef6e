using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Commands;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>Beam Cantilever, Stepped and Straight Stair, and Permit Docs, each through the steps its
/// command runs below its window, on a stand-in document; then what landed is read back.</summary>
public class JobChainTests
{
    static Document Project()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "bar types");
        t.Start();
        BarTypes(doc, ("DB12", 12.0), ("DB16", 16.0), ("RB9", 9.0));
        t.Commit();
        return doc;
    }

    /// <summary>A 250 × 500 beam family <paramref name="length"/> long, made through the stand-in and loaded.</summary>
    static FamilySymbol BeamType(Document doc, double length)
    {
        Assert.True(doc.LoadFamily(Rfa($"B 250x500 L{length}", BuiltInCategory.OST_StructuralFraming, Box(0, -125, length, 125), -500, 0,
            folder: Folder("rfa")), out Family? family));
        return FirstType(doc, family!);
    }

    /// <summary>A beam on the first level, its top at 3 m, from (x0, y0) to (x1, y1) (mm).</summary>
    static FamilyInstance Beam(Document doc, FamilySymbol type, double x0, double y0, double x1, double y1) =>
        doc.Create.NewFamilyInstance(Line.CreateBound(Mm(x0, y0, 3000), Mm(x1, y1, 3000)), type, Level1(doc), StructuralType.Beam);

    [Fact]
    public void BeamCantileverOffACrossingBeamAnchorsEachCantileversTopBarsAcrossThatBeam()
    {
        var doc = Project();
        using var t = new Transaction(doc, "Beam Rebar: เหล็กเสริมคาน");
        t.Start();
        // A girder along y, and a cantilever 1.5 m out from its centre line on either side.
        var girder = Beam(doc, BeamType(doc, 5000), 0, -2500, 0, 2500);
        var cantilever = BeamType(doc, 1500);
        FamilyInstance[] cantilevers = [Beam(doc, cantilever, 0, 0, 1500, 0), Beam(doc, cantilever, 0, 0, -1500, 0)];

        // The Beam Cantilever command: its read finds the free ends from the beams crossed, each beam its own line ...
        var s = BeamRebarSettings.For(BmKind.Cantilever);
        var crossing = RevitBeamRebar.Crossing(cantilevers);
        foreach (var line in RevitBeamRebar.Lines(cantilevers, false, crossing))
        {
            // ... then its Apply: covers, the line read again, planned, made, and the settings kept on the beam.
            RevitBeamRebar.SetCovers(line, s.Covers);
            doc.Regenerate();
            var measured = RevitBeamRebar.Lines(line.Beams, true, crossing).FirstOrDefault() ?? line;
            RevitBeamRebar.Make(measured, BeamRebarPlanner.Plan(measured.Line, s), s);
            foreach (var beam in measured.Beams)
                RevitRebarHosts.Write(beam, HostRebarSettings.Of("beam", BmKind.Cantilever.ToString(), s, null, [.. measured.Beams.Select(b => b.UniqueId)]));
        }
        t.Commit();

        Assert.Equal([girder], crossing);
        foreach (var (beam, away) in cantilevers.Zip(new[] { 1.0, -1.0 }))
        {
            Assert.Equal(("beam", "Cantilever"), (RevitRebarHosts.Read(beam)!.Tool, RevitRebarHosts.Read(beam)!.Kind));
            // Along the cantilever (mm): its top bars turn a 40 d leg down in the girder's far half, then run straight out to the free end.
            var top = Assert.Single(RevitBeamRebar.Owned(beam), r => RevitBeamRebar.SetOf(r) == "Top|0");
            var curves = top.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            var (root, tip) = (curves[0].GetEndPoint(0), curves[^1].GetEndPoint(1));
            Assert.InRange(root.X * Ft * away, -125, -1);
            Assert.Equal(640, curves[0].Length * Ft, 3);
            Assert.InRange(tip.X * Ft * away, 1400, 1500);
            Assert.Equal(curves[0].GetEndPoint(1).Z, tip.Z, 6);
        }
    }

    [Fact]
    public void BeamCantileverBendsItsBottomBarsUpAtTheColumn()
    {
        // A 250 × 500 beam off a 400 column, 1.6 m out to a free tip.
        var line = new BmLine(250, 500, [new BmSupport(0, 400), new BmSupport(2000, 2000.5)], 25, 25, 25);
        var plan = BeamRebarPlanner.Plan(line, BeamRebarSettings.For(BmKind.Cantilever));
        var bottom = plan.Bars.Where(b => b.Set == BmSet.Bottom).ToList();
        Assert.NotEmpty(bottom);
        // Its leg turns up into the column, as the other beams' bottom bars do, never down below the soffit.
        Assert.All(bottom.SelectMany(b => b.Points), p => Assert.True(p.Z > 0));
    }

    [Fact]
    public void BeamCantileverPastAnInnerColumnKeepsMainBarsInTheBackSpan()
    {
        // Two columns 4 m apart, the beam running on 1.6 m past the second to a free tip.
        var line = new BmLine(250, 500, [new BmSupport(0, 400), new BmSupport(4000, 4400), new BmSupport(6000, 6000.5)], 25, 25, 25);
        var plan = BeamRebarPlanner.Plan(line, BeamRebarSettings.For(BmKind.Cantilever));
        foreach (var set in new[] { BmSet.Top, BmSet.Bottom })
            Assert.InRange(plan.Bars.Where(b => b.Set == set).SelectMany(b => b.Points).Min(p => p.X), 0, 400);
    }

    /// <summary>Stairs drawn in a stairs edit scope as a user draws them: one straight run of 10 risers of 175 on
    /// 250 goings, 1 m wide (a new run's width), from the first level to a floor 1.75 m up; its run type's underside smooth or stepped.</summary>
    static Stairs DrawnStairs(Document doc, bool stepped)
    {
        using var t = new Transaction(doc, "stairs");
        t.Start();
        All<StairsRunType>(doc).Single().UndersideSurfaceStyle = stepped ? StairsUndersideSurfaceStyle.Stepped : StairsUndersideSurfaceStyle.Smooth;
        var top = Level.Create(doc, 1750 / Ft);
        using var scope = new StairsEditScope(doc, "stairs");
        var id = scope.Start(Level1(doc).Id, top.Id);
        var stairs = (Stairs)doc.GetElement(id)!;
        stairs.DesiredRisersNumber = 10;
        stairs.ActualTreadDepth = 250 / Ft;
        var run = StairsRun.CreateStraightRun(doc, id, Line.CreateBound(Mm(0, 600), Mm(2250, 600)), StairsRunJustification.Center);
        scope.Commit(null!);
        t.Commit();
        return RevitStairRebar.StairsOf(run)!;   // a picked run gives its stairs
    }

    /// <summary>The stair commands' Reread and Apply on the picked stairs, for the kind's default type.</summary>
    static (StPlan Plan, IReadOnlyList<Rebar> Landed) StairRebar(Stairs stairs, StKind kind)
    {
        var read = RevitStairRebar.ReadStairs(stairs)!;
        var type = StType.Default("ST1", kind);
        var settings = new StairRebarSettings([type]);
        using var t = new Transaction(stairs.Document, "Stair Rebar: เหล็กเสริมบันได");
        t.Start();
        Assert.True(RebarHostData.IsValidHost(read.Stairs));
        var plan = StairRebarPlanner.Plan(read.FlightList, read.LandingList, type, read.Cover);
        RevitStairRebar.Make(read, plan, settings);
        RevitRebarHosts.Write(read.Stairs, HostRebarSettings.Of("stair", kind.ToString(), settings, type.Mark));
        t.Commit();
        Assert.Equal(kind.ToString(), RevitRebarHosts.Read(stairs)!.Kind);
        return (plan, RevitStairRebar.Owned(stairs));
    }

    static string RoleOf(Rebar bar) => ManagedElementStorage.Read(bar)!.Side!;

    [Fact]
    public void StraightStairFromADrawnFlightBetweenFloorsLandsMainBarsAt150AlongTheSlopeAndDistributionAcross()
    {
        var doc = Project();
        var (plan, landed) = StairRebar(DrawnStairs(doc, stepped: false), StKind.Straight);

        StSet main = Assert.Single(plan.Sets, s => s.Role == "main");
        Assert.Equal((150.0, 12.0), (main.Spacing, main.Bar.D));
        Assert.True(main.Length > 2250); // runs the sloped length, past the plan run
        Assert.Contains(plan.Sets, s => s.Role == "dist" && s.Across);
        Assert.DoesNotContain(plan.Sets, s => s.Part.StartsWith("landing", StringComparison.Ordinal));
        Assert.Equal(plan.Sets.Select(s => s.Role).Order(), landed.Select(RoleOf).Order());
        Assert.Equal(8, Assert.Single(landed, b => RoleOf(b) == "main").NumberOfBarPositions); // (1000 - 2 x 25) / 150 -> 8 bars across
    }

    [Fact]
    public void StraightStairTopFootBarsReachAQuarterOfThePlanRun()
    {
        var stairs = DrawnStairs(Project(), stepped: false);
        double run = RevitStairRebar.ReadStairs(stairs)!.FlightList.Single().Run;
        var (plan, _) = StairRebar(stairs, StKind.Straight);
        Assert.Equal(run / 4, plan.Sets.First(s => s.Role == "top-foot").Path[^1].U, 3);
    }

    [Fact]
    public void SteppedStairFromADrawnFlightWithASteppedUndersideLandsFoldedBarsAndNoSmoothMainBar()
    {
        var doc = Project();
        var (plan, landed) = StairRebar(DrawnStairs(doc, stepped: true), StKind.Stepped);

        Assert.Contains(plan.Sets, s => s.Role == "fold-top");
        Assert.Contains(plan.Sets, s => s.Role == "fold-bottom");
        Assert.DoesNotContain(plan.Sets, s => s.Role == "main");
        Assert.Equal(plan.Sets.Select(s => s.Role).Order(), landed.Select(RoleOf).Order());
    }

    /// <summary>Permit Docs' save of what its form gave, then what it reads when opened again: the
    /// project's values and the stored permit data; each form filled from them as the PDF writer is handed it.</summary>
    static (ProjectInfoValues Project, Func<FormTemplate, Dictionary<string, FillItem>> Fill) Saved(Document doc, PermitData edited)
    {
        using (var t = new Transaction(doc, "OBTALIX: เอกสารราชการ"))
        {
            t.Start();
            PermitStorage.Write(doc, edited);
            t.Commit();
        }
        var project = PermitDocsCommand.ProjectValues(new RevitModelReader(doc));
        var stored = PermitStorage.Read(doc) ?? PermitData.Empty;
        return (project, form => FormFill.Plan(form, stored, project).ToDictionary(i => i.Slot.Id));
    }

    [Fact]
    public void PermitDocsKeepTheirDataInTheModelAndFillN2AndB1ForAPersonThenForACompanyUnderTheProjectsFileNames()
    {
        var doc = new Document();
        using (var t = new Transaction(doc, "Project Information"))
        {
            t.Start();
            doc.ProjectInformation.Number = "P-01";
            doc.ProjectInformation.get_Parameter(BuiltInParameter.CLIENT_NAME)!.Set("นายสมชาย ใจดี");
            t.Commit();
        }
        var person = PermitData.Empty.With(PermitKeys.SubmitDate, "2024-05-09").With("applicant.kind", "person").With("applicant.house_no", "12/3");
        var company = person.With("applicant.kind", "juristic").With(PermitKeys.ApplicantSameAsOwner, "false")
            .With(PermitKeys.ApplicantName, "บริษัท ตัวอย่าง จำกัด").With("juristic.house_no", "99");

        string code = "";
        foreach (var (edited, applicant, kind) in new[] { (person, "นายสมชาย ใจดี", "person"), (company, "บริษัท ตัวอย่าง จำกัด", "juristic") })
        {
            var (project, fill) = Saved(doc, edited);
            var (n2, b1) = (fill(PermitForms.N2), fill(PermitForms.B1));
            Assert.Equal(("นายสมชาย ใจดี", applicant), (n2["Text71"].Text, n2["Text38"].Text)); // the owner is the project's client
            Assert.Equal(("9", "พฤษภาคม", "2567", applicant), (b1["day"].Text, b1["month"].Text, b1["year"].Text, b1["applicant"].Text));
            Assert.Equal((kind == "person", kind == "juristic"), (b1["applicant.person"].Checked, b1["applicant.juristic"].Checked));
            // Only the applicant kind's own cells are filled; the other kind's stay blank, not reported missing.
            Assert.Equal((kind == "person" ? "12/3" : "", kind == "juristic" ? "99" : ""), (b1["applicant.house_no"].Text, b1["juristic.house_no"].Text));
            Assert.All(b1.Values.Where(i => i.Slot.OnlyWhen is { } when && when.Value != kind), i => Assert.Equal(("", false), (i.Text, i.Missing)));
            code = project.Get(ProjectInfoField.ProjectCode);
        }

        // The export's files, one a form beside a name already in the folder, or one for both.
        var at = new DateTime(2024, 5, 9);
        Assert.Equal(["P-01_น.๒_20240509 (2).pdf", "P-01_ข.๑_20240509.pdf"],
            PermitExport.Plan(PermitForms.All, false, code, at, ["P-01_น.๒_20240509.pdf"]).Select(f => f.FileName));
        Assert.Equal("P-01_เอกสารราชการ_20240509.pdf", Assert.Single(PermitExport.Plan(PermitForms.All, true, code, at, [])).FileName);
    }

    [Fact]
    public void PermitLibraryWarnsBeforeACodeThatNamesTheSameFileReplacesAnotherProject()
    {
        var dir = Path.Combine(Path.GetTempPath(), "obtalix-permits-" + Guid.NewGuid().ToString("N"));
        var library = new FilePermitLibrary(dir);
        try
        {
            library.Save(new PermitLibraryEntry("P_01", Guid.NewGuid(), ProjectInfoValues.Empty, PermitData.Empty, DateTimeOffset.Now));

            Assert.True(library.WouldReplaceAnother(new PermitLibraryEntry("P/01", Guid.NewGuid(), ProjectInfoValues.Empty, PermitData.Empty, DateTimeOffset.Now)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
