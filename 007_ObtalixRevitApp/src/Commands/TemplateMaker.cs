/*
 * Runs each (footing, template, sets) job inside one outer transaction, giving every job its own
 * sub-transaction so a failed job undoes only its own changes. Successful jobs add to the footing
 * and bar counts and contribute notes, while failed ones add their id and a problem message. The
 * outer transaction is kept only when at least one job succeeded. Outcome.Report then turns these
 * tallies into a status line and, if needed, a notice.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Make footings' main bars from a bar-forming template — one transaction for
/// the whole batch, so Ctrl+Z takes them all back. A footing that fails is rolled
/// back on its own and reported; the rest go ahead.
/// </summary>
internal static class TemplateMaker
{
    public sealed record Outcome(int Done, int Bars,
        IReadOnlyList<ElementId> Failed, IReadOnlyList<string> Problems, IReadOnlyList<string> Notes)
    {
        public void Report(BarWorkbench workbench, Action<string, bool> status)
        {
            // The flag passed to status is true when nothing was made or any footing failed.
            status(Done > 0
                ? $"สร้างเหล็กแล้ว {Done} ฐาน · {Bars} เส้น{(Failed.Count > 0 ? $" · ไม่สำเร็จ {Failed.Count}" : "")} · Ctrl+Z ย้อนได้ทั้งชุด"
                : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล", Done == 0 || Failed.Count > 0);

            // The notice key is built from the current UTC ticks, and it shows at most six lines,
            // problems before notes.
            if (Problems.Count > 0 || Notes.Count > 0)
                workbench.ShowNotice($"made:{DateTime.UtcNow.Ticks}",
                    Done > 0 ? $"สร้างแล้ว {Done} ฐาน — มีเรื่องที่ควรดู" : "สร้างไม่สำเร็จ",
                    Problems.Concat(Notes).Take(6).ToList(), Done > 0);
        }
    }

    public static Outcome Make(Document document, string undo, IReadOnlyList<FtTemplate> templates,
        IEnumerable<(ElementId Footing, FtTemplate Template, IReadOnlyList<FtSet> Sets)> jobs,
        Func<ElementId, RevitFootingTemplates.Cap> cap)
    {
        // The ids of all the given templates are passed to every job as roles, not just the id of
        // that job's own template.
        var roles = templates.Select(t => t.Id).ToList();

        int done = 0, bars = 0;
        var failed = new List<ElementId>();
        var notes = new List<string>();
        var problems = new List<string>();

        using (var tx = new Transaction(document, undo))
        {
            tx.Start();

            foreach (var (id, template, sets) in jobs)
            {
                var footing = cap(id);
                // An unreadable footing is counted as failed without opening a sub-transaction.
                if (footing is null) { failed.Add(id); problems.Add($"ID {id.Value}: อ่านรูปฐานไม่ได้"); continue; }

                using var token = new SubTransaction(document);
                token.Start();
                try
                {
                    var made = RevitFootingTemplates.Make(footing, template, sets, roles);
                    token.Commit();

                    done++;
                    bars += made.Bars;
                    notes.AddRange(made.Notes);
                }
                catch (Exception error) when (
                    error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                {
                    // Only these three exception types are caught here; any other exception leaves
                    // Make.
                    token.RollBack();
                    failed.Add(id);
                    problems.Add($"{template.Id} · ID {id.Value}: {error.Message}");
                    Log.Warning(error, "Footing template {Template} failed in {Footing}", template.Id, id.Value);
                }
            }

            // For example, with three jobs of which two fail, the one made footing is kept; with
            // none made, everything is discarded.
            if (done > 0) tx.Commit(); else tx.RollBack();
        }

        Log.Information("Footing templates: {Done} footings, {Bars} bars, {Failed} failed", done, bars, failed.Count);
        // Notes are deduplicated so that a repeated note shows only once, while problems are kept
        // as they are.
        return new Outcome(done, bars, failed, problems, notes.Distinct().ToList());
    }
}
