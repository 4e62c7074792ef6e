using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.Dimensions;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Stores a <see cref="ManagedElementRecord"/> on the element it
/// describes (via the Extensible Storage API). The payload is the
/// record's JSON in one string field.
/// </summary>
public static class ManagedElementStorage
{
    // Fixed for this purpose: changing either invalidates records already on
    // elements in existing projects.
    private static readonly Guid SchemaId = new("12deec12-cc31-45f6-9052-ebe88d4d3497");
    private const string SchemaName = "ObtalixManagedElement";
    private const string PayloadField = "Payload";
    private const string VendorId = "KNWH";

    /// <summary>
    /// The record on <paramref name="element"/>, or null when this tool
    /// has never written one there.
    /// </summary>
    public static ManagedElementRecord? Read(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Lookup only; reading never registers the schema.
        var schema = Schema.Lookup(SchemaId);
        if (schema is null)
            return null;

        var entity = element.GetEntity(schema);
        return entity is not null && entity.IsValid()
            ? ManagedElementRecord.Parse(entity.Get<string>(PayloadField))
            : null;
    }

    /// <summary>Writes <paramref name="record"/> onto <paramref name="element"/>, replacing anything already there.</summary>
    public static void Write(Element element, ManagedElementRecord record)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(record);

        // SetEntity replaces any entity of this schema already on the element.
        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, record.ToJson());
        element.SetEntity(entity);
    }

    /// <summary>Removes this tool's record from <paramref name="element"/>, if any.</summary>
    public static void Remove(Element element)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema is not null)
        {
            var entity = element.GetEntity(schema);
            // Delete only when a valid entity is present.
            if (entity is not null && entity.IsValid())
                element.DeleteEntity(schema);
        }
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null)
            return existing;

        // Same vendor id and access levels as the other stored records. Fields are fixed once
        // built.
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField(PayloadField, typeof(string));
        return builder.Finish();
    }
}
