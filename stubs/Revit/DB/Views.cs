// Stand-in for Revit (the host), which can't be had here: views hold their settings, overrides and
// hidden sets; what a view shows is worked out from the elements the document holds.
namespace Autodesk.Revit.DB;

public enum ViewType
{
    Undefined = 0, FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3, Section = 117,
    Detail = 118, ThreeD = 4, Schedule = 5, DraftingView = 10, DrawingSheet = 6, Legend = 11, Report = 8,
    ProjectBrowser = 7, SystemBrowser = 12, CostReport = 13, LoadsReport = 14, PresureLossReport = 15,
    PanelSchedule = 16, ColumnSchedule = 17, Walkthrough = 122, Rendering = 123, SystemsAnalysisReport = 124, Internal = 214
}

public enum ViewFamily
{
    Invalid = 0, ThreeDimensional = 1, Walkthrough = 2, ImageView = 3, Schedule = 4, CostReport = 5, LoadsReport = 6,
    PressureLossReport = 7, Legend = 8, PanelSchedule = 9, GraphicalColumnSchedule = 10, StructuralPlan = 11,
    Elevation = 12, Section = 13, Detail = 14, FloorPlan = 15, CeilingPlan = 16, AreaPlan = 17, Drafting = 18, Sheet = 19,
    SystemsAnalysisReport = 20
}

public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }
public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
public enum TemporaryViewMode { RevealHiddenElements = 0, TemporaryHideIsolate = 1, WorksharingDisplay = 2, RevealConstraints = 3, TemporaryViewProperties = 4 }
public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

public partial class View : Element
{
    /// <summary>
    /// Unlike Revit, which keeps its own copy of each override, this stub stores the
    /// OverrideGraphicSettings object it is given. GetElementOverrides and GetCategoryOverrides
    /// hand back that same object. Because each Set... method on it changes it in place, editing a
    /// returned or already-passed object changes the view at once, and no undo is recorded for that
    /// change.
    /// </summary>
    private Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new();
    private Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new();
    private HashSet<ElementId> _hiddenCategories = new();
    private HashSet<ElementId> _hiddenElements = new();
    private List<ElementId> _filters = new();
    private HashSet<ElementId> _hiddenFilters = new();
    private HashSet<ElementId>? _isolated;
    private HashSet<ElementId>? _temporarilyHidden;

    public virtual ViewType ViewType { get; internal set; }
    public int Scale { get; set; } = 100;
    public bool IsTemplate { get; internal set; }
    public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    public XYZ Origin { get; internal set; } = XYZ.Zero;
    public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
    public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
    public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
    public SketchPlane? SketchPlane { get; set; }
    public BoundingBoxXYZ CropBox { get; set; } = new();
    public bool CropBoxActive { get; set; }
    public bool CropBoxVisible { get; set; } = true;
    public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
    public Level? GenLevel { get; internal set; }
    public string Title => $"{ViewType}: {Name}";
    public bool IsCallout => ParentViewId != ElementId.InvalidElementId;
    internal ElementId ParentViewId { get; set; } = ElementId.InvalidElementId;

    // The view's extent on paper, in feet, as it sits on a sheet.
    public virtual BoundingBoxUV Outline
    {
        get
        {
            var o = PaperOutline();
            return new BoundingBoxUV(o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y);
        }
    }

    private readonly Dictionary<ElementId, ElementId> _colorFills = new();
    /// <summary>
    /// Nothing in the shown code adds to _colorFills, so this gives InvalidElementId for every
    /// category. Revit instead returns the id of the colour fill scheme applied to that category in
    /// the view.
    /// </summary>
    public ElementId GetColorFillSchemeId(ElementId categoryId) => _colorFills.GetValueOrDefault(categoryId) ?? ElementId.InvalidElementId;
    public bool IsTemporaryHideIsolateActive() => IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
    public void HideCategoryTemporary(ElementId categoryId) =>
        HideElementsTemporary(Document.Elements.Where(e => e.Category?.Id == categoryId && Shows(e)).Select(e => e.Id).ToList());

