/*
 * Builds a cleanup plan from a model snapshot without calling Revit. Views, templates and filters
 * get a first-found keep reason, and those keeps spread through references until nothing changes.
 * Every item is then sorted into Delete or Keep, and purge candidates are added last. The local
 * keep function, the queue and the reasons map are shared by PropagateKeep and Add, so the steps
 * run in a fixed order: direct reasons, propagate, user picks, propagate again, then build the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Cleanup;

/// <summary>ตัดสินใจ<b>ว่าจะเก็บอะไร</b> — ไม่ยุ่ง API เลย จึงพิสูจน์ด้วยการเดาได้</summary>
/// <remarks>
/// หลักการเดียว: <b>ไม่รู้ → เก็บ</b> ความผิดพลาดทางเดียวที่ยอมรับได้คือเก็บของที่ลบได้ ไม่ใช่ลบของที่อาจไม่ใช่
/// </remarks>
public static class CleanupPlanner
{
    /// <summary>สร้างแผน — ตัวเลือกที่ผู้ใช้ยกไว้มาเต็ม และแพ็กเกจที่ Revit ห้ามลบเสียงไม่ดัง ถูกเก็บที่นี่เช่นกัน</summary>
    public static CleanupPlan Plan(CleanupModel model, IReadOnlySet<string> kept)
    {
        // With zero sheets nothing can be judged unused, so Delete and Keep stay empty and only
        // the checks are passed on.
        if (model.Sheets == 0)
            return new CleanupPlan(0, [], [], model.Checks);

        // ToDictionary throws if two entries of one kind share an Id. Keys compare ordinally, so
        // Ids that differ only in case count as distinct.
        var views = model.Views.ToDictionary(view => view.Id, StringComparer.Ordinal);
        var templates = model.Templates.ToDictionary(template => template.Id, StringComparer.Ordinal);
        var filters = model.Filters.ToDictionary(filter => filter.Id, StringComparer.Ordinal);
        // Grouping first lets one Id appear in several kinds without throwing. The first name
        // wins, with views before templates before filters.
        var names = model.Views.Select(v => (v.Id, v.Name))
            .Concat(model.Templates.Select(t => (t.Id, t.Name)))
            .Concat(model.Filters.Select(f => (f.Id, f.Name)))
            .GroupBy(pair => pair.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);

        // สาเหตุที่เก็บ — สิ่งใดเก็บ "เพราะอย่างอื่น" ได้ เก็บไปด้วย (แบบแพ)
        var reasons = new Dictionary<string, string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        void keep(string id, string reason)
        {
            // Ids not in the model are ignored and only the first reason is stored, so each kept
            // Id is queued once and propagation ends.
            if ((views.ContainsKey(id) || templates.ContainsKey(id) || filters.ContainsKey(id))
                && reasons.TryAdd(id, reason))
                queue.Enqueue(id);
        }

        foreach (var view in model.Views)
        {
            // The continue statements make these reasons exclusive, in this order: on a sheet, an
            // explicit reason, open in a tab, then owner or cascade into model elements.
            if (view.OnSheet) { keep(view.Id, "อยู่บนชีต"); continue; }
            if (view.KeepReason is { } reason) { keep(view.Id, reason); continue; }
            if (view.IsOpen) { keep(view.Id, "เปิดอยู่ในแท็บ Revit"); continue; }
            if (view.OwnedBy is { } owner) keep(view.Id, $"คนอื่นถืออยู่ ({owner})");
            else if (view.CascadeHitsModel) keep(view.Id, "ลบแล้วชิ้นงานโมเดลหายตาม");
        }
        foreach (var template in model.Templates)
        {
            if (template.IsDefault) keep(template.Id, "ค่าเริ่มต้นของชนิดวิว");
            else if (template.OwnedBy is { } owner) keep(template.Id, $"คนอื่นถืออยู่ ({owner})");
        }
        foreach (var filter in model.Filters.Where(filter => filter.OwnedBy is not null))
            keep(filter.Id, $"คนอื่นถืออยู่ ({filter.OwnedBy})");

        // This runs before the user picks are added, so anything already kept for a structural
        // reason keeps that reason. A user pick on it then goes to Keep rather than becoming an
        // unchecked delete.
        PropagateKeep();

        // สิ่งที่ผู้ใช้เลือกเอง — ใส่ให้เห็นเสมอ แม้ไม่มีใครอ้างถึง
        foreach (var id in kept)
            keep(id, UserKeep);
        // This second pass spreads from the user picks. Items they pull in get a "used by"-style
        // reason, not the user reason, so they show as kept.
        PropagateKeep();

        // วิวลูกใน<b>ทุก</b>วิว ไม่ใช่แค่ที่จะเก็บ — วิวลูกลบแยกไม่ได้ (เลือกแล้วลบเงียบ)
        var dependents = model.Views
            .Where(view => view.PrimaryId is not null)
            .GroupBy(view => view.PrimaryId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var delete = new List<CleanupItem>();
        var keptItems = new List<KeptItem>();

        foreach (var view in model.Views.OrderBy(v => v.Group).ThenBy(v => v.Name, StringComparer.CurrentCulture))
        {
            var reason = view.Group == CleanupGroup.ScheduleLegend
                ? "ไม่วางบนชีต"
                : view.HasMarker ? "ไม่อยู่บนชีต · ไม่มี marker ในวิวที่เก็บ" : "ไม่อยู่บนชีต";
            Add(view.Id, view.Name, view.TypeName, view.Group, reason,
                Follow(view, dependents.GetValueOrDefault(view.Id)));
        }

        foreach (var template in model.Templates.OrderBy(t => t.Name, StringComparer.CurrentCulture))
            Add(template.Id, template.Name, "View Template", CleanupGroup.Template,
                "ไม่มีวิวที่เก็บใช้ · ไม่ใช่ค่าเริ่มต้น", "—");

        foreach (var filter in model.Filters.OrderBy(f => f.Name, StringComparer.CurrentCulture))
            Add(filter.Id, filter.Name, "Filter", CleanupGroup.Filter,
                "ไม่มีวิว/Template ที่เก็บใช้", "—");

        // Purge คำนวณ<b>หลัง</b>ล้าง — สิ่งที่วิวเดียวเคยใช้ ต้องตามหลุดไปด้วย
        foreach (var purge in model.Purge.OrderBy(p => p.TypeName, StringComparer.CurrentCulture)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture))
        {
            // A purge entry whose Id is also a view, template or filter was already placed by Add.
            // Purge items bypass the reasons map, and only a direct user pick unchecks them.
            if (names.ContainsKey(purge.Id)) continue;
            delete.Add(new CleanupItem(purge.Id, purge.Name, purge.TypeName, CleanupGroup.Purge,
                "ไม่ใช้แล้วหลังลบวิว", "—", Checked: !kept.Contains(purge.Id)));
        }

        return new CleanupPlan(model.Sheets, delete, keptItems, model.Checks);

        void PropagateKeep()
        {
            while (true)
            {
                // Breadth-first walk: a kept view keeps its primary view, the views it references,
                // its template and its filters, and a kept template keeps its filters. names[id]
                // always resolves because keep queues only Ids that are in names.
                while (queue.TryDequeue(out var id))
                {
                    var name = names[id];
                    if (views.TryGetValue(id, out var view))
                    {
                        if (view.PrimaryId is { } parent) keep(parent, $"มีวิวลูก {name} ที่ต้องเก็บ");
                        foreach (var referenced in view.ReferencedViewIds) keep(referenced, $"marker อยู่ใน {name}");
                        if (view.TemplateId is { } templateId) keep(templateId, $"ใช้โดย {name}");
                        foreach (var filterId in view.FilterIds) keep(filterId, $"ใช้โดย {name}");
                    }
                    else if (templates.TryGetValue(id, out var template))
                    {
                        foreach (var filterId in template.FilterIds) keep(filterId, $"ใช้โดย {name}");
                    }
                }

                // ลบวิวหนึ่งใบแล้ว ชิ้นงานในวิวอื่นอ้างถึงก็<b>หายไปด้วย</b> (Revit ลบย้าม) —
                // วิวที่ยังอ้าง marker นั้นอยู่ต้องเก็บ ไม่งั้นเปิดขึ้นมา marker วิ่งหา
                var before = reasons.Count;
                foreach (var view in model.Views.Where(view => !reasons.ContainsKey(view.Id)))
                {
                    // An unkept view whose cascade list holds any kept Id is kept too, naming the
                    // first such Id. New keeps refill the queue, so the outer loop repeats until a
                    // scan adds nothing.
                    if (view.CascadeIds.FirstOrDefault(reasons.ContainsKey) is { } lost)
                        keep(view.Id, $"ลบแล้ว {names[lost]} ที่ต้องเก็บจะหายตาม");
                }
                if (reasons.Count == before && queue.Count == 0) break;
            }
        }

        void Add(string id, string name, string typeName, CleanupGroup group, string reason, string follow)
        {
            // The outcome has three cases: not kept means checked for deletion; kept by the user
            // means listed for deletion but unchecked; kept for any other reason means moved to
            // Keep with that reason.
            if (!reasons.TryGetValue(id, out var why))
            {
                delete.Add(new CleanupItem(id, name, typeName, group, reason, follow, Checked: true));
                return;
            }
            // เก็บด้วยตัวเลือก ≠ เก็บเอง — รายงานและหน้าต่างต้องแยก สองอย่างนี้ไม่ใช่เรื่องเดียวกัน
            if (why == UserKeep)
                delete.Add(new CleanupItem(id, name, typeName, group, reason, follow, Checked: false));
            else
                keptItems.Add(new KeptItem(id, name, typeName, group, why));
        }
    }

    /// <summary>
    /// Add finds user picks by comparing strings with this value, so no other reason text may equal
    /// it.
    /// </summary>
    private const string UserKeep = "ผู้ใช้เลือกเก็บ";

    private static string Follow(CleanupView view, int dependents)
    {
        var parts = new List<string>();
        if (dependents > 0) parts.Add($"วิวลูก {dependents}");
        // Subtracts dependents from CascadeCount. CascadeCount 5 with 2 dependents gives "วิวลูก 2
        // · ของในวิว 3", and with neither count positive the result is "—".
        var contents = view.CascadeCount - dependents;
        if (contents > 0) parts.Add($"ของในวิว {contents}");
        return parts.Count > 0 ? string.Join(" · ", parts) : "—";
    }
}
