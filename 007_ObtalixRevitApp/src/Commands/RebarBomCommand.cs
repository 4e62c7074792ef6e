/*
 * Runs a modeless reinforcement report window for the active model document and turns its events
 * into Revit work. Each window event is handed to RevitTask.Current.Run under the command name
 * rather than touching the document directly. Read collects bars for a scope and fills the window,
 * Pick replaces the Revit selection and then reads it, Show selects and frames ids, and Create
 * draws both drafting views in one transaction. A static field keeps the open window, so running
 * the command again closes the earlier one first.
 */
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using ElementId = Autodesk.Revit.DB.ElementId;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using InvalidOperationException = System.InvalidOperationException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Obtalix ▸ Rebar BOM — the materials report (BBS / ใบกำกับเหล็ก): weight and length per bar size and the cut plan,
/// drawn on Drafting Views. It reads the current selection, a host category or the whole model; <c>SelectInModel</c>
/// and <c>ShowHosts</c> select the given elements and bring them into view. A new pick reads the bars again.
/// </summary>
public sealed class RebarBomCommand : CommandBase
{
    protected override string CommandName => "Rebar BOM";

    /// <summary>
    /// Shared by every run of the command; it refers only to the most recently opened window.
    /// </summary>
    private static RebarBomWindow? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        // A missing active document and a family document are both refused, because the report
        // needs a project model.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // Only one window: shut the previous one and open a new one.
        if (_open is { IsClosed: false } previous) previous.Close();

        var window = new RebarBomWindow(document.Title,
            [.. RevitRebarBom.HostCategories.Select(static c => c.Label)], commandData.Application.MainWindowHandle);
        _open = window;

        // The handlers capture ui and window, so each later call checks that the document and
        // window are still valid.
        window.Read += (scope, category) =>
            RevitTask.Current.Run(CommandName, _ => { Read(ui!, window, scope, category); });
        window.PickInModel += () => RevitTask.Current.Run(CommandName, _ => { Pick(ui!, window); });
        window.SelectInModel += ids => RevitTask.Current.Run(CommandName, _ => { Show(ui!, ids); });
        window.ShowHosts += ids => RevitTask.Current.Run(CommandName, _ => { Show(ui!, ids); });
        window.CreateViews += report => RevitTask.Current.Run(CommandName, _ => { Create(ui!, window, report); });