    internal override Parameter? BuiltInParameterFor(BuiltInParameter parameterId) => parameterId switch
    {
        BuiltInParameter.VIEW_SCALE => new Parameter(this, parameterId, () => Scale, v => Scale = Convert.ToInt32(v)),
        _ => base.BuiltInParameterFor(parameterId)
    };

    // What this view shows: its own annotation, and model elements it doesn't hide.
    internal virtual bool Shows(Element element)
    {
        if (element is ElementType or View or ViewSheet || element.Id == Id) return false;
        if (element.OwnerViewId != ElementId.InvalidElementId) return element.OwnerViewId == Id;
        if (ShowsOwnOnly) return false;
        if (element.Category is null || element.Category.CategoryType != CategoryType.Model && element is not DatumPlane) return false;
        return IsShownHere(element);
    }

    // A legend shows only what is drawn in it.
    private bool ShowsOwnOnly => ViewType == ViewType.Legend;

    internal bool IsShownHere(Element element) =>
        !_hiddenElements.Contains(element.Id) && (element.Category is null || !_hiddenCategories.Contains(element.Category.Id))
        && (_isolated is null || _isolated.Contains(element.Id)) && (_temporarilyHidden is null || !_temporarilyHidden.Contains(element.Id));

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
        _elementOverrides.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
        SetIn(_elementOverrides, elementId, overrideGraphicSettings);
    public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
        _categoryOverrides.TryGetValue(categoryId, out var o) ? o : new OverrideGraphicSettings();
    public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
        SetIn(_categoryOverrides, categoryId, overrideGraphicSettings);
    private void SetIn(Dictionary<ElementId, OverrideGraphicSettings> map, ElementId id, OverrideGraphicSettings value)
    {
        if (!AreGraphicsOverridesAllowed())
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view doesn't allow graphic overrides.");
        var had = map.TryGetValue(id, out var old);
        map[id] = value;
        Document?.Changed(() => { if (had) map[id] = old!; else map.Remove(id); });
    }
    public virtual bool AreGraphicsOverridesAllowed() => ViewType is not (ViewType.DrawingSheet or ViewType.Schedule or ViewType.ColumnSchedule);
    /// <summary>
    /// The category argument is ignored here: only the view type decides the answer. In Revit, the
    /// answer also depends on the category, since some categories can't be hidden.
    /// </summary>
    public bool CanCategoryBeHidden(ElementId categoryId) => ViewType is not (ViewType.Schedule or ViewType.DrawingSheet);
    /// <summary>
    /// The category argument is ignored here, and the answer comes only from the view type. Revit's
    /// answer also depends on the category.
    /// </summary>
    public bool IsCategoryOverridable(ElementId categoryId) => AreGraphicsOverridesAllowed();
    public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);
    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        var was = _hiddenCategories.Contains(categoryId);
        if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId);
        Document?.Changed(() => { if (was) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId); });
    }

    public void HideElements(ICollection<ElementId> elementIds)
    {
        var added = elementIds.Where(_hiddenElements.Add).ToList();
        Document?.Changed(() => added.ForEach(id => _hiddenElements.Remove(id)));
    }
    public void UnhideElements(ICollection<ElementId> elementIds)
    {
        var removed = elementIds.Where(_hiddenElements.Remove).ToList();
        Document?.Changed(() => removed.ForEach(id => _hiddenElements.Add(id)));
    }
    public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId elementId) =>
        mode != TemporaryViewMode.TemporaryHideIsolate || ((_isolated is null || _isolated.Contains(elementId)) && (_temporarilyHidden is null || !_temporarilyHidden.Contains(elementId)));

    // Temporary hide/isolate is a view state, not part of the model: no transaction records it.
    public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolated = elementIds.ToHashSet();
    public void HideElementsTemporary(ICollection<ElementId> elementIds) => (_temporarilyHidden ??= new()).UnionWith(elementIds);
    public bool IsInTemporaryViewMode(TemporaryViewMode mode) =>
        mode == TemporaryViewMode.TemporaryHideIsolate && (_isolated is not null || _temporarilyHidden is not null);
    public void DisableTemporaryViewMode(TemporaryViewMode mode)
    {
        if (mode == TemporaryViewMode.TemporaryHideIsolate) { _isolated = null; _temporarilyHidden = null; }
    }
    public void ConvertTemporaryHideIsolateToPermanent()
    {
        var hide = Document.Elements.Where(e => Shows(e) && !IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, e.Id)).Select(e => e.Id).ToList();
        DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        HideElements(hide);
    }

    public ICollection<ElementId> GetFilters() => _filters.ToList();
    public void AddFilter(ElementId filterElementId)
    {
        if (_filters.Contains(filterElementId)) return;
        _filters.Add(filterElementId);
        Document?.Changed(() => _filters.Remove(filterElementId));
    }
    public void RemoveFilter(ElementId filterElementId)
    {
        if (_filters.Remove(filterElementId)) Document?.Changed(() => _filters.Add(filterElementId));
    }
    public bool GetFilterVisibility(ElementId filterElementId) => !_hiddenFilters.Contains(filterElementId);
    /// <summary>
    /// This stub records no undo for this change, unlike Revit, where rolling back the transaction
    /// restores it. It also accepts a filter that is not applied to the view, where Revit throws.
    /// </summary>
    public void SetFilterVisibility(ElementId filterElementId, bool visibility)
    {
        if (visibility) _hiddenFilters.Remove(filterElementId); else _hiddenFilters.Add(filterElementId);
    }

    public bool IsValidViewTemplate(ElementId templateId) => Document.GetElement(templateId) is View { IsTemplate: true } t && t.ViewType == ViewType;
    public ElementId GetPrimaryViewId() => PrimaryViewId;
    internal ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;

    public ElementId Duplicate(ViewDuplicateOption duplicateOption)
    {
        var copy = (View)CloneElement();
        copy.CopyViewStateFrom(this);
        var baseName = Name + " Copy ";
        int n = 1;
        while (Document.Elements.OfType<View>().Any(v => v.Name == baseName + n)) n++;
        Document.Add(copy);
        copy.Name = baseName + n;
        if (duplicateOption == ViewDuplicateOption.AsDependent) copy.PrimaryViewId = Id;
        if (duplicateOption == ViewDuplicateOption.WithDetailing)
            foreach (var owned in Document.Elements.Where(e => e.OwnerViewId == Id).ToList())
            {
                var detail = Document.Add(owned.CloneElement());
                detail.OwnerViewId = copy.Id;
            }
        return copy.Id;
    }

    private void CopyViewStateFrom(View source)
    {
        _elementOverrides = new(source._elementOverrides); _categoryOverrides = new(source._categoryOverrides);
        _hiddenCategories = new(source._hiddenCategories); _hiddenElements = new(source._hiddenElements);
        _filters = new(source._filters); _hiddenFilters = new(source._hiddenFilters);
        _isolated = null; _temporarilyHidden = null;
        CropBox = new BoundingBoxXYZ { Min = source.CropBox.Min, Max = source.CropBox.Max, Transform = source.CropBox.Transform };
    }

    // The view's extent on paper in feet: its crop box when cropped, else what it shows, over its scale.
    internal Outline PaperOutline()
    {
        IEnumerable<XYZ> points = CropBoxActive
            ? [CropBox.Transform.OfPoint(CropBox.Min), CropBox.Transform.OfPoint(CropBox.Max)]
            : Document.Elements.Where(Shows).Select(e => e.get_BoundingBox(this)).OfType<BoundingBoxXYZ>().SelectMany(b => new[] { b.Min, b.Max });
        var local = points.Select(p => (x: p.Subtract(Origin).DotProduct(RightDirection) / Scale, y: p.Subtract(Origin).DotProduct(UpDirection) / Scale)).ToList();
        if (local.Count == 0) return new Outline(XYZ.Zero, XYZ.Zero);
        return new Outline(new XYZ(local.Min(p => p.x), local.Min(p => p.y), 0), new XYZ(local.Max(p => p.x), local.Max(p => p.y), 0));
    }

    internal static T Make<T>(Document document, ElementId viewFamilyTypeId, ViewFamily family, ViewType viewType, string prefix) where T : View, new()
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type || type.ViewFamily != family)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"viewFamilyTypeId is not a {family} view family type.");
        var view = document.Add(new T { ViewType = viewType });
        view.SetTypeId(viewFamilyTypeId);
        view.Category = document.CategoryOf(BuiltInCategory.OST_Viewers);
        view.Name = UniqueName(document, prefix);
        return view;
    }

    internal static string UniqueName(Document document, string prefix)
    {
        int n = 1;
        while (document.Elements.OfType<View>().Any(v => v.Name == $"{prefix} {n}")) n++;
        return $"{prefix} {n}";
    }
}

