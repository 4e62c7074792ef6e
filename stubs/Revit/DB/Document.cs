// Stand-in for Revit (the host), which can't be had here: an in-memory document holds its elements
// by id; what the code sets on them is held and read back.
namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public ElementId(long id) => Value = id;
    public ElementId(int id) => Value = id;
    public ElementId(BuiltInCategory category) => Value = (long)category;
    public ElementId(BuiltInParameter parameter) => Value = (long)parameter;

    public long Value { get; }
    public static ElementId InvalidElementId { get; } = new(-1L);

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => obj is ElementId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => other is null ? 1 : Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
    public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
}

public partial class Document
{
    private readonly Dictionary<ElementId, Element> _elements = new();
    private readonly Dictionary<BuiltInCategory, Category> _categories = new();
    private readonly List<List<Action>> _undo = new();
    private long _nextId = 1;
    private bool _closed;

    public Document()
    {
        Settings = new Settings(this);
        ProjectInformation = Add(new ProjectInfo { Name = "Project Information" });
        FillPatternElement.Seed(this);
        SeedTemplate();
        IsModified = false;
    }

    // A new document starts from Revit's default template: its system types (walls, floors, ceilings,
    // toposolids, slab edges, text, dimensions, arrowheads...), Level 1 and that level's floor plan, open as the active view.
    private void SeedTemplate()
    {
        foreach (var (family, name) in new[]
        {
            (ViewFamily.FloorPlan, "Floor Plan"), (ViewFamily.StructuralPlan, "Structural Plan"), (ViewFamily.CeilingPlan, "Ceiling Plan"),
            (ViewFamily.Section, "Building Section"), (ViewFamily.Detail, "Detail View"), (ViewFamily.Elevation, "Building Elevation"),
            (ViewFamily.ThreeDimensional, "3D View"), (ViewFamily.Drafting, "Drafting View"), (ViewFamily.Legend, "Legend"),
            (ViewFamily.Schedule, "Schedule"), (ViewFamily.Sheet, "Sheet"),
        })
            Add(new ViewFamilyType { ViewFamily = family, FamilyName = name, Name = name });
        Add(new TextNoteType { FamilyName = "Text", Name = "2.5mm Arial" });
        Add(new DimensionType { FamilyName = "Linear Dimension Style", Name = "Linear - 2.5mm Arial" });
        foreach (var arrowhead in new[] { "Arrow 30 Degree", "Diagonal 3mm" })
            Add(new ElementType { FamilyName = "Arrowhead", Name = arrowhead });
        Add(new SpotDimensionType { FamilyName = "Spot Elevations", Name = "Spot Elevation", StyleType = DimensionStyleType.SpotElevation });
        var solid = FillPatternElement.GetFillPatternElementByName(this, FillPatternTarget.Drafting, "<Solid fill>")!;
        Add(new FilledRegionType { FamilyName = "Filled region", Name = "Solid Black", ForegroundPatternId = solid.Id });
        var wall = Add(new WallType { FamilyName = "Basic Wall", Name = "Generic - 200mm" });
        wall.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 200 / 304.8, ElementId.InvalidElementId));
        var floor = Add(new FloorType { FamilyName = "Floor", Name = "Generic 150mm" });
        floor.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 150 / 304.8, ElementId.InvalidElementId));
        Add(new Autodesk.Revit.DB.Architecture.StairsRunType { FamilyName = "Monolithic Run", Name = "150mm Structural Depth", StructuralDepth = 150 / 304.8 });
        Add(new Autodesk.Revit.DB.Architecture.StairsLandingType { FamilyName = "Monolithic Landing", Name = "150mm Thickness", Thickness = 150 / 304.8 });
        var ceiling = Add(new CeilingType { FamilyName = "Compound Ceiling", Name = "Generic" });
        ceiling.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, 20 / 304.8, ElementId.InvalidElementId));
        var topo = Add(new ToposolidType { FamilyName = "Toposolid", Name = "Toposolid" });
        topo.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 300 / 304.8, ElementId.InvalidElementId));
        Add(new SlabEdgeType { FamilyName = "Slab Edge", Name = "Thickened 600 x 300" });
        var roof = Add(new RoofType { FamilyName = "Basic Roof", Name = "Generic - 400mm" });
        roof.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 400 / 304.8, ElementId.InvalidElementId));
        Add(new Phase { Name = "Existing" });
        Add(new Phase { Name = "New Construction" });
        var level = Level.Create(this, 0);
        var plan = ViewPlan.Create(this, Elements.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan).Id, level.Id);
        ActiveView = plan;
    }

    private string _title = "Project1";
    public string Title
    {
        get => _title;
        set { _title = value; if (OwnerFamily is not null) OwnerFamily.Name = value; }
    }
    public string PathName { get; internal set; } = string.Empty;
    private bool _isFamily;

    // A family document starts as Revit's family templates do: its own family with one unnamed type,
    // the reference level and the centre reference planes.
    public bool IsFamilyDocument
    {
        get => _isFamily;
        internal set
        {
            _isFamily = value;
            if (!value || OwnerFamily is not null) return;
            OwnerFamily = Add(new Family { Name = Title, FamilyCategory = CategoryOf(BuiltInCategory.OST_GenericModel) });
            FamilyManager.NewType(string.Empty);
            Elements.OfType<Level>().First().Name = "Ref. Level";
            ActiveView!.Name = "Ref. Level";
            Add(new ReferencePlane(new XYZ(0, -1, 0), new XYZ(0, 1, 0), XYZ.BasisZ) { Name = "Center (Left/Right)" });
            Add(new ReferencePlane(new XYZ(-1, 0, 0), new XYZ(1, 0, 0), XYZ.BasisZ) { Name = "Center (Front/Back)" });
            Add(new ReferencePlane(new XYZ(-1, 0, 0), new XYZ(1, 0, 0), XYZ.BasisY) { Name = "Center Elevation" });
        }
    }
    public bool IsValidObject => !_closed;
    public bool IsModifiable => _undo.Count > 0 && OpenTransaction is not null;
    /// <summary>
    /// Fixed at false; Revit reports true for a document opened read-only.
    /// </summary>
    public bool IsReadOnly => false;
    public bool IsModified { get; internal set; }
    public Settings Settings { get; }
    public ProjectInfo ProjectInformation { get; }
    public View? ActiveView { get; set; }

    internal Transaction? OpenTransaction { get; set; }

    internal IEnumerable<Element> Elements => _elements.Values;

    // Gives the element its id and keeps it; undone when the transaction that added it rolls back.
    internal T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        _elements[element.Id] = element;
        Changed(() => _elements.Remove(element.Id));
        _added.Add(element.Id);
        return element;
    }

    // What the open transaction added, changed and deleted, handed to DocumentChanged when it commits.
    private readonly HashSet<ElementId> _added = new(), _modified = new(), _deleted = new();
    internal void Modified(ElementId id) { if (OpenTransaction is not null) _modified.Add(id); }
    internal void RaiseChanged()
    {
        var args = new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(this, _added.Where(id => _elements.ContainsKey(id)).ToList(),
            _modified.Where(id => _elements.ContainsKey(id) && !_added.Contains(id)).ToList(), _deleted.Where(id => !_added.Contains(id)).ToList());
        ForgetChanges();
        Application.RaiseDocumentChanged(args);
    }
    internal void ForgetChanges() { _added.Clear(); _modified.Clear(); _deleted.Clear(); }

    // Records how to undo a change in the innermost open transaction, group or sub-transaction.
    internal void Changed(Action undo)
    {
        // Records the change whether or not a transaction is open, so edits made outside a
        // transaction succeed here; Revit throws ModificationOutsideTransactionException for them.
        IsModified = true;
        if (_undo.Count > 0) _undo[^1].Add(undo);
    }

    internal void BeginUndoFrame() => _undo.Add(new List<Action>());

    internal void EndUndoFrame(bool rollBack)
    {
        var frame = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        if (rollBack)
            for (int i = frame.Count - 1; i >= 0; i--) frame[i]();
        else if (_undo.Count > 0)
            _undo[^1].AddRange(frame);
    }

    public Element? GetElement(ElementId? id) => id is not null && _elements.TryGetValue(id, out var e) ? e : null;
    public Element? GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
    public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new[] { elementId });

    // Deletes the elements and what depends on them (their instances, hosted and view-owned elements).
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        // An id not in the document is skipped without complaint; Revit throws ArgumentException
        // for it.
        var gone = new List<ElementId>();
        var queue = new Queue<ElementId>(elementIds);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!_elements.TryGetValue(id, out var element)) continue;
            _elements.Remove(id);
            gone.Add(id);
            _deleted.Add(id);
            Changed(() => _elements[id] = element);
            foreach (var dependent in _elements.Values.Where(e => e.DependsOn(id)).Select(e => e.Id).ToList())
                queue.Enqueue(dependent);
        }
        return gone;
    }

    // Revit's engine recomputes geometry here; the stand-in's values are current already.
    public void Regenerate() { }

    /// <summary>
    /// saveModified is ignored and nothing is written, and the call always returns true; Revit
    /// saves a modified document when the argument is true, and it refuses to close the active
    /// document.
    /// </summary>
    public bool Close(bool saveModified)
    {
        Application.RaiseDocumentClosing(this);
        _closed = true;
        return true;
    }

    internal Category CategoryOf(BuiltInCategory category)
    {
        if (!_categories.TryGetValue(category, out var found))
            _categories[category] = found = new Category(this, category);
        return found;
    }

    internal IEnumerable<Category> KnownCategories => _categories.Values;

    public override bool Equals(object? obj) => ReferenceEquals(this, obj);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
}

