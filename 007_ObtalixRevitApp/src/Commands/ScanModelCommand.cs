using System.Diagnostics;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Online;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Obtalix.Revit.App.Commands;

// Scan model: read the model once, keep the scan beside the model, and open the Scan window
// over it. The window re-reads through `done` to select an amount's elements, which must
// hop back to the Revit thread.
//
// One scan window per model: a second command invocation for the same model brings the open
// window forward instead of reading twice and holding the file twice. It is keyed on the path,
// or on the title for a model that has not been saved.
public sealed class ScanModelCommand : CommandBase
{
    private const string Name = "สแกนโมเดล";
    /// <summary>
    /// Open scan windows keyed by model path, or by title when unsaved; case is ignored so the same
    /// path typed differently finds the one window. Only touched on the Revit thread that runs the
    /// command.
    /// </summary>
    private static readonly Dictionary<string, Window> Windows = new(StringComparer.OrdinalIgnoreCase);

    protected override string CommandName => Name;

    protected override Result Run(ExternalCommandData commandData)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (uiDocument is null || document is null || document.IsFamilyDocument)
        {
            MessageWindow.Show(commandData.Application.MainWindowHandle, MessageKind.Info, Name, "เปิดไฟล์โมเดลก่อนแล้วลองใหม่");
            return Result.Cancelled;
        }
        Open(document, commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }

    /// <summary>Scan a model and open its Scan window, or bring the one already open forward.</summary>
    internal static void Open(Document document, nint owner)
    {
        // The same key is used to add the window and to remove it on Closed, so both must derive
        // it the same way.
        var key = document.PathName.Length > 0 ? document.PathName : document.Title;
        if (Windows.TryGetValue(key, out var open))
        {
            // Activate alone does not restore a minimized window, so it is restored first.
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }

        var modelName = document.PathName.Length > 0 ? Path.GetFileNameWithoutExtension(document.PathName) : document.Title;
        // The first scan runs here on the Revit thread, before the window exists. Later re-reads
        // go through RevitTask because the window calls back from its own thread.
        var initial = Timed("read model", () => Scan(document, modelName));
        var readiness = Timed("read readiness", () => RevitReadinessReader.Read(document));
        // Where the file's answers live, for as long as the window is open: the client codes, the
        // assemblies and the code set kept on that file. Nothing is held when the project is unsaved.
        var kept = document.PathName.Length > 0 && Path.IsPathFullyQualified(document.PathName)
            ? (EstimateStore.PathFor(document.PathName), RevitScanReader.ProjectId(document))
            : ((string File, string ProjectId)?)null;
        var window = ScanWindow.Show(
            new ScanHost(
                modelName,
                done => RevitTask.Current.Run(Name, _ => done(document.IsValidObject ? Scan(document, modelName) : null)),
                (ids, done) => RevitTask.Current.Run(Name, app => { var uiDocument = app.ActiveUIDocument; done(uiDocument is not null && uiDocument.Document.Equals(document) ? RevitScanReader.Select(uiDocument, ids) : 0); }),
                () => LibraryStore.Open(EstimateLibrary.Path, DateTimeOffset.Now),
                kept is null || document.IsModelInCloud ? null
                    : () => RevitTask.Current.Run(Name, app => { if (document.IsValidObject) BoqCommand.Show(document, app.MainWindowHandle); }),
                kept is null ? null : new ClientCodeHost(
                    () => WithStore(kept.Value, s => s.ClientCodes()),
                    (clientCode, obtalix) => WithStore(kept.Value, s => { s.SetClientCode(clientCode, obtalix); return 0; }),
                    () => WithStore(kept.Value, s => s.CodeSet()),
                    codeSet => WithStore(kept.Value, s => { s.SaveCodeSet(codeSet); return 0; })),
                new ReadinessHost(
                    modelName,
                    done => RevitTask.Current.Run(Name, _ => done(document.IsValidObject ? RevitReadinessReader.Read(document) : null)),
                    (ids, done) => RevitTask.Current.Run(Name, app => { var uiDocument = app.ActiveUIDocument; done(uiDocument is not null && uiDocument.Document.Equals(document) ? RevitScanReader.Select(uiDocument, ids) : 0); }),
                    RevitReadinessReader.CategoryId,
                    HttpAiCredit.Create(),
                    kept is null ? null : () => WithStore(kept.Value, s => s.AiCodes()),
                    kept is null ? null : codes => WithStore(kept.Value, s => { s.SaveAiCodes(codes); return 0; }),
                    (plan, table, done) => RevitTask.Current.Run(Name, _ =>
                    {
                        // done must be called on every path, including this one, or the window
                        // keeps waiting for the write to finish.
                        if (!document.IsValidObject) { done(null); return; }
                        var result = RevitAssemblyCodeWriter.Write(document, plan, table);
                        Log.Information("Scan wrote {Written} Assembly Code(s) to {Model}, table loaded {Loaded} ({Problem}), skipped {Skipped}",
                            result.Written, modelName, result.TableLoaded, result.TableProblem ?? "-", result.Skipped.Count);
                        done(result);
                    })) { }),
            initial,
            owner,
            readiness);
        // Registered only after the window is shown, so a failed Show leaves no stale entry that
        // would block a later open.
        Windows[key] = window;
        window.Closed += (_, _) => { Windows.Remove(key); Log.Information("Scan window closed for {Model}", modelName); };
    }

