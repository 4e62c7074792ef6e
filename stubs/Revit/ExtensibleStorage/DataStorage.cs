// Stand-in for Revit (the host), which can't be had here: an element that only carries entities.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class DataStorage : Element
{
    public static DataStorage Create(Document document) => document.Add(new DataStorage());
}
