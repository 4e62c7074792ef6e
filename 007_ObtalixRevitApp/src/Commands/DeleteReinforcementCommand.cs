/*
 * Deletes the reinforcement this add-in created in chosen structural hosts, together with the
 * values the add-in stored on those hosts, and leaves hand-placed rebar alone. Hosts come from the
 * current selection first, or from an interactive pick if the selection yields none. Each is
 * paired with its tool id and the ids it owns. Only hosts that own something count toward the
 * confirmation summary. After the user confirms, a single transaction deletes the owned elements
 * and clears stored data on every resolved host, so one undo restores everything.
 */
namespace Obtalix.Revit.App.Commands;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

public sealed class DeleteReinforcementCommand : CommandBase
{
    protected override string CommandName => "Delete Reinforcement";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? uiDocument = commandData.Application.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        // A missing active document and a family document are both refused before the selection is
        // read.
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // Hosts maps each selected element to its host and keeps only hosts with a tool id. A
        // selection of unrelated elements therefore ends up empty and falls through to the pick
        // below.
        ICollection<ElementId> picked = uiDocument!.Selection.GetElementIds();
        List<Element> hosts = Hosts(picked
            .Select(id => document.GetElement(id))
            .OfType<Element>());

        if (hosts.Count == 0)
        {
            hosts = Hosts(PickWithBar.Many(
                uiDocument,
                commandData.Application.MainWindowHandle,
                new RebarHostsOnly(),
                "DeleteReinforcement",
                CommandName,
                "คลิกหรือลากกรอบ พื้น คาน เสา ฐานราก บันได (ปนกันได้) · Finish = ต่อไป · Esc = ยกเลิก")
                .Select(document.GetElement)
                .OfType<Element>());
        }

        if (hosts.Count == 0)
        {
            return Result.Cancelled;
        }

        // The template view ids are passed to Owned for every host; how they affect ownership is
        // decided there.
        List<string> templates = FootingTemplateViews.Templates().Webwide.Select(t => t.Id).ToList();
        List<(Element Host, string? ToolId, IReadOnlyList<ElementId> Owned)> results = hosts
            .Select(h => (
                h,
                RevitRebarHosts.ToolOf(h),
                RevitRebarHosts.Owned(h, templates)))
            .ToList();

        // A host with a tool id but no owned elements is dropped here. If all are dropped, the
        // user is told and nothing changes.
        List<(Element Host, string? ToolId, IReadOnlyList<ElementId> Owned)> carriers = results
            .Where(o => o.Owned.Count > 0)
            .ToList();
        if (carriers.Count == 0)
        {
            Tell(
                $"ไม่มีเหล็กที่ add-in สร้างในชิ้นส่วนที่เลือก ({hosts.Count} ชิ้น)\n\n"
                + "เหล็กที่วางเองไม่ถูกแตะ — ลบเองได้ตามปกติของ Revit",
                MessageKind.Info);
            return Result.Cancelled;
        }

        var summary = HostRebarSettings.Summary(carriers.Select(o => (o.ToolId, o.Owned.Count)));
        if (!MessageWindow.Ask(
            commandData.Application.MainWindowHandle,
            CommandName,
            $"ลบเหล็กเสริม — {summary}",
            "ลบเฉพาะเหล็กที่ add-in สร้าง และค่าที่เก็บไว้ในชิ้นส่วน · เหล็กที่วางเองไม่ถูกแตะ · Ctrl+Z ย้อนได้ทั้งชุด",
            "ลบ",
            "ยกเลิก"))
        {
            return Result.Cancelled;
        }

        // Distinct keeps an element listed by two hosts from being passed to Delete twice.
        List<ElementId> ids = carriers.SelectMany(o => o.Owned).Distinct().ToList();

        using (var tx = new Transaction(document, "Delete Reinforcement: ลบเหล็กเสริม"))
        {
            tx.Start();
            document.Delete(ids);
            // The loop runs over results, not carriers, so a host that had a tool id but owned
            // nothing still has its stored values removed in the same transaction.
            foreach ((Element host, _, _) in results)
            {
                RevitRebarHosts.Remove(host);
            }

            tx.Commit();
        }

        Log.Information(
            "Delete Reinforcement: {Summary} ({Ids} elements)",
            summary,
            ids.Count);
        // The selection is cleared after the commit, because it may still hold ids that were just
        // deleted.
        uiDocument.Selection.SetElementIds(new List<ElementId>());

        return Result.Succeeded;
    }

    /// <summary>Only hosts this add-in placed rebar into, distinct.</summary>
    private static List<Element> Hosts(IEnumerable<Element> elements) =>
        elements
            .Select(RevitRebarHosts.HostOf)
            .OfType<Element>()
            .Where(h => RevitRebarHosts.ToolOf(h) != null)
            .GroupBy(h => h.Id)
            .Select(g => g.First())
            .ToList();
}
