using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.Colorizer;
using RevitView = Autodesk.Revit.DB.View;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Stores the Type-Mark Colorizer's color assignments per view (via the
/// Extensible Storage API). The payload is the
/// <see cref="ColorizeRecord"/>'s JSON, in one string field on an entity
/// anchored to the <c>View</c>.
/// </summary>
public static class ColorizeStorage
{
    // The GUID is fixed: it identifies this schema across sessions and
    // must never change once data has been written.
    private static readonly Guid SchemaId = new("5b0c7a3e-2f6d-4c1b-9a8e-6d3f1e7c4a92");
    private const string SchemaName = "ObtalixTypeMarkColors";
    private const string PayloadField = "Payload";
    private const string VendorId = "KNWH";

    /// <summary>
    /// The <paramref name="view"/>'s record, or
    /// <see cref="ColorizeRecord.Empty"/> when the colorizer has never
    /// colored this view.
    /// </summary>
    public static ColorizeRecord Read(RevitView view)
    {
        // Lookup only, never create: reading a view that was never coloured must not register the
        // schema.
        var schema = Schema.Lookup(SchemaId);
        if (schema is null)
            return ColorizeRecord.Empty;

        var entity = view.GetEntity(schema);
        return entity is not null && entity.IsValid()
            ? ColorizeRecord.Parse(entity.Get<string>(PayloadField))
            : ColorizeRecord.Empty;
    }

    /// <summary>
    /// Writes the <paramref name="view"/>'s record; an empty record
    /// removes whatever was there.
    /// </summary>
    public static void Write(RevitView view, ColorizeRecord record)
    {
        if (record.Entries.Count == 0)
        {
            // Lookup rather than GetOrCreateSchema, so clearing a record never registers the
            // schema. If no schema is loaded, no view can hold the entity.
            var existing = Schema.Lookup(SchemaId);
            if (existing is not null)
                view.DeleteEntity(existing);
            return;
        }

        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, record.ToJson());
        view.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null)
            return existing;

        // Only reached when no schema with this GUID is loaded. Finish registers it, so later
        // Lookups find it. Its fields are fixed once built, so a new field needs a new GUID.
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        builder.SetReadAccessLevel(AccessLevel.Public);
        // Anyone may read the payload, but only code with the matching vendor id may write it.
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField(PayloadField, typeof(string));
        return builder.Finish();
    }
}
