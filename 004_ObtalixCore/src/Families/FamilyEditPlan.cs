/*
 * Checks the pending type edits from the family grid and turns them into one change set of value
 * writes and type renames. Every error is collected rather than stopping at the first. Renames
 * must leave type names unique within each family. Headline words an apply result from the counts
 * kept on the plan.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Families;

public sealed record FamilyEditPlan(IChangeSet? ChangeSet, IReadOnlyList<string> Errors, int Values, int Renames);

public static class FamilyEditPlanner
{
    /// Turns the grid's pending edits into one named change set. There is no change set when a problem
    /// was found or when nothing changed.
    public static FamilyEditPlan Plan(IEnumerable<FamilyTypeRow> rows, IEnumerable<FamilyEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(edits);
        // Throws if two rows share a TypeGlobalId.
        var byId = rows.ToDictionary(row => row.TypeGlobalId);
        var errors = new List<string>();
        var values = new List<SetTypeTextOperation>();
        var renames = new List<RenameTypeOperation>();

        foreach (var edit in edits)
        {
            if (!byId.TryGetValue(edit.TypeGlobalId, out var row)) { errors.Add("มี type ที่หายไปจากไฟล์ระหว่างแก้ — ปิดแล้วเปิดตารางใหม่"); continue; }
            // A trimmed name equal to the current one adds no rename.
            if (edit.Key == "type-name")
            {
                var name = edit.Value.Trim();
                if (name.Length == 0) errors.Add("ชื่อ type ของ " + row.Label + " ว่างไม่ได้");
                else if (name != row.TypeName) renames.Add(new RenameTypeOperation(row.TypeGlobalId, row.Label, name));
                continue;
            }
            // When the key is missing, current is null, so the message falls back to the key.
            if (!row.Values.TryGetValue(edit.Key, out var current) || !current.Editable)
            {
                errors.Add((current?.Name ?? edit.Key) + " ของ " + row.Label + " แก้จากตารางนี้ไม่ได้");
                continue;
            }
            // The comparison is exact and untrimmed.
            if (edit.Value != current.Text)
                values.Add(new SetTypeTextOperation(row.TypeGlobalId, row.Label, edit.Key, current.Name, edit.Value));
        }

        // A family's type names are unique, so two types in one family may not end up with the same name.
        var renamed = renames.ToDictionary(r => r.TypeGlobalId, r => r.NewName);
        // Checks every row, not just edited ones, so a rename that clashes with an untouched type
        // is caught. Renaming to "type 1" next to "Type 1" is an error.
        foreach (var group in byId.Values.GroupBy(row => (row.Category, row.Family)))
        {
            var clashes = group.Select(row => renamed.TryGetValue(row.TypeGlobalId, out var name) ? name : row.TypeName)
                .GroupBy(name => name, StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1);
            foreach (var clash in clashes)
                errors.Add($"ชื่อ type {string.Join(" / ", clash.Distinct())} ซ้ำกันในแฟมิลี่ {group.Key.Family} — ใช้ชื่ออื่น");
        }
        if (errors.Count > 0 || values.Count + renames.Count == 0)
            return new FamilyEditPlan(null, errors, values.Count, renames.Count);

        // Value writes come before renames.
        var operations = values.Cast<ChangeOperation>().Concat(renames).ToList();
        return new FamilyEditPlan(new ChangeSet("แก้ Family List", operations), errors,
            values.Count, renames.Count);
    }
}

public static class FamilyEditReport
{
    /// Short Thai headline for a change set apply, using the edit counts.
    public static string Headline(FamilyEditPlan plan, ChangeSetResult result)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only non-zero counts add a part, and parts are joined with " · ".
        var parts = new List<string>();
        if (plan.Values > 0) parts.Add($"แก้ค่า {plan.Values} ช่อง");
        if (plan.Renames > 0) parts.Add($"เปลี่ยนชื่อ type {plan.Renames} ตัว");
        return ChangeSetReport.Headline(string.Join(" · ", parts), result);
    }
}
