/*
 * Writes user edits onto an element and its type after checks that nothing changed since the card
 * was read. The element must still exist with the same type id, neither it nor an affected type
 * may be checked out by another user, and each change's Old value must equal the current EditValue
 * from RevitInformationReader.Read. A type rename runs before the parameter changes, each
 * parameter is re-found with the reader's scope-specific Locate, and the document is then
 * regenerated. Apply starts no transaction, so callers must already have one open.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Obtalix.Core.Information;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// เขียนทับพารามิเตอร์ตามที่ผู้ใช้แก้ หลังตรวจว่าชิ้นงาน Type และค่าเดิมในโมเดลยังไม่เปลี่ยน
/// </summary>
public static class RevitInformationWriter
{
    public static ElementId Apply(Document document, InfoSaveRequest request)
    {
        Element element = document.GetElement(new ElementId(request.ElementId))
                          ?? throw new InvalidOperationException("ชิ้นงานนี้ถูกลบไปแล้ว — บันทึกไม่ได้");
        // The type id is compared with the one the card was built for, since a different type
        // would make every Type-scope change point elsewhere.
        if (element.GetTypeId().Value != request.TypeId)
        {
            throw new InvalidOperationException("ชิ้นงานนี้เปลี่ยน Type ไปแล้วระหว่างแก้ — เลือกใหม่เพื่อดูค่าล่าสุด");
        }
        Owned(document, element.Id, "ชิ้นงานนี้");

        // Conflicts re-reads the live card, so it has to run before any write in this method.
        Conflicts(document, element, request);

        // Changes are matched to specs by Key. A key not in the catalog makes the lookup below
        // throw KeyNotFoundException.
        Dictionary<string, InfoFieldSpec> specs = InfoCatalog.FieldsOf(RevitInformationReader.CategoryKey(element))
            .ToDictionary(s => s.Key);
        var type = document.GetElement(element.GetTypeId()) as ElementType;

        // The type's checkout status is checked only when some change targets the type.
        if (request.Changes.Any(c => c.Scope == InfoScope.Type))
        {
            if (type == null)
            {
                throw new InvalidOperationException("ชิ้นงานนี้ไม่มี Type");
            }
            Owned(document, type.Id, $"Type {type.Name}");
            if (request.Changes.FirstOrDefault(c => c.Key == "TypeName") is { } rename)
            {
                try
                {
                    // Example: " Wall A " is saved as "Wall A". TypeName is excluded from the
                    // parameter loop below.
                    type.Name = rename.New.Trim();
                }
                catch (Exception)
                {
                    throw new InvalidOperationException($"ตั้งชื่อ Type \"{rename.New.Trim()}\" ไม่ได้ — ชื่อซ้ำกับ Type อื่นหรือมีตัวอักษรที่ Revit ไม่รับ");
                }
            }
        }

        foreach (InfoChange change in request.Changes.Where(c => c.Key != "TypeName"))
        {
            InfoFieldSpec spec = specs[change.Key];
            // type is non-null here, because any Type-scope change would have thrown above when
            // type was null.
            Element target = change.Scope == InfoScope.Instance ? element : type!;
            Parameter? parameter = RevitInformationReader.Locate(target, spec, change.Scope);
            if (parameter == null)
            {
                throw new InvalidOperationException($"{spec.Label}: ไม่พบพารามิเตอร์นี้แล้ว");
            }
            if (parameter.IsReadOnly)
            {
                throw new InvalidOperationException($"{spec.Label}: Revit ไม่ให้แก้ค่านี้");
            }

            // Parameter.Set returns false when Revit refuses the value, and the attempted text is
            // reported.
            if (!Set(parameter, change))
            {
                throw new InvalidOperationException($"{spec.Label}: Revit ไม่รับค่า \"{change.New}\"");
            }
        }

        document.Regenerate();
        // Returns the element's type id read after regeneration.
        return element.GetTypeId();
    }

    private static bool Set(Parameter parameter, InfoChange change)
    {
        // Length text is parsed as millimetres and converted to feet, so "304.8" becomes 1.0.
        // Material text is parsed as element-id digits, and everything else is set as a string.
        return change.Kind switch
        {
            InfoKind.Length => parameter.Set(UnitUtils.ConvertToInternalUnits(
                InfoDraft.ParseMillimetres(change.New) ?? throw new InvalidOperationException("ค่าไม่ใช่ตัวเลข"),
                UnitTypeId.Millimeters)),
            InfoKind.Material => parameter.Set(new ElementId(long.Parse(change.New, CultureInfo.InvariantCulture))),
            _ => parameter.Set(change.New)
        };
    }

    private static void Conflicts(Document document, Element element, InfoSaveRequest request)
    {
        InfoCard current = RevitInformationReader.Read(document, element.Id)
                           ?? throw new InvalidOperationException("ชิ้นงานนี้ถูกลบไปแล้ว — บันทึกไม่ได้");
        foreach (InfoChange change in request.Changes)
        {
            InfoField? live = current.Fields.FirstOrDefault(f => f.Key == change.Key);
            // Values are compared as strings, so a length read as "1200" conflicts with an Old
            // value of "1200.0". A field missing from the live card also counts as a conflict.
            if (live == null || live.EditValue != change.Old)
            {
                throw new InvalidOperationException($"{live?.Label ?? change.Key} ในโมเดลเปลี่ยนเป็น \"{live?.Display ?? "—"}\" ระหว่างแก้ — ตรวจค่าล่าสุดแล้วบันทึกใหม่");
            }
        }
    }

    private static void Owned(Document document, ElementId id, string what)
    {
        // Throws only for worksharing documents where someone else owns the element. Unowned or
        // self-owned elements pass.
        if (document.IsWorkshared && WorksharingUtils.GetCheckoutStatus(document, id, out string owner) == CheckoutStatus.OwnedByOtherUser)
        {
            throw new InvalidOperationException($"{what} {owner} ยืมอยู่ — ขอคืนก่อนแล้วกดบันทึกอีกครั้ง (ค่าที่แก้ยังอยู่)");
        }
    }
}
