using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Annotate;
using Obtalix.Core.Export;
using Obtalix.Core.Families;
using Obtalix.Core.Feedback;
using Obtalix.Core.Rebar;
using Obtalix.Core.Revisions;
using Obtalix.Core.Sheets;
using Obtalix.Core.Tags;
using Obtalix.Core.Wiring;
using Obtalix.Pdf;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>The sheet, export and annotation jobs, each through the steps its command runs below its window.</summary>
public class SheetExportJobTests
{
    /// <summary>
    /// Sorted by sheet number so that tests can compare sheets by position, for example B-01 before
    /// B-02.
    /// </summary>
    private static List<ViewSheet> Sheets(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber).ToList();

    /// <summary>A project with an A3 title block and three views for sheets: Level 1, Level 2 and a drafting view.</summary>
    private static (Document Document, string Titleblock) Project()
    {
        var document = new Document();
        using var transaction = new Transaction(document, "setup");
        transaction.Start();
        // The loaded family is kept so that its first type can be returned below as the title
        // block to place.
        document.LoadFamily(Rfa("A3 Title Block", BuiltInCategory.OST_TitleBlocks, folder: Folder("titleblock")), out Family? loaded);
        var types = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        // Revit works in feet, so 3000 mm is divided by 304.8 mm per foot, which gives about 9.84
        // ft.
        var level2 = Level.Create(document, 3000 / 304.8);
        level2.Name = "Level 2";
        ViewPlan.Create(document, types.First(v => v.ViewFamily == ViewFamily.FloorPlan).Id, level2.Id).Name = "Level 2";
        ViewDrafting.Create(document, types.First(v => v.ViewFamily == ViewFamily.Drafting).Id).Name = "Details";
        transaction.Commit();
        // The title block goes back as a global id string, the form in which the planners take it,
        // and not as an ElementId.
        return (document, GlobalIds.Of(document, document.GetElement(loaded!.GetFamilySymbolIds().First())!));
    }

    /// <summary>
    /// Uses layout template 1. With the three views, this template gives two sheets, A-01 and A-02,
    /// as the first test asserts.
    /// </summary>
    private static SheetPlan PlanSheets(Document document, string titleblock)
    {
        var reader = new RevitSheetReader(document);
        return SheetPlanner.Plan(reader.WithPaperSize(reader.Views()), SheetLayoutTemplates.BuiltIn[1],
            new SheetNumberFormat("A", 1, 2, "-"), titleblock, reader.SheetNumbers());
    }

    /// <summary>
    /// Uses layout template 0. Later tests rely on this giving three sheets, numbered A-01 to A-03
    /// in the order the readers return them.
    /// </summary>
    private static Document ThreeSheets()
    {
        var (document, titleblock) = Project();
        var reader = new RevitSheetReader(document);
        var plan = SheetPlanner.Plan(reader.WithPaperSize(reader.Views()), SheetLayoutTemplates.BuiltIn[0],
            new SheetNumberFormat("A", 1, 2, "-"), titleblock, reader.SheetNumbers());
        // The assert stops a test at once if setup fails, instead of letting it go on with fewer
        // sheets.
        Assert.True(Apply(document, SheetChangeSet.Build(plan)).Success);
        return document;
    }

    /// <summary>ExportSheetsCommand.Export's steps: plan against the folder, print, run.</summary>
    private static (IReadOnlyList<ExportJob> Jobs, ExportResult Result) Export(Document document, ExportRequest request, string folder)
    {
        // The names of files already in the folder are passed to the planner so that it can avoid
        // them. The export test pre-writes tower_a-01.dwg, and the planner then names the new
        // drawing Tower_A-01_2.dwg.
        var jobs = ExportPlanner.Plan(request, Directory.EnumerateFiles(folder).Select(Path.GetFileName)!);
        // The merge delegate joins the per-sheet PDFs into one target file when a combined PDF is
        // asked for.
        using var printer = new RevitExporter(document, folder, null, pdfEngine: request.PdfEngine,
            mergePdf: (parts, target) => PdfMerge.Merge(parts, target));
        // The jobs are returned together with the result, because PdfHistory.FromExport needs both
        // to record what was written.
        return (jobs, ExportRunner.Run(jobs, printer));
    }

