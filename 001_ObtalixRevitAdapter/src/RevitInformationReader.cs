/*
 * Builds an InfoCard for one element. The category key selects field specs from InfoCatalog. Each
 * spec is then resolved to a Revit parameter on the instance or its type, and each parameter found
 * becomes an InfoField with display text, an edit value and a lock reason when it can't be edited.
 * The card also holds the type's identity, how many elements share that type, and any read-only
 * reason that comes from linking or worksharing. RevitInformationWriter calls Read, CategoryKey
 * and the scope-specific Locate, so its conflict check and its writes resolve the same parameters
 * this reader shows.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Obtalix.Core.Information;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// อ่านบัตรข้อมูลของชิ้นงาน: Instance ก่อน ตกมาจาก Type ชื่อพารามิเตอร์เดียวกัน
/// </summary>
public static class RevitInformationReader
{
    public static InfoCard? Read(Document document, ElementId id)
    {
        Element? element = document.GetElement(id);
        if (element == null)
        {
            return null;
        }

        string key = CategoryKey(element);
        var type = document.GetElement(element.GetTypeId()) as ElementType;
        var fields = new List<InfoField>();
        if (type != null)
        {
            // TypeName is an extra leading field whose display and edit value are both the raw
            // type name. The writer treats a change to this key as a rename of the type.
            fields.Add(new InfoField("TypeName", "Type name", InfoScope.Type, InfoKind.Text, type.Name, type.Name, null));
        }

        foreach (InfoFieldSpec spec in InfoCatalog.FieldsOf(key))
        {
            (Parameter Parameter, InfoScope Scope)? located = Locate(element, type, spec);
            // Specs with no matching parameter are skipped, so a card can have fewer fields than
            // the catalog lists.
            if (located is { } hit)
            {
                fields.Add(Field(document, spec, hit.Parameter, hit.Scope));
            }
        }

        // Family falls back to the category name, then to an empty string. With no type, the type
        // id is -1L and the count is 0.
        return new InfoCard(
            element.Id.Value,
            key,
            type?.FamilyName ?? element.Category?.Name ?? string.Empty,
            type?.Name ?? element.Name,
            type?.Id.Value ?? -1L,
            type == null ? 0 : CountOfType(document, element, type),
            WhyReadOnly(document, element),
            fields);
    }

    public static IReadOnlyList<string> CategoryKeys(Document document, IEnumerable<ElementId> ids)
    {
        return ids
            .Select(document.GetElement)
            .OfType<Element>()
            .Select(CategoryKey)
            .ToList();
    }

    internal static string CategoryKey(Element element)
    {
        Category? category = element.Category;
        // Returns the BuiltInCategory name, such as "OST_Walls", for built-in categories.
        // Otherwise it returns the category's own name, or an empty string when there is no
        // category.
        return category == null || category.BuiltInCategory == BuiltInCategory.INVALID
            ? element.Category?.Name ?? string.Empty
            : category.BuiltInCategory.ToString();
    }

    /// <summary>
    /// Instance ที่มีค่าชนะก่อน แล้วค่อยมองที่ Type — ถ้าไม่มีที่ใดมีค่า จึงเอาตัวที่แก้ได้
    /// </summary>
    internal static (Parameter Parameter, InfoScope Scope)? Locate(Element? element, ElementType? type, InfoFieldSpec spec)
    {
        // Example: if a spec lists A then B, and A exists but is empty while B holds a value, the
        // first pass returns B. The writable-only second pass runs only when no candidate has a
        // value.
        return Locate(element, type, spec, true) ?? Locate(element, type, spec, false);
    }

    private static (Parameter Parameter, InfoScope Scope)? Locate(Element? element, ElementType? type, InfoFieldSpec spec, bool withValue)
    {
        // Despite its name, this one acceptance test is used for both instance and type
        // parameters. withValue selects "has a non-empty value" in the first pass and "is
        // writable" in the second.
        Parameter? Instance(Parameter? parameter)
        {
            if (parameter == null)
            {
                return null;
            }

            return withValue
                ? parameter.HasValue && !Empty(parameter) ? parameter : null
                : parameter.IsReadOnly ? null : parameter;
        }

        foreach (string candidate in spec.Parameters)
        {
            // The *MATERIAL marker takes any material-typed parameter, checking the type before
            // the instance, the reverse of ordinary candidates. It ignores withValue, so both
            // passes give the same result.
            if (candidate == "*MATERIAL")
            {
                if (type != null && FirstMaterial(type) is { } onType)
                {
                    return (onType, InfoScope.Type);
                }

                if (element != null && FirstMaterial(element) is { } onInstance)
                {
                    return (onInstance, InfoScope.Instance);
                }

                continue;
            }

            // IsDefined also rejects numeric strings that Enum.TryParse accepts but that match no
            // member.
            if (!Enum.TryParse(candidate, out BuiltInParameter bip) || !Enum.IsDefined(bip))
            {
                continue;
            }

            if (element?.get_Parameter(bip) is { } hit && Instance(hit) is { } atInstance)
            {
                return (atInstance, InfoScope.Instance);
            }

            if (type?.get_Parameter(bip) is { } typeHit && Instance(typeHit) is { } atType)
            {
                return (atType, InfoScope.Type);
            }
        }

        return null;
    }

    /// <summary>หาพารามิเตอร์อีกครั้งตอนบันทึก</summary>
    internal static Parameter? Locate(Element target, InfoFieldSpec spec, InfoScope scope)
    {
        (Parameter? Parameter, InfoScope Scope)? located = scope == InfoScope.Instance
            ? Locate(target, null, spec)
            : Locate(null, target as ElementType, spec);
        // The null argument confines the search to the requested scope, so a field read from the
        // type is only re-found on the type.
        return located?.Parameter;
    }

    private static bool Empty(Parameter parameter)
    {
        // Only strings and element ids can count as empty. Any other storage type with HasValue,
        // such as a zero length, counts as filled.
        return parameter.StorageType switch
        {
            StorageType.String => string.IsNullOrEmpty(parameter.AsString()),
            StorageType.ElementId => parameter.AsElementId() == ElementId.InvalidElementId,
            _ => false
        };
    }

    private static Parameter? FirstMaterial(Element element)
    {
        // Writable parameters sort before read-only ones, since false sorts before true. Ties
        // break by ordinal name, so repeated reads and saves pick the same parameter.
        return element.Parameters.Cast<Parameter>()
            .Where(p => p.StorageType == StorageType.ElementId && IsMaterial(p))
            .OrderBy(p => p.IsReadOnly)
            .ThenBy(p => p.Definition.Name, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private static bool IsMaterial(Parameter parameter)
    {
        try
        {
            // Any exception from GetDataType counts as not a material.
            return parameter.Definition.GetDataType() == SpecTypeId.Reference.Material;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsLength(Parameter parameter)
    {
        try
        {
            return parameter.Definition.GetDataType() == SpecTypeId.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static InfoField Field(Document document, InfoFieldSpec spec, Parameter parameter, InfoScope scope)
    {
        // This lock reason applies only to read-only parameters. Some cases below set their own
        // reason even when the parameter is writable.
        string? whyLocked = parameter.IsReadOnly ? "Revit คำนวณหรือล็อกค่านี้ (อ่านอย่างเดียว)" : null;
        switch (parameter.StorageType)
        {
            case StorageType.String:
            {
                string value = parameter.AsString() ?? string.Empty;
                return new InfoField(spec.Key, spec.Label, scope, InfoKind.Text, Shown(value), value, whyLocked);
            }

            case StorageType.Double when IsLength(parameter):
            {
                // Lengths are displayed with Revit's formatted string but edited in millimetres.
                // For example, 1 ft internal becomes 304.8 mm, with the edit value "304.8".
                double mm = UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Millimeters);
                return new InfoField(spec.Key, spec.Label, scope, InfoKind.Length, Shown(parameter.AsValueString()), Millimetres(mm), whyLocked, Positive: spec.Positive);
            }

            case StorageType.ElementId when IsMaterial(parameter):
            {
                var material = document.GetElement(parameter.AsElementId()) as Material;
                // The edit value is the material's element id in invariant digits. The option list
                // is built only when the field is writable.
                return new InfoField(
                    spec.Key, spec.Label, scope, InfoKind.Material,
                    Shown(material?.Name),
                    parameter.AsElementId().Value.ToString(CultureInfo.InvariantCulture),
                    whyLocked,
                    Options: whyLocked == null ? Materials(document) : null);
            }

            case StorageType.ElementId:
            {
                string? display = document.GetElement(parameter.AsElementId())?.Name ?? parameter.AsValueString();
                // Element references that are not materials always get a lock reason, even when
                // the parameter itself is writable.
                string why = spec.Key == "Level" ? "ย้ายชั้นทำใน Revit" : "แก้ใน Properties ของ Revit";
                return new InfoField(spec.Key, spec.Label, scope, InfoKind.Text, Shown(display), display ?? string.Empty, why);
            }

            default:
            {
                string? value = parameter.AsValueString();
                // Integers and non-length doubles are display-only. They use the read-only reason
                // when one applies, and a generic display-only note otherwise.
                return new InfoField(spec.Key, spec.Label, scope, InfoKind.Text, Shown(value), value ?? string.Empty, whyLocked ?? "แสดงอย่างเดียว");
            }
        }
    }

    private static string Shown(string? text)
    {
        // Blank or whitespace-only text displays as a dash.
        return string.IsNullOrWhiteSpace(text) ? "—" : text!;
    }

    internal static string Millimetres(double mm)
    {
        // Rounds to two decimals, drops trailing zeros and always uses a dot, so 1250.456 becomes
        // "1250.46" and 1200.0 becomes "1200".
        return Math.Round(mm, 2).ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static IReadOnlyList<InfoOption> Materials(Document document)
    {
        List<InfoOption> materials = new FilteredElementCollector(document)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .Select(m => new InfoOption(m.Id.Value.ToString(CultureInfo.InvariantCulture), m.Name))
            .OrderBy(o => o.Name, StringComparer.CurrentCulture)
            .ToList();
        // A leading option carrying InvalidElementId is placed before the name-sorted materials.
        // The writer's Material case would set that id on the parameter.
        materials.Insert(0, new InfoOption(ElementId.InvalidElementId.Value.ToString(CultureInfo.InvariantCulture), "<ตามหมวด>"));
        return materials;
    }

    private static int CountOfType(Document document, Element element, ElementType type)
    {
        if (type is FamilySymbol)
        {
            // Family symbols are counted with a FamilyInstanceFilter. Other types are counted by
            // scanning non-type elements of the same category for a matching type id.
            return new FilteredElementCollector(document)
                .WherePasses(new FamilyInstanceFilter(document, type.Id))
                .GetElementCount();
        }

        if (element.Category == null)
        {
            // An element without a category counts only itself.
            return 1;
        }

        return new FilteredElementCollector(document)
            .OfCategoryId(element.Category.Id)
            .WhereElementIsNotElementType()
            .Count(e => e.GetTypeId() == type.Id);
    }

    private static string? WhyReadOnly(Document document, Element element)
    {
        // Checks run in the order linked document, link instance, then worksharing checkout, and
        // the first match wins. Null means the element is editable.
        if (document.IsLinked)
        {
            return "ชิ้นงานในไฟล์ลิงก์ — ดูได้อย่างเดียว";
        }

        if (element is RevitLinkInstance)
        {
            return "ไฟล์ลิงก์ — แก้ข้อมูลในไฟล์ต้นทาง";
        }

        if (document.IsWorkshared && WorksharingUtils.GetCheckoutStatus(document, element.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
        {
            return $"{owner} ยืมชิ้นงานนี้อยู่ — ขอคืนก่อนจึงแก้ได้";
        }

        return null;
    }
}
