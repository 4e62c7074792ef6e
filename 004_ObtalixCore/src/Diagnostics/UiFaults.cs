using System.Text.RegularExpressions;
using Obtalix.Core.Feedback;

namespace Obtalix.Core.Diagnostics;

/// <summary>What one dialog's failure says to the person.</summary>
public sealed record UiFaultNotice(
    string Context,
    string Headline,
    string Body,
    string Failure,
    IReadOnlyList<string> Details,
    string ReopenKey);

/// <summary>
/// A failure inside a window the person asked for is told TO that window, once. OBTALIX's UI
/// strings are Thai. Tied to the window, never to the exception type: two different windows hit
/// by the same class of bug are told separately. Whether Revit survives is the runtime's
/// decision — this only says what to tell the person, and which of their open windows carries
/// the failure.
/// </summary>
public static class UiFaults
{
    /// <summary>
    /// Used as a prefix test both on the raw frame and on the trimmed type, so the dot keeps a
    /// sibling namespace such as "ObtalixX" out.
    /// </summary>
    private const string Ours = "Obtalix.";

    /// <summary>OBTALIX's own types named by an exception's stack trace, innermost first, each once.</summary>
    public static IReadOnlyList<string> OurTypes(string exceptionText)
    {
        var types = new List<string>();
        foreach (Match match in Frame.Matches(exceptionText))
        {
            // The captured name runs up to the first "(", so it may end in spaces before the
            // parameter list; trimming keeps the suffix checks in TypeOf working.
            var type = TypeOf(match.Groups["name"].Value.Trim());
            if (type is not null && !types.Contains(type)) types.Add(type);
        }
        return types;
    }

    public static bool IsOurs(string exceptionText) => OurTypes(exceptionText).Count > 0;

    /// <summary>The open window whose own source failed — named by its creator types, else the active one.</summary>
    public static OpenWindow? Culprit(IReadOnlyList<string> faultTypes, IReadOnlyList<OpenWindow> open)
    {
        // Shared type names describe what every OBTALIX failure shares, never which window failed
        // within; a fault passing through one names no open window.
        var telling = faultTypes.Where(type => !IsShared(type)).ToHashSet(StringComparer.Ordinal);
        var named = open.Where(window => window.CreatorTypes.Any(telling.Contains)).ToList();
        // When several open windows are named, the active one wins, then the most recently active.
        if (named.Count > 0) return named.OrderByDescending(w => w.IsActive).ThenByDescending(w => w.LastActive).First();
        // Null when no window was named and none is active; callers then get the generic notice.
        return open.FirstOrDefault(window => window.IsActive);
    }

    /// <summary>The key of a OBTALIX command named by those types.</summary>
    public static string? CommandKey(IReadOnlyList<string> creatorTypes) =>
        creatorTypes.Select(type => CommandType.Match(type))
            .FirstOrDefault(m => m.Success)?.Groups["key"].Value;

    /// <summary>
    /// A failure in an open window is told once per window; one that named no window is told
    /// once per the first type it names.
    /// </summary>
    public static string LedgerKey(OpenWindow? window, IReadOnlyList<string> faultTypes) => window is not null
        ? $"window:{window.Id}"
        : "code:" + (faultTypes.FirstOrDefault() ?? "?");

    public static UiFaultNotice Notice(OpenWindow? closed, string exceptionType, string message, DateTime at, string version)
    {
        const string lines = "\n";
        string[] details =
        [
            "✓ Revit ยังทำงานต่อได้",
            "✓ สิ่งที่บันทึกแล้วไม่หาย (ร่างที่ยังไม่กดบันทึกอาจหาย)",
        ];
        var failure = $"{exceptionType}: {message}";
        // Uses the Thai month abbreviation with the year as given, e.g. 3 April 2025 14:05 reads
        // "เวลา 3 เม.ย. 2025 14:05".
        var stamp = $"เวลา {at.Day} {Months[at.Month - 1]} {at.Year} {at:HH\\:mm} · รุ่น {version}";
        if (closed is not null)
        {
            // The title names the window that failed.
            return new UiFaultNotice(
                closed.Title,
                $"หน้าต่าง {closed.Title} ปิดลงเพราะเกิดข้อผิดพลาด",
                string.Join(lines, details),
                failure,
                [stamp],
                CommandKey(closed.CreatorTypes));
        }
        // No window was named, so the notice has no reopen key.
        return new UiFaultNotice("OBTALIX", "เกิดข้อผิดพลาดในหน้าต่างของ OBTALIX", string.Join(lines, details), failure, [stamp], null);
    }