    /// <summary>Open the store kept on the file for one read or write.</summary>
    private static T WithStore<T>((string File, string ProjectId) file, Func<EstimateStore, T> use)
    {
        // A fresh store is opened and disposed for each call, so the file is not held open between
        // reads and writes.
        using var store = EstimateStore.Open(file.File, file.ProjectId, DateTimeOffset.Now);
        return use(store);
    }

    /// <summary>
    /// └─ The last kept scan of the document and the one before it, or null when it has
    /// never been scanned, the model is unsaved, the last scan is not complete, or the
    /// kept file can no longer be read.
    /// </summary>
    internal static ScanResult? Latest(Document document)
    {
        var path = document.PathName;
        // File.Exists is checked first so reading never creates an empty store beside the model.
        if (path.Length == 0 || !Path.IsPathFullyQualified(path) || !File.Exists(EstimateStore.PathFor(path))) return null;
        try
        {
            using var store = EstimateStore.Open(EstimateStore.PathFor(path), RevitScanReader.ProjectId(document), DateTimeOffset.Now);
            var latest = store.LatestScan();
            // An incomplete last scan counts as none, rather than falling back to an older one.
            return latest is null || !QuantityRules.Complete(latest) ? null : new ScanResult(latest, store.ScanBefore(latest.Number), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            Log.Warning(e, "Latest scan of {Model} could not be read", path);
            return null;
        }
    }

    /// <summary>
    /// └─ Read the elements from Revit, then keep the scan beside the model when the model has
    /// a folder a file can be kept in. The window opens either way: an unsaved model simply has
    /// nothing kept alongside it.
    /// </summary>
    internal static ScanResult Scan(Document document, string modelName)
    {
        var (read, skippedOptions) = RevitScanReader.Read(document);
        // The scan time is taken after the read, and the same value stamps both the store and the
        // saved scan.
        var started = DateTimeOffset.Now;
        var path = document.PathName;
        Log.Information("Scan read {Count} element(s) from {Model}; {Skipped} in other design options", read.Count, modelName, skippedOptions);
        // With no folder to keep a file in, the scan is numbered 0 and marked as not kept, with
        // nothing before it.
        if (path.Length == 0 || !Path.IsPathFullyQualified(path) || !Directory.Exists(Path.GetDirectoryName(path)!))
            return new ScanResult(new ModelScan(0, started, read, skippedOptions), null, false);
        try
        {
            using var store = EstimateStore.Open(EstimateStore.PathFor(path), RevitScanReader.ProjectId(document), started);
            var saved = store.SaveScan(read, skippedOptions, started);
            return new ScanResult(saved, store.ScanBefore(saved.Number), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            Log.Warning(e, "Scan of {Model} could not be kept beside the model", modelName);
            return new ScanResult(new ModelScan(0, started, read, skippedOptions), null, false);
        }
    }

    /// <summary>Log and return a timed step, like every other command does.</summary>
    internal static T Timed<T>(string step, Func<T> read)
    {
        var watch = Stopwatch.StartNew();
        var result = read();
        Log.Information("Timing {Command}: {Step} {Ms} ms", Name, step, watch.ElapsedMilliseconds);
        return result;
    }
}
