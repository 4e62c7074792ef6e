// Stand-in for Revit (the host), which can't be had here: a panel's shown title, its name until set.
namespace Autodesk.Revit.UI;

public partial class RibbonPanel
{
    private string? _title;
    public string Title { get => _title ?? Name; set => _title = value; }
}
