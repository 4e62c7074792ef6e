using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.WallTies;

/// <summary>
/// ประกอบ <see cref="Obtalix.Core.Changes.ChangeSet"/> สำหรับ <c>generate_wall_ties</c> — รับผลตรวจ [TieSync] กับชุดที่วาง
/// คืน set ที่ลบเอ็นเดิมและวางเอ็นใหม่เรียงไว้ด้วยกัน.
/// </summary>
public static class WallTieChangeSet
{
    /// <summary>ชื่อ set (แสดงในตัวอย่าง/ยืนยัน · shown in review/confirmation).</summary>
    public const string Description = "เอ็นผนัง";

    /// <summary>
    /// สร้าง set จากการเทียบ <paramref name="sync"/> กับ <paramref name="placements"/> — ลบก่อนวางเสมอ (all-or-nothing:
    /// คำสั่งสร้างเอ็นทั้งชุดรวมถึงลบของเดิม).
    /// </summary>
    public static Changes.ChangeSet Build(TieSync sync, IReadOnlyList<TiePlacement> placements)
    {
        // ToDictionary throws if two placements share a member key, so keys must be unique across
        // all walls.
        var byKey = placements.ToDictionary(p => p.Member.Key);
        // A Replace action adds both a removal of the old element here and an add below, so an
        // existing tie is swapped out rather than kept.
        var removes = sync.Actions
            .Where(a => a.Kind is TieActionKind.Remove or TieActionKind.Replace)
            .Select(a => a.Existing.ElementGlobalId).ToList();
        // The indexer throws if a planned key has no matching placement, so the sync must be
        // computed from these same placements.
        var adds = sync.Actions
            .Where(a => a.Kind is TieActionKind.Create or TieActionKind.Replace)
            .Select(a => byKey[a.Planned.Key]).ToList();

        // Removals go in before placements so the old ties are gone before new ones land. Either
        // operation is left out when it is empty, so a set with no changes has no operations.
        var operations = new List<ChangeOperation>();
        if (removes.Count > 0) operations.Add(new RemoveWallTiesOperation(removes));
        if (adds.Count > 0) operations.Add(new PlaceWallTiesOperation(adds));
        return new Changes.ChangeSet(Description, operations);
    }

    /// <summary>เทียบการวาง (เป้าหมาย) กับที่มีอยู่ → [TieSync].</summary>
    public static TieSync Compare(IReadOnlyList<TiePlacement> placements, IEnumerable<TieExisting> existing)
        => WallTieSync.Compare(placements.Select(p => (p.Member, p.WidthMm, p.DepthMm)), existing);
}
