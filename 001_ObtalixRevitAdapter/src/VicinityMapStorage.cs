/*
 * Reads the string payload stored on a view through Extensible Storage, and returns null when the
 * schema isn't registered or the view has no entry for it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Obtalix.Revit.Adapter;

public static class VicinityMapStorage
{
    private static readonly Guid SchemaId = new("07c49405-04f3-449e-b0b6-704eb25aa841");
    private const string PayloadField = "Payload";

    public static string? Read(View view)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema is null)
        {
            return null;
        }

        var entity = view.GetEntity(schema);
        // An invalid entity means the view holds no data under this schema.
        return entity.IsValid() ? entity.Get<string>(PayloadField) : null;
    }
}
