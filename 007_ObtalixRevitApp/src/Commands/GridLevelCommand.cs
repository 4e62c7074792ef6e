/*
 * Takes a table of grids and levels from a dialog and creates or moves the project's grids and
 * levels to match it. Run checks for an open project file, reads its grids and levels, and opens
 * the window with a callback; it returns before anything changes. The callback, Create, runs the
 * work later through RevitTask. It reads the file again, plans the table against it, and stops on
 * stale rows or when nothing is pending. Otherwise it applies the change set and reports the
 * outcome.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.GridLevels;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>Create or move the project's grids and levels from a table.</summary>
public sealed class GridLevelCommand : CommandBase
{
    protected override string CommandName => "Grid & Level";

    /// <summary>
    /// Succeeded means only that the window opened. Whether anything was applied is decided later
    /// in Create and reported there in its own message.
    /// </summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null)
        {
            Tell("เปิดโมเดลก่อนแล้วลองใหม่");
            return Result.Failed;
        }

        // Project only — a family has grids and levels of its own sort.
        if (document.IsFamilyDocument)
        {
            Tell("คำสั่งนี้ใช้กับไฟล์โมเดล ไม่ใช่ไฟล์แฟมิลี่");
            return Result.Failed;
        }

        var reader = new RevitGridLevelReader(document);
        var grids = Timed("grids", reader.Grids);
        var levels = Timed("levels", reader.Levels);

        Serilog.Log.Information(
            "Grid & Level form opened with {Grids} grid(s) and {Levels} level(s) in the file",
            grids.Count, levels.Count);
        GridLevelDialog.Show(
            grids,
            levels,
            commandData.Application.MainWindowHandle,
            input => Create(document, input));
        return Result.Succeeded;
    }

    /// <summary>
    /// Called once per submit from the dialog, with the table as the user left it. The body is
    /// queued through RevitTask.Current.Run, whose application argument is what
    /// ApplyChangeSetWithProgress needs.
    /// </summary>
    private void Create(Document document, GridLevelInput input)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            // The window can outlive the file it was opened on, so the document is checked before
            // anything reads it.
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่");
                return;
            }

            // Grids and levels are read again here rather than reused from Run, so the planner
            // compares the table with the file as it is now. Any mismatch comes back in
            // plan.Errors.
            var reader = new RevitGridLevelReader(document);
            var plan = GridLevelPlanner.Plan(input, reader.Grids(), reader.Levels());

            // The counts give the shape of the situation without
            // committing a project's grid names to the log.
            Serilog.Log.Information(
                "Grid & Level plan: grids {Create} create, {Move} move, {Skip} skip; levels {LevelCreate} create, {LevelMove} move; errors {Errors}",
                plan.Grids.Count(g => g.Action == GridLevelAction.Create),
                plan.Grids.Count(g => g.Action == GridLevelAction.Move),
                plan.Grids.Count(g => g.Action == GridLevelAction.Skip),
                plan.Levels.Count(l => l.Action == GridLevelAction.Create),
                plan.Levels.Count(l => l.Action == GridLevelAction.Move),
                plan.Errors.Count);

            // Stale rows mean the file changed since the window read it.
            if (plan.Errors.Count > 0)
            {
                MessageWindow.Show(Host.MainWindow, MessageKind.Info, CommandName,
                    "ไฟล์เปลี่ยนไประหว่างที่หน้าจอเปิดอยู่ ตารางนี้จึงใช้ไม่ได้แล้ว — เปิดคำสั่งใหม่",
                    details: plan.Errors);
                return;
            }

            // Built once and shared by the nothing-to-change message and the applied message.
            var details = GridLevelReport.Details(plan);
            // Nothing pending is not an apply.
            if (!plan.CanApply)
            {
                MessageWindow.Show(Host.MainWindow, MessageKind.Info, CommandName,
                    "ไม่มีอะไรเปลี่ยน — กริดและระดับตรงกับตารางแล้ว",
                    details: details);
                return;
            }

            // The message kind comes from the result through KindOf, so a run with failures isn't
            // reported the same way as a clean one.
            var result = ApplyChangeSetWithProgress(
                application, document, GridLevelChangeSet.Build(plan));

            MessageWindow.Show(Host.MainWindow, KindOf(result), CommandName,
                GridLevelReport.Headline(plan, result),
                failures: ChangeSetReport.FailureLines(result),
                details: details);
        });
    }
}
