/*
 * Exports the chosen Revit sheets to one DWG. Run gathers the sheets, their sizes and scales, the
 * DWG setups and an installed AutoCAD release, then shows the dialog, whose submit calls Export.
 * Export runs inside RevitTask: Revit writes one DWG per sheet into a fresh temp work folder, the
 * AutoCAD driver pages each one and merges them as listed in job.txt, and the result is moved into
 * the user's folder with any images copied beside it. The work folder is deleted after success or
 * cancellation. It is kept after any other failure, and the error message reports the last step
 * AutoCAD logged.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Obtalix.Core.CadSet;
using Obtalix.Core.Export;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.CadSet;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Obtalix Export CAD — One DWG for CAD users in another firm.
/// Revit exports each sheet, the AutoCAD installed on this machine lays
/// out a page for each and merges them into one file, which is left open
/// in AutoCAD. Revit and AutoCAD hand files over through the temp folder.
/// </summary>
public sealed class ExportCadCommand : CommandBase
{
    /// <summary>
    /// Release year of the bundled AutoCAD plug-in. Both the plug-in's folder in the add-in and its
    /// local copy folder are keyed by this value, not by the AutoCAD release that was picked.
    /// </summary>
    private const int PluginYear = 2026;

    protected override string CommandName => "Export CAD";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document == null) { Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Failed; }

        var reader = new RevitExportReader(document);
        // With no exportable sheets the command stops here, before any AutoCAD install is looked
        // for.
        var sheets = Timed("sheets", reader.Sheets);
        if (sheets.Count == 0)
        { Tell("ไฟล์นี้ยังไม่มีชีตที่ส่งออกได้\n"
               + "\nสร้างชีตก่อน (ปุ่ม \"สร้างชีต\") แล้วลองใหม่", MessageKind.Info); return Result.Failed; }

        var cadSheets = Timed("sheet sizes and scales", () => RevitCadSheets.Read(document, sheets));
        var setups = Timed("DWG setups", reader.DwgSetups);
        var installs = AutoCadDriver.Installed();
        var autoCad = AutoCadReleases.Pick(installs);
        // problem stays null only when a release was picked and the plug-in file exists. With no
        // release, AutoCadReleases.Missing builds the reason from the installs that were found.
        string problem = autoCad == null
            ? AutoCadReleases.Missing(installs)
            : !File.Exists(PluginSource())
                ? "ไม่พบปลั๊กอิน OBTALIX สำหรับ AutoCAD ในชุดติดตั้ง — ติดตั้ง add-in ใหม่"
                : null;
        Log.Information("Export CAD opened with {Sheets} sheet(s); AutoCAD {AutoCad}; problem {Problem}",
                        cadSheets.Count, autoCad?.Year, problem);

        // An unsaved model has an empty PathName, so no starting folder is passed.
        var folder = string.IsNullOrEmpty(document.PathName)
            ? null
            : Path.GetDirectoryName(document.PathName);
        string context = autoCad == null ? null : "AutoCAD " + autoCad.Year;
        var owner = commandData.Application.MainWindowHandle;
        // The lambda captures the document and the picked AutoCAD, and each submitted request is
        // handed to Export.
        ExportCadDialog.Show(cadSheets, setups,
            ExportNaming.DefaultBaseName(reader.ProjectName, reader.DocumentTitle, System.DateTime.Now),
            folder, context, problem, owner,
            request => Export(document, request, autoCad));
        return Result.Succeeded;
    }

    private void Export(Autodesk.Revit.DB.Document document, CadSetRequest request, AutoCadInstall autoCad)
    {
        // Work is queued to RevitTask, so the document may have closed since the dialog opened;
        // IsValidObject is checked first.
        RevitTask.Current.Run(CommandName, application =>
        {
            if (!document.IsValidObject)
            { Say(CommandName, MessageKind.Info, "ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่"); return; }

            // The folder name joins a second-resolution timestamp with six hex characters of a new
            // GUID, so two exports in the same second still get separate folders.
            var work = Path.Combine(Path.GetTempPath(), "OBTALIX", "ExportCad",
                                    System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-"
                                    + System.Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(work);

            // The name is chosen against the files already in the target folder. The merged file
            // is first written under this name inside the work folder.
            string name = CadSetNaming.OutputFileName(request.BaseName, Existing(request.Folder));
            var job = CadSetPlanner.Plan(request.Sheets, work, Path.Combine(work, name), request.PerRow);
            int count = job.Sheets.Count;
            // Example with 3 sheets: total is 8. Revit reports steps 0 to 2, opening AutoCAD is 3,
            // the pages are 4 to 6, the merge is 7 and opening the result is 8.
            int total = 2 * count + 2;  // Revit, every AutoCAD step, then merge and open
            // Only the general failure branch sets keep; otherwise the finally deletes the work
            // folder, including after cancellation.
            bool keep = false;
            try
            {
                string saved;
                int images;
                using (var reporter = ProgressWindow.Show(CommandName, application.MainWindowHandle))
                {
                    var cancel = reporter.CancellationToken;
                    var revit = new RevitExporter(document, work, request.DwgSetup, true, PdfEngine.RevitExport);
                    for (int i = 0; i < count; i++)
                    {
                        // Cancellation is checked before each sheet. The
                        // OperationCanceledException it throws lands in the first catch, before
                        // anything reaches the user's folder.
                        cancel.ThrowIfCancellationRequested();
                        var item = request.Sheets[i].Sheet;
                        reporter.Report(new Obtalix.Core.Changes.ChangeProgress(
                            i, total, $"Revit ส่งออก {item.Number} {item.Name}"));
                        // Each sheet is exported as its own DWG job, under the file name
                        // CadSetPlanner gives that planned sheet.
                        revit.Export(new ExportJob(ExportFormat.Dwg,
                                                   CadSetPlanner.RevitFileName(job.Sheets[i]),
                                                   new[] { item }));
                    }

                    var driver = new AutoCadDriver(autoCad, reporter, cancel);
                    driver.Say("กำลังเปิด AutoCAD", count, total);
                    // AutoCAD is started with the local copy from PluginCopy, not with the file in
                    // the add-in folder.
                    driver.Start(PluginCopy());
                    for (int i = 0; i < count; i++)
                    {
                        driver.Say("AutoCAD จัดหน้ากระดาษ " + job.Sheets[i].LayoutName, count + 1 + i, total);
                        // Each Revit DWG becomes its own page DWG before the merge, in sheet
                        // order.
                        driver.Page(job.Sheets[i].DwgPath, job.Sheets[i].PageDwgPath);
                    }
                    driver.Say("AutoCAD รวมเป็นไฟล์เดียว", total - 1, total);
                    var jobFile = Path.Combine(work, "job.txt");
                    // The plan is written to job.txt in the work folder, and that file is handed
                    // to the merge step.
                    File.WriteAllLines(jobFile, job.ToLines());
                    driver.Merge(jobFile, job.OutputPath);

                    // The output name is worked out again against the folder's current files just
                    // before File.Move places the merged DWG there.
                    saved = Path.Combine(request.Folder,
                                         CadSetNaming.OutputFileName(request.BaseName, Existing(request.Folder)));
                    File.Move(job.OutputPath, saved);
                    images = CopyImages(work, request.Folder);
                    driver.Say("เปิดไฟล์ใน AutoCAD", total, total);
                    driver.Show(saved);
                }
                Log.Information("Export CAD wrote {File} with {Sheets} sheet(s) and {Images} image(s)",
                                saved, count, images);
                ShowDone(saved, count, images, autoCad.Year);
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is reported as information only; keep stays false, so the work
                // folder is removed.
                Say(CommandName, MessageKind.Info, "ยกเลิกแล้ว — ไม่ได้สร้างไฟล์ DWG · ไฟล์ในโฟลเดอร์ของคุณไม่ถูกแตะ");
            }
            catch (System.Exception exc)
            {
                keep = true;
                // The plug-in log sits beside the planned output as <output>.log. Its last
                // non-empty line is shown as the step reached, and it is left out when there is
                // none.
                string last = LastStep(job.OutputPath + ".log");
                Log.Error(exc, "Export CAD failed; last AutoCAD step {Step}; work folder kept at {Folder}",
                          last, work);
                Say(CommandName, MessageKind.Failed,
                    "ส่งออกไม่สำเร็จ — ไม่ได้สร้างไฟล์ DWG\n\n" + exc.Message
                    + (last == null ? string.Empty : "\n\nขั้นสุดท้ายใน AutoCAD: " + last)
                    + "\n\nไฟล์ชั่วคราวเก็บไว้ที่ " + work + " — ส่งโฟลเดอร์นี้ให้ผู้พัฒนาได้");
            }
            finally
            {
                if (!keep)
                    TryDelete(work);
            }
        });
    }

    /// <summary>
    /// Builds the success summary. Choosing the button labelled the same as the compared string
    /// starts Explorer with /select, so the saved DWG is highlighted in its folder.
    /// </summary>
    private void ShowDone(string saved, int sheets, int images, int year)
    {
        var lines = new System.Collections.Generic.List<string>
        {
            "ไฟล์: " + saved,
            $"เปิดค้างไว้ใน AutoCAD {year} แล้ว — Model เรียงหน้ากระดาษ · Layout ละแผ่น",
        };
        // The line about companion files is added only when at least one image was copied.
        if (images > 0)
            lines.Add($"ไฟล์ประกอบ {images} ไฟล์ (ภาพในแบบ เช่น โลโก้) อยู่ข้าง DWG — ส่งต่อให้ไปด้วยกัน");

        string body = images > 0
            ? $"ส่งออกแล้ว 1 DWG + ไฟล์ประกอบ {images} ไฟล์ · {sheets} แผ่น"
            : $"ส่งออกแล้ว 1 DWG · {sheets} แผ่น";
        if (MessageWindow.Show(Host.MainWindow, MessageKind.Success, CommandName, body,
                               null, null, lines, new[] { "ปิด", "เปิดโฟลเดอร์" }) == "เปิดโฟลเดอร์")
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + saved + "\"") { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Resolves to &lt;folder of this assembly&gt;\AutoCad\2026\Obtalix.AutoCad.dll.
    /// </summary>
    private static string PluginSource()
    {
        string here = Path.GetDirectoryName(typeof(ExportCadCommand).Assembly.Location);
        return Path.Combine(here, "AutoCad", PluginYear.ToString(), "Obtalix.AutoCad.dll");
    }

    // The plug-in is copied out of the add-in folder and AutoCAD loads the copy.
    // The copy is named after the plug-in version and the source's write time, so an
    // update is copied again.
    private static string PluginCopy()
    {
        var source = new FileInfo(PluginSource());
        // ToString(3) keeps major.minor.build; a missing version becomes "0".
        string version = typeof(ExportCadCommand).Assembly.GetName().Version?.ToString(3) ?? "0";
        string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                                     "OBTALIX", "Revit", "AutoCad", PluginYear.ToString(),
                                     $"{version}-{source.LastWriteTimeUtc:yyyyMMddHHmmss}");
        string target = Path.Combine(folder, source.Name);
        // A copy already in the matching folder is reused as it is. A new version or a changed
        // source write time gives a new folder and a fresh copy.
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(folder);
            source.CopyTo(target);
        }
        return target;
    }

    // Last AutoCAD step reached: the last non-empty line of the plug-in's log.
    private static string LastStep(string trail)
    {
        try
        {
            // An IOException while reading gives null, and so does a log with no non-blank line.
            return File.Exists(trail)
                ? File.ReadLines(trail).LastOrDefault(line => line.Trim().Length > 0)
                : null;
        }
        catch (IOException) { return null; }
    }

    // Images the sheets use (a title-block logo) are copied from the work folder to
    // live beside the DWG, never overwriting an existing file.
    private static int CopyImages(string work, string folder)
    {
        // Only files directly in the work folder count, and extensions are compared
        // case-insensitively, so LOGO.PNG matches.
        string[] kinds = { ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp" };
        int copied = 0;
        foreach (string file in Directory.EnumerateFiles(work)
                                         .Where(file => kinds.Contains(Path.GetExtension(file),
                                                                       System.StringComparer.OrdinalIgnoreCase)))
        {
            string target = Path.Combine(folder, Path.GetFileName(file));
            // A name already in the target folder is skipped and not counted, so the return value
            // is the number of files newly written.
            if (!File.Exists(target))
            {
                File.Copy(file, target);
                copied++;
            }
        }
        return copied;
    }

    private static System.Collections.Generic.IEnumerable<string> Existing(string folder)
    {
        // Names are collected into a list up front; a folder that does not exist yields an empty
        // list.
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).ToList()
            : new System.Collections.Generic.List<string>();
    }

    private static void TryDelete(string folder)
    {
        // Only IO and access errors are caught, and they are logged; any other exception
        // propagates.
        try { Directory.Delete(folder, recursive: true); }
        catch (System.Exception exc) when (exc is IOException || exc is System.UnauthorizedAccessException)
        {
            Log.Warning(exc, "Export CAD left its work folder {Folder}", folder);
        }
    }
}
