namespace Obtalix.Core.Colorizer
{
    /// <summary>Which elements of the view are grouped: all of them, or only the selected ones.</summary>
    public enum ColorizeScope
    {
        AllViewElements,
        SelectedElements,
    }
}
