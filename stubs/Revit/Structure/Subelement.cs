// Stand-in for Revit (the host), which can't be had here: a part of an element (a rebar set's bars).
namespace Autodesk.Revit.DB;

public partial class Subelement
{
    private readonly Element _element;
    internal Subelement(Element element) => _element = element;
    public Reference GetReference() => new(_element);
}
