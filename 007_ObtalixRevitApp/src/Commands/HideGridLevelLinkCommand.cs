/*
 * Shows or hides the grids and levels of chosen linked files in a project's views. Run needs an
 * open project file with at least one loaded link; it reads the link names and views and opens a
 * window with a callback. Apply, run later through RevitTask, reads the views again and plans the
 * change from the chosen names and the hide choice. It writes all changes in one transaction, then
 * reports what changed and which views were skipped.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.GridLevels;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>Show or hide a linked file's grids and levels per view.</summary>
public sealed class HideGridLevelLinkCommand : CommandBase
{
    protected override string CommandName => "Hide Grid&Level Link";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // One message covers both a missing document and a family file.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่");
            return Result.Failed;
        }

        var names = RevitLinkDatumFilters.LinkNames(document);
        // No links is the common case — wording for it, not Revit's.
        if (names.Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีไฟล์ลิงก์ที่โหลดอยู่ — Insert › Link Revit ก่อน แล้วลองใหม่");
            return Result.Failed;
        }

        var views = Timed("views", () => RevitLinkDatumFilters.Views(document));
        Serilog.Log.Information(
            "Hide Grid&Level Link: {Links} link(s), {Views} view(s)", names.Count, views.Count);
        HideGridLevelLinkDialog.Show(
            names,
            views,
            commandData.Application.MainWindowHandle,
            (chosen, choice) => Apply(document, chosen, choice));
        return Result.Succeeded;
    }

    /// <summary>
    /// Chosen is turned into a set for the planner, so a name picked twice counts once.
    /// </summary>
    private void Apply(Document document, IReadOnlyList<string> chosen, HideChoice choice)
    {
        RevitTask.Current.Run(CommandName, _ =>
        {
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่");
                return;
            }

            // The views are read again from the file rather than taken
            // back from the window.
            var plan = LinkDatumHiding.Plan(
                RevitLinkDatumFilters.Views(document), chosen.ToHashSet(), choice);
            var summary = LinkDatumHiding.Summary(plan);

            // Count the views the apply actually changed.
            var changed = 0;
            // With no changes, no transaction is opened and changed stays 0.
            if (plan.Changes.Count > 0)
            {
                using var transaction = new Transaction(document, "OBTALIX: Hide Grid&Level Link");
                transaction.Start();
                changed = RevitLinkDatumFilters.Apply(document, plan.Changes);
                transaction.Commit();
            }
            Serilog.Log.Information(
                "Hide Grid&Level Link: {Changed} view(s) changed, {Skipped} skipped — {Summary}",
                changed, plan.Skipped.Count, summary);

            // Skipped views win over changes. For example, 2 skipped and 5 changed gives Partial,
            // 0 skipped and 5 changed gives Success, and 0 of each gives Info.
            var kind = plan.Skipped.Count > 0 ? MessageKind.Partial
                : changed > 0 ? MessageKind.Success
                : MessageKind.Info;
            // Details are null when nothing was skipped. Otherwise there is one line per skipped
            // view, naming the view and the template that controls its filters.
            MessageWindow.Show(Host.MainWindow, kind, CommandName, summary,
                details: plan.Skipped.Count == 0 ? null
                    : plan.Skipped
                        .Select(view => $"ข้าม {view.Name} — View Template \"{view.Template}\" คุม Filters")
                        .ToList());
        });
    }
}
