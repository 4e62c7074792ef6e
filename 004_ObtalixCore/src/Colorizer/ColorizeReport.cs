using Obtalix.Core.Changes;

namespace Obtalix.Core.Colorizer;

/// <summary>The words the colorizer reports a plan and its result in.</summary>
public static class ColorizeReport
{
    /// <summary>
    /// The lines under the headline: the elements left alone because their colour was changed by
    /// hand, listed from <paramref name="skip"/> on, at most ten, then a count of the rest.
    /// </summary>
    public static IReadOnlyList<string> Details(ColorizePlan plan, int skip)
    {
        var lines = new List<string>();
        if (plan.Conflicts.Count == 0) return lines;
        lines.Add($"ไม่แตะ {plan.Conflicts.Count} ชิ้นที่แก้สีเองหลังลงสี (Override ในวิวไม่ใช่สีที่ลงไว้)");
        var shown = plan.Conflicts.Skip(Math.Max(skip, 0)).Take(10).ToList();
        lines.AddRange(shown.Select(id => "· " + id));
        var rest = plan.Conflicts.Count - Math.Max(skip, 0) - shown.Count;
        if (rest > 0) lines.Add($"· และอีก {rest} ชิ้น");
        return lines;
    }

    /// <summary>Whether keeping a view's record failed: then its colours cannot be restored later.</summary>
    public static bool RecordFailed(ChangeSetResult result) =>
        result.Failures.Any(f => f.Operation is SaveColorizeRecordOperation);

    /// <summary>One line on what was done, in how many views.</summary>
    public static string Headline(ColorizePlan plan, ChangeSetResult result, IReadOnlyList<string> viewNames, bool restoring)
    {
        var where = viewNames.Count == 1 ? $"วิว \"{viewNames[0]}\"" : $"{viewNames.Count} วิว";
        if (RecordFailed(result))
            return $"ลงสีใน{where}แล้ว แต่บันทึกสีเดิมไม่สำเร็จ — คืนค่าสีเดิมภายหลังไม่ได้";
        var failed = result.Failures.Count > 0 ? $" · ไม่สำเร็จ {result.Failures.Count}" : "";
        return restoring
            ? $"คืนค่าสีเดิม {plan.ToRestore} ชิ้นใน{where}{failed}"
            : $"ลงสี {plan.ToColor} ชิ้นใน{where}" + (plan.ToRestore > 0 ? $" · คืนค่าสีเดิม {plan.ToRestore} ชิ้น" : "") + failed;
    }
}
