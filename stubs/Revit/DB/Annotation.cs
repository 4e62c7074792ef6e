// Stand-in for Revit (the host), which can't be had here: annotation held in its view — text,
// tags, dimensions, detail lines, filled regions — with the line styles and patterns they use.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class Document
{
    // A new view-owned element of the given category.
    internal T AddIn<T>(T element, View view, BuiltInCategory category) where T : Element
    {
        element.OwnerViewId = view.Id;
        return AddOf(element, category);
    }
    internal View ViewOf(ElementId viewId) => GetElement(viewId) as View
        ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
}

public partial class TextNoteType : ElementType { }

public partial class TextNoteOptions
{
    public TextNoteOptions() { }
    public TextNoteOptions(ElementId typeId) => TypeId = typeId;
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
    public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
    public double Rotation { get; set; }
}

public partial class TextElement : Element
{
    public XYZ Coord { get; set; } = XYZ.Zero;
    public string Text { get; set; } = string.Empty;
    public double Width { get; set; }
    public HorizontalTextAlignment HorizontalAlignment { get; set; }
    public VerticalTextAlignment VerticalAlignment { get; set; }
    internal override IEnumerable<XYZ> ExtentPoints() => [Coord];
}

public partial class TextNote : TextElement
{
    private List<Leader> _leaders = new();
    private FormattedText? _formatted;
    private protected override void Detach() => _leaders = _leaders.Select(l => new Leader(l.End, l.Elbow)).ToList();

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
        Create(document, viewId, position, text, new TextNoteOptions(typeId));
    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
    {
        if (document.GetElement(options.TypeId) is not Autodesk.Revit.DB.TextNoteType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a text note type.");
        var note = document.AddIn(new TextNote
        {
            Coord = position, Text = text, HorizontalAlignment = options.HorizontalAlignment,
            VerticalAlignment = options.VerticalAlignment, Rotation = options.Rotation
        }, document.ViewOf(viewId), BuiltInCategory.OST_TextNotes);
        note.SetTypeId(options.TypeId);
        return note;
    }

    public double Rotation { get; private set; }
    public TextNoteType TextNoteType => (Autodesk.Revit.DB.TextNoteType)Document.GetElement(GetTypeId())!;
    /// <summary>
    /// The leader type is ignored here and the new leader has its end and elbow both on the note's
    /// point; in Revit the type picks a straight or an arc leader on the left or right of the note.
    /// </summary>
    public Leader AddLeader(TextNoteLeaderTypes leaderType)
    {
        var leader = new Leader(Coord, Coord);
        _leaders.Add(leader);
        return leader;
    }
    public FormattedText GetFormattedText() => _formatted?.Copy() ?? new FormattedText(Text);
    public void SetFormattedText(FormattedText formattedText) { _formatted = formattedText.Copy(); Text = formattedText.GetPlainText(); }
}

public partial class Leader
{
    internal Leader(XYZ end, XYZ elbow) { End = end; Elbow = elbow; }
    public XYZ End { get; set; }
    public XYZ Elbow { get; set; }
    public XYZ Anchor => Elbow;
}

public partial class TextRange(int start, int length)
{
    public int Start { get; } = start;
    public int Length { get; } = length;
}

// Text with per-character styles: superscript and subscript ranges are kept.
public partial class FormattedText
{
    private readonly string _text;
    private readonly List<(TextRange range, bool super)> _scripts = new();
    public FormattedText(string text) => _text = text;
    internal string GetPlainText() => _text;
    public void SetSuperscriptStatus(TextRange textRange, bool isSuperscript) => Mark(textRange, isSuperscript, true);
    public void SetSubscriptStatus(TextRange textRange, bool isSubscript) => Mark(textRange, isSubscript, false);
    private void Mark(TextRange range, bool on, bool super)
    {
        if (range.Start < 0 || range.Start + range.Length > _text.Length)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The range is outside the text.");
        _scripts.RemoveAll(s => s.range.Start == range.Start && s.range.Length == range.Length && s.super == super);
        if (on) _scripts.Add((range, super));
    }
    internal FormattedText Copy()
    {
        var copy = new FormattedText(_text);
        copy._scripts.AddRange(_scripts);
        return copy;
    }
}

public partial class IndependentTag : Element
{
    private List<Reference> _tagged = new();
    private Dictionary<ElementId, (XYZ? end, XYZ? elbow)> _leaders = new();
    private protected override void Detach() { _tagged = _tagged.ToList(); _leaders = new(_leaders); }

