// Stand-in for Revit (the host), which can't be had here: only what the parts call.
namespace Autodesk.Revit.UI;

public partial class ExternalCommandData
{
    public UIApplication Application { get; set; } = new();
}

public partial class UIApplication
{
}
