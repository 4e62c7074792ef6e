using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Information;

/// <summary>One reading the palette can show: its property key, its Thai label, and every Revit built-in parameter name that carries it (first that exists wins).</summary>
public sealed record InfoFieldSpec(string Key, string Label, IReadOnlyList<string> Parameters, bool Positive = false);

/// <summary>
/// Which readings each Revit category contributes, and the Thai vocabulary for them.
/// Size readings carry a positive-only guard.
/// </summary>
public static class InfoCatalog
{
    /// <summary>Edit-key sentinel: resolve the element's own material param.</summary>
    public const string AnyMaterial = "*MATERIAL";

    // Reading constructors: the Size form adds the positive-only guard.
    private static InfoFieldSpec F(string key, string label, params string[] parameters) =>
        new(key, label, parameters);
    /// <summary>
    /// Positive marks a size reading that carries the positive-only guard. Every other reading
    /// keeps the default false.
    /// </summary>
    private static InfoFieldSpec Size(string key, string label, params string[] parameters) =>
        new(key, label, parameters, Positive: true);

    // Panel/Circuit are the *wiring* fields: the panel and circuit number a device is fed from.
    private static InfoFieldSpec[] Electrical() =>
    [
        F("Elevation", "ระดับติดตั้ง", "INSTANCE_ELEVATION_PARAM", "INSTANCE_FREE_HOST_OFFSET_PARAM"),
        F("Panel", "ตู้", "RBS_ELEC_CIRCUIT_PANEL_PARAM"),
        F("Circuit", "วงจร", "RBS_ELEC_CIRCUIT_NUMBER"),
    ];

    /// <summary>
    /// This is a method rather than a shared field, so each category list gets its own spec
    /// instance. Records compare by value, so equality checks are unaffected.
    /// </summary>
    private static InfoFieldSpec Volume() => F("Volume", "ปริมาตร", "HOST_VOLUME_COMPUTED");

    /// <summary>The fields to show for a category, in the order the card reads: type mark, heading,
    /// own readings, then level.</summary>
    public static IReadOnlyList<InfoFieldSpec> FieldsOf(string categoryKey)
    {
        // A category not in Own still gets a card: type mark, the four Head fields and Level, with
        // no own readings.
        var own = Own.TryGetValue(categoryKey, out var fields) ? fields : [];
        // Doors and windows try WINDOW_TYPE_ID before ALL_MODEL_TYPE_MARK. Every other category
        // uses only the latter.
        var doorOrWindow = categoryKey is "OST_Doors" or "OST_Windows";
        // The order sets the card layout: type mark, Head, Material pulled ahead of the other own
        // readings, then Level last. Within each group, the order in Own is kept.
        return new[] { doorOrWindow ? DoorTypeMark : TypeMark }
            .Concat(Head)
            .Concat(own.Where(f => f.Key == "Material"))
            .Concat(own.Where(f => f.Key != "Material"))
            .Concat([Level])
            .ToList();
    }

    // The fixed vocabulary.
    private static readonly (string Key, string Thai, string English)[] Categories =
    [
        ("OST_Doors", "ประตู", "DOORS"),
        ("OST_Windows", "หน้าต่าง", "WINDOWS"),
        ("OST_Walls", "ผนัง", "WALLS"),
        ("OST_Floors", "พื้น", "FLOORS"),
        ("OST_Roofs", "หลังคา", "ROOFS"),
        ("OST_Ceilings", "ฝ้าเพดาน", "CEILINGS"),
        ("OST_Columns", "เสาสถาปัตย์", "COLUMNS"),
        ("OST_StructuralColumns", "เสาโครงสร้าง", "STRUCTURAL COLUMNS"),
        ("OST_StructuralFraming", "คาน", "STRUCTURAL FRAMING"),
        ("OST_StructuralFoundation", "ฐานราก", "FOUNDATIONS"),
        ("OST_Furniture", "เฟอร์นิเจอร์", "FURNITURE"),
        ("OST_Casework", "ตู้บิลท์อิน", "CASEWORK"),
        ("OST_PlumbingFixtures", "สุขภัณฑ์", "PLUMBING FIXTURES"),
        ("OST_ElectricalFixtures", "อุปกรณ์ไฟฟ้า", "ELECTRICAL FIXTURES"),
        ("OST_ElectricalEquipment", "ตู้ไฟฟ้า", "ELECTRICAL EQUIPMENT"),
        ("OST_LightingFixtures", "โคมไฟ", "LIGHTING FIXTURES"),
        ("OST_LightingDevices", "สวิตช์", "LIGHTING DEVICES"),
        ("OST_Stairs", "บันได", "STAIRS"),
        ("OST_GenericModel", "Generic Models", "GENERIC MODELS"),
    ];

