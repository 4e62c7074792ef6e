using Autodesk.Revit.DB;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;

namespace Obtalix.Revit.App.Commands;

public sealed partial class FootingRebarBarCommand
{
    private sealed partial class TemplateSession
    {
        /// <summary>
        /// Creates the bars of every picked footing from its group's template and sets, in one
        /// transaction, so one Ctrl+Z undoes the lot. Bars an earlier run of any known template made
        /// on the same footing are replaced; bars placed by hand stay. Runs inside a Revit post.
        /// </summary>
        private void Create()
        {
            // Grouped fresh, so Create uses the choices in effect when the request runs.
            var groups = Groups(out _, out var unread);
            var footings = groups.Sum(g => g.FootingIds.Count);
            if (footings == 0)
            {
                _bar.SetStatus("ยังไม่ได้เลือกฐาน — กด เลือกฐาน แล้วคลิกฐานรากในวิว", true);
                return;
            }

            var templateIds = _templates.Select(t => t.Id).ToList();
            int sets = 0, bars = 0, made = 0;
            var notes = new List<string>();
            var failed = new List<string>();
            using (var transaction = new Transaction(_document, "Footing Rebar: สร้างเหล็กตามเทมเพลต"))
            {
                transaction.Start();
                foreach (var group in groups)
                    foreach (var id in group.FootingIds)
                    {
                        if (Cap(FootingTemplateViews.IdOf(id)) is not { } cap) { failed.Add(id); continue; }
                        try
                        {
                            var result = RevitFootingTemplates.Make(cap, group.Template, group.Sets, templateIds);
                            sets += result.Sets; bars += result.Bars; made++;
                            notes.AddRange(result.Notes);
                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                        {
                            Serilog.Log.Warning(ex, "Footing template {Template}: footing {Footing} failed", group.Template.Id, id);
                            failed.Add(id);
                        }
                    }
                transaction.Commit();
            }

            // The bars changed, so every cached read and sketch is stale.
            _caps.Clear();
            _sketches.Clear();
            Regroup();
            _ui.RefreshActiveView();

            var message = $"สร้างเหล็กแล้ว {made} ฐาน · {sets} ชุด · {bars} เส้น"
                + (failed.Count > 0 ? $" · ไม่สำเร็จ {failed.Count}" : "")
                + (unread > 0 ? $" · อ่านไม่ได้ {unread}" : "")
                + " · Ctrl+Z ย้อนได้ทั้งชุด";
            foreach (var note in notes.Distinct()) message += " · " + note;
            _bar.SetStatus(message, failed.Count > 0);
            Serilog.Log.Information("Footing templates: {Made} footing(s), {Sets} set(s), {Bars} bar(s), {Failed} failed",
                made, sets, bars, failed.Count);
        }
    }
}
