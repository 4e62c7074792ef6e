/*
 * Builds a fixed catalogue of the Revit categories a model scan counts, then answers lookups by
 * key, by built-in name or by position. Make fills the list once, discipline by discipline: F
 * records measures given outright, while H works them out from a shape. All is built before Index
 * because static initializers run in textual order and Index reads All. If Index were declared
 * first, it would read a null list and type initialization would fail. Each key appears once, so
 * the key-to-position map can be built without clashes.
 */
namespace Obtalix.Core.Estimate.Scan;

/// <summary>
/// The category catalogue a model scan counts. Each entry pairs a Revit built-in category
/// with English and Thai names, its discipline, a code prefix, what it is measured by and
/// the groups it belongs to.
/// </summary>
public static class ScanCategories
{
    /// <summary>Categories in catalogue order, each discipline together.</summary>
    public static IReadOnlyList<ScanCategoryInfo> All { get; } = Make();

    /// <summary>
    /// Looks up the key's position in Index and reads the entry at that position. A key that was
    /// never added to the catalogue throws KeyNotFoundException.
    /// </summary>
    public static ScanCategoryInfo Of(ScanCategory key) => All[Index[key]];

    /// <summary>A Revit built-in category's name to its catalogue entry, or none if it is not counted.</summary>
    public static ScanCategoryInfo? ByBuiltIn(string builtIn) =>
        All.FirstOrDefault(c => c.BuiltIn == builtIn);

    /// <summary>A category's place in catalogue order, 0-based.</summary>
    public static int IndexOf(ScanCategory key) => Index[key];

    /// <summary>
    /// A discipline's Thai name: architecture, structure, electrical, plumbing and fire
    /// protection; anything else is mechanical.
    /// </summary>
    public static string DisciplineLabel(ScanDiscipline discipline) => discipline switch
    {
        ScanDiscipline.Architecture => "สถาปัตยกรรม",
        ScanDiscipline.Structure => "โครงสร้าง",
        ScanDiscipline.Electrical => "ไฟฟ้า",
        ScanDiscipline.Plumbing => "สุขาภิบาลและดับเพลิง",
        _ => "เครื่องกล",
    };

