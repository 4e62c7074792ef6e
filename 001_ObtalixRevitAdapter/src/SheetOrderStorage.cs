/*
 * Keeps the sheet order and lock list as one JSON string in an extensible-storage entity on the
 * document's ProjectInformation, so the data travels with the model file.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.Sheets;

namespace Obtalix.Revit.Adapter;

// จำ "ลำดับแผ่นงาน" + สถานะล็อก ไว้ในไฟล์เดียวกับแบบ, ผูกกับ ProjectInformation ของเอกสาร
// ทั้งก้อน (คิดเป็น JSON) อ่าน/เขียนค่า ไม่ต้อง config ภายนอก หรือชี้ profile key จะได้ลำดับเดียวกัน
// ทั้งทีมแม้กำลังเปิดไฟล์คนละเครื่อง/คนละ user
public static class SheetOrderStorage
{
    private static readonly Guid SchemaId = new("06b0027e-8d23-4cf0-a359-849cf273556a");

    private const string SchemaName = "ObtalixSheetOrder";

    private const string PayloadField = "Payload";

    private const string VendorId = "KNWH";

    public static SnSaved Read(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Schema? schema = Schema.Lookup(SchemaId);
        // If no schema is registered yet, nothing has been saved and an empty state is returned. A
        // missing or invalid entity gives the same result.
        if (schema is null) return SnSaved.Empty;
        Entity entity = document.ProjectInformation.GetEntity(schema);
        return entity is not null && entity.IsValid() ? SnSaved.FromJson(entity.Get<string>(PayloadField)) : SnSaved.Empty;
    }

    public static void Write(Document document, SnSaved saved)
    {
        ArgumentNullException.ThrowIfNull(document);
        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, saved.ToJson());
        // SetEntity replaces any earlier payload; Revit requires an open transaction here, which
        // Apply provides.
        document.ProjectInformation.SetEntity(entity);
    }

    /// <summary>
    /// The schema is built once per GUID with a single string field; anyone may read it, but only
    /// this vendor id may write it.
    /// </summary>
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
