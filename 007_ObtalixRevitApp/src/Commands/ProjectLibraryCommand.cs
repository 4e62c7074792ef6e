/*
 * Lists the projects held in the library and acts on the one the user picks with the chosen
 * action. Using a project in this file stamps a copy adopted from the library record into the open
 * model through a change set, after confirming if the file already belongs to a different project.
 * Editing saves a new revision of the record to the library under its existing identity. Deleting
 * removes only the library entry after a confirmation prompt and reports any failure. Only the
 * use-in-file action needs an open document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.ProjectInfo;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

public sealed class ProjectLibraryCommand : CommandBase
{
    protected override string CommandName => "คลังโครงการ";

    /// <summary>Lists the library's projects; the one picked is used in this file, edited or deleted.</summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        var owner = commandData.Application.MainWindowHandle;
        var projects = Timed("library", Library.List);
        LibraryChoice choice = ProjectLibraryDialog.PickProject(projects, Library.Directory, owner);
        // The picked project is matched by identity, and if no listed project has the returned
        // identity, the command cancels before looking at the action.
        var chosen = projects.FirstOrDefault(p => p.ProjectIdentity == choice.Identity);
        if (chosen is null) return Result.Cancelled;

        switch (choice.Action)
        {
            case LibraryAction.UseInThisFile:
                // The active document is checked only for this action, since Edit and Delete work
                // on the library alone.
                var document = commandData.Application.ActiveUIDocument?.Document;
                if (document is null)
                {
                    Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info);
                    return Result.Cancelled;
                }
                return UseInThisFile(document, chosen);
            case LibraryAction.Edit:
                EditInLibrary(chosen, owner);
                return Result.Succeeded;
            case LibraryAction.Delete:
                DeleteFromLibrary(chosen);
                return Result.Succeeded;
            default:
                return Result.Cancelled;
        }
    }

    private Result UseInThisFile(Document document, ProjectInfoRecord chosen)
    {
        var reader = new RevitModelReader(document);
        // When the file has no stored record, there is nothing to reassign from, so no
        // confirmation is asked for.
        ProjectInfoRecord? existing = reader.ReadStoredProjectInfo();

        // Moving the file to another project's identity changes which project it belongs
        // to — ask, never just do it.
        if (existing is not null && existing.ProjectIdentity != chosen.ProjectIdentity &&
            !ConfirmReassignment(existing))
        {
            Log.Information("User declined to move the file to another project");
            return Result.Cancelled;
        }

        // A fresh "from now" stamp.
        ProjectInfoRecord adopted = ProjectInfoRecord.AdoptedFrom(chosen, DateTimeOffset.Now);

        // The adopted record is compared against the values currently in the model, and the
        // resulting change set is applied in the file's own transaction.
        ChangeSet set = ProjectInfoSync.BuildSaveChangeSet(
            reader.ProjectInfoGlobalId, adopted, reader.ReadProjectInfoFromModel());
        ChangeSetResult result = ApplyChangeSet(document, set);

        Log.Information("File now belongs to project {Identity}", adopted.ProjectIdentity);
        ShowResult($"ใช้โครงการ \"{adopted.Values.ProjectName}\" กับไฟล์นี้แล้ว", result);
        return Result.Succeeded;
    }

    private static void EditInLibrary(ProjectInfoRecord chosen, nint owner)
    {
        // A null result from the dialog means the edit was cancelled, so the library is left
        // untouched.
        ProjectInfoValues? values = ProjectInfoDialog.Edit(chosen.Values, owner);
        if (values is null)
        {
            return;
        }

        // The chosen record's own ProjectIdentity is passed where the project info command passes
        // a fresh Guid.
        ProjectInfoRecord next = ProjectInfoRecord.Next(
            chosen, values, chosen.ProjectIdentity, DateTimeOffset.Now);

        SaveToLibrary(next);
        Log.Information("Edited project {Identity} in the library", chosen.ProjectIdentity);
    }

    private static void DeleteFromLibrary(ProjectInfoRecord chosen)
    {
        // The confirmation names the project by its name, or by its code when the name is blank or
        // whitespace.
        var name = string.IsNullOrWhiteSpace(chosen.Values.ProjectName)
            ? chosen.Values.ProjectCode
            : chosen.Values.ProjectName;

        // Files carrying this identity keep their own stamp. Say so rather than pretending
        // the file is deleted too.
        if (!MessageWindow.Ask(
                Host.MainWindow,
                "คลังโครงการ",
                $"ลบโครงการ \"{name}\" ออกจากคลัง",
                "ไฟล์ .rvt ที่ใช้โครงการนี้อยู่จะไม่ถูกแตะต้อง — ลบเฉพาะรายการในคลังของเครื่องนี้\n\n" +
                "การลบนี้ย้อนกลับด้วย Ctrl+Z ไม่ได้",
                "ลบออกจากคลัง",
                "ไม่ลบ"))
        {
            return;
        }

        // A delete failure is logged and shown to the user along with the library directory, and
        // the command still returns Succeeded.
        try
        {
            Library.Delete(chosen.ProjectIdentity);
            Log.Information("Deleted project {Identity} from the library", chosen.ProjectIdentity);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not delete the project from the library");
            Say("คลังโครงการ", MessageKind.Failed, $"ลบโครงการไม่สำเร็จ\n\nสาเหตุ: {ex.Message}\nคลังอยู่ที่ {Library.Directory}");
        }
    }

    /// <summary>
    /// A false result from this prompt makes UseInThisFile log the refusal and return Cancelled
    /// without changing the model.
    /// </summary>
    private static bool ConfirmReassignment(ProjectInfoRecord stored)
        => MessageWindow.Ask(
            Host.MainWindow,
            "คลังโครงการ",
            "ไฟล์นี้เป็นของอีกโครงการอยู่แล้ว",
            $"ตอนนี้ไฟล์นี้ผูกกับโครงการ \"{stored.Values.ProjectName}\"\n\n" +
            "ถ้าใช้โครงการที่เลือก ไฟล์นี้จะย้ายไปเป็นของโครงการนั้นแทน",
            "ย้ายไปโครงการที่เลือก",
            "ไม่ย้าย");
}
