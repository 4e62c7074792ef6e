// Stand-in for Revit (the host), which can't be had here: the application a document belongs to.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private ApplicationServices.Application? _application;
    public ApplicationServices.Application Application { get => _application ??= new(); internal set => _application = value; }
}
