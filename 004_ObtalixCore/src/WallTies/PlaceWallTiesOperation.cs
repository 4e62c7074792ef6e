using Obtalix.Core.Abstractions;

namespace Obtalix.Core.WallTies;

/// <summary>วางเอ็นผนังรายชิ้นตามผลจาก <c>TieSync</c> — ตำแหน่ง/ขนาด/มุม อยู่ใน <see cref="TiePlacement"/> แล้ว.</summary>
public sealed record PlaceWallTiesOperation(IReadOnlyList<TiePlacement> Ties) : ChangeOperation
{
    /// <summary>
    /// The count in the summary comes from the ties list, so it matches the number of pieces that
    /// will be created.
    /// </summary>
    public override string Describe() => $"สร้างเอ็นผนัง {Ties.Count} ชิ้น";
}
