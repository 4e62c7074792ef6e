using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>A floor, beam, column, wall or foundation in the model — any host that one of the rebar tools can edit.</summary>
internal sealed class RebarHostsOnly : ISelectionFilter
{
    /// <summary>
    /// Accepts a bar or a host only when it resolves to a host that some tool can edit, so a pick
    /// always leads to a dialog.
    /// </summary>
    public bool AllowElement(Element e)
    {
        var host = RevitRebarHosts.HostOf(e);
        return host is not null && RevitRebarHosts.ToolOf(host) is not null;
    }

    public bool AllowReference(Reference r, XYZ p) => false;
}

/// <summary>
/// Obtalix ▸ Edit Reinforcement — pick a floor, beam, column, wall, stair or foundation (or one of its bars) and
/// open the dialog of the tool that reinforces it, with the settings it was made with.
/// </summary>
public sealed class EditReinforcementCommand : CommandBase
{
    protected override string CommandName => "Edit Reinforcement";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", Obtalix.Ui.MessageKind.Info);
            return Result.Cancelled;
        }
        var parent = commandData.Application.MainWindowHandle;
        var selected = ui!.Selection.GetElementIds();
        // The first selected element that maps to an editable host is used; when none does, the
        // user is asked to pick.
        Element? host = selected
            .Select(document.GetElement).OfType<Element>().Select(RevitRebarHosts.HostOf)
            .FirstOrDefault(h => h is not null && RevitRebarHosts.ToolOf(h) is not null);
        if (host is null)
        {
            var picked = PickWithBar.One(ui, parent, new RebarHostsOnly(), "EditReinforcement",
                "Edit Reinforcement", "คลิกพื้น คาน เสา ฐานราก บันได (หรือเหล็กในนั้น) ที่จะแก้ · Esc = ยกเลิก");
            var element = document.GetElement(picked);
            host = element is not null ? RevitRebarHosts.HostOf(element) : null;
        }
        // A cancelled pick or an element with no tool ends here as Cancelled.
        if (host is null || RevitRebarHosts.ToolOf(host) is not { } tool) return Result.Cancelled;

        // Null when the host carries no stored settings; every tool below then opens with its
        // defaults.
        var host_settings = RevitRebarHosts.Read(host);         // which kinds were made, and with which settings
        var target = new List<ElementId> { host.Id };
        // Elements named in the settings are selected with the host, skipping missing ones and
        // duplicates.
        foreach (var id in host_settings?.With ?? [])           // plus the elements the settings name
        {
            var with = document.GetElement(id);
            if (with is not null && !target.Contains(with.Id)) target.Add(with.Id);
        }
        ui.Selection.SetElementIds(target);

        Log.Information("Edit Reinforcement: {Tool} {Host} ({Kind}, settings {Kept})", tool, host.Id.Value,
            host_settings?.Kind, host_settings is not null);
        switch (tool)
        {
            case "slab":
                SlabRebarCommand.Open(ui, parent,
                    Enum.TryParse(host_settings?.Kind, out SbKind sk) ? sk : default,
                    host_settings);
                break;
            case "wall":
                WallRebarCommand.Open(ui, parent, host_settings);
                break;
            case "stair":
                StairRebarCommand.Open(ui, parent,
                    Enum.TryParse(host_settings?.Kind, out StKind ks) ? ks : default, host_settings);
                break;
            case "beam":
                // With no stored kind, more than one target element means a continuous beam; otherwise the
                // kind defaults.
                BeamRebarCommand.Open(ui, parent,
                    Enum.TryParse(host_settings?.Kind, out BmKind bm) ? bm
                        : target.Count > 1 ? BmKind.Continuous : default,
                    host_settings);
                break;
            case "column":
                ColumnRebarCommand.Open(ui, parent, host_settings);
                break;
            // A footing that is not a FamilyInstance falls through to the default branch.
            case "footing" when host is FamilyInstance footing:
                FootingBarsCommand.Open(ui, parent,
                    Enum.TryParse(host_settings?.Kind, out FoKind k) ? k : FootingBarsCommand.KindOf(footing),
                    host_settings);  break;
            default:
                // Open returns false with an optional reason; the generic message covers a null
                // reason.
                if (new FootingRebarBarCommand().Open(ui, parent, out var reason) is false)
                {
                    Tell(reason ?? "เปิดเหล็กเสริมฐานรากไม่ได้", Obtalix.Ui.MessageKind.Info);
                    return Result.Cancelled;
                }
                break;
        }
        return Result.Succeeded;
    }
}