    public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
    {
        var view = document.ViewOf(ownerDBViewId);
        var tagged = document.GetElement(referenceToTag)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference doesn't point to an element.");
        var symbol = document.GetElement(symbolId) as ElementType;
        var tag = document.AddIn(new IndependentTag { TagHeadPosition = pnt, HasLeader = addLeader, TagOrientation = tagOrientation },
            view, symbol?.Category?.BuiltInCategory ?? BuiltInCategory.OST_GenericAnnotation);
        tag.SetTypeId(symbolId);
        tag._tagged.Add(referenceToTag);
        return tag;
    }

    public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
    public bool HasLeader { get; set; }
    public TagOrientation TagOrientation { get; set; }
    public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;
    public IList<Reference> GetTaggedReferences() => _tagged.ToList();
    public ICollection<ElementId> GetTaggedLocalElementIds() => _tagged.Select(r => r.ElementId).ToHashSet();
    public void SetLeaderEnd(Reference referenceTagged, XYZ pntEnd)
    {
        if (LeaderEndCondition != LeaderEndCondition.Free)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader end condition must be free to set its end.");
        _leaders[referenceTagged.ElementId] = (pntEnd, _leaders.GetValueOrDefault(referenceTagged.ElementId).elbow);
    }
    public void SetLeaderElbow(Reference referenceTagged, XYZ pntElbow) =>
        _leaders[referenceTagged.ElementId] = (_leaders.GetValueOrDefault(referenceTagged.ElementId).end, pntElbow);
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _tagged.Any(r => r.ElementId == id);
    internal override IEnumerable<XYZ> ExtentPoints() => [TagHeadPosition];
}

public partial class DimensionType : ElementType
{
    public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
    private FormatOptions? UnitsFormatOptions { get; set; }
    public void SetUnitsFormatOptions(FormatOptions formatOptions) => UnitsFormatOptions = formatOptions;
}

public partial class SpotDimensionType : DimensionType { }

// A dimension measures between the points where its references meet its line.
public partial class Dimension : Element
{
    private readonly List<Reference> _references = new();
    private XYZ? _textPosition;

    internal static Dimension Make(Document document, View view, Line line, ReferenceArray references, DimensionType? type)
    {
        if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs two references or more.");
        var dimension = document.AddIn(new Dimension { Curve = line }, view, BuiltInCategory.OST_Dimensions);
        dimension._references.AddRange(references.Cast<Reference>());
        if (type is not null) dimension.SetTypeId(type.Id);
        else if (document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType) is { } d && d != ElementId.InvalidElementId) dimension.SetTypeId(d);
        return dimension;
    }