        window.Show();
        // The first read uses the selection scope, so opening with nothing selected shows the hint
        // instead of reading the whole model.
        Read(ui!, window, scope: "selection", category: "");
        return Result.Succeeded;
    }

    /// <summary>Read the reinforcement: the current selection, a category, or the model.</summary>
    private void Read(UIDocument ui, RebarBomWindow window, string scope, string category)
    {
        var document = ui.Document;
        // An event can arrive after the document or the window has closed, and then there is
        // nothing to read into.
        if (!document.IsValidObject || window.IsClosed) return;

        var stopwatch = Stopwatch.StartNew();
        // Any scope string other than "selection" or "category" falls through to the whole model.
        var (readScope, label) = scope switch
        {
            "selection" => (RevitRebarBom.Scope.Selection, "เลือกบางส่วน"),
            "category" => (RevitRebarBom.Scope.Category, "Category: " + (category.Length > 0 ? category : "ทุก Host")),
            _ => (RevitRebarBom.Scope.Model, "ทั้งโมเดล"),
        };

        // The current selection is fetched for every scope and passed to Collect, but only the
        // selection scope stops when it is empty.
        var selected = ui.Selection.GetElementIds();
        if (readScope == RevitRebarBom.Scope.Selection && selected.Count == 0)
        {
            window.SetBars([], label, 0,
                ["ยังไม่ได้เลือกอะไรใน Revit — เลือกเหล็กหรือ Host แล้วกด อ่านใหม่"]);
            window.SetStatus("ยังไม่ได้เลือกอะไรใน Revit — เลือกเหล็กหรือ Host (คาน เสา พื้น …) แล้วกด อ่านใหม่", true);
            return;
        }

        // An empty category means every host category, while a label matching no entry yields an
        // empty list that is passed to Collect unchanged.
        var categories = category.Length == 0
            ? RevitRebarBom.HostCategories.Select(c => c.Category).ToList()
            : RevitRebarBom.HostCategories.Where(c => c.Label == category).Select(c => c.Category).ToList();

        var result = RevitRebarBom.Collect(document, readScope, selected.ToList(), categories);
        // The suffix marks in the label that linked models are not counted.
        window.SetBars(result.Bars, label + " · ไม่รวม Link", result.Elements, result.Notes);
        Log.Information("Rebar BOM read {Scope}: {Elements} set(s), {Bars} bar(s), {Unsupported} unsupported in {Ms} ms",
            label, result.Elements, result.Bars.Count, result.Unsupported, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>Let the engineer pick bars and/or hosts in the model, then read what was picked.</summary>
    private void Pick(UIDocument ui, RebarBomWindow window)
    {
        if (!ui.Document.IsValidObject || window.IsClosed) return;
        // The window is put into step mode before the pick prompt and taken out of it again on
        // both Finish and Esc.
        window.Step(true);
        try
        {
            var picked = ui.Selection.PickObjects(ObjectType.Element, new BarsOrHosts(),
                    "Rebar BOM — คลิก/ลากกรอบเลือกเหล็ก หรือ ฐานราก เสา คาน พื้น ผนัง บันได · Finish = อ่านเหล็กที่เลือก · Esc = ยกเลิก")
                .Select(r => r.ElementId).ToList();
            // Read takes its ids from ui.Selection, so the picked elements must become the
            // selection before the read; SetScope keeps the window's scope in step.
            ui.Selection.SetElementIds(picked);
            window.Step(false);
            window.SetScope("selection");
            Read(ui, window, scope: "selection", category: "");
        }
        catch (OperationCanceledException)
        {
            // On Esc only step mode is cleared; the selection and the bars shown stay as they
            // were.
            window.Step(false);
        }
    }

    /// <summary>The host categories, plus stair runs and landings.</summary>
    private static readonly HashSet<long> Hosts = RevitRebarBom.HostCategories
        .Select(static c => (long)c.Category)
        .Concat([(long)BuiltInCategory.OST_StairsRuns, (long)BuiltInCategory.OST_StairsLandings])
        .ToHashSet();

    /// <summary>
    /// Admits the four reinforcement element types, plus any element whose category id is in Hosts;
    /// sub-element references are never admitted.
    /// </summary>
    private sealed class BarsOrHosts : ISelectionFilter
    {
        public bool AllowElement(Element e) =>
            e is Rebar or RebarInSystem or AreaReinforcement or PathReinforcement
            || e.Category is { } category && Hosts.Contains(category.Id.Value);
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>Select the given elements that still exist and bring them into view.</summary>
    private static void Show(UIDocument ui, IReadOnlyList<long> ids)
    {
        if (!ui.Document.IsValidObject) return;
        // Ids whose element no longer exists, for example because it was deleted after the read,
        // are dropped; if none remain, the selection is left alone.
        var elementIds = ids.Select(i => new ElementId(i)).Where(i => ui.Document.GetElement(i) is not null).ToList();
        if (elementIds.Count == 0) return;
        ui.Selection.SetElementIds(elementIds);
        // The selection is already set, so an ArgumentException from ShowElements is only logged
        // and does not undo it.
        try { ui.ShowElements(elementIds); }
        catch (ArgumentException ex) { Log.Information("Rebar BOM: elements not shown in this view: {Message}", ex.Message); }
    }

    /// <summary>
    /// Draw the BBS and the cut plan on Drafting Views and open the BBS; the window shows it is busy meanwhile.
    /// </summary>
    private void Create(UIDocument ui, RebarBomWindow window, BomReport report)
    {
        var document = ui.Document;
        if (!document.IsValidObject) return;
        window.SetBusy(true);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            ViewDrafting bbs;
            // Both views go into one transaction, so if either Draw throws, the transaction is
            // disposed without a commit and neither view is kept.
            using (var transaction = new Transaction(document, "Rebar BOM — Drafting View"))
            {
                transaction.Start();
                bbs = RevitRebarBom.Draw(document, "bbs", "REBAR BOM_BBS(รายการเหล็กเสริม)",
                    RebarBomDraft.Bbs(report), report.Key);
                RevitRebarBom.Draw(document, "cut", "REBAR BOM_CUT PLAN(แผนตัดเหล็ก)",
                    RebarBomDraft.Cuts(report), report.Key);
                transaction.Commit();
            }

            // The view change is requested only after the commit, once the BBS view exists in the
            // document.
            ui.RequestViewChange(bbs);
            // The suffix reports a missing plan, or else a stale one; for example, 2350 ms prints
            // as 2.4.
            window.SetStatus($"สร้าง Drafting View แล้ว: {bbs.Name} · REBAR BOM_CUT PLAN"
                + (report.Plan is null ? " (ยังไม่ได้จัดแผนตัด)" : report.PlanStale ? " (แผนตัดเก่า)" : "")
                + $" · {stopwatch.ElapsedMilliseconds / 1000.0:0.0} วิ");
            Log.Information("Rebar BOM views drawn: {Rows} row(s), plan {Plan}, in {Ms} ms",
                report.Rows.Count, report.Plan is not null, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is ApplicationException or InvalidOperationException)
        {
            Log.Warning(ex, "Rebar BOM: the views were not drawn");
            window.SetStatus("สร้าง Drafting View ไม่สำเร็จ: " + ex.Message, true);
        }
        finally
        {
            // The busy state is cleared only while the window is still open.
            if (!window.IsClosed) window.SetBusy(false);
        }
    }
}
