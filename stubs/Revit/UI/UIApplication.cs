// Stand-in for Revit (the host), which can't be had here: the running session, with one open document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    public UIApplication() : this(new ApplicationServices.Application()) { }

    public UIApplication(ApplicationServices.Application application)
    {
        Application = application;
        ActiveUIDocument = new UIDocument(application.NewDocument(string.Empty, false), this);
        _session = this;
    }

    // The running session, as Revit hands it to external event handlers: the last one made.
    private static UIApplication? _session;
    internal static UIApplication Session => _session ?? new UIApplication();

    public ApplicationServices.Application Application { get; }
    public UIDocument? ActiveUIDocument { get; internal set; }
    // There is no Revit window here: no handle, and extents of no size.
    public IntPtr MainWindowHandle => IntPtr.Zero;
    public Rectangle MainWindowExtents => new(0, 0, 0, 0);

    public event EventHandler<Events.SelectionChangedEventArgs>? SelectionChanged;

    public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Registered(id);

    // A posted command runs in Revit's UI after the caller returns; Revit's commands don't run here.
    public void PostCommand(RevitCommandId commandId) { }

    public UIDocument OpenAndActivateDocument(string fileName)
    {
        var uiDocument = new UIDocument(Application.OpenDocumentFile(fileName), this);
        ActiveUIDocument = uiDocument;
        return uiDocument;
    }

    // A drag needs the user to drop it somewhere; with no user here nothing is dropped.
    public static void DoDragDrop(object data, IDropHandler handler) { }

    internal void RaiseSelectionChanged(UIDocument uiDocument) =>
        SelectionChanged?.Invoke(this, new Events.SelectionChangedEventArgs(uiDocument.Document, uiDocument.Selection.GetElementIds()));
}