// What a user makes for a legend, which Revit's API can't (stand-in members): a legend view (View >
// Legends > Legend) and a legend component in it (Annotate > Component > Legend Component).
public partial class View
{
    public static View CreateLegend(Document document, ElementId viewFamilyTypeId) =>
        Make<View>(document, viewFamilyTypeId, ViewFamily.Legend, ViewType.Legend, "Legend");

    public Element PlaceLegendComponent(FamilySymbol type, XYZ point)
    {
        if (ViewType != ViewType.Legend) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Legend components go in legends.");
        var component = Document.AddOf(new LegendComponent { OwnerViewId = Id }, BuiltInCategory.OST_LegendComponents);
        component.Location = new LocationPoint(point) { Owner = component };
        component.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)!.Set(type.Id);
        component.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW)!.Set(-8);
        return component;
    }
}

// A legend component draws its type's shape at its point, seen in plan (-8) or from the front (-7).
internal sealed class LegendComponent : Element
{
    internal override IEnumerable<XYZ> ExtentPoints()
    {
        if (Document.GetElement(get_Parameter(BuiltInParameter.LEGEND_COMPONENT)!.AsElementId()) is not FamilySymbol type
            || Location is not LocationPoint { Point: var at }) return [];
        var front = get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW)!.AsInteger() == -7;
        return type.Family.Shape.SelectMany(s => s.Vertices).Select(p => at.Add(front ? new XYZ(p.X, p.Z, 0) : new XYZ(p.X, p.Y, 0)));
    }
}

