using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.Permits;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Stores <see cref="PermitData"/> on the project itself (via the
/// Extensible Storage API, on the project information element), so the
/// permit list travels with the project. The payload is the data's
/// JSON in one string field.
/// </summary>
public static class PermitStorage
{
    // Fixed for this purpose:
    // changing either invalidates data already written to existing projects.
    private static readonly Guid SchemaId = new("b6f1d2a4-3c8e-4f57-9a1b-6e2d0c47f8a3");
    private const string SchemaName = "ObtalixPermitDocs";
    private const string PayloadField = "Payload";
    private const string VendorId = "KNWH";

    /// <summary>The document's permit data, or null when none has ever been written.</summary>
    public static PermitData? Read(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Lookup only; reading never registers the schema.
        var schema = Schema.Lookup(SchemaId);
        if (schema is null)
            return null;

        // A document has a single project information element, so each project holds at most one
        // permit record.
        var entity = document.ProjectInformation.GetEntity(schema);
        return entity is not null && entity.IsValid()
            ? PermitData.FromJson(entity.Get<string>(PayloadField))
            : null;
    }

    /// <summary>Writes <paramref name="data"/>, replacing whatever was there.</summary>
    public static void Write(Document document, PermitData data)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(data);

        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, data.ToJson());
        // Replaces any earlier permit entity on the project information.
        document.ProjectInformation.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null)
            return existing;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField(PayloadField, typeof(string));
        return builder.Finish();
    }
}
