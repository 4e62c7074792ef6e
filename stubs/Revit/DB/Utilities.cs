// Stand-in for Revit (the host), which can't be had here: Revit's utility classes, working on the
// elements the document holds (moving, copying, joining, faces of hosts, defaults, worksharing).
namespace Autodesk.Revit.DB;

public static partial class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
        Move(document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element."), translation);
    public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
    {
        foreach (var id in elementsToMove) MoveElement(document, id, translation);
    }

    private static void Move(Element element, XYZ translation)
    {
        switch (element)
        {
            case Viewport vp: vp.SetBoxCenter(vp.GetBoxCenter().Add(translation)); break;
            case TextElement t: t.Coord = t.Coord.Add(translation); break;
            case IndependentTag tag: tag.TagHeadPosition = tag.TagHeadPosition.Add(translation); break;
            case ImageInstance image: image.SetLocation(image.GetLocation(BoxPlacement.Center).Add(translation), BoxPlacement.Center); break;
            case Level level: level.Elevation += translation.Z; break;
            case Grid grid: grid.SetModelCurve(grid.Curve.CreateTransformed(Transform.CreateTranslation(translation))); break;
            case CurveElement c: c.GeometryCurve = c.GeometryCurve.CreateTransformed(Transform.CreateTranslation(translation)); break;
            case Dimension d: d.Curve = d.Curve.CreateTransformed(Transform.CreateTranslation(translation)); break;
            case RevitLinkInstance link: link.MoveBy(translation); break;
            default:
                if (element.Location is null || !element.Location.Move(translation))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element can't be moved.");
                break;
        }
    }

    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        var element = document.GetElement(elementToRotate) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
        if (element.Location is null || !element.Location.Rotate(axis, angle))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element can't be rotated.");
    }

    public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
    {
        var copies = elementsToCopy.Select(id => document.Add(document.GetElement(id)!.CloneElement())).ToList();
        foreach (var c in copies) if (translation.GetLength() > 0) Move(c, translation);
        return copies.Select(c => c.Id).ToList();
    }

    // Copies between documents or into another view; types the destination already has by name are
    // used instead of copies when the handler says so.
    public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform? transform, CopyPasteOptions options) =>
        CopyInto(sourceDocument, elementsToCopy, destinationDocument, null, transform, options);
    public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform? additionalTransform, CopyPasteOptions options) =>
        CopyInto(sourceView.Document, elementsToCopy, destinationView.Document, destinationView, additionalTransform, options);

    private static ICollection<ElementId> CopyInto(Document source, ICollection<ElementId> ids, Document target, View? view, Transform? transform, CopyPasteOptions options)
    {
        var result = new List<ElementId>();
        foreach (var original in ids.Select(source.GetElement).OfType<Element>())
        {
            if (original is ElementType type && target != source
                && target.Elements.OfType<ElementType>().FirstOrDefault(t => t.GetType() == type.GetType() && t.Name == type.Name) is { } same)
            {
                var action = options.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs([same.Id])) ?? DuplicateTypeAction.UseDestinationTypes;
                if (action == DuplicateTypeAction.UseDestinationTypes) { result.Add(same.Id); continue; }
            }
            var copy = target.Add(original.CloneElement());
            if (view is not null && original.OwnerViewId != ElementId.InvalidElementId) copy.OwnerViewId = view.Id;
            if (transform is not null && !transform.IsIdentity && copy.Location is { } location)
            {
                if (location is LocationPoint lp) lp.Point = transform.OfPoint(lp.Point);
                else if (location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(transform);
            }
            result.Add(copy.Id);
        }
        return result;
    }
}

public partial class CopyPasteOptions
{
    internal IDuplicateTypeNamesHandler? Handler { get; private set; }
    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
}

public partial interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public partial class DuplicateTypeNamesHandlerArgs
{
    private readonly ICollection<ElementId> _types;
    internal DuplicateTypeNamesHandlerArgs(ICollection<ElementId> types) => _types = types;
}