    /// <summary>
    /// Maps each PDF's file name to its page count, so one assert can check both how many files
    /// were written and how many pages each has.
    /// </summary>
    private static Dictionary<string, int> Pdfs(string folder) =>
        Directory.EnumerateFiles(folder, "*.pdf").ToDictionary(f => Path.GetFileName(f), PdfPages.Count);

    [Fact]
    public void CreateSheetsLaysThreeViewsOnNumberedSheetsAndASecondPlanSkipsThePlacedViews()
    {
        var (document, titleblock) = Project();
        var plan = PlanSheets(document, titleblock);

        Assert.True(Apply(document, SheetChangeSet.Build(plan)).Success);

        // For each sheet number, the names of the views placed on that sheet, sorted, so the
        // assert does not depend on placement order.
        var placed = Sheets(document).ToDictionary(s => s.SheetNumber,
            s => s.GetAllPlacedViews().Select(id => document.GetElement(id)!.Name).Order().ToList());
        // Only two sheet numbers for three views, so this template puts more than one view on at
        // least one sheet.
        Assert.Equal(["A-01", "A-02"], placed.Keys);
        Assert.Equal(3, placed.Values.Sum(v => v.Count));
        Assert.Equal(["Details", "Level 1", "Level 2"], placed.Values.SelectMany(v => v).Order());
        // Planning again on the changed document shows the planner skips views that are already on
        // a sheet: it plans no sheets and skips all three views.
        var again = PlanSheets(document, titleblock);
        Assert.Equal(0, again.SheetCount);
        Assert.Equal(3, again.Skipped.Count);
    }

    [Fact]
    public void SheetOrganizationSavesOrderedPrintSetsRenumbersInTheirOrderAndRefusesADuplicateNumber()
    {
        var document = ThreeSheets();
        var sheets = RevitPrintSets.Sheets(document);
        // Repeats the command's save. The print set is written in an inner transaction and the
        // sheets are then renumbered. The group is assimilated into one undo step only if
        // renumbering reports no problem. Otherwise it is rolled back, which also undoes the saved
        // set.
        string? Save(string set, IReadOnlyList<string> ids)
        {
            // SheetOrganizationCommand's Save: the set and its renumbering in one group, rolled back on a problem.
            using var group = new TransactionGroup(document, "OBTALIX: จัดลำดับชีต");
            group.Start();
            using (var transaction = new Transaction(document, "save")) { transaction.Start(); RevitPrintSets.Save(document, set, ids); transaction.Commit(); }
            // The board renumbers the sheets in the order of ids. The empty dictionary and the
            // document's stored locked numbers are what Apply checks the new numbers against.
            var made = RevitSheetNumbering.Apply(document, new SheetBoard(RevitPrintSets.Sheets(document), ids).Renumber(),
                new Dictionary<string, string>(), SheetOrderStorage.Read(document).Locked);
            if (made.Problem is null) group.Assimilate(); else group.RollBack();
            return made.Problem;
        }
        string Number(string id) => ((ViewSheet)document.GetElement(id)!).SheetNumber;

        // The sheets start as A-01, A-02 and A-03, so saving them in reverse order renumbers them
        // from the last sheet to the first.
        var reversed = sheets.Select(s => s.Id).Reverse().ToList();
        Assert.Null(Save("Issue 1", reversed));
        // The order sheets[1], sheets[0], sheets[2] gives A-01 to sheets[1], A-02 to sheets[0] and
        // A-03 to sheets[2]. The assert below checks this, in the readers' order, as A-02, A-01,
        // A-03.
        Assert.Null(Save("Issue 2", [sheets[1].Id, sheets[0].Id, sheets[2].Id]));

        Assert.Equal(["Issue 1", "Issue 2"], RevitPrintSets.Names(document).Order());
        // The set keeps the order it was saved in, not the sheets' number order.
        Assert.Equal(reversed, RevitPrintSets.Order(document, "Issue 1"));
        Assert.Equal(["A-02", "A-01", "A-03"], sheets.Select(s => Number(s.Id)));
        // Leaving A-02 out keeps its number, which the second kept sheet would take: refused, set and numbers rolled back.
        Assert.NotNull(Save("Issue 2", [sheets[2].Id, sheets[1].Id]));
        // The numbers are unchanged, which shows the refused renumbering was rolled back.
        Assert.Equal(["A-02", "A-01", "A-03"], sheets.Select(s => Number(s.Id)));
        // Issue 2 still lists three sheets, so the shortened set written inside the group was
        // rolled back as well.
        Assert.Equal(3, RevitPrintSets.Order(document, "Issue 2")!.Count);
    }