public partial class Element
{
    private Dictionary<BuiltInParameter, Parameter> _builtIn = new();
    private List<Parameter> _named = new();
    private string _name = string.Empty;
    private ElementId _typeId = ElementId.InvalidElementId;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    /// <summary>
    /// A bare GUID; Revit's unique ids are a GUID followed by the element id in hexadecimal, so
    /// code that parses that form will not find the id here.
    /// </summary>
    public string UniqueId { get; private set; } = Guid.NewGuid().ToString();
    public bool IsValidObject => Document is not null && Document.GetElement(Id) == this;

    public virtual string Name
    {
        get => _name;
        set { var old = _name; _name = value; Touched(); Document?.Changed(() => _name = old); }
    }

    public Category? Category { get; internal set; }
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public virtual ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    public virtual Location? Location { get; internal set; }
    /// <summary>
    /// Pinning bypasses the undo record and does not change the version, so a rolled-back
    /// transaction leaves the pin as it was set; Revit undoes it with the transaction.
    /// </summary>
    public bool Pinned { get; set; }

    // Changes with every change to the element.
    public Guid VersionGuid { get; private set; } = Guid.NewGuid();
    internal void Touched()
    {
        VersionGuid = Guid.NewGuid();
        Document?.Modified(Id);
    }

    public ElementId GetTypeId() => _typeId;
    public void ChangeTypeId(ElementId typeId)
    {
        var old = _typeId;
        _typeId = typeId;
        Document?.Changed(() => _typeId = old);
    }
    internal void SetTypeId(ElementId typeId) => _typeId = typeId;

