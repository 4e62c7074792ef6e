/*
 * Builds a door and window legend for the open model and writes both the legend and any typed
 * parameter values back into Revit. Run reads the placed opening types, the last legend set and
 * any draft saved for this file, then shows a modeless dialog and records it in a per-file table
 * so a second invocation brings that window forward instead. The dialog calls back into SaveValues
 * and Create, which each queue their work through RevitTask.Current.Run and first check that the
 * document is still open, because the dialog can outlive the file. Create turns the chosen
 * placement into settings, plans the layout and applies it as one change set inside a transaction
 * group.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.Families;
using Obtalix.Core.Legends;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using System.IO;
using System.Windows;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// “ประตูหน้าต่าง” — รายการประกอบ (Legend) ของประตูหน้าต่างที่ใช้ในไฟล์นี้ สร้างลงแผ่น Legend ของ Revit
/// โดยอ่านค่าจาก type parameter ขึ้นตาราง
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DoorWindowLegendCommand : CommandBase
{
    protected override string CommandName => "ประตูหน้าต่าง";

    /// <summary>หน้าต่างหน้านี้ของแต่ละไฟล์ และไฟล์ที่หน้าต่างผูกอยู่ — เปิดซ้ำให้รื้อตาราง ให้เปิดหน้าเดิมขึ้นแทน</summary>
    private static readonly Dictionary<string, (Window Window, Document Document)> Windows = new(StringComparer.OrdinalIgnoreCase);

    protected override Result Run(ExternalCommandData commandData)
    {
        Document? document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Cancelled;
        }
        // Unsaved documents have an empty PathName, so the title becomes the key for the window
        // table and for drafts.
        string file = document.PathName.Length > 0 ? document.PathName : document.Title;

        // เปิดไฟล์เดิมแล้วสั่งอีก — เดินมาบอกว่าเปิดอยู่ ไม่ให้มีหน้าซ้อนกัน
        if (Windows.TryGetValue(file, out var open))
        {
            // A closed document leaves a stale entry, so its window is closed and removed and a
            // fresh one is built below; otherwise the existing window is restored, focused, and
            // the command ends.
            if (!open.Document.IsValidObject)
            {
                open.Window.Close();
                Windows.Remove(file);
            }
            else
            {
                if (open.Window.WindowState == WindowState.Minimized) open.Window.WindowState = WindowState.Normal;
                open.Window.Activate();
                return Result.Succeeded;
            }
        }

        RevitLegendReader reader = new(document);
        // WhyNot returns a message when a legend cannot be made; a non-null message is shown and
        // the command cancels.
        if (reader.WhyNot() is { } why)
        {
            Tell(why, MessageKind.Info); return Result.Cancelled;
        }

        IReadOnlyList<OpeningType> openings = Timed("openings", reader.Openings);
        if (openings.Count == 0)
        {
            Tell("โมเดลนี้ยังไม่มีประตูหรือหน้าต่างวางอยู่", MessageKind.Info); return Result.Cancelled;
        }
        Log.Information("Door and window legend: {Doors} door type(s), {Windows} window type(s) placed",
            openings.Count(o => o.Kind is OpeningKind.Door), openings.Count(o => o.Kind is OpeningKind.Window));

        // หน้าต่างเติมจากหน้าชุดล่าสุดในไฟล์
        LegendSetInFile? last = LegendSets.Last(reader.Pages());
        // Columns come first from the parameters on the opening rows, then each legend parameter
        // whose key is not already present is appended, so no key appears twice.
        List<ParameterColumn> columns = [.. FamilyList.Columns(openings.Select(o => o.Row))];
        columns.AddRange(LegendParameters.All
            .Where(spec => columns.All(column => column.Key != spec.Key))
            .Select(spec => new ParameterColumn(spec.Key, spec.Name)));
        // The draft stored for this file is matched against the current openings; only the
        // restored edits are counted and handed to the dialog.
        IReadOnlyList<FamilyEdit> draft = LegendDrafts.Restore(openings, LegendDrafts.Load(file));
        if (draft.Count > 0) Log.Information("Door and window legend: {Values} value(s) typed before brought back from the draft", draft.Count);

        // The host gets the restored draft, a callback that stores edits as a draft for this file,
        // and a callback that writes them to Revit through SaveValues.
        LegendValuesHost space = new(draft,
            edits => LegendDrafts.Save(file, [.. edits]),
            (edits, done) => SaveValues(document, edits, done));

        Window window = DoorWindowLegendDialog.Show(openings, columns, LegendRows.Load(), last,
            LegendPageSetups.Load(), commandData.Application.MainWindowHandle,
            (chosen, settings, edits, placement) => Create(document, file, chosen, settings, edits, placement), space);
        Windows[file] = (window, document);
        // The entry is removed only if it still points to this window, so a newer window
        // registered for the same file is not dropped.
        window.Closed += (_, _) =>
        {
            if (Windows.TryGetValue(file, out var current) && current.Window == window) Windows.Remove(file);
        };
        return Result.Succeeded;
    }

    /// <summary>บันทึกค่าที่พิมพ์ลง type ใน Revit แล้วแจ้งผลผ่าน <paramref name="done"/>: true เมื่อบันทึกครบ
    /// / false เมื่อไม่ครบหรือไฟล์ถูกปิดไปแล้ว</summary>
    private void SaveValues(Document document, IReadOnlyList<FamilyEdit> edits, Action<bool> done) =>
        RevitTask.Current.Run(CommandName, application =>
        {
            // This runs later in Revit's context, so the file may have closed meanwhile;
            // done(false) tells the dialog the values were not written while the draft stays.
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — ค่าที่พิมพ์ยังเก็บเป็นร่างไว้ในเครื่อง", MessageKind.Info);
                done(false);
                return;
            }
            // Openings are read again at save time rather than reused from Run, so edits are
            // compared with the model's current values.
            IReadOnlyList<SetTypeTextOperation> operations = LegendEdits.Operations(
                new RevitLegendReader(document).Openings(), edits);
            if (operations.Count == 0) { done(true); return; }               // บันทึกไปแล้วทั้งหมด

            ChangeSetResult result = ApplyChangeSetWithProgress(application, document,
                LegendChangeSet.SaveValues(operations));
            Log.Information("Door and window legend: {Applied} value(s) saved, {Failed} failed", result.Applied, result.Failures.Count);
            if (!result.Success) ShowFailure("บันทึกค่าลง Revit ไม่ครบ — ค่าที่พิมพ์ยังเก็บเป็นร่างไว้", result);
            done(result.Success);
        });

    private void Create(Document document, string file, IReadOnlyList<string> chosen, LegendSettings settings,
        IReadOnlyList<FamilyEdit> edits, LegendPlacement placement)
    {
        // Rows and page setup are stored before the Revit work is queued, so they persist even if
        // the file has closed or creation fails.
        LegendRows.Save(settings.Rows);                                      // ให้ครั้งหน้าเปิดแล้วขึ้นชุดเดิม
        LegendPageSetups.Save(settings.PageSetup);

        RevitTask.Current.Run(CommandName, application =>
        {
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
                return;
            }

            RevitLegendReader reader = new(document);
            HashSet<string> wanted = [.. chosen];
            IReadOnlyList<OpeningType> openings = reader.Openings();
            // saved holds the parameter writes for the edits so they go into the same change set
            // as the legend; types applies the edits in memory and keeps only the chosen type ids.
            IReadOnlyList<SetTypeTextOperation> saved = LegendEdits.Operations(openings, edits);
            List<OpeningType> types = [.. LegendEdits.Apply(openings, edits).Where(o => wanted.Contains(o.Row.TypeGlobalId))];
            if (types.Count == 0)
            { Tell("type ที่เลือกไม่อยู่ในไฟล์แล้ว — เปิดคำสั่งใหม่", MessageKind.Info); return; }

            LegendSetInFile? last = LegendSets.Last(reader.Pages());
            // Every placement except NewPage reuses the last legend set, which must still exist
            // and match the requested Separate setting.
            if (placement != LegendPlacement.NewPage &&
                (last is null || last.Separate != settings.Separate))
            { Tell("ไม่พบ Legend ชุดเดิมแล้ว — อาจถูกลบไประหว่างนี้ · สั่งใหม่แล้วเลือกสร้างหน้าใหม่", MessageKind.Info); return; }

            UseOpenLegendOperation? open = null;
            switch (placement)
            {
                case LegendPlacement.ThisSet:
                    settings = settings with { SetKey = last!.Key };
                    break;

                // This guarded case must stay above the unguarded ThisSetNewSheet case: a combined
                // legend draws into the existing legend view and takes its scale, falling back to
                // the chosen scale when the view is gone.
                case LegendPlacement.ThisSetNewSheet when !settings.Separate:
                    open = reader.OpenLegend(reader.PageView(last!.Key), 50d);
                    settings = settings with { IntoOpenLegend = true, Scale = reader.PageView(last.Key)?.Scale ?? settings.Scale };
                    break;

                case LegendPlacement.ThisSetNewSheet:
                {
                    (int doors, int windows) = LegendSets.SheetsIn(last!);
                    settings = settings with { SetKey = last.Key, DoorSheetsBefore = doors, WindowSheetsBefore = windows };
                    break;
                }

                default:
                    // NewPage gets a fresh set key from the current time.
                    settings = settings with { SetKey = LegendSets.NewKey(DateTime.Now) };
                    break;
            }

            settings = settings with { Standards = RevitStandards.Read(document) };
            LegendPlan plan = LegendLayout.Plan(types, settings);
            // Only ThisSet with separate pages replaces anything: the old pages of the last set
            // that the new plan no longer covers.
            IReadOnlyList<LegendPageInFile> replaces = placement is LegendPlacement.ThisSet && settings.Separate
                ? LegendSets.Stale(last!, plan)                              // หน้าเดิมที่เกินชุดใหม่
                : [];
            // Pictures go into a temp folder named per run down to the second; with pictures off
            // an empty map is passed.
            IReadOnlyDictionary<string, string> pictures = settings.Pictures
                ? Timed("pictures", () => reader.Pictures(types.Select(t => t.Row.TypeGlobalId),
                    Path.Combine(Path.GetTempPath(), "obtalix-legend", DateTime.Now.ToString("yyyyMMddHHmmss"))))
                : new Dictionary<string, string>();
            Log.Information("Door and window legend: {Types} type(s) on {Pages} page(s), {Pictures} picture(s)",
                types.Count, plan.Pages.Count, pictures.Count);
            using TransactionGroup group = new(document, "รายการประกอบประตูหน้าต่าง");   // ทั้งหมดเป็น undo เดียว
            group.Start();
            // Only these two exception types roll back the group and report the message; any other
            // exception leaves this handler.
            try { Timed("seed", () => { RevitLegendSeed.Ensure(document); return true; }); }
            catch (Exception exception) when (exception is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                group.RollBack();
                Log.Warning(exception, "Door and window legend: could not bring in a legend component");
                Tell(exception.Message, MessageKind.Info);
                return;
            }
            ChangeSetResult result = ApplyChangeSetWithProgress(application, document,
                LegendChangeSet.Build(plan, settings, pictures, open, saved, replaces));
            // Assimilate merges the seed and change set into one undo entry even when some changes
            // failed.
            group.Assimilate();
            // The draft is cleared only on full success, so failed values remain as a draft for
            // the next opening.
            if (result.Success) LegendDrafts.Save(file, []);                 // สร้างแล้ว — เปิดครั้งหน้าเริ่มชุดใหม่

            nint owner = Host.MainWindow;
            MessageKind kind = KindOf(result);
            string name = CommandName;
            string headline = ChangeSetReport.Headline(LegendReport.Headline(plan), result);
            IReadOnlyList<string> failures = ChangeSetReport.FailureLines(result);
            // Separate mode lists the view count and page names; combined mode lists every sheet
            // name across all pages.
            IReadOnlyList<string> all = settings.Separate
                ? [$"แยกหน้า {plan.Pages.Count} วิว · {string.Join(" · ", plan.Pages.Select(page => page.Name))}"]
                : ["Door Window Legend · หน้า " + string.Join(" · ", plan.Pages.SelectMany(page => page.Sheets).Select(sheet => sheet.Name))];
            if (MessageWindow.Show(owner, kind, name, headline, null,
                    failures, all, ["เปิดหน้า Legend", "ปิด"]) == "เปิดหน้า Legend")
            {
                // The view to open is the first planned page when separate, the reused set when
                // adding a sheet to it, otherwise the set key in settings; it switches only if the
                // same document is still active.
                View? view = reader.PageView(settings.Separate ? plan.Pages[0].Key
                    : placement is LegendPlacement.ThisSetNewSheet ? last!.Key : settings.SetKey);
                if (view is not null && application.ActiveUIDocument?.Document.Equals(document) == true)
                    application.ActiveUIDocument.ActiveView = view;
            }
        });
    }
}