public partial class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; internal set; }
    public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
}

public partial class ViewPlan : View
{
    private PlanViewRange _range = new();

    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
        var family = type?.ViewFamily ?? ViewFamily.Invalid;
        var level = document.GetElement(levelId) as Level
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
        var viewType = family switch
        {
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan, ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.AreaPlan => ViewType.AreaPlan, _ => ViewType.FloorPlan
        };
        if (family is not (ViewFamily.FloorPlan or ViewFamily.StructuralPlan or ViewFamily.CeilingPlan or ViewFamily.AreaPlan))
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a plan view family type.");
        var view = Make<ViewPlan>(document, viewFamilyTypeId, family, viewType, level.Name);
        view.GenLevel = level;
        view.LevelId = level.Id;
        view.Origin = new XYZ(0, 0, level.Elevation);
        int n = 1;
        view.Name = level.Name;
        while (document.Elements.OfType<ViewPlan>().Any(v => v != view && v.Name == view.Name)) view.Name = $"{level.Name} ({n++})";
        return view;
    }

    public PlanViewRange GetViewRange() => _range.Copy();
    public void SetViewRange(PlanViewRange newViewRange) => _range = newViewRange.Copy();

    // A plan shows model elements that reach from its view depth up to its top clip plane, and grids
    // at any height; a wall only where the cut passes through it or it stands below the cut, above
    // the view depth (a wall whose top is at the plan's level isn't seen).
    internal override bool Shows(Element element)
    {
        if (!base.Shows(element)) return false;
        if (element.OwnerViewId == Id || GenLevel is null || element is Grid) return true;
        var box = element.get_BoundingBox(null);
        if (box is null) return true;
        var bottom = GenLevel.Elevation + _range.GetOffset(PlanViewPlane.ViewDepthPlane);
        var top = GenLevel.Elevation + _range.GetOffset(PlanViewPlane.TopClipPlane);
        if (element is Wall) return box.Max.Z > bottom + 1e-6 && box.Min.Z <= GenLevel.Elevation + _range.GetOffset(PlanViewPlane.CutPlane) + 1e-6;
        return box.Max.Z >= bottom - 1e-6 && box.Min.Z <= top + 1e-6;
    }
}

