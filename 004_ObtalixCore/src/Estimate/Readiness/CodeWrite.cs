/*
 * Plans which assembly codes get written onto types in a readiness report, and formats the status
 * text around that write. WithPicks can first merge user picks into the report. Plan then turns
 * the selected, writable types into CodeWrite entries, each holding one element id, the trimmed
 * old code and the suggested new code. Confident gives a default selection of high-confidence AI
 * keys. Summary previews the plan, and Done reports the outcome.
 */
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate.Readiness;

// รหัสหนึ่งตัวที่จะเขียนลง Type หนึ่ง (รหัสเดิม → รหัสใหม่)
public sealed record CodeWrite(string TypeKey, string ElementId, string TypeName, string OldCode, string NewCode)
{
    // ทับรหัสเดิม — ให้เห็นไว้ก่อน
    public bool Replaces => OldCode.Trim().Length > 0;
}

/// <summary>
/// Skipped holds labels of the types that were not written, and Done shows at most three of them.
/// </summary>
public sealed record CodeWriteResult(int Written, IReadOnlyList<string> Skipped, bool TableLoaded, string? TableProblem);

public sealed record TableLoadResult(string? Project, int Codes, string? Problem);

public static class CodeWrites
{
    // รหัสซ้ำกันได้ในแคตตาล็อก — ใช้ตัวแรก
    public static Dictionary<string, UniFormatCode> ByCode(IReadOnlyList<UniFormatCode> catalog)
        => catalog.GroupBy(c => c.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

    // เขียนได้ก็ต่อเมื่อยังไม่มีรหัส และใบเสนอตั้งชื่อรหัสมาให้เอง
    public static bool Writable(TypeCheck check) => !check.Coded && check.Suggestion != null;

    // Type ที่ AI มั่นใจสูง — ถ้าไม่ replacing จะเอาเฉพาะ Type ที่ยังไม่มี Assembly Code
    public static IReadOnlySet<string> Confident(ReadinessReport report,
        IReadOnlyDictionary<string, AiCode> ai, bool replacing = false)
        => report.Categories.SelectMany(c => c.Types).Where(t => Writable(t) && AiClassify.IsAi(t, ai)
                && ai[AiClassify.KeyOf(t.Type)].Confidence == "high" && (replacing || t.Type.AssemblyCode.Trim().Length == 0))
            .Select(t => AiClassify.KeyOf(t.Type)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Only uncoded types get a new Suggestion, and only when their key has a pick whose code
    /// exists in the catalog. Picks naming an unknown code are dropped without notice, and an empty
    /// pick map returns the same report unchanged.
    /// </summary>
    public static ReadinessReport WithPicks(ReadinessReport report,
        IReadOnlyDictionary<string, string> picks, IReadOnlyList<UniFormatCode> catalog)
    {
        if (picks.Count == 0) return report;
        var codes = ByCode(catalog);
        return report with
        {
            Categories = report.Categories.Select(c => c with
            {
                Types = [.. c.Types.Select(t => !t.Coded && picks.TryGetValue(AiClassify.KeyOf(t.Type), out var code) && codes.TryGetValue(code, out var pick)
                    ? t with { Suggestion = pick } : t)],
            }).ToList(),
        };
    }

    /// <summary>
    /// A type needs at least one element id because the write targets its first one. Suggestion is
    /// non-null here because Writable already required it.
    /// </summary>
    public static IReadOnlyList<CodeWrite> Plan(ReadinessReport report, IReadOnlySet<string> selected)
        => [.. report.Categories.SelectMany(c => c.Types).Where(t => Writable(t) && t.ElementIds.Count > 0
            && selected.Contains(AiClassify.KeyOf(t.Type)))
            .Select(t => new CodeWrite(AiClassify.KeyOf(t.Type), t.ElementIds[0], t.Type.TypeName,
                t.Type.AssemblyCode.Trim(), t.Suggestion!.Code))];

    // ตารางที่โหลดอยู่ไม่ใช่ชุดไทย — ต้องโหลดตารางไทยก่อนเขียน
    public static bool LoadsTable(ReadinessReport report) => report.TableSet != CodeSet.Thai;

    /// <summary>
    /// Example: Written 2 with Skipped [a, b, c, d] shows the written count, then the skip count 4
    /// followed by "a, b, c …". The undo hint is appended only when something was written.
    /// </summary>
    public static string Done(CodeWriteResult r)
    {
        var head = r.Written > 0 ? $"ใส่ Assembly Code แล้ว {r.Written:N0} Type" : "ไม่ได้ใส่รหัส";
        if (r.TableLoaded) head += " · โหลดตาราง Thai UniFormat แล้ว";
        if (r.TableProblem != null) head += " · โหลดตารางไทยไม่ได้: " + r.TableProblem;
        if (r.Skipped.Count > 0) head += $" · ข้าม {r.Skipped.Count:N0}: {string.Join(", ", r.Skipped.Take(3))}{(r.Skipped.Count > 3 ? " …" : string.Empty)}";
        return head + (r.Written > 0 ? " — Ctrl+Z ใน Revit คืนทั้งชุด" : string.Empty);
    }

    public static string ProjectLoaded(TableLoadResult r)
        => r.Problem == null
            ? $"นำเข้า Assembly Code {r.Codes:N0} รหัส เข้า {r.Project} แล้ว — เลือกใช้ได้ที่ Type Properties › Assembly Code · Ctrl+Z ใน Revit ย้อนได้"
            : "นำเข้า Project ไม่ได้" + (r.Project == null ? string.Empty : $" ({r.Project})") + ": " + r.Problem;

    /// <summary>
    /// An empty plan yields a prompt to tick types. Otherwise the text gives the type count, the
    /// replacement count only if nonzero, and a table-load note when loadsTable is set.
    /// </summary>
    public static string Summary(IReadOnlyList<CodeWrite> plan, bool loadsTable)
    {
        if (plan.Count == 0) return "ติ๊ก Type ที่จะใส่รหัสลงโมเดล";
        var replaces = plan.Count(p => p.Replaces);
        return $"เลือก {plan.Count:N0} Type" + (replaces > 0 ? $" · ทับรหัสเดิม {replaces:N0}" : string.Empty)
            + (loadsTable ? " · ตารางที่โหลดไม่ใช่ไทย — จะโหลด Thai UniFormat ให้ก่อน" : string.Empty);
    }
}
