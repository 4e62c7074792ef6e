namespace Obtalix.Core.ProjectInfo;

/// <summary>
/// ที่อ่านค่าโครงการแต่ละฟิลด์ต่อ BIM platform ← <c>project_info.py ·
/// _FIELD_IFC_NAMES / _FIELD_REVIT_BUILTIN</c>
/// </summary>
public sealed record ProjectInfoFieldMapping(
    ProjectInfoField Field,
    string?          IfcName,          // null = ฟิลด์นี้ไม่มีในสคีมา IFC → ไม่อ่าน/เขียน
    string?          RevitBuiltInParameter,  // null = ไม่มี BuiltInParameter ตรง
    string           DisplayName,
    bool             MultiLine = false);