    /// <summary>Reading fields every category shows, right after the type mark: the element's own
    /// Mark, its Description, the type's Comments and the element's own Comments.</summary>
    private static readonly InfoFieldSpec[] Head =
    [
        F("Mark", "Mark", "ALL_MODEL_MARK"),
        F("Description", "Description", "ALL_MODEL_DESCRIPTION"),
        F("TypeComments", "Type Comments", "ALL_MODEL_TYPE_COMMENTS"),
        F("Comments", "Comments", "ALL_MODEL_INSTANCE_COMMENTS"),
    ];

    /// <summary>
    /// Parameter names are tried in order and the first that exists wins. This one list covers
    /// families, walls, stairs and other level sources, so order matters where an element has
    /// several.
    /// </summary>
    private static readonly InfoFieldSpec Level =
        F("Level", "Level", "FAMILY_LEVEL_PARAM", "SCHEDULE_LEVEL_PARAM", "WALL_BASE_CONSTRAINT",
           "LEVEL_PARAM", "INSTANCE_REFERENCE_LEVEL_PARAM", "FAMILY_BASE_LEVEL_PARAM", "STAIRS_BASE_LEVEL_PARAM");

    /// <summary>Built-in parameter behind the leading type mark; doors and windows try
    /// WINDOW_TYPE_ID first.</summary>
    private static readonly InfoFieldSpec TypeMark =
        F("TypeMark", "Type Mark", "ALL_MODEL_TYPE_MARK");

    /// <summary>
    /// It keeps the key "TypeMark" like TypeMark does, so InfoCard.Heading and Title read either
    /// one the same way.
    /// </summary>
    private static readonly InfoFieldSpec DoorTypeMark =
        F("TypeMark", "Type Mark", "WINDOW_TYPE_ID", "ALL_MODEL_TYPE_MARK");

