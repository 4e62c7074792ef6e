// Stand-in for Revit (the host), which can't be had here: the selection is held as ids; with no
// user to pick, every Pick* call ends as Revit's does when the user presses Esc.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public partial class Selection
{
    private readonly UIDocument _owner;
    private List<ElementId> _ids = new();
    private List<Reference> _references = new();

    internal Selection(UIDocument owner) => _owner = owner;

    public ICollection<ElementId> GetElementIds() => _ids.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds)
    {
        _ids = elementIds.Distinct().ToList();
        _owner.Application.RaiseSelectionChanged(_owner);
    }

    /// <summary>
    /// References are kept apart from the ids here, so setting them changes no id and raises no
    /// event, whereas in Revit the references given become the selection.
    /// </summary>
    public void SetReferences(IList<Reference> references) => _references = references.ToList();
    public IList<Reference> GetReferences() => _references.ToList();

    private static Exception Cancelled() =>
        new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");

    public Reference PickObject(ObjectType objectType) => throw Cancelled();
    public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled();
    /// <summary>
    /// No filter is ever asked here; in Revit, AllowElement and AllowReference are called on the
    /// candidates while the user picks.
    /// </summary>
    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected) => throw Cancelled();
    public XYZ PickPoint() => throw Cancelled();
    public XYZ PickPoint(string statusPrompt) => throw Cancelled();
    public XYZ PickPoint(ObjectSnapTypes snapSettings) => throw Cancelled();
    public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw Cancelled();
    public PickedBox PickBox(PickBoxStyle style) => throw Cancelled();
    public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => throw Cancelled();
}

public partial interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

public enum PickBoxStyle { Crossing = 0, Enclosing = 1, Directional = 2 }

[Flags]
public enum ObjectSnapTypes
{
    None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32,
    Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CodeCircle = 1024
}

public partial class PickedBox(XYZ min, XYZ max)
{
    public XYZ Min { get; } = min;
    public XYZ Max { get; } = max;
}