    /// <summary>
    /// Appends entries in the order the catalogue keeps, so a later change to this order changes
    /// the positions returned by IndexOf. With the current entries, Walls is 0, Floors is 13,
    /// Conduits is 22 and Air Terminals is 43, for 44 entries in total.
    /// </summary>
    private static List<ScanCategoryInfo> Make()
    {
        var list = new List<ScanCategoryInfo>();
        // F and H capture this variable itself, not a copy, so each entry gets whatever discipline
        // is set when it is added. Each block must reassign it before its first entry.
        ScanDiscipline discipline = ScanDiscipline.Architecture;

        // F adds a category that sets its own measures; H derives them from the category's shape.

        void F(ScanCategory key, string builtIn, string en, string th, string code, bool length, bool area, bool volume,
            Readiness.Measure measure, string[] groups) =>
            list.Add(new ScanCategoryInfo(key, builtIn, en, th, discipline, ScanShape.Own, code, length, area, volume, measure, groups));

        // Works out measures from the shape. Line and Run mean Length is measured, Surface means
        // Area, and any other shape means Count. Volume is always false. Ducts also get Area even
        // though they are a Run, yet their Measure stays Length.
        void H(ScanCategory key, string builtIn, string en, string th, ScanShape shape, string code, string[] groups) =>
            list.Add(new ScanCategoryInfo(key, builtIn, en, th, discipline, shape, code,
                Length: shape is ScanShape.Line or ScanShape.Run, Area: shape == ScanShape.Surface || key == ScanCategory.Ducts, Volume: false,
                Measure: shape is ScanShape.Line or ScanShape.Run ? Readiness.Measure.Length
                       : shape == ScanShape.Surface ? Readiness.Measure.Area : Readiness.Measure.Count,
                Groups: groups));

        // Architecture.
        F(ScanCategory.Walls, "OST_Walls", "Walls", "ผนัง", "WALL", true, true, true, Readiness.Measure.Area, ["C10", "C20", "A50"]);
        // Doors and windows record no length, area or volume and are measured by count, with their
        // shape set to Own, which F always assigns.
        F(ScanCategory.Doors, "OST_Doors", "Doors", "ประตู", "DOOR", false, false, false, Readiness.Measure.Count, ["C50"]);
        F(ScanCategory.Windows, "OST_Windows", "Windows", "หน้าต่าง", "WINDOW", false, false, false, Readiness.Measure.Count, ["C60"]);
        // A Surface shape here sets Area and measures by area, the same as Roofs and Ceilings
        // below.
        H(ScanCategory.CurtainPanels, "OST_CurtainWallPanels", "Curtain Panels", "ผนังกระจก", ScanShape.Surface, "CURTAIN-PANEL", ["C60"]);
        // Line shape: Length is set and the category is measured by length.
        H(ScanCategory.CurtainMullions, "OST_CurtainWallMullions", "Curtain Wall Mullions", "คิ้วผนังกระจก", ScanShape.Line, "MULLION", ["C60"]);
        H(ScanCategory.Roofs, "OST_Roofs", "Roofs", "หลังคา", ScanShape.Surface, "ROOF", ["B70", "B60"]);
        H(ScanCategory.Ceilings, "OST_Ceilings", "Ceilings", "ฝ้าเพดาน", ScanShape.Surface, "CEILING", ["C40"]);
        // Piece shape sets none of the three flags and falls through to a count.
        H(ScanCategory.Stairs, "OST_Stairs", "Stairs", "บันได", ScanShape.Piece, "STAIR", ["B40", "C80"]);
        H(ScanCategory.Railings, "OST_StairsRailing", "Railings", "ราวกันตก", ScanShape.Line, "RAILING", ["C80"]);
        H(ScanCategory.Casework, "OST_Casework", "Casework", "เฟอร์นิเจอร์ติดตั้ง", ScanShape.Piece, "CASEWORK", ["E10", "E20"]);
        H(ScanCategory.Furniture, "OST_Furniture", "Furniture", "เฟอร์นิเจอร์", ScanShape.Piece, "FURNITURE", ["E10"]);
        H(ScanCategory.SpecialtyEquipment, "OST_SpecialityEquipment", "Specialty Equipment", "อุปกรณ์พิเศษ", ScanShape.Piece, "SPECIALTY", ["E40", "E30"]);
        H(ScanCategory.GenericModels, "OST_GenericModel", "Generic Models", "ชิ้นงานทั่วไป", ScanShape.Piece, "GENERIC", ["C90"]);

        // Structure.
        discipline = ScanDiscipline.Structure;
        // Floors are filed under Structure, not Architecture, and are measured by volume while
        // also recording area.
        F(ScanCategory.Floors, "OST_Floors", "Floors", "พื้น", "FLOOR", length: false, area: true, volume: true, Readiness.Measure.Volume, ["B30", "A50", "C30"]);
        F(ScanCategory.StructuralColumns, "OST_StructuralColumns", "Structural Columns", "เสาโครงสร้าง", "COLUMN",
            length: true, area: false, volume: true, Readiness.Measure.Volume, ["B10", "A40"]);
        F(ScanCategory.StructuralFraming, "OST_StructuralFraming", "Structural Framing", "คาน", "BEAM",
            length: true, area: false, volume: true, Readiness.Measure.Volume, ["B20", "A40", "B50", "B60"]);
        F(ScanCategory.StructuralFoundation, "OST_StructuralFoundation", "Structural Foundations", "ฐานราก", "FOUNDATION",
            length: false, area: false, volume: true, Readiness.Measure.Volume, ["A30", "A20", "A40", "A50"]);
        // Slab edges record length and volume, and volume is the measure.
        F(ScanCategory.SlabEdges, "OST_EdgeSlab", "Slab Edges", "ขอบพื้น", "SLAB-EDGE", length: true, area: false, volume: true, Readiness.Measure.Volume, ["B30"]);

        // Electrical.
        discipline = ScanDiscipline.Electrical;
        // From here to Fire Alarm Devices, every category except the Run and Line ones is a Piece,
        // counted by number.
        H(ScanCategory.ElectricalEquipment, "OST_ElectricalEquipment", "Electrical Equipment", "ตู้ไฟฟ้า", ScanShape.Piece, "ELEC-EQUIP", ["D32"]);
        H(ScanCategory.ElectricalFixtures, "OST_ElectricalFixtures", "Electrical Fixtures", "จุดไฟฟ้า", ScanShape.Piece, "ELEC-FIXTURE", ["D30", "D50"]);
        H(ScanCategory.LightingDevices, "OST_LightingDevices", "Lighting Devices", "สวิตช์", ScanShape.Piece, "SWITCH", ["D30"]);
        H(ScanCategory.LightingFixtures, "OST_LightingFixtures", "Lighting Fixtures", "โคมไฟ", ScanShape.Piece, "LIGHT", ["D40"]);
        // Conduits, cable trays, pipes, flex pipes and flex ducts are Runs, so they are measured
        // by length like Line entries.
        H(ScanCategory.Conduits, "OST_Conduit", "Conduits", "ท่อร้อยสาย", ScanShape.Run, "CONDUIT", ["D31"]);
        H(ScanCategory.ConduitFittings, "OST_ConduitFitting", "Conduit Fittings", "ข้อต่อท่อร้อยสาย", ScanShape.Piece, "CONDUIT-FITTING", ["D31"]);
        H(ScanCategory.CableTrays, "OST_CableTray", "Cable Trays", "รางเดินสาย", ScanShape.Run, "CABLE-TRAY", ["D31"]);
        H(ScanCategory.CableTrayFittings, "OST_CableTrayFitting", "Cable Tray Fittings", "ข้อต่อรางเดินสาย", ScanShape.Piece, "TRAY-FITTING", ["D31"]);
        H(ScanCategory.Wires, "OST_Wire", "Wires", "สายไฟ", ScanShape.Line, "WIRE", ["D31"]);
        H(ScanCategory.CommunicationDevices, "OST_CommunicationDevices", "Communication Devices", "อุปกรณ์สื่อสาร", ScanShape.Piece, "COMM", ["D50"]);
        H(ScanCategory.DataDevices, "OST_DataDevices", "Data Devices", "จุดสัญญาณข้อมูล", ScanShape.Piece, "DATA", ["D50"]);
        H(ScanCategory.SecurityDevices, "OST_SecurityDevices", "Security Devices", "อุปกรณ์รักษาความปลอดภัย", ScanShape.Piece, "SECURITY", ["D50"]);
        H(ScanCategory.FireAlarmDevices, "OST_FireAlarmDevices", "Fire Alarm Devices", "อุปกรณ์แจ้งเหตุเพลิงไหม้", ScanShape.Piece, "FIRE-ALARM", ["D60"]);

        // Plumbing and fire protection.
        discipline = ScanDiscipline.Plumbing;
        // The Plumbing discipline also holds Sprinklers, which is why its label covers fire
        // protection too.
        H(ScanCategory.PlumbingFixtures, "OST_PlumbingFixtures", "Plumbing Fixtures", "สุขภัณฑ์", ScanShape.Piece, "PLUMB-FIXTURE", ["E30", "D20", "D10"]);
        H(ScanCategory.PlumbingEquipment, "OST_PlumbingEquipment", "Plumbing Equipment", "อุปกรณ์ประปา", ScanShape.Piece, "PLUMB-EQUIP", ["D10", "D20"]);
        H(ScanCategory.Pipes, "OST_PipeCurves", "Pipes", "ท่อ", ScanShape.Run, "PIPE", ["D10", "D20"]);
        H(ScanCategory.PipeFittings, "OST_PipeFitting", "Pipe Fittings", "ข้อต่อท่อ", ScanShape.Piece, "PIPE-FITTING", ["D10", "D20"]);
        H(ScanCategory.PipeAccessories, "OST_PipeAccessory", "Pipe Accessories", "วาล์วและอุปกรณ์ท่อ", ScanShape.Piece, "PIPE-ACCESSORY", ["D10", "D20"]);
        H(ScanCategory.FlexPipes, "OST_FlexPipeCurves", "Flex Pipes", "ท่ออ่อน", ScanShape.Run, "FLEX-PIPE", ["D10", "D20"]);
        H(ScanCategory.Sprinklers, "OST_Sprinklers", "Sprinklers", "หัวกระจายน้ำดับเพลิง", ScanShape.Piece, "SPRINKLER", ["D70"]);

        // Mechanical — plant and air distribution.
        discipline = ScanDiscipline.Mechanical;
        // Mechanical is set last, which matches the fallback case of DisciplineLabel.
        H(ScanCategory.MechanicalEquipment, "OST_MechanicalEquipment", "Mechanical Equipment", "เครื่องกล", ScanShape.Piece, "MECH-EQUIP", ["D80"]);
        // This is the only entry where the key check in H sets Area. Here that gives a Run both
        // Length and Area, with Length as its measure.
        H(ScanCategory.Ducts, "OST_DuctCurves", "Ducts", "ท่อลม", ScanShape.Run, "DUCT", ["D80"]);
        H(ScanCategory.DuctFittings, "OST_DuctFitting", "Duct Fittings", "ข้อต่อท่อลม", ScanShape.Piece, "DUCT-FITTING", ["D80"]);
        H(ScanCategory.DuctAccessories, "OST_DuctAccessory", "Duct Accessories", "อุปกรณ์ท่อลม", ScanShape.Piece, "DUCT-ACCESSORY", ["D80"]);
        H(ScanCategory.FlexDucts, "OST_FlexDuctCurves", "Flex Ducts", "ท่อลมอ่อน", ScanShape.Run, "FLEX-DUCT", ["D80"]);
        H(ScanCategory.AirTerminals, "OST_DuctTerminal", "Air Terminals", "หัวจ่ายลม", ScanShape.Piece, "AIR-TERMINAL", ["D80"]);

        // Returns the list that All exposes as read-only. Nothing adds to it after this.
        return list;
    }

    // Catalogue position by key, built once off the list above.
    private static readonly Dictionary<ScanCategory, int> Index =
        All.Select((c, i) => (c.Key, i)).ToDictionary(x => x.Key, x => x.i);
}