// Offsets of the plan's planes from its level, in feet.
public partial class PlanViewRange
{
    private readonly Dictionary<PlanViewPlane, double> _offsets = new()
    {
        [PlanViewPlane.TopClipPlane] = 7.5, [PlanViewPlane.CutPlane] = 4, [PlanViewPlane.BottomClipPlane] = 0,
        [PlanViewPlane.ViewDepthPlane] = 0, [PlanViewPlane.UnderlayBottom] = 0
    };
    private readonly Dictionary<PlanViewPlane, ElementId> _levels = new();
    // The level id meaning "no level": the plane is unbounded.
    public static ElementId Unlimited { get; } = new(-4L);
    public double GetOffset(PlanViewPlane planViewPlane) => _offsets[planViewPlane];
    public void SetOffset(PlanViewPlane planViewPlane, double offset) => _offsets[planViewPlane] = offset;
    public ElementId GetLevelId(PlanViewPlane planViewPlane) => _levels.TryGetValue(planViewPlane, out var id) ? id : ElementId.InvalidElementId;
    public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _levels[planViewPlane] = levelId;
    internal PlanViewRange Copy()
    {
        var copy = new PlanViewRange();
        foreach (var kv in _offsets) copy._offsets[kv.Key] = kv.Value;
        foreach (var kv in _levels) copy._levels[kv.Key] = kv.Value;
        return copy;
    }
}

public partial class ViewSection : View
{

    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) =>
        Boxed(Make<ViewSection>(document, viewFamilyTypeId, ViewFamily.Section, ViewType.Section, "Section"), sectionBox);
    public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) =>
        Boxed(Make<ViewSection>(document, viewFamilyTypeId, ViewFamily.Detail, ViewType.Detail, "Detail"), sectionBox);

    // The box's transform gives the view's axes; its extent becomes the crop.
    private static ViewSection Boxed(ViewSection view, BoundingBoxXYZ box)
    {
        view.Origin = box.Transform.Origin;
        view.RightDirection = box.Transform.BasisX;
        view.UpDirection = box.Transform.BasisY;
        view.ViewDirection = box.Transform.BasisZ;
        view.CropBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform };
        view.CropBoxActive = true;
        return view;
    }

    // A section shows what lies inside its box.
    internal override bool Shows(Element element)
    {
        if (!base.Shows(element)) return false;
        if (element.OwnerViewId == Id) return true;
        var box = element.get_BoundingBox(null);
        if (box is null) return true;
        var inverse = CropBox.Transform.Inverse;
        var a = inverse.OfPoint(box.Min); var b = inverse.OfPoint(box.Max);
        var local = new Outline(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
        return local.Intersects(new Outline(CropBox.Min, CropBox.Max), 1e-6);
    }
}

