// Stand-in for Revit (the host), which can't be had here: document events' arguments carry what
// the raiser hands them.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Events;

public partial class DocumentChangedEventArgs(Document document, ICollection<ElementId> added,
    ICollection<ElementId> modified, ICollection<ElementId> deleted) : EventArgs
{
    public Document GetDocument() => document;
    public ICollection<ElementId> GetAddedElementIds() => added.ToList();
    public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
}

public partial class DocumentClosingEventArgs(Document document) : EventArgs
{
    public Document Document { get; } = document;
}

public partial class FailuresProcessingEventArgs(FailuresAccessor failuresAccessor) : EventArgs
{
    public FailuresAccessor GetFailuresAccessor() => failuresAccessor;
}
