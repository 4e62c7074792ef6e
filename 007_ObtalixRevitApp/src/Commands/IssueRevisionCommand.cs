using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Export;
using Obtalix.Core.Revisions;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Issues a drafting revision: assigns it to the sheets you pick, then exports exactly those
/// sheets, straight away, and only marks the revision issued once that export really succeeded
/// (a cancelled or failed export leaves it open). Command names in the ribbon CSV map to
/// {class}.Execute — do not rename or mislabel.
/// OWN-EXPORT-003: it says which sheets it will export and exports only those.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class IssueRevisionCommand : CommandBase
{
    protected override string CommandName => "ออกแบบแก้ไข";

    /// <summary>Opens the revision form on this file's revisions and sheets.</summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        Document? document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่");
            return Result.Cancelled;
        }

        RevitRevisionReader reader = new RevitRevisionReader(document);
        RevisionDialog.Show(
            RevisionPicker.Choosable(reader.Revisions()),
            reader.Sheets(),
            RevisionDefaults.Date(DateTime.Today),
            RevisionDefaults.IssuedBy(new RevitModelReader(document).ReadProjectInfoFromModel()),
            commandData.Application.MainWindowHandle,
            (revisionId, draft, selection, markIssued) => Attach(document, revisionId, draft!, selection, markIssued));
        return Result.Succeeded;
    }

    private void Attach(Document document, string? revisionId, RevisionDraft draft, RevisionSheetSelection selection, bool markIssued)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่");
                return;
            }

            IChangeSet changeSet = RevisionChangeSet.Build(revisionId, draft, selection);
            // An empty change set skips the apply, so re-issuing with nothing to attach goes
            // straight to lookup and export.
            if (changeSet.Operations.Count > 0)
            {
                Obtalix.Core.Changes.ChangeSetResult result = ApplyChangeSet(document, changeSet);
                if (!result.Success)
                {
                    ShowFailure("ผูก revision กับชีตไม่ครบ", result);
                    return;
                }
            }

            RevitRevisionReader reader = new RevitRevisionReader(document);
            // With no id the newest revision is taken as the one just created by the change set
            // above.
            RevisionInfo? revision = revisionId is null
                ? reader.Newest()
                : reader.Revisions().FirstOrDefault(r => r.GlobalId == revisionId);
            if (revision is null)
            {
                Tell("หา revision ที่เพิ่งผูกไม่พบ — เปิดคำสั่ง \"ออกแบบแก้ไข\" ใหม่แล้วลองอีกครั้ง");
                return;
            }

            Serilog.Log.Information(
                "Revision {Number} attached to {Sheets} sheet(s)", revision.Number, selection.Chosen.Count);

            OpenExport(document, application, revision, selection, markIssued);
        });
    }

    /// <summary>
    /// Exports the printed revision the user asked for — the chosen sheets only — and only
    /// marks the revision issued when that export completes
    /// (OWN-EXPORT-003: never a half-done output marked issued).
    /// </summary>
    private void OpenExport(
        Document document, UIApplication application, RevisionInfo revision, RevisionSheetSelection selection, bool markIssued)
    {
        RevitExportReader exportReader = new RevitExportReader(document);
        string defaultName = ExportNaming.DefaultBaseName(
            exportReader.ProjectName, exportReader.DocumentTitle, DateTime.Now);
        // Global ids of the chosen sheets are handed to the dialog so it can preselect exactly
        // those and no others.
        HashSet<string> chosen = selection.Chosen.Select(sheet => sheet.GlobalId).ToHashSet();

        ExportDialog.Show(
            new RevitRevisionReader(document).SheetsWithCurrentRevision(),
            exportReader.DwgSetups(),
            defaultName,
            application.MainWindowHandle,
            (request, dwgSetup, folder) => ExportSheetsCommand.Export(
                CommandName, document, request, dwgSetup, folder,
                (_, result) => MarkIssuedIfDone(document, revision, markIssued, result)),
            new RevisionExport(revision.Number, chosen),
            microsoftPdf: RevitPdfPrinter.IsInstalled());
    }

    private static void MarkIssuedIfDone(
        Document document, RevisionInfo revision, bool markIssued, Obtalix.Core.Export.ExportResult result)
    {
        // Left open unless the box was ticked and the export result allows it; the reason is
        // logged either way.
        if (!RevisionIssue.ShouldMarkIssued(markIssued, result))
        {
            Serilog.Log.Information(
                "Revision {Number} left open (ticked {Ticked}, export success {Success})",
                revision.Number, markIssued, result.Success);
            return;
        }

        Obtalix.Core.Changes.ChangeSetResult mark =
            ApplyChangeSet(document, RevisionChangeSet.MarkIssued(revision.GlobalId, revision.Number));
        if (!mark.Success)
        {
            // The export already exists at this point, so the message says it finished and only
            // marking failed.
            ShowFailure(
                "ออกแบบแก้ไข",
                "ส่งออกครบแล้ว แต่ทำเครื่องหมายว่าออก revision " + revision.Number + " ไม่สำเร็จ",
                mark);
            return;
        }

        Serilog.Log.Information("Revision {Number} marked issued", revision.Number);
    }
}