public partial class View3D : View
{
    private BoundingBoxXYZ? _sectionBox;
    private ViewOrientation3D _orientation = new(XYZ.Zero, XYZ.BasisZ, new XYZ(-1, -1, -1).Normalize());

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        var view = Make<View3D>(document, viewFamilyTypeId, ViewFamily.ThreeDimensional, ViewType.ThreeD, "{3D}");
        view.SetOrientation(view._orientation);
        return view;
    }

    /// <summary>
    /// Setting true does nothing in this stub, so only SetSectionBox turns a section box on. In
    /// Revit, setting this property to true turns the view's section box on.
    /// </summary>
    public bool IsSectionBoxActive { get => _sectionBox is not null; set { if (!value) _sectionBox = null; } }
    /// <summary>
    /// This is fixed at false in the stub. In Revit, a perspective 3D view reports true.
    /// </summary>
    public bool IsPerspective => false;
    /// <summary>
    /// Nothing here sets this, so it is always false. Revit reports whether the 3D view is locked.
    /// </summary>
    public bool IsLocked { get; private set; }
    public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ) =>
        _sectionBox = new BoundingBoxXYZ { Min = boundingBoxXYZ.Min, Max = boundingBoxXYZ.Max, Transform = boundingBoxXYZ.Transform };
    public BoundingBoxXYZ? GetSectionBox() => _sectionBox is null ? null : new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = _sectionBox.Transform };

    public void SetOrientation(ViewOrientation3D newViewOrientation3D)
    {
        _orientation = newViewOrientation3D;
        Origin = newViewOrientation3D.EyePosition;
        ViewDirection = newViewOrientation3D.ForwardDirection.Negate();
        UpDirection = newViewOrientation3D.UpDirection;
        RightDirection = newViewOrientation3D.ForwardDirection.CrossProduct(newViewOrientation3D.UpDirection).Normalize();
    }

    internal override bool Shows(Element element)
    {
        if (!base.Shows(element)) return false;
        if (_sectionBox is null || element.get_BoundingBox(null) is not { } box) return true;
        return new Outline(_sectionBox.Transform.OfPoint(_sectionBox.Min), _sectionBox.Transform.OfPoint(_sectionBox.Max))
            .Intersects(new Outline(box.Min, box.Max), 1e-6);
    }
}

public partial class ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
{
    internal XYZ EyePosition { get; } = eyePosition;
    internal XYZ UpDirection { get; } = upDirection;
    internal XYZ ForwardDirection { get; } = forwardDirection;
}

public partial class ViewDrafting : View
{
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) =>
        Make<ViewDrafting>(document, viewFamilyTypeId, ViewFamily.Drafting, ViewType.DraftingView, "Drafting View");

    // A drafting view shows only its own detailing.
    internal override bool Shows(Element element) => element.OwnerViewId == Id && IsShownHere(element);
}

public partial class TableView : View { }

public partial class OverrideGraphicSettings
{
    // What the view overrides; unset entries keep the view's own graphics.
    private partial record struct State(Color ProjectionLineColor, int ProjectionLineWeight, ElementId ProjectionLinePatternId, Color CutLineColor,
        Color SurfaceForegroundPatternColor, ElementId SurfaceForegroundPatternId, bool SurfaceForegroundVisible,
        Color SurfaceBackgroundPatternColor, ElementId SurfaceBackgroundPatternId, bool SurfaceBackgroundVisible,
        Color CutForegroundPatternColor, ElementId CutForegroundPatternId, bool CutForegroundVisible, bool CutBackgroundVisible, int Transparency);
    private State _s = new(Color.InvalidColorValue, -1, ElementId.InvalidElementId, Color.InvalidColorValue, Color.InvalidColorValue,
        ElementId.InvalidElementId, true, Color.InvalidColorValue, ElementId.InvalidElementId, true, Color.InvalidColorValue, ElementId.InvalidElementId, true, true, 0);

