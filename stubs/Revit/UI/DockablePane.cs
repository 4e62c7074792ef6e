// Stand-in for Revit (the host), which can't be had here: dockable panes are registered and
// shown or hidden as state; no window is drawn.
namespace Autodesk.Revit.UI;

public partial class DockablePaneId(Guid guid)
{
    public Guid Guid { get; } = guid;
    public override bool Equals(object? obj) => obj is DockablePaneId other && other.Guid == Guid;
    public override int GetHashCode() => Guid.GetHashCode();
}

public partial interface IDockablePaneProvider
{
    void SetupDockablePane(DockablePaneProviderData data);
}

public partial class DockablePaneProviderData
{
    public System.Windows.FrameworkElement? FrameworkElement { get; set; }
    public bool VisibleByDefault { get; set; } = true;
    public DockablePaneState? InitialState { get; set; } = new();
}

public partial class DockablePaneState
{
    public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
    public DockablePaneId? TabBehind { get; set; }
    public int MinimumWidth { get; set; }
}

public enum DockPosition { Top = 56, Left = 59, Right = 60, Bottom = 57, Tabbed = 61, Floating = 62 }

public static partial class DockablePanes
{
    public static partial class BuiltInDockablePanes
    {
        public static DockablePaneId ProjectBrowser { get; } = new(new Guid("b9ee7f8e-ee18-4f0c-9f39-fb2c6d1c4d2b"));
    }
}

public partial class DockablePane
{
    private static readonly Dictionary<DockablePaneId, DockablePane> Panes = new();

    private DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
    {
        Id = id;
        Title = title;
        Data = data;
        Shown = data.VisibleByDefault;
    }

    public DockablePaneId Id { get; }
    internal string Title { get; }
    internal DockablePaneProviderData Data { get; }
    private bool Shown { get; set; }

    public void Show() => Shown = true;
    public void Hide() => Shown = false;
    public bool IsShown() => Shown;

    internal static void Register(DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        if (Panes.ContainsKey(id))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A dockable pane with this id is already registered.");
        var data = new DockablePaneProviderData();
        provider.SetupDockablePane(data);
        Panes[id] = new DockablePane(id, title, data);
    }

    internal static DockablePane Registered(DockablePaneId id) =>
        Panes.TryGetValue(id, out var pane) ? pane
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("No dockable pane is registered with this id.");
}