    // An element goes with the element it depends on when that one is deleted.
    internal virtual bool DependsOn(ElementId id) =>
        id != ElementId.InvalidElementId && (_typeId == id || OwnerViewId == id || GroupId == id || LevelId == id);

    public Parameter? get_Parameter(BuiltInParameter parameterId)
    {
        if (parameterId == BuiltInParameter.INVALID || !BuiltInStorage.CanHold(this, parameterId)) return null;
        if (!_builtIn.TryGetValue(parameterId, out var p))
            _builtIn[parameterId] = p = BuiltInParameterFor(parameterId) ?? new Parameter(this, parameterId);
        return p;
    }

    // Parameters an element kind derives from its own state (read-only or linked both ways).
    internal virtual Parameter? BuiltInParameterFor(BuiltInParameter parameterId) => parameterId switch
    {
        BuiltInParameter.ELEM_TYPE_PARAM => new Parameter(this, parameterId, () => GetTypeId(), v => ChangeTypeId((ElementId)v!)),
        BuiltInParameter.CURVE_ELEM_LENGTH or BuiltInParameter.INSTANCE_LENGTH_PARAM when Location is LocationCurve lc
            => new Parameter(this, parameterId, () => lc.Curve.Length, null),
        BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM when this is ElementType t => new Parameter(this, parameterId, () => t.FamilyName, null),
        _ => null
    };

