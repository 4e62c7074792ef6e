/*
 * Builds the user-facing text for a planned batch: a one-line headline and optional detail lines.
 * Headline sorts any reported failures by operation type. Creation failures take precedence over
 * everything else, then the case where nothing was created, then per-kind counts with replacement
 * notes. Details lists only non-zero skip counts and non-empty view lists, in a fixed order.
 */
using Obtalix.Core.Changes;

namespace Obtalix.Core.Dimensions;

/// <summary>
/// User-facing summaries of a grid-dimension run, formatted here once so
/// every host reports the same story.
/// </summary>
public static class GridDimensionReport
{
    /// <summary>The line that says what happened.</summary>
    public static string Headline(
        GridDimensionBatch batch,
        IReadOnlyList<ChangeFailure>? failures = null)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // A null failures list counts as zero, and failures of any other operation type are
        // ignored by both counts.
        var createFailed = failures?.Count(failure =>
            failure.Operation is CreateGridDimensionOperation or CreateWallDimensionOperation) ?? 0;
        var removeFailed = failures?.Count(failure =>
            failure.Operation is RemoveManagedElementOperation) ?? 0;

        if (createFailed > 0)
        {
            // With Created 10 and createFailed 3, this reports 7 of 10 and 3 failed; when
            // createFailed reaches Created, the all-failed message is used instead. Removal
            // failures are not mentioned in this branch.
            return createFailed < batch.Created
                ? $"ใส่มิติได้ {batch.Created - createFailed} จาก {batch.Created} สาย — ไม่สำเร็จ {createFailed} สาย · ดูสาเหตุด้านล่าง"
                : $"ใส่มิติไม่สำเร็จทั้ง {batch.Created} สาย — ดูสาเหตุด้านล่าง";
        }

        // Only reached with no creation failures, and the message depends on whether walls were
        // requested.
        if (batch.Created == 0)
        {
            return batch.WallsIncluded
                ? "ไม่มีกริดหรือผนังภายนอกที่วัดได้ในวิวที่เลือก"
                : "ไม่มีกริดที่วัดได้ในวิวที่เลือก — ต้องมีกริดขนานกันอย่างน้อย 2 เส้น";
        }

        var parts = new List<string>();
        var gridCreated = batch.Created - batch.WallCreated;
        if (gridCreated > 0)
        {
            parts.Add($"มิติกริด {gridCreated} สาย");
        }

        if (batch.WallCreated > 0)
        {
            parts.Add($"มิติผนัง {batch.WallCreated} สาย");
        }

        // A single part is inserted as is; two parts are joined with " · " before the view count.
        var headline = parts.Count == 1
            ? $"ใส่{parts[0]}ใน {batch.ViewsDimensioned} วิว"
            : $"ใส่{string.Join(" · ", parts)} ใน {batch.ViewsDimensioned} วิว";

        // Failed removals are taken out of the replaced figure: Replaced 4 with one failure reads
        // 3 replaced, plus a separate failed note.
        var replaced = batch.Replaced - removeFailed;
        if (replaced > 0)
        {
            headline += $" · แทนที่ของเดิม {replaced} สาย";
        }

        if (removeFailed > 0)
        {
            headline += $" · ลบของเดิมไม่สำเร็จ {removeFailed} สาย";
        }

        return headline;
    }

    /// <summary>
    /// Context lines: what was skipped and where, omitted when there is nothing
    /// to say.
    /// </summary>
    public static IReadOnlyList<string> Details(GridDimensionBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // Grid-related lines come before wall-related ones, and an all-zero batch yields an empty
        // list.
        var lines = new List<string>();
        if (batch.CurvedSkipped > 0)
        {
            lines.Add($"ข้ามกริดเส้นโค้ง {batch.CurvedSkipped} เส้น");
        }

        if (batch.LoneSkipped > 0)
        {
            lines.Add($"ข้ามกริดที่ไม่มีเส้นขนาน {batch.LoneSkipped} เส้น");
        }

        if (batch.ViewsWithoutGrids.Count > 0)
        {
            lines.Add("ไม่มีกริดที่วัดได้ในวิว: " + string.Join(", ", batch.ViewsWithoutGrids));
        }

        if (batch.CurvedWallsSkipped > 0)
        {
            lines.Add($"ข้ามผนังโค้ง {batch.CurvedWallsSkipped} แนว");
        }

        if (batch.CurtainWallsSkipped > 0)
        {
            lines.Add($"ข้าม curtain wall {batch.CurtainWallsSkipped} แนว");
        }

        if (batch.OpeningsSkipped > 0)
        {
            lines.Add($"ข้ามช่องเปิดบนผนังเอียง {batch.OpeningsSkipped} ช่อง");
        }

        if (batch.ViewsWithoutWalls.Count > 0)
        {
            lines.Add("ไม่มีผนังภายนอกที่วัดได้ในวิว: " + string.Join(", ", batch.ViewsWithoutWalls));
        }

        return lines;
    }
}
