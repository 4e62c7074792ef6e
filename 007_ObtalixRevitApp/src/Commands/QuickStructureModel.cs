using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.Sections;
using Obtalix.Revit.Adapter;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Quick Structure's model work, out of the command: read what is already there, apply
/// the plan, verify it.
/// </summary>
internal static class QuickStructureModel
{
    /// <summary>
    /// Read the existing members, with only the chosen sections ticked.
    /// </summary>
    internal static QsInput Read(Document document, QsSettings chosen)
    {
        var input = RevitQuickStructureReader.Read(document);
        var projected = SectionProfileSets.Project(document);
        var keep = new[] { chosen?.Footing, chosen?.Column, chosen?.Beam }
            .OfType<QsType>().Select(t => (t.Family, t.Name)).ToList();
        IReadOnlyList<QsType> Ticked(IReadOnlyList<QsType> types)
            => SectionProfile.Filter(types, t => (t.Family, t.Name, true), projected, keep);
        return input with { Footings = Ticked(input.Footings), Columns = Ticked(input.Columns), Beams = Ticked(input.Beams) };
    }

    /// <summary>
    /// Apply the plan and verify it, rolling back the whole set on a failure.
    /// </summary>
    /// <remarks>
    /// Returns the summary sentence and the lines to show; for a failure, the specific
    /// reasons. The document gets one transaction group and one change set, so one Ctrl+Z
    /// backs the whole batch out.
    /// </remarks>
    internal static (bool Ok, string Text, List<(bool Ok, string Text)>? Lines) Make(
        UIApplication app, Document document, QsPlan plan, QsInput input)
    {
        using var group = new TransactionGroup(document, "Quick Structure");
        group.Start();
        // Gather Revit's warnings by their text and delete them; each is logged once below.
        var warnings = new Dictionary<string, int>();
        void Grab(object? sender, FailuresProcessingEventArgs e)
        {
            var failures = e.GetFailuresAccessor();
            // The handler sees every transaction's failures while attached; only those named
            // "Quick Structure" are touched, so unrelated warnings stay with Revit.
            if (failures.GetTransactionName() != "Quick Structure") return;
            // ToList copies the messages first, since DeleteWarning changes the accessor's set
            // during the loop.
            foreach (var failure in failures.GetFailureMessages().Where(f => f.GetSeverity() == FailureSeverity.Warning).ToList())
            {
                var text = failure.GetDescriptionText();
                // GetValueOrDefault gives 0 for a new text, so the first sighting counts 1 and
                // repeats of the same text add up.
                warnings[text] = warnings.GetValueOrDefault(text) + 1;
                failures.DeleteWarning(failure);
            }
        }
        ChangeSetResult result;
        // Unsubscribing in finally keeps the handler from outliving this call even when applying
        // throws.
        try { app.Application.FailuresProcessing += Grab; result = CommandBase.ApplyChangeSetWithProgress(app, document, QsChangeSet.Build(plan), _ => true); }
        finally { app.Application.FailuresProcessing -= Grab; }
        foreach (var (text, count) in warnings)
        {
            Log.Information("Quick Structure: Revit warned {Count}× — {Text}", count, text);
        }
        // Starts from the writer's last check so a failed apply still has problem lines to report;
        // it is replaced only after a successful apply.
        var check = RevitModelWriter.LastQuickStructureCheck;
        if (result.Success)
        {
            // The check runs after the change set commits, inside the still-open group, so a
            // failure can still be undone by rolling back the group.
            check = RevitModelWriter.CheckQuickStructure(document, plan, out var seen);
            Log.Information("Quick Structure check after commit: {Seen} · {Physical} physical, {Analytical} analytical problem(s), {Nodes} node(s) checked",
                seen, check.Physical.Count, check.Analytical.Count, check.NodesChecked);
            // What was already there must be exactly what was read: a member that moved
            // or vanished refuses the batch, and the log names them.
            var disturbed = QsCheck.Disturbed(input.Existing, RevitQuickStructureReader.Read(document).Existing);
            if (disturbed.Count > 0)
            {
                // At most six disturbed members are listed, followed by one line giving the full
                // count.
                check = check with
                {
                    Physical = [.. check.Physical, .. disturbed.Take(6),
                        $"ชิ้นเดิมขยับ/หาย {disturbed.Count} ชิ้น — ไม่สร้าง เพื่อไม่ให้งานเดิมเปลี่ยน"]
                };
                Log.Warning("Quick Structure: the structure already there changed — {Disturbed}", string.Join(" | ", disturbed));
            }
            // A failed check turns the success into a failure, pinned to the first operation, so
            // the group below rolls back.
            if (!check.Ok)
                result = new ChangeSetResult(0,
                    [new ChangeFailure(QsChangeSet.Build(plan).Operations[0], $"ตรวจหลังสร้างไม่ผ่าน {check.Physical.Count + check.Analytical.Count} ข้อ")]);
        }
        // Assimilate merges the group's transactions into one undo step; RollBack discards them
        // all.
        if (result.Success) group.Assimilate(); else group.RollBack();
        if (!result.Success)
        {
            var reasons = new List<(bool Ok, string Text)> { (false, "ไม่ได้สร้าง — ย้อนทั้งชุดแล้ว โมเดลเหมือนเดิม") };
            // When a check exists, its problems (at most eight) are shown in place of the change
            // set's own failure reasons.
            if (check is not null)
                reasons.AddRange((check.Physical.Concat(check.Analytical)).Take(8).Select(p => (false, p)));
            else reasons.AddRange(result.Failures.Select(f => (false, f.Reason)));
            Log.Warning("Quick Structure: rolled back · {Reasons}", string.Join(" | ", reasons.Select(l => l.Text)));
            return (false,
                "สร้างไม่สำเร็จ — ย้อนทั้งชุดแล้ว ไม่มีอะไรเปลี่ยนในโมเดล", reasons);
        }
        var skipped = plan.Members.Count(m => m.Skipped);
        // Counts only members in ToMake; skipped existing members are reported separately.
        int Css(QsKind kind) => plan.ToMake.Count(m => m.Kind == kind);
        var lines = new List<(bool, string)>
        {
            (true, $"สร้างแล้ว ฐานราก {Css(QsKind.Footing)} · เสา {Css(QsKind.Column)} · คาน {Css(QsKind.Beam)} — Ctrl+Z ครั้งเดียวย้อนได้ทั้งชุด"),
            (true, "ตรวจกายภาพผ่าน: ผิวบนฐานราก ปลายเสา และผิวบนคาน ตรงตามแผนทุกชิ้น (±2 มม.)"),
            (true, $"ตรวจโมเดลวิเคราะห์ใน Revit ผ่าน: Node {check?.NodesChecked ?? 0} จุด ไม่ซ้อน ไม่มีปลายลอย เสา-คานใช้ Node เดียวกัน"),
            (true, "ระยะเยื้องแกนคาน → Node: Revit 2026 ไม่มีค่า offset ใน analytical member จึงเก็บไว้ในข้อมูลชิ้นงาน (ตรวจแล้วตรง) · การส่งออกไปโปรแกรมวิเคราะห์ยังไม่ได้ตรวจ"),
        };
        // Shown as a not-ok line because skipped members are left out of the analytical model.
        if (skipped > 0) lines.Add((false, $"ชิ้นที่มีอยู่แล้ว {skipped} ชิ้นไม่ได้ผูกเข้าโมเดลวิเคราะห์ — ยังไม่พร้อมส่งวิเคราะห์ทั้งระบบ"));
        var message = $"สร้างแล้ว {plan.ToMake.Count()} ชิ้น{(skipped > 0 ? $" · ข้ามของเดิม {skipped}" : "")} · ตรวจผ่าน";
        Log.Information("Quick Structure: made {Footings}/{Columns}/{Beams}, skipped {Skipped}, nodes checked {Nodes}, Revit's own analytical {Auto}",
            Css(QsKind.Footing), Css(QsKind.Column), Css(QsKind.Beam), skipped, check?.NodesChecked, RevitModelWriter.LastAutoAnalytical);
        return (true, message, lines);
    }
}
