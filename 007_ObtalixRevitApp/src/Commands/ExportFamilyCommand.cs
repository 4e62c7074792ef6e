/*
 * Exports loadable families from a project model. Run reads them, shows a modeless window and
 * wires its Export event to Export, which queues the save loop on RevitTask. Each chosen family is
 * saved to the path FamilyExport.Plan gives it. Failures are collected rather than stopping the
 * loop, and the outcome goes back to the same window as a status line. The static field holds the
 * latest window, so running the command again closes it before opening a new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.UI;
using Obtalix.Core.Families;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Export Family — the loadable families this model holds, saved one .rfa
/// each into a folder the user picks.
/// 
/// The window stays open, so several exports can be made one after another:
/// each export reports in the window what it saved and what failed.
/// </summary>
public sealed class ExportFamilyCommand : CommandBase
{
    protected override string CommandName => "Export Family";

    // The window stays open once submitted; a second command closes the one
    // still open before showing a new one.
    private static ExportFamilyWindow _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // Family documents are refused as well as a missing document.
        if (document == null || document.IsFamilyDocument)
        { Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Failed; }

        // A window the user already closed is left alone.
        if (_open != null && !_open.IsClosed) _open.Close();

        var families = Timed("loadable families", () => RevitFamilyExport.Read(document));
        var owner = commandData.Application.MainWindowHandle;
        var window = new ExportFamilyWindow(families, owner);
        // The handler captures this document and window, so exports from this window always target
        // the model it was opened on.
        window.Export += (folder, chosen) => Export(document, window, folder, chosen, owner);
        _open = window;
        window.Show();
        Log.Information("Export Family opened with {Families} loadable famil(ies)", families.Count);
        return Result.Succeeded;
    }

    private void Export(Autodesk.Revit.DB.Document document, ExportFamilyWindow window,
                        string folder, IReadOnlyList<ExportableFamily> chosen, nint owner)
    {
        // The window is marked busy before the work is queued. The finally clears it only if the
        // user has not closed the window in the meantime.
        window.SetBusy(true);
        RevitTask.Current.Run(CommandName, _ =>
        {
            int saved = 0;
            var failed = new List<string>();
            var timer = Stopwatch.StartNew();
            bool cancelled = false;
            try
            {
                // Returning here still runs the finally but skips the log, status and Explorer
                // steps below.
                if (!document.IsValidObject)
                { window.SetStatus("ไฟล์ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", true); return; }

                var plan = FamilyExport.Plan(folder, chosen);
                // The progress window's Stop button ends the export early.
                using var reporter = ProgressWindow.Show("Export Family — ส่งออกแฟมิลี่", owner);
                for (int i = 0; i < plan.Count; i++)
                {
                    var cancel = reporter.CancellationToken;
                    // Stop is checked before each family, so the family in progress finishes.
                    // After the break, the final progress report still runs.
                    if (cancel.IsCancellationRequested) { cancelled = true; break; }
                    var item = plan[i];
                    reporter.Report(new Obtalix.Core.Changes.ChangeProgress(
                        i, plan.Count, $"{item.Family.Category} › {item.Family.Name}"));
                    try
                    {
                        // Save returns null when the file was written; otherwise it returns a
                        // reason, which is listed as a failure.
                        var unsaved = RevitFamilyExport.Save(document, item.Family.Id, item.Path);
                        if (unsaved != null) failed.Add($"{item.Family.Name}: {unsaved}");
                        else saved++;
                    }
                    catch (Exception exc) when (exc is not Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // A family Revit refuses to save must not end the export
                        // of the ones around it.
                        Log.Warning(exc, "Export Family: {Family} not saved", item.Family.Name);
                        failed.Add(item.Family.Name + ": " + exc.Message);
                    }
                }
                reporter.Report(new Obtalix.Core.Changes.ChangeProgress(plan.Count, plan.Count, "เรียบร้อย"));
            }
            finally { if (!window.IsClosed) window.SetBusy(false); }

            Log.Information("Export Family: {Saved} saved, {Failed} failed, stopped {Stopped}, to {Folder} in {Ms} ms",
                            saved, failed.Count, cancelled, folder, timer.ElapsedMilliseconds);
            // Only the first three failures are named; for example, 5 failures show the count 5
            // and three names. SetStatus gets true when any family failed.
            string status = $"ส่งออกเรียบร้อย {saved} แฟมิลี่ → {folder}"
                          + (cancelled ? " · หยุดกลางทาง" : "")
                          + (failed.Count > 0 ? $" · ไม่สำเร็จ {failed.Count}: {string.Join(" · ", failed.Take(3))}" : "");
            if (!window.IsClosed) window.SetStatus(status, failed.Count > 0);

            // Explorer opens the folder only when at least one family was saved. If Explorer
            // cannot start, that is logged and ignored.
            if (saved > 0)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                    {
                        UseShellExecute = true,
                    });
                }
                catch (Win32Exception exc)
                {
                    Log.Warning(exc, "Export Family: could not open the folder");
                }
            }
        });
    }
}
