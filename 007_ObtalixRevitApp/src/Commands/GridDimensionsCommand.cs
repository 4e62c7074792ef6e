using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Sheets;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using View = Autodesk.Revit.DB.View;

namespace Obtalix.Revit.App.Commands;

/// <summary>Put dimension strings across the grids of the chosen plan views.</summary>
public sealed class GridDimensionsCommand : CommandBase
{
    protected override string CommandName => "ใส่มิติกริด";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null)
        {
            Tell("เปิดโมเดลก่อนแล้วลองใหม่");
            return Result.Failed;
        }

        // Timed: a silent dialog opening is what it looks like when
        // something hangs.
        var reader = new RevitDimensionReader(document);
        // Only views that pass the dimension rules are offered; keying them by global id lets the
        // window's picks map back to the same view objects later.
        var offered = Timed("plans", () => GridDimensionRules.Offerable(reader.Views())
            .ToDictionary(view => view.GlobalId));
        // The browser tree fixes the order and set shown; views in it that the rules rejected are
        // dropped here.
        var candidates = Timed("browser tree", new RevitSheetReader(document).Views)
            .Where(view => offered.ContainsKey(view.GlobalId))
            .ToList();
        if (candidates.Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีแปลนที่ใส่มิติกริดได้");
            return Result.Failed;
        }

        // Linear dimension types read from the file become the type choices in the window.
        var types = DimensionTypeChoice.Options(Timed("dimension types", reader.LinearTypes));

        // Remembered, for pre-checking — never restored when it isn't
        // offered: the window opens already chosen, and a pick the
        // window didn't make is a lie about what will run.
        var view = commandData.Application.ActiveUIDocument?.ActiveView;
        var viewId = view is null ? null : TryGlobalId(document, view);
        // An active view outside the offered set leaves no pre-check, so the window never shows a
        // choice it could not run.
        var currentId = viewId is not null && offered.ContainsKey(viewId)
            ? viewId
            : null;
        var choice = new CurrentViewChoice(currentId, view?.Name ?? "-");

        Serilog.Log.Information(
            "Grid dimension form opened with {Views} plan(s) and {Types} linear type(s)",
            candidates.Count, types.Count);
        GridDimensionDialog.Show(
            candidates,
            types,
            choice,
            commandData.Application.MainWindowHandle,
            (viewIds, typeId, settings) => Dimension(
                document, viewIds.Select(id => offered[id]).ToList(), typeId, settings));
        // Succeeded means the window opened; the dimensioning itself runs later through the
        // callback.
        return Result.Succeeded;
    }

    private void Dimension(
        Document document,
        IReadOnlyList<DimensionView> views,
        string typeId,
        DimensionSettings settings)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            // The window can outlive its file, so the document is checked again before anything is
            // read from it.
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่");
                return;
            }

            // Read first,
            var contents = Timed("read views", () => new RevitDimensionReader(document)
                .Contents(views));
            // then plan, minting new ids for what it creates.
            var plan = GridDimensionBatch.Plan(contents, settings, typeId, KhElementIds.New);
            Serilog.Log.Information(
                "Grid dimension plan: {Created} string(s) ({Walls} wall) in {Views} view(s), {Replaced} replaced, {Curved} curved and {Lone} lone grid(s), {CurvedWalls} curved and {Curtain} curtain wall(s), {Openings} opening(s) skipped",
                plan.Created, plan.WallCreated, plan.ViewsDimensioned, plan.Replaced, plan.CurvedSkipped,
                plan.LoneSkipped, plan.CurvedWallsSkipped, plan.CurtainWallsSkipped, plan.OpeningsSkipped);

            // Plan before transaction.
            var kind = plan.Operations.Count > 0 ? MessageKind.Success : MessageKind.Info;
            // With no operations nothing is applied, so the report gets an empty failure list and
            // an Info headline.
            IReadOnlyList<ChangeFailure> failures = [];
            if (plan.Operations.Count > 0)
            {
                // The change set is applied only when the plan has operations; its failures and
                // kind replace the defaults.
                var result = ApplyChangeSetWithProgress(application, document, plan.ToChangeSet());
                failures = result.Failures;
                kind = KindOf(result);
            }

            MessageWindow.Show(Host.MainWindow, kind, CommandName,
                GridDimensionReport.Headline(plan, failures),
                failures: ChangeSetReport.FailureLines(failures),
                details: GridDimensionReport.Details(plan));
        });
    }

    /// <summary>Revit's own id for a view, or <c>null</c> when it doesn't
    /// resolve to one — the window is opened pre-checked on the view open,
    /// and a view with no id can't carry that pick.</summary>
    private static string? TryGlobalId(Document document, Element element)
    {
        try
        {
            // Any exception while resolving the id counts as no id, so the window simply opens
            // without a pre-check.
            return GlobalIds.Of(document, element);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
