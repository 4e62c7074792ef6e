/*
 * Exports project sheets to PDF or DWG files. Run reads the sheets and DWG setups, suggests a base
 * name and opens ExportDialog, whose callback reaches the static Export. Export is queued on
 * RevitTask: it plans jobs against the files already in the folder, runs them with a progress
 * window and a RevitExporter, and records what was written in the PDF history. It then shows a
 * result message and calls the optional afterExport. Export is internal, so other commands can
 * call it with their own name and follow-up step.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Obtalix.Core.Export;
using Obtalix.Pdf;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Obtalix Export — Export the sheets in the project as PDF or CAD,
/// naming the files the way the office already does.
///
/// What the user chooses is gathered by <see cref="ExportDialog"/>.
/// Planning the jobs and the names on disk belong to the Core.Export
/// domain; Revit's own DWG and PDF writers are driven only here.
/// </summary>
public class ExportSheetsCommand : CommandBase
{
    protected override string CommandName => "Export PDF";

    /// <summary>
    /// Passed to ExportDialog as startInHistory; it is false here, and a derived command may
    /// override it.
    /// </summary>
    protected virtual bool StartInHistory => false;

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document == null) { Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Failed; }

        var reader = new RevitExportReader(document);
        var sheets = Timed("sheets", reader.Sheets);
        var setups = Timed("DWG setups", reader.DwgSetups);
        string presetBase = ExportNaming.DefaultBaseName(reader.ProjectName, reader.DocumentTitle,
                                                         System.DateTime.Now);
        Log.Information("Export form opened with {Sheets} sheet(s) and {Setups} DWG setup(s)",
                        sheets.Count, setups.Count);
        // microsoftPdf is whatever RevitPdfPrinter.IsInstalled reports.
        ExportDialog.Show(
            sheets, setups, presetBase,
            commandData.Application.MainWindowHandle,
            (request, dwgSetup, folder) => Export(CommandName, document, request, dwgSetup, folder),
            microsoftPdf: RevitPdfPrinter.IsInstalled(), startInHistory: StartInHistory);
        return Result.Succeeded;
    }

    internal static void Export(string commandName, Autodesk.Revit.DB.Document document,
                                 ExportRequest request, string dwgSetup, string folder,
                                 System.Action<Autodesk.Revit.UI.UIApplication, ExportResult> afterExport = null)
    {
        RevitTask.Current.Run(commandName, application =>
        {
            if (!document.IsValidObject)
            { Say(commandName, MessageKind.Info, "ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่"); return; }

            // Names of files already in the folder go to the planner together with the request.
            var stray = Directory.EnumerateFiles(folder).Select(Path.GetFileName);
            var jobs = ExportPlanner.Plan(request, stray);
            // Every export runs with its own progress window; cancelling keeps
            // the files already written.
            ExportResult result;
            IReadOnlyList<string> notes;
            // The exporter merges PDF parts with PdfMerge and sends per-sheet progress to the same
            // reporter. Both objects are disposed before the result is logged and shown, so
            // printer.Notes is read inside the block.
            using (var reporter = ProgressWindow.Show(commandName, application.MainWindowHandle))
            using (var printer = new RevitExporter(document, folder, dwgSetup, pdfEngine: request.PdfEngine,
                                                   mergePdf: (parts, target) => PdfMerge.Merge(parts, target),
                                                   sheetProgress: reporter))
            {
                // ExportRunner runs the jobs with the reporter's token; on cancel the result
                // records how many jobs never started.
                result = ExportRunner.Run(jobs, printer, reporter, reporter.CancellationToken);
                notes = printer.Notes;
            }
            Log.Information("Exported {Written} of {Total} file(s) to {Folder} with {Engine}; {Failed} failed, cancelled {Cancelled}",
                            result.Written.Count, jobs.Count, folder, request.PdfEngine,
                            result.Failures.Count, result.Cancelled);
            // Remember what this run produced, so it is still there next time.
            var viewer = new RevitExportReader(document);
            var written = PdfHistory.FromExport(jobs, result, folder, viewer.ProjectName,
                                                viewer.DocumentTitle, System.DateTime.Now,
                                                PdfHistoryStore.NewId);
            // The history store is only updated when this run produced entries;
            // PdfHistoryStore.NewId is passed in for the entries' ids.
            if (written.Count > 0)
                PdfHistoryStore.Update(history => history.AddRange(written));
            ShowResult(commandName, result, folder, notes);
            // afterExport runs last, after MessageWindow.Show has returned the user's choice.
            afterExport?.Invoke(application, result);
        });
    }

    private static void ShowResult(string context, ExportResult result, string folder,
                                   IReadOnlyList<string> notes)
    {
        var lines = new System.Collections.Generic.List<string>();
        if (result.Cancelled)
            lines.Add($"ยกเลิกแล้ว — ยังไม่ได้ส่งออก {result.NotStarted} ไฟล์ ไฟล์ที่ส่งออกไปแล้วเก็บไว้ครบ");
        lines.AddRange(notes);
        lines.Add("โฟลเดอร์: " + folder);

        // Nothing written gives Failed, any failure or a cancel with files written gives Partial,
        // and otherwise Success. For example, 4 written and 1 failed gives Partial.
        var kind = result.Written.Count == 0
            ? MessageKind.Failed
            : (result.Failures.Count > 0 || result.Cancelled) ? MessageKind.Partial : MessageKind.Success;
        string body = result.Cancelled ? $"ส่งออกไป {result.Written.Count} ไฟล์ก่อนยกเลิก"
            : result.Failures.Count > 0 ? $"ส่งออกได้ {result.Written.Count} ไฟล์ — ไม่สำเร็จ {result.Failures.Count} ไฟล์ · ดูสาเหตุด้านล่าง"
            : $"ส่งออกแล้ว {result.Written.Count} ไฟล์";
        // Each failure becomes a bullet with its file name and reason, passed separately from the
        // notes.
        var reasons = result.Failures
            .Select(failure => "• " + failure.Job.FileName + ": " + failure.Reason)
            .ToList();
        // The open-folder button is offered only when at least one file was written.
        string[] buttons = result.Written.Count > 0 ? new[] { "ปิด", "เปิดโฟลเดอร์" } : new[] { "ปิด" };
        if (MessageWindow.Show(Host.MainWindow, kind, context, body,
                               null, reasons, lines, buttons) == "เปิดโฟลเดอร์")
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
    }
}
