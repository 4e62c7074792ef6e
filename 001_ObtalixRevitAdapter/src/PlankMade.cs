using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// การทำจริงของพื้นสำเร็จ: 1 ตัว = 1 instance, ค่าความยาวและท้องพื้นเป็น mm
/// (แปลงจาก feet ซึ่งเป็นหน่วยเก็บของ Revit ที่ขอบ)
/// </summary>
public sealed record PlankMade(ElementId Member, ElementId Tag, double LengthMm, double BottomMm);
