using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Cleanup;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// ล้างข้อมูลที่ใช้แล้วทิ้ง — the designer's general cleanup.
///
/// Three kinds of thing go, and the designer always decides:
///
///   Wasted views — anything not put on a sheet.
///   Wasted templates — any template no wasted view was using.
///   Unused uploads — filters, materials, styles: whatever nothing uses.
///
/// ย้อนกลับได้ทั้งชุด: every removal runs inside one Revit transaction group, which is
/// rolled back as a whole if the cleanup reports damage.
/// </summary>
public sealed class CleanupCommand : CommandBase
{
    protected override string CommandName => "ล้างข้อมูล";

    protected override Result Run(ExternalCommandData commandData)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        // Family documents have no sheets or project views to clean up.
        if (uiDocument is null || document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        // Templates are excluded so the count matches the sheets that can actually place views.
        var sheets = new FilteredElementCollector(document)
            .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Count(sheet => !sheet.IsTemplate);
        // Views are judged by whether a sheet places them; with no sheets every view would look
        // wasted, so the command stops instead.
        if (sheets == 0)
        {
            Tell(
                "ไฟล์นี้ยังไม่มี Sheet\n\n" +
                "คำสั่งนี้เก็บวิวตามชีต — เมื่อไม่มีชีตเป็นฐาน จึงไม่เสนอให้ลบอะไร",
                MessageKind.Info);
            return Result.Failed;
        }

        CleanupDialog.Show(
            sheets,
            commandData.Application.MainWindowHandle,
            (kept, progress, done) => Analyze(document, kept, progress, done),
            (plan, progress, done) => Estimate(document, plan, progress, done),
            (plan, kept, finished) => Clean(document, plan, kept, finished));
        return Result.Succeeded;
    }