    public Curve Curve { get; internal set; } = null!;
    public ReferenceArray References { get { var a = new ReferenceArray(); _references.ForEach(a.Append); return a; } }
    public DimensionType DimensionType => (DimensionType)Document.GetElement(GetTypeId())!;
    public FamilyParameter? FamilyLabel { get; set; }
    public bool AreSegmentsEqual { get; set; }
    public bool IsLocked { get; set; }
    public string Above { get; set; } = string.Empty;
    public string Below { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;

    // Positions of the references along the dimension line, in order.
    internal List<double> Stations()
    {
        var line = (Line)Curve;
        return _references.Select(r => Document.GetElement(r) is { } e ? PointOf(r, e) : null).OfType<XYZ>()
            .Select(p => p.Subtract(line.Origin).DotProduct(line.Direction)).OrderBy(t => t).ToList();
    }
    private static XYZ? PointOf(Reference reference, Element element) => reference.Geometry switch
    {
        PlanarFace f => f.Origin,
        Curve c => c.GetEndPoint(0),
        Edge e => e.AsCurve().GetEndPoint(0),
        _ => reference.GlobalPoint ?? element.Location switch
        {
            LocationPoint lp => lp.Point,
            LocationCurve lc => lc.Curve.GetEndPoint(0),
            _ => element is ReferencePlane rp ? rp.BubbleEnd : element is Grid g ? g.Curve.GetEndPoint(0) : null
        }
    };

    public int NumberOfSegments => _references.Count > 2 ? _references.Count - 1 : 0;
    public DimensionSegmentArray Segments
    {
        get
        {
            var s = Stations();
            var line = (Line)Curve;
            var array = new DimensionSegmentArray();
            if (NumberOfSegments > 0)
                for (int i = 0; i + 1 < s.Count; i++)
                    array.Append(new DimensionSegment(line.Origin.Add(line.Direction.Multiply((s[i] + s[i + 1]) / 2)), s[i + 1] - s[i]));
            return array;
        }
    }
    public double? Value { get { var s = Stations(); return NumberOfSegments == 0 && s.Count >= 2 ? s[^1] - s[0] : null; } }
    /// <summary>
    /// The value is always shown as whole millimetres in the invariant culture, whatever the units,
    /// unlike Revit, which formats it by the document's units and the dimension type's settings.
    /// </summary>
    public string? ValueString => Value is { } v ? Math.Round(v * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    public XYZ Origin
    {
        get { var s = Stations(); var line = (Line)Curve; return s.Count == 0 ? line.Origin : line.Origin.Add(line.Direction.Multiply((s[0] + s[^1]) / 2)); }
    }
    public bool IsTextPositionAdjustable() => NumberOfSegments == 0;
    public XYZ TextPosition { get => _textPosition ?? Origin; set => _textPosition = value; }
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _references.Any(r => r.ElementId == id);
    internal override IEnumerable<XYZ> ExtentPoints() => Curve.Tessellate();
}

public partial class SpotDimension : Dimension { }

public partial class Dimension
{
    // A spot elevation: one reference, read at the origin; its line runs from the origin to the leader's end.
    internal static SpotDimension MakeSpot(Document document, View view, Reference reference, XYZ origin, XYZ end)
    {
        var reach = end.DistanceTo(origin) < 1.0 / 256 / 12 ? origin.Add(view.RightDirection.Multiply(1.0 / 12)) : end;
        var spot = document.AddIn(new SpotDimension { Curve = Line.CreateBound(origin, reach) }, view, BuiltInCategory.OST_SpotElevations);
        spot._references.Add(reference);
        return spot;
    }
}

public partial class DimensionSegment
{
    private XYZ? _textPosition;
    internal DimensionSegment(XYZ origin, double value) { Origin = origin; Value = value; }
    public XYZ Origin { get; }
    public double? Value { get; }
    /// <summary>
    /// A segment's text is likewise whole millimetres with no unit formatting applied, while Revit
    /// formats it from the units in force.
    /// </summary>
    public string ValueString => Math.Round((Value ?? 0) * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string Above { get; set; } = string.Empty;
    public string Below { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public bool IsTextPositionAdjustable() => true;
    public XYZ TextPosition { get => _textPosition ?? Origin; set => _textPosition = value; }
}

public partial class DimensionSegmentArray : IEnumerable
{
    private readonly List<DimensionSegment> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(DimensionSegment segment) => _items.Add(segment);
    public DimensionSegment this[int index] => _items[index];
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class ReferenceArray : IEnumerable
{
    private readonly List<Reference> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Reference reference) => _items.Add(reference);
    public Reference this[int index] => _items[index];
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class CurveElement : Element
{
    private Curve _curve = null!;
    internal Curve CurveValue { set => _curve = value; }
    public Curve GeometryCurve
    {
        get => _curve;
        set { var old = _curve; _curve = value; ((LocationCurve)Location!).Curve = value; Document.Changed(() => _curve = old); }
    }
    public CurveElementType CurveElementType => OwnerViewId == ElementId.InvalidElementId ? CurveElementType.ModelCurve : CurveElementType.DetailCurve;

    // The line style is a graphics style of the Lines category or one of its subcategories.
    public Element LineStyle
    {
        get => Document.GetElement(LineStyleId) ?? Document.CategoryOf(BuiltInCategory.OST_Lines).GetGraphicsStyle(GraphicsStyleType.Projection);
        set => LineStyleId = value.Id;
    }
    internal ElementId LineStyleId { get; set; } = ElementId.InvalidElementId;
    public override GeometryElement? get_Geometry(Options options) => new([_curve]);
    internal override IEnumerable<XYZ> ExtentPoints() => _curve.Tessellate();

    internal static T Make<T>(Document document, View? view, Curve curve) where T : CurveElement, new()
    {
        var element = view is null ? document.AddOf(new T(), BuiltInCategory.OST_Lines) : document.AddIn(new T(), view, BuiltInCategory.OST_Lines);
        var placed = curve.Clone();
        placed.Reference = new Reference(element.Id, placed);
        element._curve = placed;
        element.Location = new LocationCurve(placed) { Owner = element };
        return element;
    }
}

public partial class DetailCurve : CurveElement { }
public partial class ModelCurve : CurveElement { }

public partial class GraphicsStyle : Element
{
    internal Category GraphicsStyleCategory { get; set; } = null!;
    public GraphicsStyleType GraphicsStyleType { get; internal set; }
}

public partial class Category
{
    private readonly Dictionary<GraphicsStyleType, (int weight, ElementId pattern)> _lines = new();
    private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new();

    public bool IsCuttable => CategoryType == CategoryType.Model && BuiltInCategory is not (BuiltInCategory.OST_Lines or BuiltInCategory.OST_GenericAnnotation);
    public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => _lines.TryGetValue(graphicsStyleType, out var l) ? l.weight : 1;
    public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) =>
        _lines[graphicsStyleType] = (lineWeight, GetLinePatternId(graphicsStyleType));
    public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) =>
        _lines.TryGetValue(graphicsStyleType, out var l) ? l.pattern : LinePatternElement.GetSolidPatternId();
    public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) =>
        _lines[graphicsStyleType] = (GetLineWeight(graphicsStyleType) ?? 1, linePatternId);

    public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
    {
        if (!_styles.TryGetValue(graphicsStyleType, out var style) || !style.IsValidObject)
            _styles[graphicsStyleType] = style = _document.Add(new GraphicsStyle { Name = Name, GraphicsStyleCategory = this, GraphicsStyleType = graphicsStyleType });
        return style;
    }
}

public partial class Categories
{
    public Category NewSubcategory(Category parentCategory, string name) => parentCategory.NewSubcategory(name);
}

public partial class FillPattern
{
    internal FillPattern(string name, FillPatternTarget target, bool solid) { Name = name; Target = target; IsSolidFill = solid; }
    public string Name { get; }
    public FillPatternTarget Target { get; }
    public bool IsSolidFill { get; }
}

public partial class FillPatternElement : Element
{
    private FillPattern _pattern = null!;
    public FillPattern GetFillPattern() => _pattern;
    public static FillPatternElement Create(Document document, FillPattern fillPattern)
    {
        var element = document.Add(new FillPatternElement { _pattern = fillPattern });
        element.Name = fillPattern.Name;
        return element;
    }
    public static FillPatternElement? GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
        document.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name && f._pattern.Target == target);

    // Every Revit document has its solid fills.
    internal static void Seed(Document document)
    {
        Create(document, new FillPattern("<Solid fill>", FillPatternTarget.Drafting, true));
        Create(document, new FillPattern("<Solid fill>", FillPatternTarget.Model, true));
    }
}

public partial class LinePatternSegment(LinePatternSegmentType type, double length)
{
    public LinePatternSegmentType Type { get; set; } = type;
    public double Length { get; set; } = length;
}

public partial class LinePattern(string name)
{
    private List<LinePatternSegment> _segments = new();
    public string Name { get; set; } = name;
    public IList<LinePatternSegment> GetSegments() => _segments.ToList();
    public void SetSegments(IList<LinePatternSegment> segments) => _segments = segments.ToList();
}

public partial class LinePatternElement : Element
{
    private LinePattern _pattern = null!;
    public LinePattern GetLinePattern() => _pattern;
    public void SetLinePattern(LinePattern linePattern) => _pattern = linePattern;
    public static LinePatternElement Create(Document document, LinePattern linePattern)
    {
        if (GetLinePatternElementByName(document, linePattern.Name) is not null)
            throw new Autodesk.Revit.Exceptions.ArgumentException("A line pattern with this name already exists.");
        var element = document.Add(new LinePatternElement { _pattern = linePattern });
        element.Name = linePattern.Name;
        return element;
    }
    public static LinePatternElement? GetLinePatternElementByName(Document document, string name) =>
        document.Elements.OfType<LinePatternElement>().FirstOrDefault(l => l.Name == name);

