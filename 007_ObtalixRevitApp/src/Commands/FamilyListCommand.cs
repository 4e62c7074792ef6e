using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.Families;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Family List — every type placed in this model in one table, grouped by category: the
/// columns chosen are kept between sessions, type names and text values are edited in the
/// table and saved together as one change.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class FamilyListCommand : CommandBase
{
    protected override string CommandName => "Family List";

    /// <summary>One table per file — asking again brings it forward rather than reading twice.</summary>
    private static readonly Dictionary<string, Window> Windows = new(StringComparer.OrdinalIgnoreCase);

    protected override Result Run(ExternalCommandData commandData)
    {
        Document? document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        string file = document.PathName.Length > 0 ? document.PathName : document.Title;
        if (Windows.TryGetValue(file, out Window? open))
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return Result.Succeeded;
        }

        IReadOnlyList<FamilyTypeRow> rows = FamilyList.Rows(Timed("types", new RevitFamilyReader(document).Types));
        if (rows.Count == 0)
        {
            Tell("โมเดลนี้ยังไม่มี type ที่วางอยู่", MessageKind.Info);
            return Result.Cancelled;
        }
        Log.Information("Family List: {Types} type(s) placed in {Categories} categories",
            rows.Count, rows.Select(r => r.Category).Distinct().Count());

        Window window = FamilyListWindow.Show(rows, FamilyListColumns.Load(), commandData.Application.MainWindowHandle,
            FamilyListColumns.Save, (edits, done) => Save(document, edits, done));
        Windows[file] = window;
        window.Closed += (_, _) => Windows.Remove(file);
        return Result.Succeeded;
    }

    /// <summary>
    /// Saves the table's edits as one change set, planned against the model as it is now; hands
    /// back the rows read again when saved, or null when nothing was written.
    /// </summary>
    private void Save(Document document, IReadOnlyList<FamilyEdit> edits, Action<IReadOnlyList<FamilyTypeRow>?> done) =>
        RevitTask.Current.Run(CommandName, application =>
        {
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดตารางนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
                done(null);
                return;
            }
            FamilyEditPlan plan = FamilyEditPlanner.Plan(new RevitFamilyReader(document).Types(), edits);
            if (plan.Errors.Count > 0)
            {
                MessageWindow.Show(Host.MainWindow, MessageKind.Info, CommandName, "ยังบันทึกไม่ได้", null, plan.Errors);
                done(null);
                return;
            }
            if (plan.ChangeSet is null)
            {
                Tell("ไม่มีอะไรเปลี่ยน");
                done(null);
                return;
            }
            ChangeSetResult result = ApplyChangeSetWithProgress(application, document, plan.ChangeSet);
            Log.Information("Family List: {Values} value(s), {Renames} rename(s), {Failed} failed",
                plan.Values, plan.Renames, result.Failures.Count);
            MessageWindow.Show(Host.MainWindow, KindOf(result), CommandName, FamilyEditReport.Headline(plan, result),
                null, ChangeSetReport.FailureLines(result));
            done(FamilyList.Rows(new RevitFamilyReader(document).Types()));
        });
}
