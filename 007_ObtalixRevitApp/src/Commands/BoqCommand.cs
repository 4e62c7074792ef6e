/*
 * Opens a bill-of-quantities window for a saved, local Revit model, keyed by the model's file path
 * so that a second call raises the existing window. Run checks the active document, then Show
 * reuses the latest scan or scans anew. Show then opens the estimate store beside the model and
 * the library store, and passes both, with a host from Host, to BoqWindow. The Open map entry and
 * both stores share the window's lifetime: its Closed handler removes the entry and disposes the
 * stores. Each host callback queues work through RevitTask and checks the document before reading
 * it.
 */
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.ProjectInfo;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using Window = System.Windows.Window;

namespace Obtalix.Revit.App.Commands;

/// <summary>Open the project's bill of quantities. The editor talks back to Revit: refresh re-reads
/// the model, quick select selects elements by ID, and the readiness check runs on the model. Each
/// project opens once — re-invoking brings its window forward instead of reading the model a second time.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class BoqCommand : CommandBase
{
    /// <summary>
    /// Paths that differ only in letter case map to one window; an entry exists from a successful
    /// BoqWindow.Show until that window closes.
    /// </summary>
    private static readonly Dictionary<string, Window> Open = new(StringComparer.OrdinalIgnoreCase);

    protected override string CommandName => "BOQ";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
        Document? document = uiDoc?.Document;
        if (uiDoc is null || document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        // An unsaved model has an empty PathName, so there is no path to key the window on or to
        // place the estimate file beside.
        if (string.IsNullOrEmpty(document.PathName) || document.IsModelInCloud)
        {
            Tell("บันทึกไฟล์โมเดลลงเครื่องก่อน — ใบประมาณราคาเก็บไว้ข้างไฟล์ .rvt (ชื่อเดียวกัน นามสกุล .obtalix.db)", MessageKind.Failed);
            return Result.Cancelled;
        }

        Show(document, commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }

    /// <summary>Open (or raise) the project's BOQ.</summary>
    internal static void Show(Document document, nint owner)
    {
        string modelPath = document.PathName;
        if (Open.TryGetValue(modelPath, out Window? raised))
        {
            if (raised.WindowState == System.Windows.WindowState.Minimized)
                raised.WindowState = System.Windows.WindowState.Normal;
            raised.Activate();
            return;
        }

        string modelName = Path.GetFileNameWithoutExtension(modelPath);
        // When Latest returns null, a fresh scan reads the model now.
        ScanResult scan = ScanModelCommand.Latest(document) ?? ScanModelCommand.Scan(document, modelName);
        EstimateStore estimate = EstimateStore.Open(EstimateStore.PathFor(modelPath), RevitScanReader.ProjectId(document), DateTimeOffset.Now);
        LibraryStore library;
        // Each failure after the estimate store opens disposes whatever is already open before
        // rethrowing, so no store stays open without a window to close it.
        try
        {
            library = LibraryStore.Open(EstimateLibrary.Path, DateTimeOffset.Now);
        }
        catch
        {
            estimate.Dispose();
            throw;
        }

        BoqHost host = Host(document, library);

        Window window;
        try
        {
            window = BoqWindow.Show(estimate, library, host, scan, owner);
        }
        catch
        {
            estimate.Dispose();
            library.Dispose();
            throw;
        }

        // The window is registered only after it exists, so a failed open leaves no stale entry
        // and the next call tries again.
        Open[modelPath] = window;
        // Closing the window is the only place the two stores are released and the path is freed
        // for a new open.
        window.Closed += (_, _) =>
        {
            Open.Remove(modelPath);
            estimate.Dispose();
            library.Dispose();
            Log.Information("BOQ window closed for {Model}", modelName);
        };
        Log.Information("BOQ opened on {Model} from scan {Number}, estimate {Path}", modelName, scan.Scan.Number, estimate.Path);
    }

    /// <summary>The BOQ window's host: the project's values in their places, and the calls back
    /// into Revit.</summary>
    internal static BoqHost Host(Document document, LibraryStore library)
    {
        string modelPath = document.PathName;
        ProjectInfoValues info = PermitDocsCommand.ProjectValues(new RevitModelReader(document));
        string project = info.Get(ProjectInfoField.ProjectName).Trim();
        string owner1 = info.Get(ProjectInfoField.ClientName).Trim();
        string file = Path.GetFileNameWithoutExtension(modelPath);
        // A blank project name falls back to the file name, so Tower.rvt with no name shows as
        // Tower; multi-line site addresses are joined into one line with blank lines dropped.
        return new(project.Length > 0 ? project : file,
            info.Get(ProjectInfoField.ProjectCode).Trim(),
            file,
            done => RevitTask.Current.Run("BOQ", _ => done(document.IsValidObject ? ScanModelCommand.Scan(document, file) : null)),
            (ids, done) => RevitTask.Current.Run("BOQ", app =>
            {
                // This runs later through RevitTask, so the active document is read at that
                // moment, not when the host was built.
                UIDocument? active = app.ActiveUIDocument;
                // Elements are selected only while this model is the active one; otherwise the
                // callback reports 0.
                done(active is not null && active.Document.Equals(document) ? RevitScanReader.Select(active, ids) : 0);
            }),
            () => RevitTask.Current.Run("BOQ", app =>
            {
                if (document.IsValidObject) ReadinessCommand.Open(document, app.MainWindowHandle);
            }),
            owner1,
            string.Join(" ", info.Get(ProjectInfoField.SiteAddress)
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
            Path.GetDirectoryName(modelPath) ?? string.Empty,
            info.Get(ProjectInfoField.OrganizationName).Trim(),
            done => RevitTask.Current.Run("BOQ", _ => done(document.IsValidObject
                ? ReadinessCheck.Run(RevitReadinessReader.Read(document), library.UniFormats(), library.UniFormatWbs())
                : null)));
    }
}