    [Fact]
    public void ExportSheetsWritesOneCombinedPdfThenOnePdfAndOneDwgASheetAndReportsADeletedSheet()
    {
        var document = ThreeSheets();
        var sheets = new RevitExportReader(document).Sheets();
        string combined = Folder("export-combined"), each = Folder("export-each");
        // This file differs from the planned drawing name only in letter case. Its presence makes
        // the planner pick Tower_A-01_2.dwg, and the file itself is left in place.
        File.WriteAllText(Path.Combine(each, "tower_a-01.dwg"), "already there");

        // The combined export uses the request's default PDF engine. The split export below names
        // the Revit engine explicitly.
        var one = Export(document, new ExportRequest(sheets, "Tower", Pdf: true, CombinePdf: true, Dwg: false), combined);
        var split = Export(document, new ExportRequest(sheets, "Tower", Pdf: true, CombinePdf: false, Dwg: true, PdfEngine: PdfEngine.RevitExport), each);

        Assert.True(one.Result.Success && split.Result.Success);
        // A single file holding all three sheets' pages.
        Assert.Equal(3, Assert.Single(Pdfs(combined)).Value);
        Assert.Equal([1, 1, 1], Pdfs(each).Values);
        // Sorted without regard to case, so the pre-written lowercase file sits next to the
        // upper-case names.
        Assert.Equal(["tower_a-01.dwg", "Tower_A-01_2.dwg", "Tower_A-02.dwg", "Tower_A-03.dwg"],
            Directory.EnumerateFiles(each, "*.dwg").Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase));
        // A sheet deleted while the window was open.
        var gone = Export(document, new ExportRequest([new ExportSheet("no-such-sheet", "Z-99", "Gone")], "Tower", true, false, false,
            PdfEngine: PdfEngine.RevitExport), Folder("export-gone"));
        // An id that is not in the document gives a failure in the result, not an exception, and
        // writes nothing.
        Assert.Empty(gone.Result.Written);
        Assert.Single(gone.Result.Failures);
    }

    [Fact]
    public void CombinePdfJoinsTwoExportsPagesLessOneRemovedWithOneRotatedAndOneMoved()
    {
        var document = ThreeSheets();
        var sheets = new RevitExportReader(document).Sheets();
        // Each export goes to its own folder as one combined PDF: Tower from all three sheets, and
        // Annex from the first two. The history entries found there become the PDF set's sources.
        var entries = new[] { ("Tower", sheets), ("Annex", sheets.Take(2).ToList()) }.SelectMany(export =>
        {
            string folder = Folder("combine-" + export.Item1);
            var (jobs, result) = Export(document, new ExportRequest(export.Item2, export.Item1, true, true, false, PdfEngine: PdfEngine.RevitExport), folder);
            return PdfHistory.FromExport(jobs, result, folder, "P", export.Item1 + ".rvt", DateTime.Now, PdfHistoryStore.NewId);
        }).ToList();
        // Each entry is paired with its page count, so the set can list every source page.
        var set = new PdfSet(entries.Select(e => (e, PdfPages.Count(e.Path))));
        // Three Tower pages plus two Annex pages.
        Assert.Equal(5, set.Pages.Count);

        set.Remove([1]);
        set.Rotate([0], 90);
        // Moving a page ahead of the rotated page leaves that page second, which is where the
        // rotation check below expects 90.
        set.MoveToGap(4, 0);
        // The default name is sanitized before it is used as a file name.
        string path = Path.Combine(Folder("combined"), ExportNaming.Sanitize(set.DefaultName(DateTime.Now)) + ".pdf");
        // Each kept page is composed from its source file, page index and rotation, in the set's
        // current order.
        PdfMerge.Compose(set.Kept.Select(p => (p.SourcePath, p.PageIndex, p.Rotation)), path);

        // Five pages less the removed one.
        Assert.Equal(4, PdfPages.Count(path));
        // Opened in Import mode only to read each page's Rotate value.
        using var read = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal([0, 90, 0, 0], read.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate));
    }

    [Fact]
    public void ExportFamilySavesEachFamilyIntoItsCategoryFolderAndRefusesOneNoLongerInTheFile()
    {
        var (document, _) = Project();
        string made = Folder("families");
        using (var transaction = new Transaction(document, "families"))
        {
            transaction.Start();
            document.LoadFamily(Rfa("Door Single", BuiltInCategory.OST_Doors, folder: made), out _);
            transaction.Commit();
        }
        var families = RevitFamilyExport.Read(document);
        string folder = Folder("family-export");

        // The plan gives each family a path under the folder. The assert further down shows one
        // directory for each of the two categories, title blocks and doors.
        var plan = FamilyExport.Plan(folder, families);
        // Save returns null when it writes the file and a reason when it refuses.
        var refused = plan.Select(item => RevitFamilyExport.Save(document, item.Family.Id, item.Path)).ToList();

        Assert.All(refused, Assert.Null);
        Assert.Equal(["A3 Title Block.rfa", "Door Single.rfa"],
            Directory.EnumerateFiles(folder, "*.rfa", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
        Assert.All(plan, item => Assert.True(File.Exists(item.Path)));
        Assert.Equal(2, plan.Select(item => Path.GetDirectoryName(item.Path)).Distinct().Count());
        // The saved door is loaded into a fresh document to show that the file carries the
        // family's name and category.
        var back = new Document();
        using (var transaction = new Transaction(back, "load"))
        {
            transaction.Start();
            back.LoadFamily(plan.Single(item => item.Family.Name == "Door Single").Path, out Family? door);
            transaction.Commit();
            Assert.Equal(("Door Single", BuiltInCategory.OST_Doors), (door!.Name, door.FamilyCategory!.BuiltInCategory));
        }
        // No element has this id, so Save returns a reason instead of writing Gone.rfa.
        Assert.NotNull(RevitFamilyExport.Save(document, 999999, Path.Combine(folder, "Gone.rfa")));
    }

    [Fact]
    public void IssueRevisionAttachesToTwoOfThreeSheetsExportsTheirPdfsAndMarksItIssuedButRefusesNoSheetTicked()
    {
        var document = ThreeSheets();
        var reader = new RevitRevisionReader(document);
        var sheets = reader.Sheets();
        // Toggling sheets 0 and 2 leaves sheet 1 out of the revision.
        var selection = RevisionSheetSelection.For(null, sheets).Toggle(sheets[0].GlobalId).Toggle(sheets[2].GlobalId);

        Assert.True(Apply(document, RevisionChangeSet.Build(null, new RevisionDraft("2025-02-01", "แก้ผัง", "สถาปนิก"), selection)).Success);
        var revision = reader.Newest()!;
        // Only the sheets that carry the new revision and were ticked are exported.
        var chosen = reader.SheetsWithCurrentRevision().Where(s => selection.Chosen.Any(c => c.GlobalId == s.GlobalId)).ToList();
        string folder = Folder("revision");
        // Passing the revision number adds a _Rev suffix to each PDF name, as the file-name assert
        // below shows.
        var (_, result) = Export(document, new ExportRequest(chosen, "Tower", true, false, false, revision.Number, PdfEngine.RevitExport), folder);
        // True here because a PDF export was asked for and it succeeded.
        Assert.True(RevisionIssue.ShouldMarkIssued(true, result));
        Assert.True(Apply(document, RevisionChangeSet.MarkIssued(revision.GlobalId, revision.Number)).Success);

        // The revision snapshot was read before MarkIssued, so the Issued flag is read again from
        // a new Newest call.
        Assert.Equal(("2025-02-01", "แก้ผัง", true), (revision.Date, revision.Description, reader.Newest()!.Issued));
        // Sheets 0 and 2 carry the revision and sheet 1 does not, matching the toggles.
        Assert.Equal([true, false, true], reader.Sheets().Select(s => s.AddedRevisions.Contains(revision.GlobalId)));
        Assert.Equal(new Dictionary<string, int> { [$"Tower_{sheets[0].Number}_Rev{revision.Number}.pdf"] = 1, [$"Tower_{sheets[2].Number}_Rev{revision.Number}.pdf"] = 1 },
            Pdfs(folder));
        // A selection made with For and no Toggle makes Build throw, so no revision is created.
        Assert.Throws<InvalidOperationException>(() => RevisionChangeSet.Build(null, new RevisionDraft("2025-02-02", "x", "y"),
            RevisionSheetSelection.For(null, reader.Sheets())));
    }

    /// <summary>
    /// Positions in millimetres are converted to feet. With a host, the hosted overload is used, as
    /// the doors and the window in the tagging test need.
    /// </summary>
    private static FamilyInstance Place(Document document, FamilySymbol symbol, double xMm, double yMm, Element? host = null)
    {
        var level = Level1(document);
        var at = new XYZ(xMm / 304.8, yMm / 304.8, 0);
        return host is null
            ? document.Create.NewFamilyInstance(at, symbol, level, StructuralType.NonStructural)
            : document.Create.NewFamilyInstance(at, symbol, host, level, StructuralType.NonStructural);
    }

    [Fact]
    public void AutoWiringPreviewsCreatesAndClearsRoutesFromThreeLampsToASwitchInThePlanButNotIn3D()
    {
        string folder = Folder("wiring");
        var document = new Document();
        var plan = (ViewPlan)document.ActiveView!;
        List<ElementId> lamps;
        ElementId switchId;
        View3D view3D;
        using (var transaction = new Transaction(document, "devices"))
        {
            transaction.Start();
            var lamp = Load(document, Rfa("Downlight", BuiltInCategory.OST_LightingFixtures, folder: folder));
            // Lamps at (0, 0), (3000, 0) and (3000, 4000) mm. The switch goes at (-2000, 3000).
            lamps = new[] { (0.0, 0.0), (3000.0, 0.0), (3000.0, 4000.0) }.Select(p => Place(document, lamp, p.Item1, p.Item2).Id).ToList();
            switchId = Place(document, Load(document, Rfa("Switch", BuiltInCategory.OST_LightingDevices, folder: folder)), -2000, 3000).Id;
            view3D = View3D.CreateIsometric(document, new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.ThreeDimensional).Id);
            transaction.Commit();
        }
        string view = GlobalIds.Of(document, plan);
        var settings = WiringSettings.Defaults;
        // AutoWiringCommand.Session.Routes: the devices, the wires already drawn, the device points to keep clear.
        IReadOnlyList<WiringRoute> Routes() => WiringPlanner.Routes(
            lamps.Select(id => RevitWiringReader.Device(document.GetElement(id)!).At).ToList(),
            RevitWiringReader.Device(document.GetElement(switchId)!).At,
            new WiringOptions(WiringOptions.HopRadius(settings.HopSizeMm, plan.Scale), RevitWiringReader.Existing(document, plan, settings.LineStyle),
                RevitWiringReader.DevicePoints(document, plan), 200d, settings.Shape, settings.ArcDegrees));
        List<CurveElement> Wires() => new FilteredElementCollector(document).OfClass(typeof(CurveElement)).Cast<CurveElement>()
            .Where(c => c.LineStyle?.Name == settings.LineStyle && c.OwnerViewId == plan.Id).ToList();

        Assert.All(lamps.Append(switchId), id => Assert.True(RevitWiringReader.IsDevice(document.GetElement(id)!)));
        // The plan is accepted for wiring, while the 3D view gets a reason why not.
        Assert.Null(RevitWiringReader.WhyNot(plan));
        Assert.NotNull(RevitWiringReader.WhyNot(view3D));
        var routes = Routes();
        Assert.True(Apply(document, WiringChangeSet.Preview(view, routes[0])).Success);
        Assert.True(RevitWiringReader.PreviewLines(document) > 0);
        // Routes are computed again after the preview. The same pieces show that preview lines do
        // not count as existing wires.
        var route = Routes().First(r => r.Name == routes[0].Name);
        Assert.Equal(routes[0].Pieces, route.Pieces);
        Assert.True(Apply(document, WiringChangeSet.Create(view, route, settings.LineStyle)).Success);

        // Creating the wires removes the preview lines.
        Assert.Equal(0, RevitWiringReader.PreviewLines(document));
        // One curve element for each route piece, in the plan and in the wiring line style.
        Assert.Equal(route.Pieces.Count, Wires().Count);
        Assert.NotEmpty(RevitWiringReader.Existing(document, plan, settings.LineStyle));
        // A second preview, so that Clear below has preview lines to remove.
        Apply(document, WiringChangeSet.Preview(view, routes[^1]));
        Assert.True(Apply(document, WiringChangeSet.Clear(view)).Success);
        Assert.Equal(0, RevitWiringReader.PreviewLines(document));
        // Clear removes only preview lines: the created wires stay.
        Assert.Equal(route.Pieces.Count, Wires().Count);
    }

    [Fact]
    public void TagViewsTagsTheDoorsWindowsAndWallsOfAPlanAndASectionOnceAndASecondRunTagsNothing()
    {
        string folder = Folder("tags");
        var document = new Document();
        using (var transaction = new Transaction(document, "model"))
        {
            transaction.Start();
            // The wall runs 6000 mm along x. The two doors and the window placed below sit in it.
            var wall = Wall(document, 0, 0, 6000, 0);
            // Level 2, at the wall's top: its plan doesn't show the wall.
            var floorPlan = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.FloorPlan);
            ViewPlan.Create(document, floorPlan.Id, Level.Create(document, 3000 / Ft).Id);
            var door = Load(document, Rfa("Door Single", BuiltInCategory.OST_Doors, folder: folder));
            Place(document, door, 1500, 0, wall);
            Place(document, door, 4000, 0, wall);
            Place(document, Load(document, Rfa("Window Sliding", BuiltInCategory.OST_Windows, folder: folder)), 3000, 0, wall);
            foreach (var (name, category) in new[] { ("Door Tag", BuiltInCategory.OST_DoorTags), ("Window Tag", BuiltInCategory.OST_WindowTags), ("Wall Tag", BuiltInCategory.OST_WallTags) })
                Load(document, Rfa(name, category, folder: folder));
            var sectionType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.Section);
            // The section box is large enough to take in the wall and its openings, so the section
            // has content to tag.
            ViewSection.CreateSection(document, sectionType.Id, new BoundingBoxXYZ { Min = new XYZ(-10, -10, -10), Max = new XYZ(30, 20, 20) }).Name = "Section 1";
            transaction.Commit();
        }
        var reader = new RevitTagReader(document);
        var offered = TagRules.Offerable(reader.Views()).ToDictionary(v => v.GlobalId);
        // The sheet reader's views are narrowed to those the tag rules offer and replaced by the
        // tag reader's records.
        var views = new RevitSheetReader(document).Views().Where(v => offered.ContainsKey(v.GlobalId)).Select(v => offered[v.GlobalId]).ToList();
        // Only categories with a tag type loaded are planned, each with its default type.
        var types = TagCategories.From(reader.TagTypes()).Where(c => c.Available).ToDictionary(c => c.Category, c => c.DefaultTypeId!);

        var plan = TagPlanner.Plan(reader.Contents(views), types);
        Assert.True(Apply(document, TagChangeSet.Build(plan)).Success);

        var tagged = new FilteredElementCollector(document).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .GroupBy(t => document.GetElement(t.OwnerViewId)!.Name).ToDictionary(g => g.Key, g => g.Count());
        // Level 2's plan gets no tags because it does not show the wall.
        Assert.Equal(["Level 1", "Section 1"], tagged.Keys.Order());
        // Two doors, one window and one wall in the Level 1 plan.
        Assert.Equal(4, tagged["Level 1"]);
        Assert.Equal(plan.Operations.Count, tagged.Values.Sum());
        // A fresh reader sees the tags just placed, so every planned tag is counted as already
        // there and nothing is planned.
        var again = TagPlanner.Plan(new RevitTagReader(document).Contents(views), types);
        Assert.Empty(again.Operations);
        Assert.Equal(plan.Operations.Count, again.AlreadyTagged);
    }

    [Fact]
    public void BeamDetailDrawsASheetForEachPickedLineWithBarsAndRefusesALineWithout()
    {
        // The add-in's own families, which the install folder's Families holds: the A3 title block, the view title, the rebar tag.
        string families = Directory.CreateDirectory(AddinFamilies).FullName;
        var a3 = FrSheet.Papers.Single(p => p.Size == "A3");
        foreach (var (name, category) in new[] { (a3.Family, BuiltInCategory.OST_TitleBlocks), ("View Title_View Name", BuiltInCategory.OST_GenericAnnotation), ("Tag_Structural Rebar", BuiltInCategory.OST_GenericAnnotation) })
            if (!File.Exists(Path.Combine(families, name + ".rfa"))) File.Move(Rfa(name, category, folder: Folder("addin")), Path.Combine(families, name + ".rfa"), true);
        string folder = Folder("beams");
        var document = new Document();
        var level = Level1(document);
        List<FamilyInstance> beams;
        using (var transaction = new Transaction(document, "model"))
        {
            transaction.Start();
            BarTypes(document, ("DB12", 12.0), ("DB16", 16.0), ("DB20", 20.0), ("RB6", 6.0), ("RB9", 9.0));
            // Grids 1 and 2 run along y at x = 0 and 5000 mm. Grids A and B run along x at y = 0
            // and 6000 mm.
            foreach (var (name, a, b) in new[] { ("1", new XYZ(0, -10, 0), new XYZ(0, 50, 0)), ("2", new XYZ(5000 / 304.8, -10, 0), new XYZ(5000 / 304.8, 50, 0)),
                                                 ("A", new XYZ(-10, 0, 0), new XYZ(30, 0, 0)), ("B", new XYZ(-10, 6000 / 304.8, 0), new XYZ(30, 6000 / 304.8, 0)) })
                Grid.Create(document, Line.CreateBound(a, b)).Name = name;
            var column = Load(document, Rfa("C 300", BuiltInCategory.OST_StructuralColumns, Box(-150, -150, 150, 150), 0, 3000, folder: folder));
            var framing = Load(document, Rfa("B 250x500", BuiltInCategory.OST_StructuralFraming, Box(0, -125, 5000, 125), -500, 0, folder: folder));
            foreach (var (x, y) in new[] { (0.0, 0.0), (5000.0, 0.0), (0.0, 6000.0), (5000.0, 6000.0), (0.0, 12000.0), (5000.0, 12000.0) })
                document.Create.NewFamilyInstance(new XYZ(x / 304.8, y / 304.8, 0), column, level, StructuralType.Column);
            // Three 5000 mm beams at 3000 mm height, at y = 0, 6000 and 12000 mm. No letter grid
            // crosses the third, so its name carries only grids 1-2.
            beams = new[] { 0.0, 6000.0, 12000.0 }.Select(y => document.Create.NewFamilyInstance(
                Line.CreateBound(new XYZ(0, y / 304.8, 3000 / 304.8), new XYZ(5000 / 304.8, y / 304.8, 3000 / 304.8)), framing, level, StructuralType.Beam)).ToList();
            // The Beam Rebar job's own bars in the first two beams; the third has none.
            var settings = BeamRebarSettings.For(BmKind.Single);
            foreach (var read in RevitBeamRebar.Lines(beams.Take(2), false))
            {
                RevitBeamRebar.SetCovers(read, settings.Covers);
                // The line is read again after its covers are set, and bars are planned on this
                // re-read line.
                var measured = RevitBeamRebar.Lines(read.Beams, false).First();
                RevitBeamRebar.Make(measured, BeamRebarPlanner.Plan(measured.Line, settings), settings);
            }
            transaction.Commit();
        }
        // BeamDetailCommand's Create: the picked beams' named lines, those with bars drawn in one transaction.
        var lines = BeamDetailSheets.Named(document, beams);
        // Only lines whose beams carry bars get a sheet, so the third beam is named but not drawn.
        var drawn = lines.Where(l => l.Line.Bars.Count > 0).ToList();
        var writer = new RevitModelWriter(document);
        using (var transaction = new Transaction(document, "Beam Detail: แบบขยายคาน"))
        {
            transaction.Start();
            // BeamDetailSheets.Draw, its colours (WPF's) as plain RGB.
            foreach (var (line, name) in drawn)
                writer.KeepBeamSheetState(writer.BeamSheet(line.Read, line.Bars, name, line.Grids, "B-", 1, a3, _ => (200, 0, 0)),
                    new(line.Read.Beams.Select(b => b.UniqueId).ToList(), line.Read.Title, BeamDetailSheets.Notes(document, line.Bars), null, DateTime.Now));
            transaction.Commit();
        }

        Assert.Equal(["คาน (A/1-2)", "คาน (B/1-2)", "คาน (1-2)"], lines.Select(l => l.Name));
        Assert.Equal(["คาน (A/1-2)", "คาน (B/1-2)"], drawn.Select(l => l.Name));
        // Each sheet: the long elevation, two sections and the 3D view of its line.
        Assert.Equal(new Dictionary<string, (string, int)> { ["B-01"] = ("แบบขยายคาน คาน (A/1-2)", 4), ["B-02"] = ("แบบขยายคาน คาน (B/1-2)", 4) },
            Sheets(document).ToDictionary(s => s.SheetNumber, s => (s.Name, s.GetAllPlacedViews().Count)));
        // The kept state lets a line's sheet be found by name. The undrawn line has none.
        Assert.Equal("B-01", writer.BeamSheetOf("คาน (A/1-2)")?.SheetNumber);
        Assert.Null(writer.BeamSheetOf("คาน (1-2)"));
    }

    [Fact]
    public void TagSettingIsWrittenIntoTheFileAndReadBack()
    {
        var document = new Document();
        // Stored settings are filled with the annotation types the document has, so every kind has
        // an entry before it is changed.
        var settings = TagSettingStorage.Read(document).Fill(RevitQuickAnnotate.Types(document));
        var changed = settings.With(settings.For(AnnotateKind.Door) with { Enabled = false })
            .With(settings.For(AnnotateKind.Room) with { Leader = true, OffsetMm = 350 });

        using (var transaction = new Transaction(document, "OBTALIX: ตั้งค่า Tag เริ่มต้น"))
        {
            transaction.Start();
            TagSettingStorage.Write(document, changed);
            transaction.Commit();
        }

        var back = TagSettingStorage.Read(document).Fill(RevitQuickAnnotate.Types(document));
        Assert.False(back.For(AnnotateKind.Door).Enabled);
        Assert.Equal((true, 350d), (back.For(AnnotateKind.Room).Leader, back.For(AnnotateKind.Room).OffsetMm));
        // An untouched kind reads back the same as before the write.
        Assert.Equal(settings.For(AnnotateKind.Window), back.For(AnnotateKind.Window));
    }
}

