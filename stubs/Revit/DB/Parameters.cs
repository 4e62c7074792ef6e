// Stand-in for Revit (the host), which can't be had here: parameters hold what is set on them;
// shared parameter files are read and written in Revit's text format; units convert.
using System.Collections;
using System.IO;
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

public partial class Parameter
{
    private object? _value;
    private readonly Func<object?>? _get;
    private readonly Action<object?>? _set;

    // A built-in parameter held on the element.
    internal Parameter(Element element, BuiltInParameter builtIn)
    {
        Element = element;
        BuiltIn = builtIn;
        Definition = new InternalDefinition(builtIn);
        StorageType = BuiltInStorage.Of(builtIn);
    }

    // A built-in parameter linked to the element's own state (read-only when there is no setter).
    internal Parameter(Element element, BuiltInParameter builtIn, Func<object?> get, Action<object?>? set, StorageType? storage = null)
        : this(element, builtIn)
    {
        _get = get; _set = set;
        if (storage is { } s) StorageType = s;
    }

    // A project, shared or family parameter.
    internal Parameter(Element element, Definition definition)
    {
        Element = element;
        BuiltIn = BuiltInParameter.INVALID;
        Definition = definition;
        StorageType = definition.Storage;
    }

    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    internal BuiltInParameter BuiltIn { get; }
    public ElementId Id => BuiltIn != BuiltInParameter.INVALID ? new ElementId(BuiltIn) : Definition.Id;
    public bool IsReadOnly => _get is not null && _set is null;
    public bool IsShared => Definition is ExternalDefinition;
    public Guid GUID => Definition is ExternalDefinition e ? e.GUID
        : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
    public bool HasValue => _get is not null ? _get() is not null : _value is not null;
    internal bool IsStored => _get is null && _value is not null;

    private object? Value => _get is not null ? _get() : _value;

    public double AsDouble() => Value switch { double d => d, int i => i, _ => 0 };
    public int AsInteger() => Value switch { int i => i, double d => (int)d, _ => 0 };
    public string? AsString() => Value as string;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

    // Revit formats the value for display with the project's units; the stand-in shows millimetres
    // for lengths and the plain value otherwise. The witness-line control reads as its option's name
    // (the numbers are the stand-in's own; the add-in finds the option by its name).
    public string? AsValueString() => Value switch
    {
        _ when BuiltIn == BuiltInParameter.DIM_WITNS_LINE_CNTRL_PARAM => AsInteger() switch
        {
            0 => "Fixed to Dimension Line", 1 => "Gap to Element", var i => i.ToString(CultureInfo.InvariantCulture)
        },
        null => null,
        double d when Definition.GetDataType() == SpecTypeId.Length => Math.Round(d * 304.8).ToString(CultureInfo.InvariantCulture) + " mm",
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        int i when Definition.GetDataType() == SpecTypeId.Boolean.YesNo => i != 0 ? "Yes" : "No",
        int i => i.ToString(CultureInfo.InvariantCulture),
        string s => s,
        ElementId id => Element.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? "<None>" : id.ToString()),
        _ => Value.ToString()
    };

    public bool Set(double value) => Store(StorageType.Double, value);
    public bool Set(int value) => Store(StorageType.Integer, value);
    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(ElementId value) => Store(StorageType.ElementId, value);

    private bool Store(StorageType kind, object value)
    {
        if (IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        if (StorageType != kind && !(StorageType == StorageType.Double && kind == StorageType.Integer))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The parameter holds {StorageType}, not {kind}.");
        if (StorageType == StorageType.Double && value is int i) value = (double)i;
        Element.Touched();
        if (_set is not null) { _set(value); return true; }
        var old = _value;
        _value = value;
        Element.Document?.Changed(() => _value = old);
        return true;
    }

    // Takes a value as a family file holds it (numbers as doubles), in this parameter's storage.
    internal void Hold(object value)
    {
        if (IsReadOnly) return;
        _ = value switch
        {
            string text when StorageType == StorageType.String => Set(text),
            double d when StorageType == StorageType.Integer => Set((int)Math.Round(d)),
            double d when StorageType == StorageType.Double => Set(d),
            _ => false
        };
    }

    internal Parameter CopyTo(Element element)
    {
        var copy = BuiltIn != BuiltInParameter.INVALID && Definition is InternalDefinition
            ? new Parameter(element, BuiltIn) : new Parameter(element, Definition);
        copy._value = _value;
        return copy;
    }
}

