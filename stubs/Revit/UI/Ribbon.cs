// Stand-in for Revit (the host), which can't be had here: the ribbon is held as plain data that
// the caller (and the example host) can read back.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public partial class UIControlledApplication
{
    private readonly List<string> _tabs = new();
    private readonly List<RibbonPanel> _panels = new();

    public IReadOnlyList<string> Tabs => _tabs;

    public void CreateRibbonTab(string tabName)
    {
        if (_tabs.Contains(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with this name already exists: " + tabName);
        _tabs.Add(tabName);
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!_tabs.Contains(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName);
        // Panel names are not checked for repeats here; Revit throws when the tab already has a
        // panel of that name.
        var panel = new RibbonPanel(tabName, panelName);
        _panels.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.TabName == tabName).ToList();
}

public partial class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }

    public string TabName { get; }
    public string Name { get; }
    public IList<RibbonItem> GetItems() => _items.ToList();

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        // Item names are not checked for repeats here; Revit throws when the panel already holds
        // an item of that name.
        RibbonItem item = itemData switch
        {
            PushButtonData push => new PushButton(push),
            PulldownButtonData pull => new PulldownButton(pull),
            _ => new RibbonItem(itemData.Name, itemData.Text)
        };
        _items.Add(item);
        return item;
    }
}

public abstract partial class RibbonItemData(string name)
{
    public string Name { get; } = name;
    public string Text { get; set; } = name;
    public string? ToolTip { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
}

public partial class ButtonData(string name, string text) : RibbonItemData(name)
{
    public new string Text { get => base.Text; set => base.Text = value; }
    internal string InitialText { get; } = text;
}

public partial class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string? className) : base(name, text)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className ?? string.Empty;
    }

    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
}

public partial class PulldownButtonData : ButtonData
{
    public PulldownButtonData(string name, string text) : base(name, text) { Text = text; }
}

public partial class RibbonItem(string name, string text)
{
    public string Name { get; } = name;
    public string ItemText { get; set; } = text;
    public string? ToolTip { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
}

public partial class PushButton : RibbonItem
{
    internal PushButton(PushButtonData data) : base(data.Name, data.Text)
    {
        ToolTip = data.ToolTip;
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
        Image = data.Image;
        LargeImage = data.LargeImage;
    }

    public string AssemblyName { get; }
    public string ClassName { get; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
}

public partial class PulldownButton : RibbonItem
{
    private readonly List<PushButton> _buttons = new();

    internal PulldownButton(PulldownButtonData data) : base(data.Name, data.Text) { ToolTip = data.ToolTip; }

    public PushButton AddPushButton(PushButtonData buttonData)
    {
        var button = new PushButton(buttonData);
        _buttons.Add(button);
        return button;
    }

    public IList<PushButton> GetItems() => _buttons.ToList();

    /// <summary>
    /// This adds nothing, unlike Revit, which puts a separator line after the buttons added so far.
    /// </summary>
    public void AddSeparator() { }
}