    /// <summary>Look at every view — and every other upload — without changing anything.</summary>
    private void Analyze(
        Document document,
        IReadOnlySet<string> kept,
        CleanupProgress progress,
        System.Action<CleanupModel?> done)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            CleanupModel? model = null;
            try
            {
                if (!Still(document)) return;
                model = Timed("analysis", () => RevitCleanupReader.Read(
                    document, OpenViews(application.ActiveUIDocument), kept, progress, true));
                Log.Information(
                    "Cleanup analysed: {Sheets} sheet(s), {Views} view(s), {Templates} template(s), {Filters} filter(s), {Purge} purge row(s)",
                    model.Sheets, model.Views.Count, model.Templates.Count, model.Filters.Count, model.Purge.Count);
            }
            catch (System.OperationCanceledException)
            {
                Log.Information("Cleanup analysis cancelled");
            }
            finally
            {
                // done always runs, with null after a cancellation or a closed file, so the dialog
                // is never left waiting.
                done(model);
            }
        });
    }

    /// <summary>Measure the .rvt cost of removing the approved rows.</summary>
    private void Estimate(
        Document document,
        CleanupPlan plan,
        CleanupProgress progress,
        System.Action<CleanupSize?, string> done)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            // This note is what the dialog shows if Estimate throws; the finally still reports it
            // before the exception propagates.
            var (size, note) = ((CleanupSize?)null, "ประเมินไม่ได้");
            try
            {
                (size, note) = document.IsValidObject
                    ? Timed("size estimate", () => RevitCleanup.Estimate(
                        application.Application, document, plan, progress))
                    : ((CleanupSize?)null, "ประเมินไม่ได้ — ไฟล์ถูกปิดไปแล้ว");
                Log.Information("Cleanup estimate: {Before} → {After} ({Note})", size?.Before, size?.After, note);
            }
            finally
            {
                // Called on every path, including exceptions, so the dialog is never left waiting
                // for an estimate.
                done(size, note);
            }
        });
    }

    /// <summary>Apply the approved plan, replanned against the file as it is now.</summary>
    private void Clean(
        Document document,
        CleanupPlan approved,
        IReadOnlySet<string> kept,
        System.Action finished)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            // finished runs even when CleanNow throws or returns early, so the dialog can always
            // release its own state.
            try { CleanNow(application, document, approved, kept); }
            finally { finished(); }
        });
    }

    private void CleanNow(
        Autodesk.Revit.UI.UIApplication application,
        Document document,
        CleanupPlan approved,
        IReadOnlySet<string> kept)
    {
        if (!Still(document)) return;

        CleanupPlan plan;
        CleanupRun run;
        CleanupOutcome outcome;
        // The window is opened with canCancel, and its token is threaded through the progress
        // object so both the re-read and the apply can throw OperationCanceledException.
        using (var modal = ProgressWindow.Show(CommandName, application.MainWindowHandle))
        {
            var progress = new CleanupProgress(modal, modal.CancellationToken);
            try
            {
                // The plan is rebuilt from the file as it is now rather than trusted from the
                // dialog, because the model may have changed since analysis; Reconcile then keeps
                // only approved rows that still apply and lists the rest as skipped.
                plan = CleanupPlanner.Plan(RevitCleanupReader.Read(
                    document, OpenViews(application.ActiveUIDocument), kept, progress.Slice(0, 15), false), kept);
                run = CleanupApproval.Reconcile(approved, plan);

                // **Every removal of this run, one undo.** If the cleanup reports damage,
                // the group rolls the document back as a whole.
                using var group = new Autodesk.Revit.DB.TransactionGroup(document, CommandName);
                group.Start();
                // Progress is split so that re-reading takes the first 15 and applying takes 15 to
                // 100 of the bar.
                outcome = RevitCleanup.Apply(document, run, plan.Keep.Select(item => item.Id), progress.Slice(15, 100));
                // Assimilate merges this run's transactions into one undo step; RollBack discards
                // them all, so a failed cleanup leaves the file as it was before the group
                // started.
                if (outcome.RolledBack is null) group.Assimilate();
                else group.RollBack();
            }
            catch (System.OperationCanceledException)
            {
                Log.Information("Cleanup cancelled");
                Tell("ยกเลิกแล้ว — ย้อนคืนทั้งหมด ไม่มีอะไรถูกลบ", MessageKind.Info);
                return;
            }
        }

        Log.Information(
            "Cleanup: deleted {Deleted}, along with {Along}, purged {Purged}, skipped {Skipped}, failed {Failed}, rolled back {Back}",
            outcome.Deleted.Count, outcome.AlongWith, outcome.Purged.Count,
            run.Skipped.Count, outcome.Failed.Count, outcome.RolledBack);

        var issues = outcome.Failed.Select(failed => $"{failed.Item1.Name}: {failed.Item2}").ToList();
        if (outcome.RolledBack is not null)
        {
            // Everything is back.
            MessageWindow.Show(Host.MainWindow, MessageKind.Failed, CommandName,
                outcome.RolledBack, failures: issues);
            return;
        }

        MessageWindow.Show(
            Host.MainWindow,
            issues.Count == 0 ? MessageKind.Success : MessageKind.Partial,
            CommandName,
            CleanupReport.Headline(outcome.Deleted, outcome.AlongWith, outcome.Purged.Count, plan.Sheets),
            details: CleanupReport.Details(run, outcome.Purged.Select(item => item.Id).ToList()),
            failures: issues);
    }

    /// <summary>Stop if the document this window is about has been closed.</summary>
    private bool Still(Document document)
    {
        // The dialog outlives this call, so every callback rechecks that the document has not been
        // closed meanwhile.
        if (document.IsValidObject) return true;
        Tell("ไฟล์ที่เปิดหน้าต่างนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
        return false;
    }

    /// <summary>The views open in editor tabs, right now — so none of them is taken.</summary>
    private static System.Collections.Generic.IReadOnlyCollection<ElementId> OpenViews(UIDocument? uiDocument) =>
        uiDocument?.GetOpenUIViews().Select(view => view.ViewId).ToList() ?? new System.Collections.Generic.List<ElementId>();
}
