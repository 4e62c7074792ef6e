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
    // The stand-in has no undo: its only changes are committed transactions.
    public UndoOperation Operation => UndoOperation.TransactionCommitted;
}

public enum UndoOperation { TransactionCommitted = 0, TransactionRolledBack = 1, TransactionGroupRolledBack = 2, TransactionUndone = 3, TransactionRedone = 4 }

public partial class DocumentClosingEventArgs(Document document) : EventArgs
{
    public Document Document { get; } = document;
}

public partial class FailuresProcessingEventArgs(FailuresAccessor failuresAccessor) : EventArgs
{
    public FailuresAccessor GetFailuresAccessor() => failuresAccessor;
}