// Joined pairs are held by the document, with which of the two cuts the other.
public static partial class JoinGeometryUtils
{
    public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
        document.Joins.Any(j => Same(j, firstElement.Id, secondElement.Id));
    public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
    {
        if (firstElement.Id == secondElement.Id || AreElementsJoined(document, firstElement, secondElement))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined or the same.");
        var join = (cutting: firstElement.Id, cut: secondElement.Id);
        document.Joins.Add(join);
        document.Changed(() => document.Joins.Remove(join));
    }
    public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
    {
        var join = document.Joins.FirstOrDefault(j => Same(j, firstElement.Id, secondElement.Id));
        if (join == default) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        return join.cutting == firstElement.Id;
    }
    public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
    {
        var at = document.Joins.FindIndex(j => Same(j, firstElement.Id, secondElement.Id));
        if (at < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        var join = document.Joins[at];
        document.Joins[at] = (join.cut, join.cutting);
        document.Changed(() => document.Joins[at] = join);
    }
    public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
        document.Joins.Where(j => j.cutting == element.Id || j.cut == element.Id).Select(j => j.cutting == element.Id ? j.cut : j.cutting).ToList();
    private static bool Same((ElementId cutting, ElementId cut) j, ElementId a, ElementId b) =>
        (j.cutting == a && j.cut == b) || (j.cutting == b && j.cut == a);
}

public partial class Document
{
    internal List<(ElementId cutting, ElementId cut)> Joins { get; } = new();
}

// The faces of a host's own solids, by which way they look.
public static partial class HostObjectUtils
{
    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType sideType)
    {
        if (hostObject is not Wall wall) return [];
        var outward = sideType == ShellLayerType.Exterior ? wall.Orientation : wall.Orientation.Negate();
        return Faces(wall).Where(f => f.FaceNormal.DotProduct(outward) > 0.999).Select(f => f.Reference).ToList();
    }
    public static IList<Reference> GetTopFaces(HostObject hostObject) =>
        Faces(hostObject).Where(f => f.FaceNormal.Z > 1e-3).Select(f => f.Reference).ToList();
    private static IEnumerable<PlanarFace> Faces(HostObject host) => host.Solids().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>();
}

public static partial class WallUtils
{
    /// <summary>
    /// This stub only clears a flag, and an end other than 0 or 1 fails on the array index. Revit
    /// throws its own ArgumentOutOfRangeException for a bad end and also breaks a join that already
    /// exists at that end.
    /// </summary>
    public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.JoinsAllowed[end] = false;
}

public partial class Wall
{
    internal bool[] JoinsAllowed { get; } = [true, true];
}

public partial class Document
{
    private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new();
    private readonly Dictionary<ElementId, ElementId> _defaultFamilyTypes = new();

    // The set default, else the first type of the group's kind the document holds.
    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
    {
        if (_defaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) is not null) return id;
        // Only the five groups listed here find a fallback type in this stub; any other group
        // gives InvalidElementId unless a default was set. Revit keeps defaults for many more
        // element type groups.
        Func<Element, bool> kind = defaultTypeId switch
        {
            ElementTypeGroup.TextNoteType => e => e is TextNoteType,
            ElementTypeGroup.FilledRegionType => e => e is FilledRegionType,
            ElementTypeGroup.LinearDimensionType => e => e is DimensionType { StyleType: DimensionStyleType.Linear } and not SpotDimensionType,
            ElementTypeGroup.ViewTypeFloorPlan => e => e is ViewFamilyType { ViewFamily: ViewFamily.FloorPlan },
            ElementTypeGroup.ViewTypeStructuralPlan => e => e is ViewFamilyType { ViewFamily: ViewFamily.StructuralPlan },
            _ => _ => false
        };
        return Elements.Where(kind).OrderBy(e => e.Id).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }
    /// <summary>
    /// This stub stores any id for any group without checking it, while Revit throws when the id is
    /// not a type valid for that group.
    /// </summary>
    public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId) => _defaultTypes[defaultTypeId] = typeId;

    public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
    {
        if (_defaultFamilyTypes.TryGetValue(familyCategoryId, out var id) && GetElement(id) is not null) return id;
        return Elements.OfType<FamilySymbol>().Where(s => s.Category?.Id == familyCategoryId).OrderBy(s => s.Id).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    // Worksharing, the cloud and links are Revit server features this stand-in's documents don't have.
    public bool IsWorkshared => false;
    public bool IsModelInCloud => false;
    public bool IsLinked => false;
    public WorksetTable GetWorksetTable() => new();

    // Elements nothing uses: element types that no element is of, and no view template, among the candidates.
    public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
    {
        // Only element types that no element uses are offered here. Revit's purge also reports
        // other unused elements, such as families and materials.
        var used = Elements.Where(e => e is not ElementType).Select(e => e.GetTypeId()).ToHashSet();
        return Elements.OfType<ElementType>()
            .Where(t => !used.Contains(t.Id) && t is not FamilySymbol { Family: null } && (categories.Count == 0 || (t.Category is { } c && categories.Contains(c.Id))))
            .Where(t => t is not ViewFamilyType)
            .Select(t => t.Id).ToHashSet();
    }

    public Autodesk.Revit.DB.Architecture.Room? GetRoomAtPoint(XYZ point) =>
        Elements.OfType<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.IsPointInRoom(point));
}