public partial class ParameterSet : IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) => _items = items.ToList();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public abstract partial class Definition
{
    public string Name { get; protected init; } = string.Empty;
    internal ForgeTypeId DataType { get; init; } = new(string.Empty);
    internal virtual ElementId Id => ElementId.InvalidElementId;
    public ForgeTypeId GetDataType() => DataType;

    internal StorageType Storage =>
        DataType == SpecTypeId.String.Text ? StorageType.String
        : DataType == SpecTypeId.Int.Integer || DataType == SpecTypeId.Boolean.YesNo ? StorageType.Integer
        : DataType == SpecTypeId.Reference.Material ? StorageType.ElementId
        : StorageType.Double;
}

public partial class InternalDefinition : Definition
{
    internal InternalDefinition(BuiltInParameter builtIn)
    {
        BuiltInParameter = builtIn;
        Name = builtIn.ToString();
        DataType = BuiltInStorage.Of(builtIn) switch
        {
            StorageType.String => SpecTypeId.String.Text,
            StorageType.Integer => SpecTypeId.Int.Integer,
            StorageType.ElementId => BuiltInStorage.IsMaterial(builtIn) ? SpecTypeId.Reference.Material : new ForgeTypeId("autodesk.spec:spec.elementId"),
            _ => BuiltInStorage.IsLength(builtIn) ? SpecTypeId.Length : SpecTypeId.Number
        };
    }
    internal InternalDefinition(BuiltInParameter builtIn, string name) : this(builtIn) => Name = name;
    internal InternalDefinition(string name, ForgeTypeId dataType, ElementId id)
    {
        Name = name; DataType = dataType; BuiltInParameter = BuiltInParameter.INVALID; _id = id;
    }
    private readonly ElementId? _id;
    internal override ElementId Id => _id ?? new ElementId(BuiltInParameter);
    public BuiltInParameter BuiltInParameter { get; }
}

public partial class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, DefinitionGroup? group, bool visible, string description)
    {
        Name = name; DataType = dataType; GUID = guid; Visible = visible; Description = description;
    }
    public Guid GUID { get; }
    public bool Visible { get; }
    public string Description { get; }
}

public partial class ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
{
    public string Name { get; set; } = name;
    public ForgeTypeId Type { get; set; } = dataType;
    public Guid GUID { get; set; } = Guid.NewGuid();
    public bool Visible { get; set; } = true;
    public string Description { get; set; } = string.Empty;
}

// A shared parameter file in Revit's tab-separated format, read when opened and written on change.
public partial class DefinitionFile
{
    private readonly List<(int id, DefinitionGroup group)> _groups = new();
    internal DefinitionFile(string path)
    {
        Filename = path;
        Groups = new DefinitionGroups(this);
        var rows = File.ReadAllLines(path).Select(l => l.Split('\t')).ToList();
        foreach (var r in rows.Where(r => r[0] == "GROUP" && r.Length >= 3))
            _groups.Add((int.Parse(r[1], CultureInfo.InvariantCulture), new DefinitionGroup(this, r[2])));
        foreach (var r in rows.Where(r => r[0] == "PARAM" && r.Length >= 6))
        {
            var group = _groups.FirstOrDefault(g => g.id.ToString(CultureInfo.InvariantCulture) == r[5]).group;
            group?.Definitions.Load(new ExternalDefinition(r[2], SpecFromFile(r[3]), Guid.Parse(r[1]), group,
                r.Length < 7 || r[6] != "0", r.Length > 7 ? r[7] : string.Empty));
        }
    }

    internal string Filename { get; }
    public DefinitionGroups Groups { get; }
    internal IEnumerable<DefinitionGroup> AllGroups => _groups.Select(g => g.group);

