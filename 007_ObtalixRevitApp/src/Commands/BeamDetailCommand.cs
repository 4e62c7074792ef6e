/*
 * Runs one modeless beam-detailing session at a time: the command checks the active document and
 * view, then reuses, replaces or starts the static session. The session links a beam picker, a
 * tool bar and a 3D preview. Picks and setting changes trigger Replan, which reads the picked
 * framing into named lines, sends their summary to the bar and redraws coloured boxes around each
 * beam. Create draws one sheet per ticked line that has bars, all inside one transaction. Open
 * jumps to a line's existing sheet and closes the bar.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Serilog;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class BeamDetailCommand : CommandBase
{
    /// <summary>
    /// The one live session, shared by every run of the command; a later run either brings it
    /// forward or closes it before starting a new one.
    /// </summary>
    private static Session? _open;
    protected override string CommandName => "Beam Detail";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }
        // Only plan, 3D and section views pass; any other active view ends the command as Failed
        // after the message.
        if (ui.ActiveView is not (ViewPlan or View3D or ViewSection))
        {
            Tell("เปิดแปลน วิว 3D หรือรูปตัดที่เห็นคานก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Failed;
        }

        var open = _open;
        // A session whose bar is still open on this same document is only brought forward. One
        // open on another document, or on a document that is no longer valid, is closed before a
        // new session replaces it.
        if (open is { IsOpen: true })
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }
            open.Close();
        }

        // The command returns right after showing the bar; all later work runs from bar and picker
        // events.
        _open = new Session(this, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    private sealed class Session
    {
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly BeamDetailBar _bar;
        private readonly BarPicker _picker;
        private readonly RevitBeamRebar.BeamsOnly _beams = new();
        private readonly StructurePreview _preview;
        private readonly IntPtr _revit;

        public Session(BeamDetailCommand command, UIDocument ui, IntPtr revit)
        {
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _bar = new BeamDetailBar(revit);
            _preview = StructurePreview.Start(_document);
            // The pick filter returns the element itself only when the beam filter allows it,
            // otherwise null, and picking is limited to structural framing.
            _picker = new BarPicker(command.CommandName, ui, revit, _bar.Workbench,
                element => _beams.AllowElement(element) ? element : null,
                "Beam Detail — คลิกคานทีละตัว (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกคานในกรอบ · Finish / Esc = จบ",
                new List<BuiltInCategory> { BuiltInCategory.OST_StructuralFraming });
            _picker.Changed += Replan;
            _picker.Dragged += added => _bar.SetStatus($"ลากคลุมได้ {added} คาน");
            // A settings change rebuilds the plan at once and also asks the picker to refresh.
            _bar.SettingsChanged += () => { Replan(); _picker.RefreshSoon(); };
            _bar.Workbench.Create += () => _picker.Request(Create, false, true);
            _bar.Workbench.ZoomSample += () => _picker.Request(() => _picker.ZoomTo(_picker.Picks.FirstOrDefault()), true, true);
            _bar.OpenSheet += partition => _picker.Request(() => Open(partition), false, true);
            // On close, the preview is stopped inside a Revit task, and the view refresh is
            // skipped once the document is no longer valid.
            _bar.Workbench.Closed += () => RevitTask.Current.Run(command.CommandName, _ =>
            {
                _preview.Stop();
                if (_document.IsValidObject) _ui.RefreshActiveView();
            });
        }

        /// <summary>
        /// The command reads this to decide whether the session can be reused.
        /// </summary>
        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// Validity is checked first so a closed document is never compared.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _picker.Start();
        }

        private sealed record Line(RevitBeamRebar.Read Read, string Partition,
            IReadOnlyList<string> Grids, IReadOnlyList<Autodesk.Revit.DB.Structure.Rebar> Bars);

        /// <summary>
        /// Re-reads the model on each call: picked ids become elements, and anything that is not a
        /// family instance is dropped. BeamDetailSheets.Named then groups the rest into lines, each
        /// with a partition name.
        /// </summary>
        private List<Line> Lines() => BeamDetailSheets.Named(
                _document, _picker.Picks.Select(_document.GetElement).OfType<FamilyInstance>())
            .Select(n => new Line(n.Item1.Read, n.Item2, n.Item1.Grids, n.Item1.Bars)).ToList();

        private void Replan()
        {
            var lines = Lines();
            var writer = new RevitModelWriter(_document);
            // Each bar row carries the partition, title, B, H, span count, the last support's To
            // value, the bar count and the number of any existing sheet for that partition, or
            // null.
            _bar.SetLines(lines.Select(l => new BdLine(l.Partition, l.Read.Title, l.Read.Line.B, l.Read.Line.H,
                l.Read.Line.Spans.Count, l.Read.Line.Supports[^1].To,
                l.Bars.Count, writer.BeamSheetOf(l.Partition)?.SheetNumber)).ToList());

            var boxes = new List<(XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Line)>();
            var chosen = _bar.Chosen.Select(l => l.Partition).ToHashSet();
            foreach (var line in lines)
                foreach (var member in line.Read.Beams)
                {
                    // Ticked lines keep full colour (fade 0), while unticked ones fade 0.65 toward
                    // white. A beam without a bounding box adds no box.
                    if (Box(member, _bar.ColourOf(line.Partition), fade: chosen.Contains(line.Partition) ? 0 : 0.65)
                        is var box && box is not null) boxes.Add(box.Value);
                }
            // A hovered element that is not already picked gets an orange, unfaded box as a
            // warning outline.
            if (_picker.Hover is { } hovered && !_picker.Picks.Contains(hovered) &&
                _document.GetElement(hovered) is { } warning &&
                Box(warning, System.Windows.Media.Color.FromRgb(240, 154, 94), 0) is { } flagged)
                boxes.Add(flagged);
            _preview.ShowBoxes(boxes);

            var withBars = lines.Count(l => l.Bars.Count > 0);
            // With no lines, the hint depends on whether picking is active. The message is flagged
            // when lines exist but none has bars.
            _bar.SetStatus(lines.Count == 0
                ? _picker.Picking ? "คลิกคานทีละตัว · ลากกรอบ = ทุกคานในกรอบ · คลิกซ้ำ = เอาออก" : "กด เลือกคาน แล้วคลิกคานในวิว"
                : $"{lines.Count} แนว · มีเหล็ก {withBars} แนว",
                lines.Count > 0 && withBars == 0);
            // The "nobars" notice appears only in that same case and is hidden otherwise.
            if (lines.Count > 0 && withBars == 0)
                _bar.Workbench.ShowNotice("nobars", "ยังทำแบบขยายไม่ได้ — คานที่เลือกยังไม่มีเหล็ก", new[]
                    {
                        "แบบขยายวาดจากเหล็กที่สร้างด้วย เหล็กเสริม › คาน",
                        "สร้างเหล็กในคานแนวนี้ก่อน แล้วกลับมาเลือกใหม่",
                    }, true);
            else _bar.Workbench.HideNotice();
        }

        private static (XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Line)? Box(
            Element element, System.Windows.Media.Color colour, double fade)
        {
            if (element.get_BoundingBox(null) is not { } wide) return null;
            // 15 mm in Revit's internal feet, so each box is about 0.049 ft larger on every side
            // than the element.
            const double grow = 15 / 304.8;
            var low = wide.Min - new XYZ(grow, grow, grow);
            var high = wide.Max + new XYZ(grow, grow, grow);
            var (x0, y0, z0, x1, y1, z1) = (low.X, low.Y, low.Z, high.X, high.Y, high.Z);
            // Bottom face corners first, then the top face in the same order.
            var corners = new[]
            {
                new XYZ(x0, y0, z0), new XYZ(x1, y0, z0), new XYZ(x1, y1, z0), new XYZ(x0, y1, z0),
                new XYZ(x0, y0, z1), new XYZ(x1, y0, z1), new XYZ(x1, y1, z1), new XYZ(x0, y1, z1),
            };
            // Each channel blends toward 255: R = 100 with fade 0.65 gives 100 + 155 × 0.65 =
            // 200.75, truncated to 200; fade 0 keeps the colour.
            var fill = new ColorWithTransparency(
                (uint)(colour.R + (255 - colour.R) * fade),
                (uint)(colour.G + (255 - colour.G) * fade),
                (uint)(colour.B + (255 - colour.B) * fade), 0);
            // The outline is the fill darkened to 60 %, for example 200 becomes 120.
            var line = new ColorWithTransparency((uint)(fill.GetRed() * 0.6), (uint)(fill.GetGreen() * 0.6),
                (uint)(fill.GetBlue() * 0.6), 0);
            return (corners, fill, line);
        }

        private void Create()
        {
            var lines = Lines();
            // Replan runs before the ticked set is read, so the bar's rows match the lines just
            // read.
            Replan();
            var chosen = _bar.Chosen.Select(l => l.Partition).ToHashSet();
            // Only lines that are both ticked and hold at least one bar get a sheet.
            var go = lines.Where(l => chosen.Contains(l.Partition) && l.Bars.Count > 0).ToList();
            if (go.Count == 0)
            {
                _bar.SetStatus(lines.Count == 0
                        ? "ยังไม่ได้เลือกคาน — กด เลือกคาน แล้วคลิกคานในวิว"
                        : "ไม่มีแนวที่ติ๊กและมีเหล็ก — สร้างเหล็กด้วย เหล็กเสริม › คาน ก่อน",
                    true);
                return;
            }

            var made = new List<string>();
            var failures = new List<string>();
            var partitions = new List<string>();
            var cancelled = false;
            using (var run = new SheetRun("สร้างแบบขยายคาน", _revit, go.Count))
            {
                try
                {
                    // Every sheet goes into one transaction, which is why the status can offer a
                    // single Ctrl+Z for the whole batch.
                    using var t = new Transaction(_document, "Beam Detail: แบบขยายคาน");
                    t.Start();
                    var fail = t.GetFailureHandlingOptions();
                    fail.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings("Beam Detail"));
                    t.SetFailureHandlingOptions(fail);
                    // The layout may be null; the log then records the paper size instead of a
                    // layout name.
                    var layout = DetailLayout.DefaultOf(DetailLayoutCommand.Folder, DlWork.Beam);
                    foreach (var line in go)
                    {
                        run.Next(line.Partition);
                        try
                        {
                            var sheet = BeamDetailSheets.Draw(_document,
                                new BeamDetailSheets.Held(line.Read, line.Grids, line.Bars),
                                line.Partition, layout, _bar.NumberPrefix, _bar.NumberStart, _bar.Paper);
                            made.Add(sheet.SheetNumber);
                            partitions.Add(line.Partition);
                            run.Done();
                            Log.Information("Beam Detail sheet {Sheet} ({Line}, {Paper}): {Notes}",
                                sheet.SheetNumber, line.Partition,
                                layout is null ? _bar.Paper.Size : $"layout {layout.Name}",
                                string.Join(" | ", RevitModelWriter.SheetNotes));
                        }
                        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                        {
                            // Only Revit application, invalid-operation and argument exceptions
                            // are caught per line. The line is recorded as failed and the loop
                            // goes on; other exceptions escape.
                            failures.Add(line.Partition + ": " + ex.Message);
                            Log.Warning(ex, "Beam Detail: sheet of {Line} failed", line.Partition);
                        }
                    }
                    // Committing only when at least one sheet was made leaves the model untouched
                    // when every line fails.
                    if (made.Count > 0) t.Commit(); else t.RollBack();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation skips the commit, so disposing the started transaction rolls
                    // back every sheet drawn so far.
                    cancelled = true;
                }
            }
            // Replanning after the transaction shows the new sheet numbers. After a successful run
            // the made lines are unticked and redrawn again.
            Replan();
            if (!cancelled && made.Count > 0)
            {
                _bar.Untick(partitions);
                Replan();
            }
            if (cancelled)
            {
                _bar.SetStatus("ยกเลิกแล้ว — ย้อนกลับทั้งหมด ไม่มีอะไรเปลี่ยนในโมเดล");
                return;
            }
            // The status is flagged when nothing was made or any line failed.
            _bar.SetStatus(made.Count == 0
                    ? "สร้างแบบขยายไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล"
                    : $"สร้างแบบขยายแล้ว {made.Count} แผ่น: {string.Join(" · ", made)}"
                      + (failures.Count > 0 ? $" · ไม่สำเร็จ {failures.Count}" : "")
                      + " · Ctrl+Z ย้อนได้ทั้งชุด",
                made.Count == 0 || failures.Count > 0);
            // The ticks make each batch's notice key unique. At most five failure messages are
            // listed, shown as a warning when some sheets were still made.
            if (failures.Count > 0)
                _bar.Workbench.ShowNotice("made:" + DateTime.UtcNow.Ticks,
                    made.Count > 0 ? $"สร้างแล้ว {made.Count} แผ่น · ไม่สำเร็จ {failures.Count}"
                                   : "สร้างแบบขยายไม่สำเร็จ",
                    failures.Take(5).ToList(), warning: made.Count > 0);
        }

        private void Open(string partition)
        {
            // The sheet is looked up fresh by partition, so one deleted since the last Replan is
            // reported instead of opened.
            if (new RevitModelWriter(_document).BeamSheetOf(partition) is not { } sheet)
            {
                _bar.SetStatus("ไม่พบ Sheet ของแนวนี้แล้ว", true);
                return;
            }
            _ui.RequestViewChange(sheet);
            // Closing the bar after the view change ends the session.
            _bar.Close();
        }
    }
}
