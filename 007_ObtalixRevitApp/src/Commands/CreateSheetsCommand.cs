namespace Obtalix.Revit.App.Commands;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Obtalix.Core.Sheets;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

/// <summary>
/// Lay drawing views out onto new sheets inside the active Revit document.
/// Shows a dialog first — there is nothing sensible to guess about which views
/// go on which sheet — then applies the planned sheets as one change set.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CreateSheetsCommand : CommandBase
{
    /// <summary>
    /// Layout templates the user saved with "บันทึก", across sessions. Most users never
    /// build more than one kind of sheet, and rebuilding the same grid by hand twice a
    /// job is the thing that got this feature asked for.
    /// </summary>
    private static readonly FileLayoutLibrary Layouts = new(FileLayoutLibrary.DefaultDirectory);

    protected override string CommandName => "สร้างชีต";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null)
        {
            Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        var reader = new RevitSheetReader(document);

        // Without a titleblock no sheet can be made, so the views are not even read.
        var titleblocks = Timed("titleblocks", reader.Titleblocks);
        if (titleblocks.Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มี titleblock\n\nโหลด titleblock family เข้ามาก่อน (Insert → Load Family) แล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        var views = Timed("views", reader.Views);
        if (views.Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีวิวที่วางบนชีตได้", MessageKind.Info);
            return Result.Failed;
        }

        Log.Information(
            "Sheet form opened with {Views} view(s) and {Titleblocks} titleblock(s), {Measured} of which report a sheet size",
            views.Count, titleblocks.Count, titleblocks.Count(t => t.PaperWidth > 0));
        // Titleblocks without a sheet size are still offered. Views placed on them are just not
        // checked for fit.
        foreach (var t in titleblocks.Where(t => t.PaperWidth <= 0 || t.PaperHeight <= 0))
            Log.Information("Titleblock {Name} reports no sheet size; fit is not checked for it", t.Name);

        SheetDialog.Show(
            views,
            titleblocks,
            Timed("sheet numbers", reader.SheetNumbers),
            Timed("layout templates", Templates),
            commandData.Application.MainWindowHandle,
            (chosen, done) => Measure(document, chosen, done),
            plan => Create(document, plan));

        // The dialog does not block. Measuring and creating happen later, in callbacks queued on
        // the Revit thread.
        return Result.Succeeded;
    }

    /// <summary>
    /// Replace the coarse estimates with the chosen views' real paper sizes, so the
    /// form warns about clipping before anything is written. Runs on the Revit thread
    /// but does not change any state, so it is not wrapped in a transaction.
    /// </summary>
    private void Measure(
        Autodesk.Revit.DB.Document document,
        IReadOnlyList<ViewCandidate> chosen,
        Action<IReadOnlyList<ViewCandidate>> done)
    {
        RevitTask.Current.Run(CommandName, _ =>
        {
            // If the document has closed or measuring fails, the unmeasured list is returned. Done
            // is still called once, so the form keeps working without fit warnings.
            var measured = chosen;
            try
            {
                if (document.IsValidObject)
                    measured = Timed("paper sizes", () => new RevitSheetReader(document).WithPaperSize(chosen));
            }
            catch (Exception error)
            {
                Log.Warning(error, "Could not measure the chosen views; planning without fit warnings");
            }

            done(measured);
        });
    }

    private void Create(Autodesk.Revit.DB.Document document, SheetPlan plan)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            // The document may have been closed while the dialog was open.
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
                return;
            }

            var changeSet = SheetChangeSet.Build(plan);
            var result = ApplyChangeSetWithProgress(application, document, changeSet);
            Log.Information(
                "Created {Sheets} sheet(s) with {Viewports} viewport(s)",
                plan.SheetCount,
                plan.ViewportCount);
            ShowResult($"สร้าง {plan.SheetCount} ชีตแล้ว", result);
        });
    }

    /// <summary>
    /// The built-in templates, less any whose name a saved one reuses, followed by the
    /// templates the user saved with "บันทึก".
    /// </summary>
    private static IReadOnlyList<SheetLayoutTemplate> Templates()
    {
        var saved = Layouts.List();
        // Names are compared ignoring case in the current culture, so a saved "a4 grid" replaces
        // the built-in "A4 Grid".
        var savedNames = saved.Select(template => template.Name)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // Built-in templates come first and saved ones after, so a saved template that reuses a
        // name takes that built-in's place.
        return SheetLayoutTemplates.BuiltIn.Where(template => !savedNames.Contains(template.Name))
            .Concat(saved)
            .ToList();
    }
}