    internal DefinitionGroup AddGroup(string name)
    {
        var group = new DefinitionGroup(this, name);
        _groups.Add((_groups.Count == 0 ? 1 : _groups.Max(g => g.id) + 1, group));
        Save();
        return group;
    }

    internal void Save()
    {
        var lines = new List<string>
        {
            "# This is a Revit shared parameter file.", "# Do not edit manually.",
            "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME"
        };
        lines.AddRange(_groups.Select(g => $"GROUP\t{g.id}\t{g.group.Name}"));
        lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
        foreach (var (id, group) in _groups)
            foreach (ExternalDefinition d in group.Definitions)
                lines.Add($"PARAM\t{d.GUID}\t{d.Name}\t{SpecToFile(d.GetDataType())}\t\t{id}\t{(d.Visible ? 1 : 0)}\t{d.Description}\t1\t0");
        File.WriteAllLines(Filename, lines);
    }

    private static readonly (string file, ForgeTypeId spec)[] Specs =
    [
        ("TEXT", SpecTypeId.String.Text), ("INTEGER", SpecTypeId.Int.Integer), ("YESNO", SpecTypeId.Boolean.YesNo),
        ("LENGTH", SpecTypeId.Length), ("VOLUME", SpecTypeId.Volume), ("NUMBER", SpecTypeId.Number), ("MATERIAL", SpecTypeId.Reference.Material)
    ];
    private static ForgeTypeId SpecFromFile(string s) => Specs.FirstOrDefault(x => x.file == s).spec ?? SpecTypeId.Number;
    private static string SpecToFile(ForgeTypeId spec) => Specs.FirstOrDefault(x => x.spec == spec).file ?? "NUMBER";
}

public partial class DefinitionGroups : IEnumerable
{
    private readonly DefinitionFile _file;
    internal DefinitionGroups(DefinitionFile file) => _file = file;
    public DefinitionGroup? this[string name] => _file.AllGroups.FirstOrDefault(g => g.Name == name);
    public DefinitionGroup Create(string name) => _file.AddGroup(name);
    public IEnumerator GetEnumerator() => _file.AllGroups.ToList().GetEnumerator();
}

public partial class DefinitionGroup
{
    internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file, this); }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public partial class Definitions : IEnumerable<Definition>
{
    private readonly DefinitionFile _file;
    private readonly DefinitionGroup _group;
    private readonly List<ExternalDefinition> _items = new();
    internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
    internal void Load(ExternalDefinition definition) => _items.Add(definition);

    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        if (_items.Any(d => d.Name == options.Name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter with this name already exists in the group.");
        var definition = new ExternalDefinition(options.Name, options.Type, options.GUID, _group, options.Visible, options.Description);
        _items.Add(definition);
        _file.Save();
        return definition;
    }
    public IEnumerator<Definition> GetEnumerator() => _items.Cast<Definition>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class CategorySet : IEnumerable
{
    private readonly List<Category> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Category category)
    {
        if (_items.Contains(category)) return false;
        _items.Add(category);
        return true;
    }
    public bool Contains(Category category) => _items.Contains(category);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public abstract partial class Binding { }

public abstract partial class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categories) => Categories = categories;
    public CategorySet Categories { get; set; }
}

public partial class InstanceBinding(CategorySet categories) : ElementBinding(categories);

public partial class TypeBinding(CategorySet categories) : ElementBinding(categories);

// The document's map from parameter definitions to the categories they are bound to.
public partial class BindingMap
{
    private readonly Document _document;
    private readonly List<(Definition key, Binding binding, ForgeTypeId group)> _items = new();
    internal BindingMap(Document document) => _document = document;

    public int Size => _items.Count;
    public bool Contains(Definition key) => _items.Any(i => Same(i.key, key));

    public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
    {
        if (Contains(key)) return false;
        var entry = (key, item, parameterGroup);
        _items.Add(entry);
        _document.Changed(() => _items.Remove(entry));
        if (key is ExternalDefinition shared && !_document.Elements.OfType<SharedParameterElement>().Any(p => p.GuidValue == shared.GUID))
            _document.Add(new SharedParameterElement(shared));
        return true;
    }

