/*
 * Reads project info from the open Revit model and any record already stored in the file, merges
 * the two, and lets the user edit the merged values together with permit data. Blank stored fields
 * are filled from the model, and the user decides each real conflict as one choice for all of
 * them. After the form closes, the permit data (only if it changed) and a change set built from a
 * newly derived record are applied inside one transaction group. Once the group is assimilated,
 * the record is saved to the library and handed to the permit library.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

public sealed class ProjectInfoCommand : CommandBase
{
    protected override string CommandName => "ข้อมูลโครงการ";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null)
        {
            Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var hwnd = commandData.Application.MainWindowHandle;
        var reader = new RevitModelReader(document);

        ProjectInfoValues modelValues = Timed("project info", reader.ReadProjectInfoFromModel);
        ProjectInfoRecord? stored = Timed("stored record", reader.ReadStoredProjectInfo);

        // A stored record that is not readable stops the command before any merging, so nothing is
        // read from or written over it.
        if (stored is { IsReadable: false })
        {
            Tell($"ข้อมูลโครงการในไฟล์นี้ถูกบันทึกด้วย OBTALIX รุ่นใหม่กว่า ({stored.SchemaVersion})\n\n" +
                 "อัปเดต add-in เป็นรุ่นล่าสุดก่อน แล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // With no stored record, the library side starts empty, so every model value that is
        // filled in comes back as OnlyInModel and gets copied into the merge.
        ProjectInfoValues libraryValues = stored?.Values ?? ProjectInfoValues.Empty;
        IReadOnlyList<FieldComparison> diff = ProjectInfoSync.Compare(libraryValues, modelValues);

        // Model → Library for every field the library leaves blank.
        var values = libraryValues;
        // Only OnlyInModel fields are copied here; Conflict fields keep the library value unless
        // the user picks the model side below.
        foreach (var c in diff.Where(c => c.Status == FieldSyncStatus.OnlyInModel))
        {
            values = values.With(c.Field, c.ModelValue);
        }

        // Genuine disagreements are the user's call; the library wins if they accept it.
        if (ProjectInfoSync.HasConflicts(diff))
        {
            var conflicts = diff.Where(c => c.Status == FieldSyncStatus.Conflict).ToList();
            Log.Information("Project info has {Count} conflicting field(s)", conflicts.Count);

            ConflictChoice choice = ProjectInfoDialog.AskWhichSide(conflicts, hwnd);
            if (choice == ConflictChoice.UseModel)
            {
                foreach (var c in conflicts)
                {
                    values = values.With(c.Field, c.ModelValue);
                }
            }
            else if (choice != ConflictChoice.UseStored)
            {
                Log.Information("User cancelled at the mismatch prompt");
                return Result.Cancelled;
            }
        }

        // A null read becomes PermitData.Empty, so the JSON comparison after the form always has
        // something to compare against.
        PermitData savedPermit = Timed("permit data",
            () => PermitStorage.Read(document)) ?? PermitData.Empty;

        ProjectData? final = ProjectDataDialog.Edit(
            new ProjectData(values, savedPermit), new FilePeopleLibrary(FilePeopleLibrary.DefaultDirectory), hwnd);
        if (final is null)
        {
            Log.Information("User cancelled the project info form");
            return Result.Cancelled;
        }

        ProjectInfoValues edited = final.Values;

        // The permit transaction and the change set's transactions run inside this group, and
        // Assimilate merges them into one undo step.
        using var group = new TransactionGroup(document, "OBTALIX: ข้อมูลโครงการ");
        group.Start();

        // Document data first — only when this window actually edited it.
        if (final.Permit.ToJson() != savedPermit.ToJson())
        {
            using var docTx = new Transaction(document, "OBTALIX: ข้อมูลเอกสาร");
            docTx.Start();
            PermitStorage.Write(document, final.Permit);
            docTx.Commit();
        }

        // The new record is derived from the stored one, which may be null, using a fresh Guid and
        // the current time; its ProjectIdentity is used in the log and permit library calls below.
        ProjectInfoRecord record = ProjectInfoRecord.Next(
            stored, edited, Guid.NewGuid(), DateTimeOffset.Now);

        // The change set is built against the values read from the model before editing, not the
        // edited ones.
        ChangeSet set = ProjectInfoSync.BuildSaveChangeSet(reader.ProjectInfoGlobalId, record, modelValues);
        ChangeSetResult result = ApplyChangeSet(document, set);

        group.Assimilate();
        // The library is written only after the group's transactions have been assimilated into
        // the model.
        SaveToLibrary(record);

        // A non-null result from Keep is only logged, and a null one is ignored.
        var kept = PermitLibraryKeeper.Keep(edited, final.Permit, record.ProjectIdentity, hwnd);
        if (kept is not null)
        {
            Log.Information("Permit library: {Said}", kept);
        }

        Log.Information("Project info saved for project {Identity}", record.ProjectIdentity);
        ShowResult("บันทึกข้อมูลโครงการแล้ว", result);
        return Result.Succeeded;
    }
}