    public OverrideGraphicSettings() { }
    public OverrideGraphicSettings(OverrideGraphicSettings other) => _s = other._s;

    public Color ProjectionLineColor => _s.ProjectionLineColor;
    public int ProjectionLineWeight => _s.ProjectionLineWeight;
    public Color CutLineColor => _s.CutLineColor;
    public Color SurfaceForegroundPatternColor => _s.SurfaceForegroundPatternColor;
    public ElementId SurfaceForegroundPatternId => _s.SurfaceForegroundPatternId;
    public bool IsSurfaceForegroundPatternVisible => _s.SurfaceForegroundVisible;
    public Color CutForegroundPatternColor => _s.CutForegroundPatternColor;
    public ElementId CutForegroundPatternId => _s.CutForegroundPatternId;
    public bool IsCutForegroundPatternVisible => _s.CutForegroundVisible;
    public int Transparency => _s.Transparency;

    private OverrideGraphicSettings With(State s) { _s = s; return this; }
    public OverrideGraphicSettings SetProjectionLineColor(Color color) => With(_s with { ProjectionLineColor = color });
    public OverrideGraphicSettings SetProjectionLineWeight(int weight) => With(_s with { ProjectionLineWeight = weight });
    public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) => With(_s with { ProjectionLinePatternId = id });
    public OverrideGraphicSettings SetCutLineColor(Color color) => With(_s with { CutLineColor = color });
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) => With(_s with { SurfaceForegroundPatternColor = color });
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => With(_s with { SurfaceForegroundPatternId = id });
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) => With(_s with { SurfaceForegroundVisible = visible });
    public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) => With(_s with { SurfaceBackgroundPatternColor = color });
    public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) => With(_s with { SurfaceBackgroundPatternId = id });
    public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool visible) => With(_s with { SurfaceBackgroundVisible = visible });
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) => With(_s with { CutForegroundPatternColor = color });
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => With(_s with { CutForegroundPatternId = id });
    public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) => With(_s with { CutForegroundVisible = visible });
    public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) => With(_s with { CutBackgroundVisible = visible });
    public OverrideGraphicSettings SetSurfaceTransparency(int transparency) =>
        transparency is < 0 or > 100 ? throw new Autodesk.Revit.Exceptions.ArgumentException("Transparency must be 0 to 100.")
        : With(_s with { Transparency = transparency });
}

public partial class Color
{
    private readonly bool _valid;
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; _valid = true; }
    private Color() { }
    /// <summary>
    /// Reading Red, Green or Blue of an invalid colour gives 0 in this stub, unlike Revit, which
    /// throws.
    /// </summary>
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public bool IsValid => _valid;
    public static Color InvalidColorValue => new();
    public override bool Equals(object? obj) => obj is Color c && c._valid == _valid && c.Red == Red && c.Green == Green && c.Blue == Blue;
    public override int GetHashCode() => HashCode.Combine(_valid, Red, Green, Blue);
}

public partial class ColorWithTransparency
{
    public ColorWithTransparency() { }
    public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { Red = red; Green = green; Blue = blue; Transparency = transparency; }
    public uint Red { get; }
    public uint Green { get; }
    public uint Blue { get; }
    public uint Transparency { get; }
    public uint GetRed() => Red;
    public uint GetGreen() => Green;
    public uint GetBlue() => Blue;
    public uint GetTransparency() => Transparency;
}

// The project browser's organisation of views. The stand-in's browser sorts views without folders.
public partial class BrowserOrganization : Element
{
    public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document) =>
        document.Elements.OfType<BrowserOrganization>().FirstOrDefault() ?? document.Add(new BrowserOrganization { Name = "all" });
    /// <summary>
    /// This always gives an empty list in the stub. Revit returns the folders that its browser
    /// organisation puts the element under.
    /// </summary>
    public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => [];
}

public partial class FolderItemInfo
{
    public string Name { get; internal set; } = string.Empty;
}