    public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
    {
        var at = _items.FindIndex(i => Same(i.key, key));
        if (at < 0) return false;
        var old = _items[at];
        _items[at] = (old.key, item, parameterGroup);
        _document.Changed(() => _items[at] = old);
        return true;
    }

    public bool Remove(Definition key)
    {
        var at = _items.FindIndex(i => Same(i.key, key));
        if (at < 0) return false;
        var old = _items[at];
        _items.RemoveAt(at);
        _document.Changed(() => _items.Insert(at, old));
        return true;
    }

    public Binding? get_Item(Definition key) => _items.FirstOrDefault(i => Same(i.key, key)).binding;
    public DefinitionBindingMapIterator ForwardIterator() => new(_items.Select(i => (i.key, i.binding)).ToList());

    internal Definition? BoundFor(string name, Category category, bool onType) =>
        _items.FirstOrDefault(i => i.key.Name == name && i.binding is ElementBinding b && b.Categories.Contains(category)
            && (b is TypeBinding) == onType).key;
    internal Definition? BoundFor(Guid guid, Category category) =>
        _items.FirstOrDefault(i => i.key is ExternalDefinition e && e.GUID == guid && i.binding is ElementBinding b && b.Categories.Contains(category)).key;

    private static bool Same(Definition a, Definition b) =>
        a == b || (a is ExternalDefinition x && b is ExternalDefinition y && x.GUID == y.GUID);
}

public partial class DefinitionBindingMapIterator
{
    private readonly List<(Definition key, Binding binding)> _items;
    private int _at = -1;
    internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) => _items = items;
    public bool MoveNext() => ++_at < _items.Count;
    public void Reset() => _at = -1;
    public Definition? Key => _at >= 0 && _at < _items.Count ? _items[_at].key : null;
    public Binding? Current => _at >= 0 && _at < _items.Count ? _items[_at].binding : null;
}

public partial class SharedParameterElement : Element
{
    internal SharedParameterElement(ExternalDefinition definition) { GuidValue = definition.GUID; Name = definition.Name; Definition = definition; }
    public Guid GuidValue { get; }
    internal ExternalDefinition Definition { get; }
    public static SharedParameterElement? Lookup(Document document, Guid guid) =>
        document.Elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
}

public partial class Document
{
    private BindingMap? _bindings;
    public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
}

public partial class Element
{
    // A shared parameter by its GUID, present once it is bound to the element's category.
    public Parameter? get_Parameter(Guid guid)
    {
        var found = _named.FirstOrDefault(p => p.Definition is ExternalDefinition e && e.GUID == guid);
        if (found is not null || Document is null || Category is null) return found;
        var definition = Document.ParameterBindings.BoundFor(guid, Category);
        return definition is null ? null : AddParameter(definition);
    }
}

public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) => TypeId = typeId;
    public string TypeId { get; }
    public bool Empty() => string.IsNullOrEmpty(TypeId);
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => obj is ForgeTypeId f && Equals(f);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
    public override string ToString() => TypeId;
}

