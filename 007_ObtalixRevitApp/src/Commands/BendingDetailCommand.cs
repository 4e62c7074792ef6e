using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using Autodesk.Revit.DB;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Rebar Detail — "รายละเอียดตัดเหล็ก". Pick footings, columns, beams, floors or stairs,
/// see the rebar types they hold, and make one drafting view per ticked type with each
/// bar's cut, hooks and bends.
/// </summary>
public sealed partial class BendingDetailCommand : CommandBase
{
    private static Session? _open;

    protected override string CommandName => "Bending Detail";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        // Picking works from a plan, a 3D view or a section.
        if (ui!.ActiveView is not (ViewPlan or View3D or ViewSection))
        {
            Tell("เปิดแปลน วิว 3D หรือรูปตัดที่เห็นฐานราก/คานก่อน แล้วสั่งใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        // Open again: bring the open bar forward; a bar on another document is closed.
        if (_open is { IsOpen: true })
        {
            // A bar still tied to this same document is reused rather than opening a second one
            // with its own picker and preview.
            if (_open.IsOn(document))
            {
                _open.Activate();
                return Result.Succeeded;
            }
            // A bar left on another document is closed before the new session replaces it in
            // _open.
            _open.Close();
        }

        var session = new Session(this, ui, commandData.Application.MainWindowHandle);
        _open = session;

        session.Start();
        return Result.Succeeded;
    }

    internal static string Key(Document document, IEnumerable<Element> bars) =>
        RevitBendingDraft.Key(document, bars);

    private sealed partial class Session
    {
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly BendingDetailBar _bar;
        private readonly BarPicker _picker;
        private readonly StructurePreview _preview;
        private readonly nint _revit;

        private List<Row>? _rows;
        private readonly RevitFootingRebarReader.FootingsOnly _footings = new();
        private readonly RevitBeamRebar.BeamsOnly _beams = new();
        private readonly RevitColumnRebar.ColumnsOnly _columns = new();
        private readonly RevitSlabRebar.FloorsOnly _floors = new();
        private string _picked = "";
        private readonly DetailRows.Reads _reads = new();
        private readonly ElementSkin _skin = new();

        public Session(BendingDetailCommand command, UIDocument ui, nint revit)
        {
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _bar = new BendingDetailBar(revit);
            _preview = StructurePreview.Start(_document);

            // A click on any of these categories is climbed by Top() to the host it means.
            _picker = new BarPicker(
                command.CommandName, ui, revit, _bar.Workbench, Top,
                "Bending Detail — คลิกฐานราก/เสา/คาน/พื้น/บันไดทีละตัว (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกตัวในกรอบ · Finish / Esc = จบ",
                [
                    BuiltInCategory.OST_StructuralFoundation,
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Stairs,
                    BuiltInCategory.OST_StairsRuns,
                    BuiltInCategory.OST_StairsLandings,
                ]);

            _picker.Changed += Replan;
            _picker.Dragged += added => _bar.SetStatus($"ลากคลุมได้ {added} ชิ้น", false);
            _bar.SettingsChanged += () => { Replan(); _picker.RefreshSoon(); };

            _bar.Workbench.Create += () => _picker.Request(Create);
            _bar.Workbench.ZoomSample += () => _picker.Request(
                () => _picker.ZoomTo(_picker.Picks.FirstOrDefault()),
                resume: true);
            _bar.OpenView += partition => _picker.Request(() => Open(partition));

            // When the bar closes, stop the preview and repaint the view without it.
            _bar.Workbench.Closed += () => RevitTask.Current.Run(command.CommandName, _ =>
            {
                _preview.Stop();

                // The document may already be closed when the bar closes, so the view is repainted
                // only while it is still valid.
                if (_document.IsValidObject) _ui.RefreshActiveView();
            });
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document) =>
            _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _picker.Start();
        }

        /// <summary>Which host a click means, climbed to the top.</summary>
        private Element? Top(Element e)
        {
            // Beams and floors are their own host, so a click on them needs no climbing.
            if (_beams.AllowElement(e) || _floors.AllowElement(e)) return e;

            // A column nested in another column climbs to the outer one.
            if (_columns.AllowElement(e))
                return e is FamilyInstance { SuperComponent: FamilyInstance column } && _columns.AllowElement(column)
                    ? column
                    : e;

            // Stair runs and landings resolve to the flight they belong to, so one stair is one
            // pick however it is clicked.
            if (RevitStairRebar.StairsOf(e) is { } flight) return flight;

            if (e is FamilyInstance { SuperComponent: FamilyInstance host } && _footings.AllowElement(host)) return host;

            // A footing counts only when it stands alone; a nested footing part was handled by the
            // line above through its host, and anything else the picker should ignore returns
            // null.
            return e is FamilyInstance { SuperComponent: null } && _footings.AllowElement(e) ? e : null;
        }

        // ── live preview ────────────────────────────────────────────────────────────────────

        private void Replan()
        {
            // The pick list is reduced to a comma-joined key of element ids so that rows are
            // rebuilt only when the set or order of picks changes, not on every hover or settings
            // repaint.
            var picked = string.Join(",", _picker.Picks.Select(i => i.Value));
            if (_rows is null || picked != _picked)
            {
                // Rows are recomputed only on a pick change; status, colours and preview below are
                // redone on every call.
                _rows = Rows();
                var picks = picked;
                _picked = picks;
                _bar.SetItems(_rows.Select(r =>
                {
                    // Each row shows whether its existing view still matches the current bars, by
                    // comparing the stored key with one built now.
                    var view = RevitBendingDraft.ViewOf(_document, r.Partition);
                    return new BendItem(
                        r.Partition, r.Work, r.Title, r.Bars.Count,
                        RevitBendingDraft.UpToDate(view, Key(_document, r.Bars)),
                        view?.Name);
                }).ToList(), _picker.Picks.Count);
            }

            // Everything the user sees is painted as one flat batch.
            var rows = _rows;
            var paint = new List<(XYZ, XYZ, XYZ, ColorWithTransparency)>();

            // Faces of the picked elements in their type's colour; unticked types are lightened.
            var chosen = _bar.Chosen.Select(i => i.Partition).ToHashSet();
            foreach (var row in rows)
                foreach (var element in row.Elements)
                    paint.AddRange(_skin.Of(element, _bar.ColourOf(row.Partition), chosen.Contains(row.Partition) ? 0 : .65));

            // Face of the hovered element, when it is not picked already.
            if (_picker.Hover is { } hover && !_picker.Picks.Contains(hover) &&
                _document.GetElement(hover) is { } hovered)
                paint.AddRange(_skin.Of(hovered, System.Windows.Media.Color.FromRgb(0xF0, 0x9A, 0x5E), 0));

            _preview.ShowFlat(paint);

            var withBars = rows.Count(r => r.Bars.Count > 0);
            _bar.SetStatus(
                rows.Count == 0
                    ? _picker.Picking
                        ? "คลิกฐานราก/คานทีละตัว · ลากกรอบ = ทุกตัวในกรอบ · คลิกซ้ำ = เอาออก"
                        : "กด เลือกฐานราก/คาน แล้วคลิกในวิว"
                    : $"{rows.Count} Type · มีเหล็ก {withBars} Type",
                rows.Count > 0 && withBars == 0);

            // Picks without any bars: tell the user where the bars come from.
            if (rows.Count > 0 && withBars == 0) _bar.Workbench.ShowNotice(
                "nobars",
                "ยังทำ Bending Detail ไม่ได้ — ที่เลือกยังไม่มีเหล็ก",
                new[] {
                    "รูปเหล็กวาดจากเหล็กที่สร้างด้วย เหล็กเสริม › ฐานราก/คาน",
                    "สร้างเหล็กก่อน แล้วกลับมาเลือกใหม่" },
                true);
            else _bar.Workbench.HideNotice();
        }

        // ── write ───────────────────────────────────────────────────────────────────────────

        private void Create()
        {
            // Recompute at the moment of writing rather than trusting the last repaint.
            _rows = null;
            // Clearing the pick key together with the rows forces Replan to rebuild the list, and
            // clearing the read and face caches makes the rebuild read the model afresh rather
            // than reuse bars seen before.
            _picked = "";
            _reads.Clear();
            _skin.Clear();
            // The rows drawn are these fresh ones; Replan runs right after only to bring the bar's
            // list and preview in line with them.
            var rows0 = Rows();
            Replan();

            var chosen = _bar.Chosen.Select(i => i.Partition).ToHashSet();
            // A type is drawn only when it is ticked and holds at least one bar, since a view with
            // no bars has nothing to show.
            var rows = rows0.Where(r => chosen.Contains(r.Partition) && r.Bars.Count > 0).ToList();

            if (rows.Count == 0)
            {
                _bar.SetStatus(
                    rows0.Count == 0
                        ? "ยังไม่ได้เลือก — กด เลือกฐานราก/คาน แล้วคลิกในวิว"
                        : "ไม่มี Type ที่ติ๊กและมีเหล็ก — สร้างเหล็กด้วย เหล็กเสริม ก่อน",
                    true);
                return;
            }

            var made = new List<string>();
            var failed = new List<string>();
            var made2 = new List<string>();   // Types whose view was made, to untick afterwards
            var cancelled = false;

            using (var runningLabel = new SheetRun("สร้าง Bending Detail", _revit, rows.Count))
            {
            try
            {
                // One undo steps back through the whole batch.
            using (var batch = new TransactionGroup(_document, "Bending Detail: รายละเอียดตัดเหล็ก"))
            {
                batch.Start();

                foreach (var row in rows)
                {
                    // The progress label advances before the work so a cancel raised from it lands
                    // before this type's view is begun.
                    runningLabel.Next(row.Partition);

                    // Each view is a group of its own, so one failed view leaves the
                    // others intact.
                    using var each = new TransactionGroup(_document, "Bending Detail: " + row.Partition);
                    each.Start();
                    try
                    {
                        var view = RevitBendingDraft.Draw(
                            _document, row.Partition, row.Bars, row.Hosts, Key(_document, row.Bars));

                        made.Add(view.Name);
                        // Assimilating folds this view's transactions into the outer group, so the
                        // batch undoes as one step while this type is already counted as made.
                        each.Assimilate();
                        made2.Add(row.Partition);
                        runningLabel.Done();
                        Log.Information("Bending Detail view {View} ({Type}, {Bars} sets)",
                            view.Name, row.Partition, row.Bars.Count);
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                    {
                        // Only the listed Revit, state and argument exceptions are caught here;
                        // any other exception, including a cancel, leaves the loop and takes the
                        // outer group with it.
                        if (each.HasStarted()) each.RollBack();
                        failed.Add(row.Partition + ": " + ex.Message);
                        Log.Warning(ex, "Bending Detail: view of {Type} failed", row.Partition);
                    }
                }

                // Commit when at least one view was made; roll back only when nothing was.
                if (made.Count > 0) batch.Assimilate();
                else batch.RollBack();
            }
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            }

            // The model changed, so the rows are rebuilt again; the new views make each row's
            // up-to-date mark and view name current.
            _rows = null;
            _picked = "";
            _reads.Clear();
            Replan();

            // Untick the types whose view was made so the rest can be drawn next;
            // not after a cancel or when nothing was made.
            if (!cancelled && made.Count > 0) { _bar.Untick(made2); Replan(); }

            if (cancelled)
            {
                _bar.SetStatus("ยกเลิกแล้ว — ย้อนกลับทั้งหมด ไม่มีอะไรเปลี่ยนในโมเดล", false);
            }
            else
            {
                // Partial success is success: the status counts what failed and the
                // notice below holds the reasons.
                _bar.SetStatus(
                    made.Count > 0
                        ? $"สร้าง Bending แล้ว {made.Count} วิว" +
                          (failed.Count > 0 ? $" · ไม่สำเร็จ {failed.Count}" : "") +
                          " · Ctrl+Z ย้อนได้ทั้งชุด · กด ↗ เพื่อเปิดวิว"
                        : "สร้าง Bending ไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล",
                    made.Count == 0 || failed.Count > 0);

                if (failed.Count > 0) _bar.Workbench.ShowNotice(
                    "made:" + DateTime.UtcNow.Ticks,
                    made.Count > 0
                        ? $"สร้างแล้ว {made.Count} วิว · ไม่สำเร็จ {failed.Count}"
                        : "สร้าง Bending ไม่สำเร็จ",
                    failed.Take(5).ToList(),
                    made.Count > 0);
            }
        }

        private void Open(string partition)
        {
            var view = RevitBendingDraft.ViewOf(_document, partition);
            // The view may have been deleted since the list was built, so its absence is reported
            // instead of opening nothing.
            if (view is null)
            {
                _bar.SetStatus("ไม่พบวิวของ Type นี้แล้ว", true);
                return;
            }

            _ui.RequestViewChange(view);

            // Out of the way so the view is what the user looks at.
            _bar.Close();
        }

        private sealed record Row(
            string Partition,
            DlWork Work,
            string Title,
            IReadOnlyList<Element> Elements,
            IReadOnlyList<Element> Hosts,
            IReadOnlyList<Element> Bars);
    }
}