    // Revit's solid line pattern is built in and has this fixed id.
    public static ElementId GetSolidPatternId() => new(-3000010L);
}

public partial class FilledRegionType : ElementType
{
    public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    public Color ForegroundPatternColor { get; set; } = new(0, 0, 0);
    public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    public bool IsMasking { get; set; }
}

public partial class FilledRegion : Element
{
    private List<CurveLoop> _loops = new();
    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
    {
        if (document.GetElement(typeId) is not FilledRegionType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
        // Only open loops and an empty list are rejected in this stub; Revit also throws for
        // boundaries that intersect or don't lie in the view's plane.
        if (boundaries.Count == 0 || boundaries.Any(b => b.IsOpen()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed loops.");
        var region = document.AddIn(new FilledRegion { _loops = boundaries.Select(CurveLoop.CreateViaCopy).ToList() }, document.ViewOf(viewId), BuiltInCategory.OST_DetailComponents);
        region.SetTypeId(typeId);
        return region;
    }
    private ElementId _lineStyleId = ElementId.InvalidElementId;
    public void SetLineStyleId(ElementId lineStyleId) => _lineStyleId = lineStyleId;
    public IList<CurveLoop> GetBoundaries() => _loops.Select(CurveLoop.CreateViaCopy).ToList();
    internal override IEnumerable<XYZ> ExtentPoints() => _loops.SelectMany(l => l).SelectMany(c => c.Tessellate());
}

public partial class Revision : Element
{
    public int SequenceNumber { get; internal set; }
    public string Description { get; set; } = string.Empty;
    public string RevisionDate { get; set; } = string.Empty;
    /// <summary>
    /// The number is always the sequence number as text, unlike Revit, where it follows the
    /// revision's numbering setting (numeric, alphanumeric or none).
    /// </summary>
    public string RevisionNumber => SequenceNumber.ToString();
    public string IssuedBy { get; set; } = string.Empty;
    public bool Issued { get; set; }
    public static Revision Create(Document document)
    {
        var revision = document.Add(new Revision());
        revision.SequenceNumber = document.Elements.OfType<Revision>().Count();
        return revision;
    }
    public static IList<ElementId> GetAllRevisionIds(Document document) =>
        document.Elements.OfType<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
}

public partial class RevisionCloud : Element
{
    public ElementId RevisionId { get; set; } = ElementId.InvalidElementId;
}

public partial class ElevationMarker : Element
{
    private readonly ElementId[] _views = new ElementId[4];
    public int MaximumViewCount => 4;
    public ElementId GetViewId(int index) => _views[index] ?? ElementId.InvalidElementId;
}

public partial class FilterElement : Element { }

public partial class ParameterFilterElement : FilterElement
{
    private ICollection<ElementId> _categories = new List<ElementId>();
    private ElementFilter? _filter;

    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
    {
        if (document.Elements.OfType<ParameterFilterElement>().Any(f => f.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A filter with this name already exists.");
        var filter = document.Add(new ParameterFilterElement { _categories = categories.ToList(), _filter = elementFilter });
        filter.Name = name;
        return filter;
    }
    public void SetCategories(ICollection<ElementId> categories) => _categories = categories.ToList();
    public bool SetElementFilter(ElementFilter elementFilter) { _filter = elementFilter; return true; }
}

// The span direction symbol of a floor, drawn in a plan view.
public partial class SpanDirectionSymbol : Element
{
    public static SpanDirectionSymbol Create(Document document, ElementId viewId, LinkElementId hostId, XYZ origin, ElementId typeId)
    {
        var host = document.GetElement(hostId.HostElementId) as Floor
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("hostId is not a floor of this document.");
        var symbol = document.AddIn(new SpanDirectionSymbol { HostId = host.Id }, document.ViewOf(viewId), BuiltInCategory.OST_SpanDirectionSymbol);
        symbol.Location = new LocationPoint(origin) { Owner = symbol };
        symbol.SetTypeId(typeId);
        return symbol;
    }
    internal ElementId HostId { get; private set; } = ElementId.InvalidElementId;
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || HostId == id;
}
