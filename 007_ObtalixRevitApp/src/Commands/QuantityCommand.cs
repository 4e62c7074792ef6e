using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Estimate.Library;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>The quantity window and the snapshots it lets you make.</summary>
/// <remarks>
/// One window per document, reopening focuses the existing one. The owner is Revit's main
/// window handle.
/// </remarks>
public sealed class QuantityCommand : CommandBase
{
    private const string Name = "ปริมาณ";

    /// <summary>
    /// Keyed by file path, or by title for unsaved models, ignoring case so the same path with
    /// different casing maps to one window. Entries leave only when their window closes.
    /// </summary>
    private static readonly Dictionary<string, Window> Windows = new(StringComparer.OrdinalIgnoreCase);

    protected override string CommandName => Name;

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? uidoc = commandData.Application.ActiveUIDocument;
        Document? document = uidoc?.Document;

        // A family has no project model to quantify — refuse in one line rather than throw deeper.
        if (uidoc is null || document is null || document.IsFamilyDocument)
        {
            MessageWindow.Show(
                commandData.Application.MainWindowHandle, MessageKind.Info, Name,
                "เปิดไฟล์โมเดลก่อนแล้วลองใหม่");
            return Result.Cancelled;
        }

        // Reopening focuses the existing window rather than stacking a second one.
        var key = document.PathName.Length > 0 ? document.PathName : document.Title;
        if (Windows.TryGetValue(key, out Window? existing))
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();
            return Result.Succeeded;
        }

        var modelName = document.PathName.Length > 0
            ? Path.GetFileNameWithoutExtension(document.PathName)
            : document.Title;

        // Reuse the latest scan; scan the model now if there is none.
        ScanResult baseline = Timed("latest scan", () => ScanModelCommand.Latest(document))
            ?? Timed("scan model", () => ScanModelCommand.Scan(document, modelName));

        Log.Information("Quantity opened on {Model} from scan {Number}", modelName, baseline.Scan.Number);

        LibraryStore library = LibraryStore.Open(EstimateLibrary.Path, DateTimeOffset.Now);

        // Rescans and selections run back on Revit against this document; if the window
        // fails to open, the library is released.
        var host = new QuantityHost(
            modelName,
            done => RevitTask.Current.Run(Name, _ =>
                done(document.IsValidObject ? ScanModelCommand.Scan(document, modelName) : null)),
            (ids, done) => RevitTask.Current.Run(Name, app =>
                done(app.ActiveUIDocument is { } a && a.Document.Equals(document)
                    ? RevitScanReader.Select(a, ids) : 0)));
        Window window;
        try
        {
            window = QuantityWindow.Show(host, baseline, library, commandData.Application.MainWindowHandle);
        }
        catch
        {
            library.Dispose();
            throw;
        }

        Windows[key] = window;
        // Closing removes the key so the next run opens a fresh window and disposes the library
        // exactly once.
        window.Closed += (_, _) =>
        {
            Windows.Remove(key);
            library.Dispose();
            Log.Information("Quantity window closed for {Model}", modelName);
        };
        return Result.Succeeded;
    }
}
