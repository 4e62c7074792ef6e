using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Revit.Adapter;

// เก็บ "ข้อมูลโครงการ" ทั้งก้อน (JSON ของ ProjectInfoJson) ไว้ใน ProjectInformation ของไฟล์แบบ
// ไฟล์เดียวกันจึงพาโครงการไปด้วยเสมอ ไม่ต้องมีไฟล์ config ข้างนอก
public static class ProjectInfoStorage
{
    private static readonly Guid SchemaId = new("3f84e6fc-90d7-42d5-894f-542a18b18dee");

    private const string SchemaName = "ObtalixProjectInfo";

    private const string PayloadField = "Payload";

    private const string VendorId = "KNWH";

    /// <summary>The stored project, or null when the file holds none or what it holds cannot be read.</summary>
    public static ProjectInfoRecord? Read(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Schema? schema = Schema.Lookup(SchemaId);
        if (schema is null) return null;
        Entity entity = document.ProjectInformation.GetEntity(schema);
        return entity is not null && entity.IsValid() ? ProjectInfoJson.TryRead(entity.Get<string>(PayloadField)) : null;
    }

    /// <summary>Replaces the stored project; callers must already have an open transaction.</summary>
    public static void Write(Document document, ProjectInfoRecord record)
    {
        ArgumentNullException.ThrowIfNull(document);
        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, ProjectInfoJson.Write(record));
        document.ProjectInformation.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema()
    {
        Schema? existingSchema = Schema.Lookup(SchemaId);
        if (existingSchema is not null) return existingSchema;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField(PayloadField, typeof(string));
        return builder.Finish();
    }
}
