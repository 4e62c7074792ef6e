/*
 * Wraps a complete ObtalixStandards in a change set with a single ApplyStandardsOperation, after
 * Standards.Problems has found nothing wrong.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Setup;

// ---- Operation ----------------------------------------------------

/// <summary>
/// ตั้งค่าตัวอักษรและมิติทั้งชุด
/// </summary>
/// <param name="Standards">
/// ค่ามาตรฐานทั้งชุดที่จะตั้ง
/// </param>
public sealed record ApplyStandardsOperation(ObtalixStandards Standards) : ChangeOperation
{
    public override string Describe() => "ตั้งค่าตัวอักษรและมิติ";
}

/// <summary>
/// สร้างการ์ดตั้งค่ามาตรฐาน — ค่าต้องผ่าน <c>Standards.Problems</c> ก่อน
/// </summary>
public static class StandardsChangeSet
{
    public const string Description = "ตั้งค่า";

    /// <exception cref="ArgumentException">ค่าไม่ผ่านเส้น — สร้างการ์ดของค่าผิดไม่ได้</exception>
    public static IChangeSet Build(ObtalixStandards standards)
    {
        ArgumentNullException.ThrowIfNull(standards);
        var problems = Standards.Problems(standards);
        if (problems.Count > 0)
        {
            // All problems go into one message, one per line, so two bad roles give a two-line
            // message, and no change set is built.
            throw new ArgumentException(string.Join("\n", problems), nameof(standards));
        }

        // The change set carries exactly one operation holding the whole standards object.
        return new ChangeSet(
            Description, [new ApplyStandardsOperation(standards)]);
    }
}
