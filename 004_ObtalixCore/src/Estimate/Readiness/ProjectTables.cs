/*
 * Builds the summary shown before replacing a project's code table. It reports the current file
 * name and row count, how many Types carry codes, and which of those codes are absent from the
 * given obtalix set, together with a warning flag.
 */
using System.IO;

namespace Obtalix.Core.Estimate.Readiness;

/// <summary>What is already on the shelf, and whether the new table agrees with it.</summary>
public sealed record ProjectTableAsk(bool HasTable, string Current, string Types, bool Warn);

public static class ProjectTables
{
    public static ProjectTableAsk Ask(ProjectTable table, IReadOnlySet<string> obtalix)
    {
        var current = table.Path is null ? "(ไม่มีไฟล์)" : Path.GetFileName(table.Path);
        var head = $"ตารางเดิม: {current} · {table.Rows.Count:N0} รหัส";
        // Codes are trimmed and blanks dropped, so a Type with only spaces counts as having no
        // code.
        var used = table.TypeCodes.Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        var unknown = used.Where(c => !obtalix.Contains(c)).ToList();
        string types;
        if (used.Count == 0) types = "ยังไม่มี Type ไหนใส่ Assembly Code";
        else if (unknown.Count == 0)
            types = $"Type ที่ใส่รหัสไว้ {used.Count:N0} Type · ทุกรหัสมีในคลัง OBTALIX";
        else
        {
            // unknown counts Types while sample holds distinct codes, sorted ordinally. For
            // example, 7 Types using 6 distinct unknown codes read "7 Type", followed by five
            // codes and "…".
            var sample = unknown.Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();
            types = $"Type ที่ใส่รหัสไว้ {used.Count:N0} Type · {unknown.Count:N0} Type ใช้รหัสที่ไม่มีในคลัง OBTALIX ("
                + string.Join(", ", sample.Take(5)) + (sample.Count > 5 ? " …" : string.Empty)
                + ") — ถ้าแทนที่ รหัสยังอยู่ใน Type แต่จะไม่มีคำอธิบาย";
        }
        // HasTable depends on the row count, not on Path. Warn is set whenever any used code is
        // missing from the set.
        return new ProjectTableAsk(table.Rows.Count > 0, head, types, unknown.Count > 0);
    }
}
