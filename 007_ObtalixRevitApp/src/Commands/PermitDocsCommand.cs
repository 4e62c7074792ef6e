/*
 * Opens the permit-document form for the active model and saves what the user confirms. Project
 * values come from the model, with blanks filled from the stored project record. Stored permit
 * data goes into the dialog alongside them. On cancel, a project the library lacks is still filed
 * with the data already stored. On confirm, the edited data is written inside a transaction, and
 * then the project is kept in the permit library.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The สสท. permit-document form. It reads the project's values, edits the
/// permit data stored in the model and keeps the project in the permit library.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PermitDocsCommand : CommandBase
{
    protected override string CommandName => "เอกสารราชการ";

    protected override Result Run(ExternalCommandData commandData)
    {
        Document? document = commandData.Application.ActiveUIDocument?.Document;
        // With no open document the command stops with an info message and returns Cancelled.
        if (document is null)
        {
            Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var reader = new RevitModelReader(document);
        ProjectInfoValues project = Timed("project info", () => ProjectValues(reader));
        // A model with no stored permit data starts the form from PermitData.Empty.
        PermitData stored = Timed("permit data", () => PermitStorage.Read(document)) ?? PermitData.Empty;

        string? assets = Path.GetDirectoryName(typeof(PermitDocsCommand).Assembly.Location);
        PermitData? edited = PermitDocsDialog.Edit(
            new PermitDocsContext(
                Data: stored,
                Project: project,
                ProjectCode: project.Get(ProjectInfoField.ProjectCode),
                People: new FilePeopleLibrary(FilePeopleLibrary.DefaultDirectory),
                AddinDirectory: assets,
                DefaultFolder: string.IsNullOrEmpty(document.PathName)
                    ? null : Path.GetDirectoryName(document.PathName),
                Library: PermitLibraryKeeper.Library),
            commandData.Application.MainWindowHandle);

        string code = project.Get(ProjectInfoField.ProjectCode);

        // Cancelled. A project the library does not hold yet is still kept
        // there, with the permit data the model already had.
        if (edited is null)
        {
            // A cancel never overwrites a library entry: it only files a code the library does not
            // hold yet. The identity falls back to Guid.Empty when there is no stored record.
            if (PermitLibraryEntry.CanKeep(code) && PermitLibraryKeeper.Library.Find(code) is null)
                PermitLibraryKeeper.Keep(project, stored,
                    reader.ReadStoredProjectInfo()?.ProjectIdentity ?? Guid.Empty, commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }

        using (var transaction = new Transaction(document, "OBTALIX: เอกสารราชการ"))
        {
            transaction.Start();
            PermitStorage.Write(document, edited);
            transaction.Commit();

            Log.Information("Permit data saved ({Count} values)", edited.Values.Count);
            // Keep runs after Commit, so the model write already stands whatever the library step
            // returns.
            string? kept = PermitLibraryKeeper.Keep(
                project, edited, reader.ReadStoredProjectInfo()?.ProjectIdentity ?? Guid.Empty, commandData.Application.MainWindowHandle);
            // When the code cannot be kept, the message Keep returns is not shown here, because
            // the CanKeep check filters it out.
            if (kept is not null && PermitLibraryEntry.CanKeep(code))
                Tell(kept, MessageKind.Info);
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// The project's values, the STORED record under anything blank.
    /// </summary>
    internal static ProjectInfoValues ProjectValues(RevitModelReader reader)
    {
        ProjectInfoValues model = reader.ReadProjectInfoFromModel();
        ProjectInfoRecord? record = reader.ReadStoredProjectInfo();
        if (record is null || !record.IsReadable)
            return model;

        // A model field that trims to empty takes the record's value; for example, a ProjectCode
        // of "  " is replaced, while any non-blank model value wins.
        foreach (ProjectInfoField field in ProjectInfoFields.All
            .Where(field => model.Get(field).Trim().Length == 0))
            model = model.With(field, record.Values.Get(field));
        return model;
    }
}