public partial class WorksetId(int id) : IEquatable<WorksetId>
{
    internal int IntegerValue { get; } = id;
    public static WorksetId InvalidWorksetId { get; } = new(-1);
    public bool Equals(WorksetId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => obj is WorksetId w && Equals(w);
    public override int GetHashCode() => IntegerValue;
    public static bool operator ==(WorksetId? a, WorksetId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(WorksetId? a, WorksetId? b) => !(a == b);
}

public partial class WorksetTable
{
    public Workset? GetWorkset(WorksetId id) => null;
}

public partial class Workset
{
    public string Name { get; internal set; } = string.Empty;
}

public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }

public static partial class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => Status(document);
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner) { owner = string.Empty; return Status(document); }
    private static CheckoutStatus Status(Document document) => document.IsWorkshared ? CheckoutStatus.NotOwned : CheckoutStatus.OwnedByCurrentUser;
    public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) => new();
}

public partial class WorksharingTooltipInfo
{
    public string Owner { get; internal set; } = string.Empty;
}

public partial class Element
{
    public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;
    public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
    public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
    public DesignOption? DesignOption { get; internal set; }

    public bool CanBeHidden(View view) => view.CanCategoryBeHidden(Category?.Id ?? ElementId.InvalidElementId) && view.Shows(this);
    public bool IsHidden(View view) => !view.IsShownHere(this);

    // Materials of the element's type layers.
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
        returnPaintMaterials ? [] :
        (Document.GetElement(GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetLayers().Select(l => l.MaterialId)
            .Where(id => id != ElementId.InvalidElementId).Distinct().ToList()
        ?? (get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() is { } m && m != ElementId.InvalidElementId ? [m] : []);

    // What would go with this element when it is deleted.
    public IList<ElementId> GetDependentElements(ElementFilter? filter)
    {
        var found = new List<ElementId>();
        var queue = new Queue<ElementId>([Id]);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            foreach (var e in Document.Elements.Where(e => e.DependsOn(id) && !found.Contains(e.Id))) { found.Add(e.Id); queue.Enqueue(e.Id); }
        }
        return found.Prepend(Id).Select(Document.GetElement).OfType<Element>().Where(e => filter is null || filter.PassesElement(e)).Select(e => e.Id).ToList();
    }
}

public partial class DesignOption : Element
{
    public bool IsPrimary { get; internal set; }
}

public partial class View
{
    // Callouts and other referencing views made from a parent view.
    public ElementId GetCalloutParentId() => (this as ViewSection)?.ParentViewId ?? ElementId.InvalidElementId;
    private HashSet<ElementId> _uncontrolled = new();
    public ISet<ElementId> GetNonControlledTemplateParameterIds() => _uncontrolled.ToHashSet();
}

public partial class StartingViewSettings : Element
{
    public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    public static StartingViewSettings GetStartingViewSettings(Document document) =>
        document.Elements.OfType<StartingViewSettings>().FirstOrDefault() ?? document.Add(new StartingViewSettings());
}

public static partial class DocumentValidation
{
    // Revit won't delete the last view of a document or an open view's only sheet; the rest may go.
    public static bool CanDeleteElement(Document document, ElementId elementId) =>
        document.GetElement(elementId) is { } e && !(e is View && document.Elements.OfType<View>().Count(v => !v.IsTemplate) <= 1);
}

public static partial class ExportUtils
{
    // Revit's export id is a GUID fixed by the element's unique id.
    public static Guid GetExportId(Document document, ElementId elementId)
    {
        var unique = document.GetElement(elementId)?.UniqueId ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
        // A Revit unique id is a GUID with a hex suffix, so the parse fails and the MD5 hash is
        // used. The result won't match the export id Revit gives the same element.
        return Guid.TryParse(unique, out var g) ? g : new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(unique)));
    }
}

public static partial class ReferenceableViewUtils
{
    public static ElementId GetReferencedViewId(Document document, ElementId referenceViewId) =>
        (document.GetElement(referenceViewId) as View)?.PrimaryViewId ?? ElementId.InvalidElementId;
}