    /// <summary>Fills the report with the notice: Kind, Body (current text kept), the log attached.</summary>
    public static FeedbackDraft IntoDraft(FeedbackDraft current, UiFaultNotice notice)
    {
        var addition = string.Join("\n", new[] { notice.Headline, notice.Failure }.Concat(notice.Details));
        // A blank current body is replaced outright; otherwise the addition follows one blank
        // line.
        var body = current.Body.Trim().Length == 0 ? addition : current.Body.TrimEnd() + "\n\n" + addition;
        // The report body is capped at 5000 characters, so any excess, including the appended
        // failure, is cut off.
        if (body.Length > 5000) body = body[..5000];
        return current with { Kind = FeedbackKind.Problem, Body = body, AttachLog = true };
    }

    private static bool IsShared(string type) =>
        Shared.Any(prefix => type.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>A stack frame's declaring type; lambdas, locals and async machines keep their sources' names.</summary>
    private static string? TypeOf(string frame)
    {
        if (!frame.StartsWith(Ours, StringComparison.Ordinal)) return null;

        // A constructor reads "Type..ctor" (a static one "Type..cctor"): cutting at the last
        // single dot would leave the name ending in ".".
        var type = frame.EndsWith("..ctor", StringComparison.Ordinal) || frame.EndsWith("..cctor", StringComparison.Ordinal)
            ? frame[..frame.LastIndexOf("..", StringComparison.Ordinal)]
            : frame[..Math.Max(0, frame.LastIndexOf('.'))];
        // A nested type is told as its outermost declaring type, e.g. "Obtalix.A.B+C.Run" gives
        // "Obtalix.A.B".
        var nested = type.IndexOf('+');
        if (nested >= 0) type = type[..nested];

        // Compiler-made members sit in a segment starting with "<", so everything from the first
        // such segment on is dropped and the frame keeps its source type's name.
        var parts = type.Split('.').TakeWhile(part => !part.StartsWith('<')).ToList();
        type = string.Join('.', parts);
        var generic = type.IndexOf('`');
        if (generic >= 0) type = type[..generic];

        // A frame cut down to just "Obtalix." or less names no type and is dropped.
        return type.StartsWith(Ours, StringComparison.Ordinal) && type.Length > Ours.Length ? type : null;
    }

    /// <summary>Declared in a window's own chassis — common context, never the suspect.</summary>
    private static readonly string[] Shared = ["Obtalix.Ui.Theme.", "Obtalix.Ui.MessageWindow", "Obtalix.Ui.Shown", "Obtalix.Ui.OurWindows", "Obtalix.Revit.App.CommandBase", "Obtalix.Revit.App.RevitTask", "Obtalix.Revit.App.WindowGuard"];

    private static readonly Regex Frame = new(@"^\s*at\s+(?<name>[^(]+)\(", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only a type ending in "Command" directly under the Commands namespace yields a key, e.g.
    /// "...Commands.CountCommand" gives "Count".
    /// </summary>
    private static readonly Regex CommandType = new(@"^Obtalix\.Revit\.App\.Commands\.(?<key>\w+)Command$", RegexOptions.CultureInvariant);

    private static readonly string[] Months = ["ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค."];
}

/// <summary>
/// The failures already told this run, by ledger key — one ledger, so the same defect does not
/// show two report prompts.
/// </summary>
public sealed class FaultLedger
{
    /// <summary>True the first time this key is told; the caller tells the person then.</summary>
    public bool FirstFor(string key) => _told.Add(key);

    /// <summary>
    /// Ordinal keys, so "window:" and "code:" keys never collide with one another.
    /// </summary>
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);
}
