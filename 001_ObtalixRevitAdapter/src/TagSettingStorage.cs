using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.Annotate;

namespace Obtalix.Revit.Adapter;

/// <summary>Persists <see cref="TagSettings"/> on the project's own ProjectInformation, so every open tag tool shares one value rather than a per-session static.</summary>
public static class TagSettingStorage
{
    /// <summary>
    /// This GUID identifies the schema in every saved project; changing it orphans settings already
    /// stored.
    /// </summary>
    private static readonly Guid SchemaId = new("5b0f4d0c-3f7e-4a52-9e0b-6f2b7c41a9d3");
    private const string SchemaName = "ObtalixTagSetting";
    private const string PayloadField = "Payload";
    private const string VendorId = "KNWH";

    /// <summary>Reads the saved settings; first-use defaults when nothing valid is stored yet.</summary>
    public static TagSettings Read(Document document)
    {
        var schema = Schema.Lookup(SchemaId);
        // No schema in this session means nothing was ever written, so defaults apply without
        // touching the document.
        if (schema == null) return TagSettings.Default;
        var entity = document.ProjectInformation.GetEntity(schema);
        if (entity != null && entity.IsValid())
            return TagSettings.FromJson(entity.Get<string>(PayloadField));
        return TagSettings.Default;
    }

    /// <summary>Writes the settings to this document; caller owns the surrounding transaction.</summary>
    public static void Write(Document document, TagSettings settings)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema == null)
        {
            // The schema is built once per session, on first write; later lookups find it.
            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName(SchemaName);
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            // Any add-in may read the payload, but only this vendor id may write it.
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField(PayloadField, typeof(string));
            schema = builder.Finish();
        }
        var entity = new Entity(schema);
        entity.Set(PayloadField, settings.ToJson());
        // Replaces any entity already on ProjectInformation under this schema, so only one
        // settings value exists per project.
        document.ProjectInformation.SetEntity(entity);
    }
}