    // A copy gets its own lists where the kind keeps some it changes in place.
    private protected virtual void Detach() { }

    public Parameter? LookupParameter(string name) =>
        _named.FirstOrDefault(p => p.Definition.Name == name)
        ?? _builtIn.Values.FirstOrDefault(p => p.Definition.Name == name)
        ?? SharedParameterFor(name);

    public IList<Parameter> GetParameters(string name) =>
        _named.Concat(_builtIn.Values).Where(p => p.Definition.Name == name).ToList();

    public ParameterSet Parameters
    {
        get
        {
            foreach (var held in BuiltInStorage.HeldBy(this)) get_Parameter(held);
            return new(_named.Concat(_builtIn.Values));
        }
    }

    // A project or shared parameter bound to this element's category appears on it.
    private Parameter? SharedParameterFor(string name)
    {
        if (Document is null || Category is null) return null;
        var binding = Document.ParameterBindings.BoundFor(name, Category, this is ElementType);
        if (binding is null) return null;
        var p = new Parameter(this, binding);
        _named.Add(p);
        return p;
    }

    internal Parameter AddParameter(Definition definition)
    {
        var p = new Parameter(this, definition);
        _named.Add(p);
        return p;
    }

    public virtual BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBoxXYZ.Of(ExtentPoints());

    // The points that span the element; kinds with a location or geometry give theirs.
    internal virtual IEnumerable<XYZ> ExtentPoints() => Location switch
    {
        LocationPoint lp => [lp.Point],
        LocationCurve lc => lc.Curve.Tessellate(),
        _ => []
    };

    /// <summary>
    /// Gives null for every element kind that does not override it; Revit returns the geometry of
    /// model elements.
    /// </summary>
    public virtual GeometryElement? get_Geometry(Options options) => null;

    public override bool Equals(object? obj) => obj is Element e && ReferenceEquals(e, this);
    public override int GetHashCode() => UniqueId.GetHashCode();
}

public partial class ElementType : Element
{
    public string FamilyName { get; internal set; } = string.Empty;
    public bool CanBeCopied => this is not ViewFamilyType { ViewFamily: ViewFamily.Sheet };

    // An arrowhead type's style: its first piece, as its arrow style parameter holds it.
    public FirstPieceType GetFirstPieceType() => (FirstPieceType)(get_Parameter(BuiltInParameter.ARROW_TYPE)?.AsInteger() ?? 0);

    public virtual ElementType Duplicate(string name)
    {
        if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use for this element type.");
        var copy = (ElementType)CloneElement();
        Document.Add(copy);
        copy.Name = name;
        return copy;
    }
}

public partial class Element
{
    // A copy that shares no parameter storage with the original; the caller adds it to a document.
    internal Element CloneElement()
    {
        var copy = (Element)MemberwiseClone();
        copy.UniqueId = Guid.NewGuid().ToString();
        copy.Location = Location switch
        {
            LocationPoint lp => new LocationPoint(lp.Point, lp.Rotation) { Owner = copy },
            LocationCurve lc => new LocationCurve(lc.Curve) { Owner = copy },
            var other => other
        };
        copy.CopyParametersFrom(this);
        copy.Detach();
        return copy;
    }