// Draw order of detail elements in a view: later in the list draws on top.
public static partial class DetailElementOrderUtils
{
    public static void BringToFront(Document document, View view, ICollection<ElementId> detailElementIds) => Order(document, view, detailElementIds, true);
    public static void SendToBack(Document document, View view, ICollection<ElementId> detailElementIds) => Order(document, view, detailElementIds, false);
    /// <summary>
    /// This stub reorders whatever ids it gets, even ones that are not detail elements of the view,
    /// which are then added to its order. Revit throws for such ids.
    /// </summary>
    private static void Order(Document document, View view, ICollection<ElementId> ids, bool front)
    {
        var order = document.DrawOrder(view.Id);
        order.RemoveAll(ids.Contains);
        if (front) order.AddRange(ids); else order.InsertRange(0, ids);
    }
}

public partial class Document
{
    private readonly Dictionary<ElementId, List<ElementId>> _drawOrder = new();
    internal List<ElementId> DrawOrder(ElementId viewId) =>
        _drawOrder.TryGetValue(viewId, out var l) ? l : _drawOrder[viewId] = Elements.Where(e => e.OwnerViewId == viewId).Select(e => e.Id).ToList();
}

public static partial class AdaptiveComponentInstanceUtils
{
    public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance famInst) =>
        famInst.Document.Elements.OfType<ReferencePoint>().Where(p => p.HostId == famInst.Id).Select(p => p.Id).ToList();
    public static bool IsAdaptiveComponentInstance(FamilyInstance famInst) => famInst.Symbol.Family.FamilyPlacementType == FamilyPlacementType.Adaptive;
    // The instance gets a reference point for each placement point of its family, where the family has it.
    public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol famSymb)
    {
        if (famSymb.Family.FamilyPlacementType != FamilyPlacementType.Adaptive)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not an adaptive component.");
        var instance = FamilyInstance.Place(document, famSymb, new LocationPoint(XYZ.Zero), null, null, Structure.StructuralType.NonStructural);
        foreach (var point in famSymb.Family.AdaptivePoints) document.Add(new ReferencePoint { Position = point, HostId = instance.Id });
        return instance;
    }
}

public enum AdaptivePointType { PlacementPoint = 0, ReferencePoint = 1, ShapeHandlePoint = 2 }

public static partial class AdaptiveComponentFamilyUtils
{
    // Makes a reference point of an adaptive family its next placement point.
    public static void MakeAdaptivePoint(Document doc, ElementId refPointId, AdaptivePointType type)
    {
        if (doc.OwnerFamily?.FamilyPlacementType != FamilyPlacementType.Adaptive || doc.GetElement(refPointId) is not ReferencePoint point)
            throw new Autodesk.Revit.Exceptions.ArgumentException("refPointId is not a reference point of an adaptive family.");
        // This stub only promotes points to placement points; any other type returns with no
        // change. In Revit, ReferencePoint turns an adaptive point back into a plain reference
        // point, and ShapeHandlePoint makes it a shape handle point.
        if (type != AdaptivePointType.PlacementPoint || point.PlacementNumber > 0) return;
        var number = PlacementPoints(doc).Count() + 1;
        point.PlacementNumber = number;
        doc.Changed(() => point.PlacementNumber = 0);
    }

    internal static IEnumerable<ReferencePoint> PlacementPoints(Document familyDocument) =>
        familyDocument.Elements.OfType<ReferencePoint>().Where(p => p.PlacementNumber > 0).OrderBy(p => p.PlacementNumber);
}

public partial class OpenOptions
{
    public DetachFromCentralOption DetachFromCentralOption { get; set; }
}

// The loaded classification standard (Assembly Code) of a document: its keys and the file it came from.
// A project document always has one (empty until a file is loaded); a family document has none.
public partial class AssemblyCodeTable : Element
{
    public List<KeyBasedTreeEntry> Entries { get; } = new();
    public string? SourcePath { get; set; }
    public static AssemblyCodeTable? GetAssemblyCodeTable(Document document) => document.Elements.OfType<AssemblyCodeTable>().FirstOrDefault()
        ?? (document.IsFamilyDocument ? null : document.Add(new AssemblyCodeTable()));
    public IList<KeyBasedTreeEntry> GetKeyBasedTreeEntries() => Entries.ToList();
    public IDictionary<ExternalResourceType, ExternalResourceReference> GetExternalResourceReferences() =>
        SourcePath is null ? new Dictionary<ExternalResourceType, ExternalResourceReference>()
            : new Dictionary<ExternalResourceType, ExternalResourceReference> { [ExternalResourceType.AssemblyCodeTable] = new(SourcePath) };