public static partial class UnitTypeId
{
    internal static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
    public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
    public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
    public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
    internal static ForgeTypeId SquareFeet { get; } = new("autodesk.unit.unit:squareFeet-1.0.1");
    public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
    internal static ForgeTypeId CubicFeet { get; } = new("autodesk.unit.unit:cubicFeet-1.0.1");
}

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId SectionDimension { get; } = new("autodesk.spec.aec.structural:sectionDimension-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
    public static partial class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0"); }
    public static partial class Int { public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0"); }
    public static partial class Boolean { public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0"); }
    public static partial class Reference { public static ForgeTypeId Material { get; } = new("autodesk.spec.reference:material-1.0.0"); }
}

public static partial class GroupTypeId
{
    public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
    public static ForgeTypeId Geometry { get; } = new("autodesk.parameter.group:geometry-1.0.0");
}

public static partial class UnitUtils
{
    // How many of each unit make one internal unit (feet, square feet, cubic feet).
    private static readonly Dictionary<ForgeTypeId, double> PerInternal = new()
    {
        [UnitTypeId.Feet] = 1, [UnitTypeId.Millimeters] = 304.8, [UnitTypeId.Meters] = 0.3048,
        [UnitTypeId.SquareFeet] = 1, [UnitTypeId.SquareMeters] = 0.3048 * 0.3048,
        [UnitTypeId.CubicFeet] = 1, [UnitTypeId.CubicMeters] = 0.3048 * 0.3048 * 0.3048,
    };
    private static double Factor(ForgeTypeId unit) => PerInternal.TryGetValue(unit, out var f) ? f
        : throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown unit: " + unit.TypeId);

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
        ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
}

public partial class FormatOptions
{
    public FormatOptions(ForgeTypeId unitTypeId) => UnitTypeId = unitTypeId;
    public ForgeTypeId UnitTypeId { get; set; }
    public double Accuracy { get; set; } = 1;
    public bool UseDefault { get; set; }
    public ForgeTypeId GetUnitTypeId() => UnitTypeId;
}

// What each built-in parameter holds, as Revit defines it; those not listed hold a double.
internal static partial class BuiltInStorage
{
    // The project information's own parameters, all text (declared first: the sets below use it).
    private static readonly BuiltInParameter[] ProjectInformation =
    [
        BuiltInParameter.PROJECT_NAME, BuiltInParameter.PROJECT_NUMBER, BuiltInParameter.CLIENT_NAME, BuiltInParameter.PROJECT_ADDRESS,
        BuiltInParameter.PROJECT_STATUS, BuiltInParameter.PROJECT_ISSUE_DATE, BuiltInParameter.PROJECT_AUTHOR, BuiltInParameter.PROJECT_BUILDING_NAME,
        BuiltInParameter.PROJECT_ORGANIZATION_NAME, BuiltInParameter.PROJECT_ORGANIZATION_DESCRIPTION,
    ];
    private static readonly HashSet<BuiltInParameter> Strings =
    [
        BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.ALL_MODEL_MARK,
        BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, BuiltInParameter.ALL_MODEL_TYPE_MARK, BuiltInParameter.DOOR_NUMBER,
        BuiltInParameter.KEYNOTE_PARAM, BuiltInParameter.NUMBER_PARTITION_PARAM, BuiltInParameter.REBAR_NUMBER,
        BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, BuiltInParameter.TEXT_FONT, BuiltInParameter.UNIFORMAT_CODE,
        BuiltInParameter.VIEW_DESCRIPTION, BuiltInParameter.VIEWPORT_DETAIL_NUMBER, BuiltInParameter.ARRAY_MARK,
        .. ProjectInformation,
    ];
    // Parameters that live on types only (and an arrowhead's fill on arrowhead types).
    private static readonly HashSet<BuiltInParameter> TypeOnly =
    [
        BuiltInParameter.ALL_MODEL_TYPE_MARK, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, BuiltInParameter.ALL_MODEL_DESCRIPTION,
        BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.UNIFORMAT_CODE, BuiltInParameter.ALL_MODEL_TYPE_IMAGE,
    ];
    private static readonly BuiltInParameter[] InstanceIdentity = [BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS];

    public static bool CanHold(Element element, BuiltInParameter p) =>
        (element is ElementType || !TypeOnly.Contains(p)) && (element is ProjectInfo || !ProjectInformation.Contains(p))
        && (p != BuiltInParameter.ARROW_FILLED || element is ElementType { FamilyName: "Arrowhead" });

    // What an element holds before anything is set: a type its identity data, a model element its
    // mark and comments, the project information its fields.
    public static IEnumerable<BuiltInParameter> HeldBy(Element element) => element switch
    {
        ProjectInfo => ProjectInformation,
        ElementType => TypeOnly,
        { Category.CategoryType: CategoryType.Model } => InstanceIdentity,
        _ => []
    };
    private static readonly HashSet<BuiltInParameter> Ids =
    [
        BuiltInParameter.ELEM_TYPE_PARAM, BuiltInParameter.ALL_MODEL_IMAGE, BuiltInParameter.ALL_MODEL_TYPE_IMAGE,
        BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.FAMILY_HOST_LEVEL_PARAM,
        BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.LEVEL_PARAM, BuiltInParameter.MATERIAL_ID_PARAM,
        BuiltInParameter.PHASE_CREATED, BuiltInParameter.REBAR_ELEM_HOOK_END_TYPE, BuiltInParameter.REBAR_ELEM_HOOK_START_TYPE,
        BuiltInParameter.REBAR_SHAPE, BuiltInParameter.REBAR_SHAPE_IMAGE, BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
        BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM,
        BuiltInParameter.VIEW_PHASE, BuiltInParameter.VIEW_PHASE_FILTER, BuiltInParameter.WALL_BASE_CONSTRAINT,
        BuiltInParameter.LEADER_ARROWHEAD, BuiltInParameter.LEGEND_COMPONENT, BuiltInParameter.LINEAR_DIM_TICK_ARROWHEAD,
        BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2,
        BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2,
        BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_2,
        BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_2,
        BuiltInParameter.SHAPE_DETAIL_TYPE_HOST_FILLED_REGION_ID, BuiltInParameter.SLAB_EDGE_PROFILE_PARAM, BuiltInParameter.DIM_LEADER_ARROWHEAD,
    ];
    private static readonly HashSet<BuiltInParameter> Integers =
    [
        BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN, BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS, BuiltInParameter.FAMILY_SHARED,
        BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, BuiltInParameter.LEVEL_IS_BUILDING_STORY, BuiltInParameter.LINE_COLOR,
        BuiltInParameter.LINE_WEIGHT, BuiltInParameter.LEADER_LINE_WEIGHT, BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS,
        BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2,
        BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_OVERRIDE,
        BuiltInParameter.SCHEDULE_HEADER_COUNT, BuiltInParameter.TEXT_BACKGROUND, BuiltInParameter.TEXT_BOX_VISIBILITY,
        BuiltInParameter.TEXT_COLOR, BuiltInParameter.TEXT_STYLE_BOLD, BuiltInParameter.VIEW_SCALE, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT,
        BuiltInParameter.WALL_KEY_REF_PARAM, BuiltInParameter.Y_JUSTIFICATION, BuiltInParameter.Z_JUSTIFICATION,
        BuiltInParameter.PLAN_VIEW_NORTH, BuiltInParameter.LEGEND_COMPONENT_VIEW, BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL,
        BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE, BuiltInParameter.LEADER_OFFSET_SHEET, BuiltInParameter.LINEAR_DIM_OPEN_ARROWHEAD,
        BuiltInParameter.VIS_GRAPHICS_MODEL, BuiltInParameter.VIS_GRAPHICS_FILTERS, BuiltInParameter.ARROW_TYPE,
        BuiltInParameter.TEXT_STYLE_ITALIC, BuiltInParameter.TEXT_STYLE_UNDERLINE, BuiltInParameter.ARROW_FILLED, BuiltInParameter.DIM_WITNS_LINE_CNTRL_PARAM,
    ];
    private static readonly HashSet<BuiltInParameter> NotLengths =
    [
        BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.HOST_AREA_COMPUTED, BuiltInParameter.HOST_VOLUME_COMPUTED,
        BuiltInParameter.RBS_CURVE_SURFACE_AREA, BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, BuiltInParameter.TEXT_WIDTH_SCALE,
    ];

    public static StorageType Of(BuiltInParameter p) =>
        Strings.Contains(p) ? StorageType.String : Ids.Contains(p) ? StorageType.ElementId
        : Integers.Contains(p) ? StorageType.Integer : StorageType.Double;
    public static bool IsLength(BuiltInParameter p) => Of(p) == StorageType.Double && !NotLengths.Contains(p);
    public static bool IsMaterial(BuiltInParameter p) => p is BuiltInParameter.MATERIAL_ID_PARAM or BuiltInParameter.STRUCTURAL_MATERIAL_PARAM;
}