    private void CopyParametersFrom(Element source)
    {
        _builtIn = new();
        _named = new();
        foreach (var p in source._builtIn.Values.Where(p => p.IsStored)) _builtIn[p.BuiltIn] = p.CopyTo(this);
        foreach (var p in source._named) _named.Add(p.CopyTo(this));
    }
}

public partial class ProjectInfo : Element
{
    public string Number { get => Text(BuiltInParameter.PROJECT_NUMBER); set => get_Parameter(BuiltInParameter.PROJECT_NUMBER)!.Set(value); }
    public string Address { get => Text(BuiltInParameter.PROJECT_ADDRESS); set => get_Parameter(BuiltInParameter.PROJECT_ADDRESS)!.Set(value); }
    public string Status { get => Text(BuiltInParameter.PROJECT_STATUS); set => get_Parameter(BuiltInParameter.PROJECT_STATUS)!.Set(value); }
    private string Text(BuiltInParameter parameterId) => get_Parameter(parameterId)!.AsString() ?? string.Empty;
}

public partial class Reference
{
    public Reference(Element element) { ElementId = element.Id; }
    internal Reference(ElementId elementId, GeometryObject? geometry = null, XYZ? point = null)
    {
        ElementId = elementId; Geometry = geometry; GlobalPoint = point;
    }
    public ElementId ElementId { get; }
    public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
    public XYZ? GlobalPoint { get; internal set; }
    internal GeometryObject? Geometry { get; }
    public Reference CreateLinkReference(RevitLinkInstance revitLinkInstance) =>
        new(revitLinkInstance.Id, Geometry, GlobalPoint) { LinkedElementId = ElementId };
}

public abstract partial class Location
{
    internal Element? Owner { get; set; }
    public virtual bool Move(XYZ translation) => false;
    public virtual bool Rotate(Line axis, double angle) => false;
}

public partial class LocationPoint : Location
{
    private XYZ _point;
    private double _rotation;
    internal LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }
    public XYZ Point
    {
        get => _point;
        set { var old = _point; _point = value; Owner?.Touched(); Owner?.Document?.Changed(() => _point = old); }
    }
    public double Rotation => _rotation;
    public override bool Move(XYZ translation) { Point = _point.Add(translation); return true; }
    public override bool Rotate(Line axis, double angle)
    {
        var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
        var old = (_point, _rotation);
        _point = t.OfPoint(_point);
        _rotation += angle * Math.Sign(axis.Direction.Z == 0 ? 1 : axis.Direction.Z);
        Owner?.Document?.Changed(() => (_point, _rotation) = old);
        return true;
    }
}

public partial class LocationCurve : Location
{
    private Curve _curve;
    internal LocationCurve(Curve curve) => _curve = curve;
    public Curve Curve
    {
        get => _curve;
        set { var old = _curve; _curve = value; Owner?.Touched(); Owner?.Document?.Changed(() => _curve = old); }
    }
    public override bool Move(XYZ translation) { Curve = _curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }

    // Other elements whose location curves end where this one's end is.
    public ElementArray get_ElementsAtJoin(int end)
    {
        if (end is not (0 or 1) || Owner is null) throw new Autodesk.Revit.Exceptions.ArgumentException("end must be 0 or 1.");
        var at = _curve.GetEndPoint(end);
        var found = new ElementArray();
        foreach (var e in Owner.Document.Elements.Where(e => e != Owner && e.Location is LocationCurve lc
            && (lc.Curve.GetEndPoint(0).IsAlmostEqualTo(at, 1e-6) || lc.Curve.GetEndPoint(1).IsAlmostEqualTo(at, 1e-6))))
            found.Append(e);
        return found;
    }
    public override bool Rotate(Line axis, double angle)
    {
        Curve = _curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        return true;
    }
}

public partial class Settings
{
    internal Settings(Document document) => Categories = new Categories(document);
    public Categories Categories { get; }
}

