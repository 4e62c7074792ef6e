namespace Obtalix.Core.Feedback;

/// <summary>What a report may carry and when it is ready to send.</summary>
public static class FeedbackRules
{
    /// <summary>Pictures one report carries at most.</summary>
    public const int MaxImages = 3;

    /// <summary>The largest picture taken, so a report stays quick to send.</summary>
    public const long MaxImageBytes = 10L * 1024 * 1024;

    /// <summary>
    /// The pictures after adding <paramref name="paths"/> to <paramref name="current"/>: one already
    /// there is not added twice, and one too large or past the limit is left out and named.
    /// </summary>
    /// <returns>Every picture kept, the current ones first, and why some were left out (null when none were).</returns>
    public static (IReadOnlyList<string> Kept, string? Skipped) AddImages(IReadOnlyList<string> current,
        IEnumerable<string> paths, Func<string, long> size)
    {
        var kept = current.ToList();
        var tooLarge = new List<string>();
        var over = 0;
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (kept.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
            if (kept.Count >= MaxImages) { over++; continue; }
            if (size(path) > MaxImageBytes) { tooLarge.Add(Path.GetFileName(path)); continue; }
            kept.Add(path);
        }
        var why = new List<string>();
        if (tooLarge.Count > 0) why.Add($"ใหญ่เกิน {MaxImageBytes / (1024 * 1024)} MB: {string.Join(", ", tooLarge)}");
        if (over > 0) why.Add($"แนบได้ไม่เกิน {MaxImages} ภาพ — ข้าม {over} ภาพ");
        return (kept, why.Count == 0 ? null : string.Join(" · ", why));
    }

    /// <summary>Why the report cannot be sent yet; null when it can.</summary>
    public static string? WhyNot(FeedbackDraft draft) =>
        string.IsNullOrWhiteSpace(draft.Body) ? "เขียนรายละเอียดก่อนส่ง" :
        draft.Images.Count > MaxImages ? $"แนบได้ไม่เกิน {MaxImages} ภาพ" : null;
}
