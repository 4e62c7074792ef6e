/*
 * Turns a change-set result into text for the user: a one-line headline and one bullet line per
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Changes;

/// <summary>
/// รายงานผลของ <see cref="ChangeSetApplier"/> ที่ใช้ได้ทุกที่
/// </summary>
public static class ChangeSetReport
{
    /// <summary>
    /// Appended to the headline of a partial run to point to the failure lines.
    /// </summary>
    public const string SeeBelow = "ดูสาเหตุด้านล่าง";

    /// <param name="whenAllApplied">ข้อความเมื่อทำครบ เช่น «เพิ่ม 6 เส้น»</param>
    public static string Headline(string whenAllApplied, ChangeSetResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // On success the caller's text is returned unchanged; otherwise it is replaced by counts,
        // e.g. Applied 4 and one failure gives 4 succeeded, 1 failed.
        return result.Success
            ? whenAllApplied
            : "ทำไม่ครบ — สำเร็จ " + result.Applied + " ไม่สำเร็จ " + result.Failures.Count + " รายการ · " + SeeBelow;
    }

    /// <summary>สาเหตุของแต่ละรายการ เรียงตามลำดับที่ทำ</summary>
    public static IReadOnlyList<string> FailureLines(ChangeSetResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return FailureLines(result.Failures);
    }

    /// <summary>สาเหตุของแต่ละรายการ เรียงตามลำดับที่ทำ</summary>
    public static IReadOnlyList<string> FailureLines(IEnumerable<ChangeFailure> failures)
    {
        ArgumentNullException.ThrowIfNull(failures);
        // Each line joins a bullet, the operation's description, a colon and the reason, in input
        // order, copied into a list at once.
        return [.. failures.Select(failure => "• " + failure.Operation.Describe() + ": " + failure.Reason)];
    }
}