public partial class Categories : System.Collections.IEnumerable
{
    private readonly Document _document;
    internal Categories(Document document) => _document = document;
    public Category get_Item(BuiltInCategory category) => _document.CategoryOf(category);
    [System.Runtime.CompilerServices.IndexerName("Items")]
    public Category this[BuiltInCategory category] => _document.CategoryOf(category);
    /// <summary>
    /// Finds only categories this document has already created through CategoryOf; Revit finds any
    /// of the document's categories by name.
    /// </summary>
    public Category? get_Item(string name) => _document.KnownCategories.FirstOrDefault(c => c.Name == name);
    /// <summary>
    /// Lists only those already-created categories; Revit enumerates all of the document's
    /// top-level categories.
    /// </summary>
    public System.Collections.IEnumerator GetEnumerator() => _document.KnownCategories.ToList().GetEnumerator();
}

public partial class Category
{
    private readonly Document _document;
    private readonly List<Category> _sub = new();

    internal Category(Document document, BuiltInCategory category)
    {
        _document = document;
        BuiltInCategory = category;
        Id = new ElementId(category);
        Name = NameOf(category);
        // Only the categories in the set below are annotation, and all others come out as model;
        // Revit also reports Internal and AnalyticalModel category types.
        CategoryType = AnnotationCategories.Contains(category) ? CategoryType.Annotation : CategoryType.Model;
    }
    private Category(Document document, Category parent, string name, long id)
    {
        _document = document; Parent = parent; Name = name; Id = new ElementId(id);
        BuiltInCategory = BuiltInCategory.INVALID; CategoryType = parent.CategoryType;
    }

    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; }
    public Category? Parent { get; }
    public CategoryNameMap SubCategories => new(_sub);
    public Color LineColor { get; set; } = new(0, 0, 0);
    public Material? Material { get; set; }

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.CategoryOf(categoryId);
    public static Category? GetCategory(Document document, ElementId categoryId) =>
        Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) ? document.CategoryOf((BuiltInCategory)(int)categoryId.Value)
            : document.KnownCategories.SelectMany(c => c._sub).FirstOrDefault(s => s.Id == categoryId);

    // Line styles and other subcategories are made under their parent.
    internal Category NewSubcategory(string name)
    {
        if (_sub.Any(s => s.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A subcategory with this name already exists.");
        // Ids count down from -3,000,001 across the document: with two subcategories already made
        // anywhere, the next gets -3,000,000 - 2 - 1 = -3,000,003. Revit gives new subcategories
        // positive element ids.
        var sub = new Category(_document, this, name, -3_000_000 - _document.KnownCategories.Sum(c => c._sub.Count) - 1);
        _sub.Add(sub);
        _document.Changed(() => _sub.Remove(sub));
        return sub;
    }

    // "OST_StructuralFraming" -> "Structural Framing".
    private static string NameOf(BuiltInCategory category)
    {
        var raw = category.ToString();
        if (raw.StartsWith("OST_")) raw = raw[4..];
        return System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
    }

    private static readonly HashSet<BuiltInCategory> AnnotationCategories =
    [
        BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_WallTags, BuiltInCategory.OST_FloorTags,
        BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_StructuralFramingTags, BuiltInCategory.OST_ElectricalCircuitTags,
        BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_TitleBlocks,
        BuiltInCategory.OST_SpanDirectionSymbol, BuiltInCategory.OST_Viewers, BuiltInCategory.OST_LegendComponents, BuiltInCategory.OST_Sheets,
        BuiltInCategory.OST_Callouts, BuiltInCategory.OST_Elev, BuiltInCategory.OST_Sections, BuiltInCategory.OST_MultiCategoryTags
    ];
}

public partial class CategoryNameMap : System.Collections.IEnumerable
{
    private readonly List<Category> _items;
    internal CategoryNameMap(List<Category> items) => _items = items;
    public int Size => _items.Count;
    public bool Contains(string key) => _items.Any(c => c.Name == key);
    public Category this[string key] => _items.First(c => c.Name == key);
    public System.Collections.IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
}

public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }
