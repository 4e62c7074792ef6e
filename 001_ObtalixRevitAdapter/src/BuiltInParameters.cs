using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Resolves a built-in parameter on an element by its
/// <see cref="BuiltInParameter"/> name. A name this Revit release does
/// not know is an error naming it, never a silent no-op.
/// </summary>
internal static class BuiltInParameters
{
    public static Parameter Find(Element element, string identifier)
    {
        // Checked first so an unknown name raises this message naming it, not Enum.Parse's generic
        // error. The match is case-sensitive and by name only.
        if (!Enum.IsDefined(typeof(BuiltInParameter), identifier))
        {
            throw new InvalidOperationException(
                $"\"{identifier}\" ไม่ใช่พารามิเตอร์ built-in ที่ Revit รุ่นนี้รู้จัก — แจ้งผู้พัฒนาพร้อมชื่อนี้เพื่อแก้ตารางฟิลด์");
        }

        return element.get_Parameter(Enum.Parse<BuiltInParameter>(identifier));
    }
}
