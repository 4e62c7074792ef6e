// Stand-in for Revit (the host), which can't be had here: an open document with its selection and views.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIDocument
{
    public UIDocument(Document document) : this(document, null) { }

    internal UIDocument(Document document, UIApplication? application)
    {
        Document = document;
        Application = application ?? new UIApplication(document);
        Selection = new Selection.Selection(this);
    }

    public Document Document { get; }
    public UIApplication Application { get; }
    public Selection.Selection Selection { get; }
    public View ActiveView { get => Document.ActiveView!; set => Document.ActiveView = value; }

    // Redrawing is Revit's; the document already holds every change.
    public void RefreshActiveView() { }
    public void UpdateAllOpenViews() { }
    public void ShowElements(ICollection<ElementId> elementIds) { }
    public void ShowElements(ElementId elementId) { }
    public void RequestViewChange(View view) => ActiveView = view;

    // Placing is the user's work in Revit: a posted request waits for a user who never comes here,
    // and a prompt ends as when the user presses Esc.
    public bool CanPlaceElementType(ElementType type) => type.Document == Document && type is FamilySymbol or HostObjAttributes;
    public void PostRequestForElementTypePlacement(ElementType elementType)
    {
        if (!CanPlaceElementType(elementType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type cannot be placed.");
    }
    public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) =>
        throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the placement.");

    // The views are open once shown; each keeps its own zoom.
    private readonly Dictionary<ElementId, UIView> _open = new();
    public IList<UIView> GetOpenUIViews()
    {
        if (Document.ActiveView is { } view && !_open.ContainsKey(view.Id)) _open[view.Id] = new UIView(view);
        return _open.Values.ToList();
    }
}

public partial class UIApplication
{
    internal UIApplication(Document document)
    {
        Application = document.Application;
        ActiveUIDocument = new UIDocument(document, this);
    }
}

public partial class UIView
{
    private readonly View _view;
    private XYZ _min = XYZ.Zero, _max = XYZ.Zero;
    internal UIView(View view) { _view = view; ZoomToFit(); }
    public ElementId ViewId => _view.Id;
    public IList<XYZ> GetZoomCorners() => [_min, _max];
    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { _min = viewCorner1; _max = viewCorner2; }

    // Fits the zoom to what the view shows: the union of its elements' boxes.
    public void ZoomToFit()
    {
        var boxes = new FilteredElementCollector(_view.Document, _view.Id).WhereElementIsNotElementType()
            .Select(e => e.get_BoundingBox(_view)).Where(b => b != null).ToList();
        if (boxes.Count == 0) return;
        _min = new XYZ(boxes.Min(b => b!.Min.X), boxes.Min(b => b!.Min.Y), boxes.Min(b => b!.Min.Z));
        _max = new XYZ(boxes.Max(b => b!.Max.X), boxes.Max(b => b!.Max.Y), boxes.Max(b => b!.Max.Z));
    }

    // No window shows the view here: its rectangle has no size.
    public Rectangle GetWindowRectangle() => new(0, 0, 0, 0);
}
