using Obtalix.Core.Changes;

namespace Obtalix.Core.Tags;

/// <summary>
/// The wording the dialog shows after a run. Three cases, in this order: some or all of the
/// writes failed; nothing was to be written; everything was written. The failure line leads —
/// a partial write that reads as a success is how work gets lost.
/// </summary>
public static class TagReport
{
    public static string Headline(
        TagPlan plan,
        IReadOnlyList<ChangeFailure>? failures = null)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Only tag failures count here, so failures from other operation types never change this
        // headline.
        int failed = failures?.Count(failure => failure.Operation is CreateTagOperation) ?? 0;
        if (failed > 0)
        {
            int total = plan.Operations.Count;
            // With 2 failed of 5, this reads 3 of 5 done; it falls back to the all-failed line
            // when failed equals or exceeds the total.
            return failed < total
                ? $"tag ได้ {total - failed} จาก {total} รายการ — ไม่สำเร็จ {failed} รายการ · ดูสาเหตุด้านล่าง"
                : $"tag ไม่สำเร็จทั้ง {total} รายการ — ดูสาเหตุด้านล่าง";
        }

        // An empty plan with no already-tagged elements may still hold wrong-kind skips, which
        // Details lists.
        if (plan.Operations.Count == 0)
            return plan.AlreadyTagged > 0
                ? "ไม่มีอะไรต้อง tag — ทุกรายการในวิวที่เลือกมี tag แล้ว"
                : "ไม่พบประตู หน้าต่าง ห้อง หรือผนังที่ tag ได้ในวิวที่เลือก";

        string headline = $"tag ไป {plan.Operations.Count} รายการใน {plan.ViewsTagged} วิว";
        return plan.AlreadyTagged > 0 ? $"{headline} · ข้าม {plan.AlreadyTagged} (มี tag แล้ว)" : headline;
    }

    /// <summary>The per-skip line for the result list — what was left alone, and why.</summary>
    public static IReadOnlyList<string> Details(TagPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.WrongKindOfView.Select(skip =>
            $"ไม่ tag {TagRules.Name(skip.Category)}ใน{TagRules.Name(skip.Kind)} {skip.Count} รายการ").ToList();
    }
}
