using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Stores JSON payloads for each view and layer in an Extensible Storage schema.
/// </summary>
public static class ViewLayerStorage
{
    /// <summary>The schema id.</summary>
    private static readonly Guid SchemaId = new("5b0f3c2e-8d7a-4f61-9c3e-2a1d6e4b7f90");

    /// <summary>The schema's name.</summary>
    private const string SchemaName = "ObtalixViewLayers";

    /// <summary>The schema's single field. It holds one JSON map per view.</summary>
    private const string PayloadField = "Payload";

    /// <summary>The vendor marker.</summary>
    private const string VendorId = "KNWH";

    /// <summary>
    /// The JSON stored under <paramref name="layer"/> on <paramref name="view"/>,
    /// or <c>null</c> when the view has none for that layer.
    /// </summary>
    public static string? Read(View view, string layer) => All(view).GetValueOrDefault(layer);

    /// <summary>Stores <paramref name="json"/> under <paramref name="layer"/>.
    /// The view's other layers are kept.</summary>
    public static void Write(View view, string layer, string json)
    {
        // The whole map is read back first so that writing one layer does not wipe the view's
        // other layers.
        var layers = All(view);
        layers[layer] = json;

        // SetEntity replaces the view's entity for this schema, so the full map must go into a
        // single payload.
        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, JsonSerializer.Serialize(layers));
        view.SetEntity(entity);
    }

    /// <summary>Every stored layer of the view. The result is empty when the view has none.</summary>
    private static Dictionary<string, string> All(View view)
    {
        // Before any write has created the schema, every view reads as having no layers.
        var schema = Schema.Lookup(SchemaId);
        if (schema is null)
        {
            return [];
        }

        var entity = view.GetEntity(schema);
        if (!entity.IsValid())
        {
            return [];
        }

        try
        {
            // A payload that parses to JSON null gives an empty map rather than null.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(entity.Get<string>(PayloadField)) ?? [];
        }
        catch (JsonException)
        {
            // An unreadable payload is treated as empty, so the next Write overwrites it with only
            // the new layer.
            return [];
        }
    }

    /// <summary>The schema. It is created the first time it is needed.</summary>
    private static Schema GetOrCreateSchema()
    {
        // The lookup comes first because building a schema again under an id that already exists
        // fails.
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null) return existing;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        builder.SetReadAccessLevel(AccessLevel.Public);
        // Anyone can read the data, but only code under the same vendor id can write it.
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField(PayloadField, typeof(string));
        return builder.Finish();
    }
}
