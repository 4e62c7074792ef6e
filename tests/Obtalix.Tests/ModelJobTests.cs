/*
 * Runs three model jobs on a Revit Document from StandInModel: creating grids and levels,
 * renumbering sheets, and saving project information. Each test reads the model through the
 * adapter classes, plans in Obtalix.Core, and applies the change set through Apply from
 * StandInModel or the adapter's own Apply. It then reads the model again to check what landed.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Changes;
using Obtalix.Core.GridLevels;
using Obtalix.Core.Sheets;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.Revisions;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

public class ModelJobTests
{
    [Fact]
    public void GridLevelCreatesListedGridsAndLevelsThenReportsNothingLeft()
    {
        var document = new Document();
        // The first two lists give grids 1 and 2 at 0 and 6000 mm and grids A and B at 0 and 4000
        // mm. The third gives two levels at 0 and 3000 mm, six elements in all, which matches the
        // Applied count below.
        var input = new GridLevelInput(
            [new AxisLine("1", 0), new AxisLine("2", 6000)],
            [new AxisLine("A", 0), new AxisLine("B", 4000)],
            [new AxisLine("ชั้น 1", 0), new AxisLine("ชั้น 2", 3000)]);
        var reader = new RevitGridLevelReader(document);

        // The plan is made against the grids and levels the document already holds, read through
        // the same reader used for the checks afterwards.
        var plan = GridLevelPlanner.Plan(input, reader.Grids(), reader.Levels());
        ChangeSetResult result = Apply(document, GridLevelChangeSet.Build(plan));

        Assert.Equal(6, result.Applied);
        Assert.Empty(result.Failures);
        var grid2 = Assert.Single(reader.Grids(), g => g.Name == "2");
        Assert.Equal(6000, grid2.Start.X, 1);
        // Grid 2's lower end is at -2000, that is 2000 mm below axis A at 0, so the built grids
        // run past the outermost crossing axis.
        Assert.Equal(-2000, Math.Min(grid2.Start.Y, grid2.End.Y), 1);
        Assert.Equal(3000, Assert.Single(reader.Levels(), l => l.Name == "ชั้น 2").ElevationMm, 1);
        // A second plan over the result has nothing to apply, so running the job again adds no
        // duplicates.
        Assert.False(GridLevelPlanner.Plan(input, reader.Grids(), reader.Levels()).CanApply);
    }

    [Fact]
    public void AutoNumberingRenumbersPickedSheetsPassingOverTakenNumbers()
    {
        var document = new Document();
        using (var transaction = new Transaction(document, "Sheets"))
        {
            transaction.Start();
            foreach (var (number, name) in new[] { ("X1", "Plan"), ("X2", "Section"), ("A-02", "Site") })
            {
                var sheet = ViewSheet.Create(document, ElementId.InvalidElementId);
                sheet.SheetNumber = number;
                sheet.Name = name;
            }
            transaction.Commit();
        }
        var sheets = RevitSheetNumbering.Read(document);
        // Only the sheets numbered X1 and X2 are picked; A-02 stays as a number already taken by
        // another sheet.
        var picked = sheets.Where(s => s.Number.StartsWith('X')).Select(s => s.Id).ToList();

        // Numbering starts at "A-" with "01". Plan gets A-01; A-02 is held by Site, so Section
        // passes over it to A-03, and nearby reports the passed-over A-02.
        var (plan, nearby, problem) = SheetNumbering.Run(sheets, picked, "A-", "01", "");
        var made = RevitSheetNumbering.Apply(document, plan!, new Dictionary<string, string>(), []);

        Assert.Null(problem);
        Assert.Equal(["A-02"], nearby);
        // The Made record must equal (2, 0, null); the 2 matches the two picked sheets.
        Assert.Equal(new RevitSheetNumbering.Made(2, 0, null), made);
        var numbers = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .ToDictionary(s => s.Name, s => s.SheetNumber);
        Assert.Equal(new Dictionary<string, string> { ["Plan"] = "A-01", ["Section"] = "A-03", ["Site"] = "A-02" }, numbers);
    }

    [Fact]
    public void ProjectInfoSaveStoresTheRecordAndWritesOnlyChangedFieldsTrimmed()
    {
        var document = new Document();
        using (var transaction = new Transaction(document, "typed"))
        {
            transaction.Start();
            // The model already holds P-01 as the project number, so the edited code "P-01 "
            // differs only by its trailing space.
            document.ProjectInformation.Number = "P-01";
            transaction.Commit();
        }
        var reader = new RevitModelReader(document);
        var model = reader.ReadProjectInfoFromModel();
        // The name carries spaces at both ends and the code a trailing one; the checks below
        // expect them trimmed in the model.
        var edited = model with { ProjectName = " บ้านพักอาศัย 2 ชั้น ", ClientName = "คุณสมชาย", ProjectCode = "P-01 " };
        // The record is built from whatever was stored before, the edited values, a new identity
        // and the current time.
        var record = ProjectInfoRecord.Next(reader.ReadStoredProjectInfo(), edited, Guid.NewGuid(), DateTimeOffset.Now);

        // The change set is built against the model as read before the edit, so only fields whose
        // trimmed value changed are written.
        ChangeSetResult result = Apply(document, ProjectInfoSync.BuildSaveChangeSet(reader.ProjectInfoGlobalId, record, model));

        Assert.Equal(3, result.Applied); // the record, the name and the client; the code differs only by a space
        var after = reader.ReadProjectInfoFromModel();
        Assert.Equal(("บ้านพักอาศัย 2 ชั้น", "คุณสมชาย", "P-01"), (after.ProjectName, after.ClientName, after.ProjectCode));
        var stored = ProjectInfoStorage.Read(document)!;
        Assert.Equal(record.ProjectIdentity, stored.ProjectIdentity);
        // After the save, every field compared between the stored values and the model is InSync.
        Assert.All(ProjectInfoSync.Compare(stored.Values, after), c => Assert.Equal(FieldSyncStatus.InSync, c.Status));
    }
}
