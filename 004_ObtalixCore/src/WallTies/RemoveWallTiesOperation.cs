using Obtalix.Core.Abstractions;

namespace Obtalix.Core.WallTies;

/// <summary>ลบเอ็นผนังเดิม (ตาม GlobalId ของ Revit element) — ส่งพร้อมการสร้าง เพื่อให้แทนที่แบบ all-or-nothing.</summary>
public sealed record RemoveWallTiesOperation(IReadOnlyList<string> ElementGlobalIds) : ChangeOperation
{
    /// <summary>
    /// The count comes from the id list; ids that repeat are counted again.
    /// </summary>
    public override string Describe() => $"ลบเอ็นผนังเดิม {ElementGlobalIds.Count} ชิ้น";
}