/// <summary>
/// The collection shares one website fixture across its tests, so the site may hold feedback from
/// other tests.
/// </summary>
[Collection(WebsiteCollection.Name)]
public class FeedbackJobTests(WebsiteFixture website)
{
    [Fact]
    public async Task FeedbackReachesTheWebsiteAsSentWithItsPicturesAndABlankOneIsNotSent()
    {
        string folder = Folder("feedback");
        var images = new[] { "one.png", "two.png" }.Select(name => Path.Combine(folder, name)).ToList();
        foreach (var image in images) File.WriteAllText(image, "picture " + Path.GetFileName(image));
        // Both small images are kept, so no skip message is returned.
        var (kept, skipped) = FeedbackRules.AddImages([], images, path => new FileInfo(path).Length);
        var draft = new FeedbackDraft(FeedbackKind.Problem, "ปุ่ม Export PDF ค้าง", "me@example.com", kept, false);
        Assert.Null(skipped);
        Assert.Null(FeedbackRules.WhyNot(draft));

        // Signed out: FeedbackCommand's OnlineServices.Token() reads Windows' credential store, which is not here.
        var result = await OnlineServices.Api().FeedbackAsync(null, draft, new FeedbackVersions("1.0.0", "2026", "Linux"), null, CancellationToken.None);

        Assert.True(result.Ok);
        // Chosen by its title, because the shared site may hold other feedback.
        string sent = Assert.Single(website.Site.Feedback, f => f.Contains("ปุ่ม Export PDF ค้าง"));
        Assert.Contains("ปุ่ม Export PDF ค้าง", sent);
        Assert.Contains("me@example.com", sent);
        Assert.Contains("OBTALIX 1.0.0 · Revit 2026 · Linux", sent);
        Assert.Contains("picture one.png", sent);
        Assert.Contains("picture two.png", sent);
        // A body of only whitespace is refused before sending.
        Assert.NotNull(FeedbackRules.WhyNot(draft with { Body = " " }));
    }
}
