// Stand-in for Revit (the host), which can't be had here: the UI events' arguments carry what
// the raiser hands them.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

public partial class IdlingEventArgs : EventArgs
{
}

public partial class SelectionChangedEventArgs(Document document, ICollection<ElementId> selected) : EventArgs
{
    public Document GetDocument() => document;
    public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(selected);
}

public partial class ViewActivatedEventArgs(View currentActiveView) : EventArgs
{
    public View CurrentActiveView { get; } = currentActiveView;
}

public partial class DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown) : EventArgs
{
    public DockablePaneId PaneId { get; } = paneId;
    public bool DockableFrameShown { get; } = shown;
}