    /// <summary>
    /// Within each list the parameter names are alternatives tried in order. AnyMaterial after a
    /// named parameter makes the element's own material param the fallback.
    /// </summary>
    private static readonly Dictionary<string, InfoFieldSpec[]> Own = new()
    {
        ["OST_Doors"] =
        [
            Size("Width", "กว้าง", "DOOR_WIDTH", "FAMILY_WIDTH_PARAM"),
            Size("Height", "สูง", "DOOR_HEIGHT", "FAMILY_HEIGHT_PARAM"),
            F("Material", "วัสดุ", InfoCatalog.AnyMaterial),
        ],
        ["OST_Windows"] =
        [
            Size("Width", "กว้าง", "WINDOW_WIDTH", "FAMILY_WIDTH_PARAM"),
            Size("Height", "สูง", "WINDOW_HEIGHT", "FAMILY_HEIGHT_PARAM"),
            F("Sill", "ระดับขอบล่าง", "INSTANCE_SILL_HEIGHT_PARAM"),
            F("Material", "วัสดุ", InfoCatalog.AnyMaterial),
        ],
        ["OST_Walls"] =
        [
            Size("Thickness", "ความหนา", "WALL_ATTR_WIDTH_PARAM"),
            F("Height", "ความสูง", "WALL_USER_HEIGHT_PARAM"),
            F("Length", "ความยาว", "CURVE_ELEM_LENGTH"),
            F("BaseOffset", "ระยะจากชั้น", "WALL_BASE_OFFSET"),
            F("Area", "พื้นที่", "HOST_AREA_COMPUTED"),
            Volume(),
        ],
        ["OST_Floors"] =
        [
            Size("Thickness", "ความหนา", "FLOOR_ATTR_THICKNESS_PARAM"),
            F("Offset", "ระยะจากชั้น", "FLOOR_HEIGHTABOVELEVEL_PARAM"),
            F("Area", "พื้นที่", "HOST_AREA_COMPUTED"),
            Volume(),
        ],
        ["OST_Roofs"] =
        [
            Size("Thickness", "ความหนา", "ROOF_ATTR_THICKNESS_PARAM"),
            F("Offset", "ระยะจากชั้น", "ROOF_LEVEL_OFFSET_PARAM"),
            F("Area", "พื้นที่", "HOST_AREA_COMPUTED"),
            Volume(),
        ],
        ["OST_Ceilings"] =
        [
            F("Offset", "ระยะจากชั้น", "CEILING_HEIGHTABOVELEVEL_PARAM"),
            F("Thickness", "ความหนา", "CEILING_THICKNESS"),
            F("Area", "พื้นที่", "HOST_AREA_COMPUTED"),
        ],
        // Columns carry their span as base/top offsets.
        ["OST_Columns"] =
        [
            F("BaseOffset", "ระยะฐาน", "FAMILY_BASE_LEVEL_OFFSET_PARAM"),
            F("TopOffset", "ระยะยอด", "FAMILY_TOP_LEVEL_OFFSET_PARAM"),
            F("Material", "วัสดุ", "MATERIAL_ID_PARAM", InfoCatalog.AnyMaterial),
            Volume(),
        ],
        ["OST_StructuralColumns"] =
        [
            F("BaseOffset", "ระยะฐาน", "FAMILY_BASE_LEVEL_OFFSET_PARAM"),
            F("TopOffset", "ระยะยอด", "FAMILY_TOP_LEVEL_OFFSET_PARAM"),
            F("Material", "วัสดุโครงสร้าง", "STRUCTURAL_MATERIAL_PARAM", InfoCatalog.AnyMaterial),
            Volume(),
        ],
        ["OST_StructuralFraming"] =
        [
            F("Length", "ความยาวตัด", "STRUCTURAL_FRAME_CUT_LENGTH"),
            F("StartOffset", "ระยะปลายเริ่ม", "STRUCTURAL_BEAM_END0_ELEVATION"),
            F("EndOffset", "ระยะปลายจบ", "STRUCTURAL_BEAM_END1_ELEVATION"),
            F("Material", "วัสดุโครงสร้าง", "STRUCTURAL_MATERIAL_PARAM", InfoCatalog.AnyMaterial),
            Volume(),
        ],
        ["OST_StructuralFoundation"] =
        [
            F("Material", "วัสดุโครงสร้าง", "STRUCTURAL_MATERIAL_PARAM", InfoCatalog.AnyMaterial),
            Volume(),
        ],
        ["OST_Furniture"] = [
            F("Offset", "ระยะจากชั้น", "INSTANCE_FREE_HOST_OFFSET_PARAM", "INSTANCE_ELEVATION_PARAM"),
            F("Material", "วัสดุ", InfoCatalog.AnyMaterial),
        ],
        ["OST_Casework"] = [
            F("Offset", "ระยะจากชั้น", "INSTANCE_FREE_HOST_OFFSET_PARAM", "INSTANCE_ELEVATION_PARAM"),
            F("Material", "วัสดุ", InfoCatalog.AnyMaterial),
        ],
        ["OST_PlumbingFixtures"] =
        [
            F("Offset", "ระยะจากชั้น", "INSTANCE_FREE_HOST_OFFSET_PARAM", "INSTANCE_ELEVATION_PARAM"),
        ],
        ["OST_ElectricalFixtures"] = Electrical(),
        ["OST_ElectricalEquipment"] = Electrical(),
        ["OST_LightingFixtures"] = Electrical(),
        ["OST_LightingDevices"] = Electrical(),
        ["OST_Stairs"] =
        [
            F("Height", "ความสูงรวม", "STAIRS_STAIRS_HEIGHT"),
            F("Risers", "จำนวนลูกตั้ง", "STAIRS_ACTUAL_NUM_RISERS"),
            F("Tread", "ลูกนอน", "STAIRS_ACTUAL_TREAD_DEPTH"),
        ],
    };

    /// <summary>Keys a user may write on a type.</summary>
    public static IReadOnlyList<string> EditableKeys { get; } = ["TypeMark", "TypeName", "TypeComments", "Description"];

    /// <summary>Thai display name of an OST builtin-category key, or the raw key.</summary>
    public static string NameOf(string categoryKey) =>
        Categories.FirstOrDefault(c => c.Key == categoryKey).Thai ?? categoryKey;

    /// <summary>English group name of an OST builtin-category key (blank when unknown).</summary>
    public static string EnglishOf(string categoryKey) =>
        Categories.FirstOrDefault(c => c.Key == categoryKey).English ?? string.Empty;

    /// <summary>Group keys by category (Thai name) with counts, ordered by how many belong.</summary>
    public static IReadOnlyList<(string Thai, int Count)> Summary(IEnumerable<string> categoryKeys) =>
        categoryKeys.GroupBy(NameOf)
            .Select(g => (Thai: g.Key, Count: g.Count()))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Thai, StringComparer.Ordinal)
            .ToList();
}
