using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Obtalix.Core.Bridge;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App;

/// <summary>
/// Which commands this build opens, read from the build's <c>OpenCommands</c> setting (an
/// assembly metadata entry): the OBTALIX tab shows only the buttons of open commands, and a
/// command that is not open says so instead of running (see <c>CommandBase.Execute</c>).
/// </summary>
internal static class OpenCommandsRibbon
{
    /// <summary>The commands this build opens.</summary>
    public static OpenCommands Current { get; } = OpenCommands.Parse(typeof(OpenCommandsRibbon).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "OpenCommands")?.Value);

    /// <summary>
    /// The go-live build, the one that opens every command, also asks every command for a
    /// signed-in licence.
    /// </summary>
    public static bool RequireSignIn => Current.OpensAll;

    /// <summary>
    /// Hides the buttons of commands that are not open. The ribbon is built after this add-in
    /// starts, so the tab is gone through on the first Idling, once.
    /// </summary>
    public static void Start(UIControlledApplication application)
    {
        void Hide(object? sender, IdlingEventArgs e)
        {
            application.Idling -= Hide;
            try
            {
                foreach (var panel in application.GetRibbonPanels(RibbonCommand.Tab))
                    foreach (var item in panel.GetItems())
                        item.Visible = Current.IsButtonOpen(item.Name);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                or Autodesk.Revit.Exceptions.ApplicationException)
            {
                Log.Warning(ex, "Open commands ribbon");
            }
        }
        application.Idling += Hide;
    }
}
