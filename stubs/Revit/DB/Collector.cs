// Stand-in for Revit (the host), which can't be had here: collectors and filters pick from the
// elements the document holds.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _source;

    /// <summary>
    /// Lists every element of the document even when no filter is applied; Revit's collector throws
    /// InvalidOperationException when it is read or iterated before any filter is added.
    /// </summary>
    public FilteredElementCollector(Document document) => _source = document.Elements.ToList();

    // The elements a view shows: its own annotation and the model elements it doesn't hide;
    // a sheet shows only what is placed on it.
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        var view = document.GetElement(viewId) as View
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        _source = document.Elements.Where(e => view.Shows(e)).ToList();
    }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) =>
        _source = elementIds.Select(document.GetElement).OfType<Element>().ToList();

    private FilteredElementCollector Where(Func<Element, bool> test) { _source = _source.Where(test).ToList(); return this; }

    /// <summary>
    /// Accepts any type and keeps its instances, subclasses included; Revit throws
    /// ArgumentException for API-only subclasses such as Room and asks for the native base class
    /// instead.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);

    public FilteredElementCollector IntersectWith(FilteredElementCollector other)
    {
        var keep = other._source.ToHashSet();
        return Where(keep.Contains);
    }
    public FilteredElementCollector UnionWith(FilteredElementCollector other)
    {
        _source = _source.Union(other._source).ToList();
        return this;
    }

    public IList<Element> ToElements() => _source.ToList();
    public ICollection<ElementId> ToElementIds() => _source.Select(e => e.Id).ToList();
    public Element? FirstElement() => _source.FirstOrDefault();
    public ElementId FirstElementId() => _source.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    public int GetElementCount() => _source.Count();

    public IEnumerator<Element> GetEnumerator() => _source.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract partial class ElementFilter
{
    protected ElementFilter(bool inverted = false) => Inverted = inverted;
    internal bool Inverted { get; }
    internal abstract bool Test(Element element);
    internal bool PassesElement(Element element) => Test(element) != Inverted;
}

public partial class ElementClassFilter(Type type, bool inverted = false) : ElementFilter(inverted)
{
    internal override bool Test(Element element) => type.IsInstanceOfType(element);
}

public partial class ElementMulticlassFilter(IList<Type> typeList, bool inverted = false) : ElementFilter(inverted)
{
    internal override bool Test(Element element) => typeList.Any(t => t.IsInstanceOfType(element));
}

public partial class ElementCategoryFilter : ElementFilter
{
    private readonly ElementId _category;
    public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : base(inverted) => _category = new ElementId(category);
    public ElementCategoryFilter(ElementId categoryId, bool inverted = false) : base(inverted) => _category = categoryId;
    internal override bool Test(Element element) => element.Category?.Id == _category;
}

public partial class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<ElementId> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) : base(inverted) =>
        _categories = categories.Select(c => new ElementId(c)).ToHashSet();
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted = false) : base(inverted) =>
        _categories = categoryIds.ToHashSet();
    internal override bool Test(Element element) => element.Category is { } c && _categories.Contains(c.Id);
}

public partial class ElementIsElementTypeFilter(bool inverted = false) : ElementFilter(inverted)
{
    internal override bool Test(Element element) => element is ElementType;
}

public partial class ElementOwnerViewFilter(ElementId viewId, bool inverted = false) : ElementFilter(inverted)
{
    internal override bool Test(Element element) => element.OwnerViewId == viewId;
}

public partial class FamilyInstanceFilter : ElementFilter
{
    private readonly ElementId familySymbolId;
    /// <summary>
    /// The document argument is unused and the id is never checked; Revit rejects an id that is not
    /// a family symbol.
    /// </summary>
    public FamilyInstanceFilter(Document document, ElementId familySymbolId) => this.familySymbolId = familySymbolId;
    internal override bool Test(Element element) => element is FamilyInstance && element.GetTypeId() == familySymbolId;
}

public partial class LogicalOrFilter : ElementFilter
{
    private readonly IList<ElementFilter> _filters;
    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) => _filters = [filter1, filter2];
    public LogicalOrFilter(IList<ElementFilter> filters) => _filters = filters.ToList();
    internal override bool Test(Element element) => _filters.Any(f => f.PassesElement(element));
}

public partial class LogicalAndFilter : ElementFilter
{
    private readonly IList<ElementFilter> _filters;
    public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) => _filters = [filter1, filter2];
    public LogicalAndFilter(IList<ElementFilter> filters) => _filters = filters.ToList();
    internal override bool Test(Element element) => _filters.All(f => f.PassesElement(element));
}

public partial class BoundingBoxIntersectsFilter(Outline outline, bool inverted = false) : ElementFilter(inverted)
{
    internal override bool Test(Element element) =>
        element.get_BoundingBox(null) is { } box && outline.Intersects(new Outline(box.Min, box.Max), 0);
}

public partial class ElementParameterFilter(FilterRule rule, bool inverted = false) : ElementFilter(inverted)
{
    internal FilterRule Rule => rule;
    internal override bool Test(Element element) => rule.Passes(element);
}

public abstract partial class FilterRule
{
    internal abstract bool Passes(Element element);
}

public partial class SharedParameterApplicableRule(string parameterName) : FilterRule
{
    /// <summary>
    /// Passes on any parameter of that name, built-in and project parameters included; Revit's rule
    /// looks for a shared parameter.
    /// </summary>
    internal override bool Passes(Element element) => element.LookupParameter(parameterName) is not null;
}

public partial class FilterInverseRule(FilterRule innerRule) : FilterRule
{
    internal override bool Passes(Element element) => !innerRule.Passes(element);
}
