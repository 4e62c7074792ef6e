// Stand-in for Revit (the host), which can't be had here: Revit's own ribbon control (AdWindows).
// No Revit window is shown here, so there is no ribbon control to reach.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

public static partial class ComponentManager
{
    /// <summary>
    /// This is always null here, while in Revit it gives the main ribbon, so callers must handle
    /// null.
    /// </summary>
    public static RibbonControl? Ribbon => null;
}

public partial class RibbonControl : Control
{
    public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
}

public partial class RibbonTab
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
    public IList<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
}

public partial class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
    public bool IsVisible { get; set; } = true;
}

public partial class RibbonPanelSource
{
    public string Title { get; set; } = string.Empty;
    public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
}

public enum RibbonItemSize { Standard = 0, Large = 1 }

public partial class RibbonItem
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string AutomationName { get; set; } = string.Empty;
    public object? ToolTip { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    public RibbonItemSize Size { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
}

public partial class RibbonButton : RibbonItem
{
    public Orientation Orientation { get; set; }
    public ICommand? CommandHandler { get; set; }
}

public partial class RibbonListButton : RibbonButton
{
    public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
}

public partial class RibbonRowPanel : RibbonItem
{
    public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
}
