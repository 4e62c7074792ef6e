// Stand-in for Revit (the host), which can't be had here: schemas are kept for the session and
// entities written to an element are kept on it and read back.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

public partial class Field
{
    internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
    internal string FieldName { get; }
    internal Type ValueType { get; }
}

public partial class FieldBuilder
{
    internal FieldBuilder(string name, Type valueType) { Name = name; ValueType = valueType; }
    internal string Name { get; }
    internal Type ValueType { get; }
}

public partial class Schema
{
    private static readonly Dictionary<Guid, Schema> Schemas = new();
    private readonly List<Field> _fields;

    private Schema(Guid guid, string name, string vendorId, AccessLevel read, AccessLevel write, List<Field> fields)
    {
        GUID = guid; SchemaName = name; VendorId = vendorId; ReadAccessLevel = read; WriteAccessLevel = write; _fields = fields;
    }

    internal Guid GUID { get; }
    internal string SchemaName { get; }
    internal string VendorId { get; }
    /// <summary>
    /// Access levels are only stored here. Entity reads and writes never check them, unlike Revit,
    /// which enforces Vendor and Application levels.
    /// </summary>
    internal AccessLevel ReadAccessLevel { get; }
    internal AccessLevel WriteAccessLevel { get; }

    public static Schema? Lookup(Guid guid) => Schemas.GetValueOrDefault(guid);
    public Field? GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

    internal static Schema Register(SchemaBuilder builder)
    {
        if (Schemas.ContainsKey(builder.Guid))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
        var schema = new Schema(builder.Guid, builder.Name, builder.VendorId, builder.Read, builder.Write,
            builder.Fields.Select(f => new Field(f.Name, f.ValueType)).ToList());
        return Schemas[schema.GUID] = schema;
    }
}

public partial class SchemaBuilder(Guid guid)
{
    internal Guid Guid { get; } = guid;
    internal string Name { get; private set; } = string.Empty;
    internal string VendorId { get; private set; } = string.Empty;
    internal AccessLevel Read { get; private set; } = AccessLevel.Public;
    internal AccessLevel Write { get; private set; } = AccessLevel.Public;
    internal List<FieldBuilder> Fields { get; } = new();

    public SchemaBuilder SetSchemaName(string schemaName) { Name = schemaName; return this; }
    public SchemaBuilder SetVendorId(string vendorId) { VendorId = vendorId; return this; }
    public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { Read = readAccessLevel; return this; }
    public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { Write = writeAccessLevel; return this; }

    /// <summary>
    /// Any field type is taken here. Revit accepts only its supported value types, such as int,
    /// double, bool, string, Guid, ElementId and XYZ.
    /// </summary>
    public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
    {
        if (Fields.Any(f => f.Name == fieldName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A field with this name already exists: " + fieldName);
        var field = new FieldBuilder(fieldName, fieldType);
        Fields.Add(field);
        return field;
    }

    public Schema Finish() => Schema.Register(this);
}

public partial class Entity
{
    private readonly Dictionary<string, object?> _values = new();

    public Entity() { }
    public Entity(Schema schema) => Schema = schema;
    internal Entity(Entity other) { Schema = other.Schema; foreach (var pair in other._values) _values[pair.Key] = pair.Value; }

    public Schema? Schema { get; }
    public bool IsValid() => Schema != null;

    private Field FieldOf(string fieldName) =>
        (Schema ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid."))
        .GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No field named " + fieldName);

    public void Set<FieldType>(string fieldName, FieldType value)
    {
        var field = FieldOf(fieldName);
        if (value is not null && !field.ValueType.IsInstanceOfType(value))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not fit the field " + fieldName);
        _values[fieldName] = value;
    }

    // A field never set reads as its type's default; a string field as the empty string.
    public FieldType Get<FieldType>(string fieldName)
    {
        var field = FieldOf(fieldName);
        // A FieldType unlike the stored value's type gives the default here, whereas Revit throws
        // for a FieldType that does not match the field.
        if (_values.TryGetValue(fieldName, out var value) && value is FieldType typed) return typed;
        return field.ValueType == typeof(string) && typeof(FieldType) == typeof(string) ? (FieldType)(object)string.Empty : default!;
    }
}