    // Reads the tab-separated table file (code, description, level, category id) the way Revit does:
    // a row's parent is the last row one level up. The entries are replaced only when the file read.
    public ExternalResourceLoadStatus LoadFrom(ExternalResourceReference desiredResourceReference, KeyBasedTreeEntriesLoadResults? loadResults)
    {
        var path = desiredResourceReference.InSessionPath;
        string[] lines;
        try { lines = System.IO.File.ReadAllLines(path); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            loadResults?.FileReadErrors.Add(path);
            return ExternalResourceLoadStatus.Failure;
        }
        var entries = new List<KeyBasedTreeEntry>();
        var parents = new List<string>();
        foreach (var line in lines.Where(l => l.Trim().Length > 0))
        {
            var cells = line.Split('\t');
            if (cells.Length < 3 || !int.TryParse(cells[2], out var level) || level < 1 || level > parents.Count + 1)
            {
                loadResults?.FileSyntaxErrors.Add(line);
                continue;
            }
            parents.RemoveRange(level - 1, parents.Count - (level - 1));
            entries.Add(new ClassificationEntry(cells[0], level > 1 ? parents[^1] : string.Empty, cells[1], level,
                cells.Length > 3 && long.TryParse(cells[3], out var category) ? new ElementId(category) : ElementId.InvalidElementId));
            parents.Add(cells[0]);
        }
        if (entries.Count == 0) return ExternalResourceLoadStatus.Failure;
        var (oldEntries, oldPath) = (Entries.ToList(), SourcePath);
        Entries.Clear();
        Entries.AddRange(entries);
        SourcePath = path;
        Touched();
        Document?.Changed(() => { Entries.Clear(); Entries.AddRange(oldEntries); SourcePath = oldPath; });
        return ExternalResourceLoadStatus.Success;
    }
}

public partial class KeyBasedTreeEntry(string key)
{
    public string Key { get; } = key;
    public string ParentKey { get; internal init; } = string.Empty;
}

// One row of a classification table (Assembly Code): what it says, how deep it sits and its category.
public partial class ClassificationEntry : KeyBasedTreeEntry
{
    internal ClassificationEntry(string key, string parentKey, string description, int level, ElementId categoryId) : base(key)
    {
        ParentKey = parentKey;
        Description = description;
        Level = level;
        CategoryId = categoryId;
    }
    public string Description { get; }
    public int Level { get; }
    public ElementId CategoryId { get; }
}

public partial class KeyBasedTreeEntriesLoadResults : IDisposable
{
    internal List<string> FileReadErrors { get; } = new();
    internal List<string> FileSyntaxErrors { get; } = new();
    public IList<string> GetFileReadErrors() => FileReadErrors.ToList();
    public IList<string> GetFileSyntaxErrors() => FileSyntaxErrors.ToList();
    public void Dispose() { }
}

// One side of a room's outline and the element that bounds it there.
public partial class BoundarySegment
{
    private readonly Curve _curve;
    internal BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId; }
    public ElementId ElementId { get; }
    public Curve GetCurve() => _curve;
}

public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

public partial class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
}

public enum ExternalResourceLoadStatus { Uninitialized = -1, Success = 0, Failure = 1, ResourceAlreadyCurrent = 2 }

public enum PathType { Relative = 0, Absolute = 1, Server = 2 }

public enum ExternalResourceType { AssemblyCodeTable }

public partial class ExternalResourceTypes
{
    public partial class BuiltInExternalResourceTypes
    {
        public static ExternalResourceType AssemblyCodeTable => ExternalResourceType.AssemblyCodeTable;
    }
}

public partial class ExternalResourceReference(string inSessionPath)
{
    public string InSessionPath { get; } = inSessionPath;
    /// <summary>
    /// The document, resource type and path type are ignored, so the reference keeps only the path
    /// as it was given. Revit also records the resource type and whether the path is relative or
    /// absolute.
    /// </summary>
    public static ExternalResourceReference CreateLocalResource(Document doc, ExternalResourceType resourceType, ModelPath path, PathType pathType) =>
        new(path.UserVisiblePath);
}

public partial class ModelPath
{
    internal ModelPath(string path) => UserVisiblePath = path;
    internal string UserVisiblePath { get; }
}

public static partial class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new(strPath);
}

public partial class LinkElementId
{
    public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
    public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; }
    internal ElementId HostElementId { get; } = ElementId.InvalidElementId;
    internal ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
    internal ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
}

public partial class Rectangle(int left, int top, int right, int bottom)
{
    public int Left { get; } = left;
    public int Top { get; } = top;
    public int Right { get; } = right;
    public int Bottom { get; } = bottom;
}
