using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Auto Wiring 2D opens a modeless bar for the active plan view. The user picks
/// source devices and a destination device. The planner offers alternative routes.
/// The chosen route is previewed in the plan and then drawn as detail lines.
/// Pressing the button again on the same view brings its bar forward. On another
/// view, the old bar is closed and a new one opens.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class AutoWiringCommand : CommandBase
{
    /// <summary>
    /// Only one bar is kept across runs of the command; a newer run replaces it.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "Auto Wiring 2D";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (ui is null || document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var view = ui.ActiveView;
        // A non-null reason means the active view cannot host the bar, and the text is shown to
        // the user as it is.
        var reason = RevitWiringReader.WhyNot(view);
        if (reason != null)
        {
            Tell(reason, MessageKind.Info);
            return Result.Cancelled;
        }

        var open = _open;
        if (open != null && open.IsOpen)
        {
            // The same document and view reuse the open bar, so its picks and planned routes are
            // kept.
            if (open.IsOn(document, view.Id))
            {
                open.Activate();
                return Result.Succeeded;
            }
            open.Close();
        }

        // Preview lines left over from an earlier bar are cleared before a new one opens.
        if (RevitWiringReader.PreviewLines(document) > 0)
        {
            // The clear uses an empty view id because no session exists yet to supply one.
            ApplyChangeSet(document, WiringChangeSet.Clear(string.Empty), null, default, null);
        }

        // The cast holds because WhyNot returned no reason for this view.
        _open = new Session(this, ui, (ViewPlan)view, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }
}
