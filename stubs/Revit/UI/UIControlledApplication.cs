// Stand-in for Revit (the host), which can't be had here: the start-up side of the session.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIControlledApplication
{
    public ApplicationServices.ControlledApplication ControlledApplication { get; } = new();
    public IntPtr MainWindowHandle => IntPtr.Zero;

    public event EventHandler<IdlingEventArgs>? Idling;
    public event EventHandler<ViewActivatedEventArgs>? ViewActivated;
    public event EventHandler<Events.SelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<DockableFrameVisibilityChangedEventArgs>? DockableFrameVisibilityChanged;

    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
        DockablePane.Register(id, title, provider);
}
