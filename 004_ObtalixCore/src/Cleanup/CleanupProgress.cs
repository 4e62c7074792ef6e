/*
 * Maps progress within a phase onto one 0–100 scale and reports only when the whole-number percent
 * changes. Each Stage and Step call throws first if the token is cancelled.
 */
using System;
using System.Threading;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Cleanup;

/// <summary>รายงานความคืบหน้าของงานยาว — ผู้เรียกแบ่งเป็นเฟสได้</summary>
/// <remarks>
/// รายงานทันทีเมื่อ<b>เปอร์เซ็นต์เปลี่ยน</b>เท่านั้น — ส่ง Dispatcher ทุก Sheet เปล่าๆ รัว
/// </remarks>
public sealed class CleanupProgress
{
    public static CleanupProgress None { get; } = new(null, CancellationToken.None);

    private readonly IProgress<ChangeProgress>? sink;
    private readonly CancellationToken token;
    private double from;
    private double to;
    private string text = string.Empty;
    private int last = -1;
    private double offset;
    private double scale = 1;

    public CleanupProgress(IProgress<ChangeProgress>? sink, CancellationToken token)
    {
        this.sink = sink;
        this.token = token;
    }

    public CancellationToken Token => token;

    public void Stage(double start, double end, string text)
    {
        token.ThrowIfCancellationRequested();
        from = start; to = end; this.text = text;
        // Stage always reports, and it resets last so that the next Step compares against the
        // phase start.
        last = Percent(start);
        sink?.Report(new ChangeProgress(last, 100, text));
    }

    /// <summary>
    /// The child shares sink and token but starts with its own phase and last value. Slice(20, 60)
    /// on the root gives offset 20 and scale 0.4, so a local value of 50 reports 40.
    /// </summary>
    public CleanupProgress Slice(double start, double end)
        => new(sink, token) { offset = offset + scale * start, scale = scale * (end - start) / 100 };

    public void Step(int done, int total)
    {
        token.ThrowIfCancellationRequested();
        // With from 0, to 100, done 1 and total 3 the value is 33.3, and the int cast makes it 33.
        // Max(1, total) keeps a total of 0 from dividing by zero.
        var local = from + ((to - from) * done / Math.Max(1, total));
        var percent = Percent(local);
        if (percent == last) return;
        last = percent;
        sink?.Report(new ChangeProgress(percent, 100, $"{text} {done}/{total}"));
    }

    private int Percent(double local) => (int)(offset + (scale * local));
}
