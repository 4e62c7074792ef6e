/*
 * Builds enlarged rebar detail sheets for the footings, columns, beams, floors and stairs a user
 * picks in a plan, 3D or section view. Run keeps at most one Session in a static field. It brings
 * back a session already open on the same model, and closes one open on another model before
 * starting fresh. A Session links the picker and the bar: picks and settings changes go to Replan,
 * which rereads rows only when the picked ids change and then repaints the preview. Create draws
 * one sheet for each ticked row that has bars, all in one transaction that is committed only when
 * at least one sheet was made.
 */
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Serilog;
using Obtalix.Core;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// สร้าง Sheet แบบขยายเหล็กเสริมของฐานราก/เสา/คาน/พื้น/บันได ที่เลือกในวิว —
/// เลือกได้ทีละหลายชิ้น ติ๊กแถวที่ต้องการแล้วสั่งสร้างครั้งเดียว
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class DrawingDetailCommand : CommandBase
{
    /// <summary>
    /// Also passed to the picker and to RevitTask.Current.Run as the command's name.
    /// </summary>
    protected override string CommandName => "Drawing Detail";

    // bar หนึ่งชุดต่อ Revit — คำสั่งแรกที่เปิดค้าง ต้องไล่ออกก่อน
    private static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        // One property pattern rejects a null UI document, a null document and a family document.
        if (ui?.Document is not { IsFamilyDocument: false })
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        var kind = ui.ActiveView;
        // kind holds the active view; any other view type, such as a sheet or schedule, cancels.
        if (kind is not ViewPlan and not View3D and not ViewSection)
        {
            Tell("เปิดแปลน วิว 3D หรือรูปตัดที่เห็นโครงสร้างก่อน แล้วสั่งใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        var document = ui.Document;
        var open = _open;
        // A live session on this same model is only focused and no second picker starts; a live
        // session on another model is closed so just one bar exists.
        if (open is { IsOpen: true })
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }

            open.Close();
        }

        // The static field is replaced before Start, so the next Run finds this session through
        // IsOpen and IsOn.
        _open = new Session(this, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>หนึ่งรอบของคำสั่ง อยู่จนกด Finish/Esc หรือปิดแท็บ</summary>
    private sealed partial class Session
    {
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly DrawingDetailBar _bar;
        private readonly BarPicker _picker;
        private readonly StructurePreview _preview;
        private readonly IntPtr _revit;
        /// <summary>
        /// Rows cached for the current picks; null forces Replan to read them again.
        /// </summary>
        private List<Row>? _rows;
        /// <summary>
        /// Comma-joined ids of the picks that _rows were built from; Replan compares against it to
        /// decide whether to reread.
        /// </summary>
        private string _picked = "";

        /// <summary>
        /// Filters used by Top and IsBareFooting to sort picked elements by kind.
        /// </summary>
        private readonly RevitFootingRebarReader.FootingsOnly _footings = new();
        private readonly RevitBeamRebar.BeamsOnly _beams = new();
        private readonly RevitColumnRebar.ColumnsOnly _columns = new();
        private readonly RevitSlabRebar.FloorsOnly _floors = new();
        private readonly RevitStairRebar.StairsOnly _stairs = new();
        /// <summary>
        /// Cleared together with the row cache before and after Create.
        /// </summary>
        private readonly DetailRows.Reads _reads = new();
        /// <summary>
        /// Builds the coloured triangles shown in the preview; cleared at the start of Create.
        /// </summary>
        private readonly ElementSkin _skin = new();

        public Session(DrawingDetailCommand command, UIDocument ui, IntPtr revit)
        {
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _bar = new DrawingDetailBar(revit);
            _bar.SetLayouts(DetailLayout.Load(DetailLayoutCommand.Folder), DetailLayout.Defaults(DetailLayoutCommand.Folder));
            _preview = StructurePreview.Start(_document);

            // The picker only accepts the listed categories, and Top maps each hit to the element
            // that is actually picked.
            _picker = new BarPicker(command.CommandName, ui, revit, _bar.Workbench, Top, "Drawing Detail — คลิกฐานราก/เสา/คาน/พื้น/บันไดทีละตัว (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกตัวในกรอบ · Finish / Esc = จบ",
                [
                    BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRuns, BuiltInCategory.OST_StairsLandings,
                ]);
            // Each change the picker reports is repainted by Replan.
            _picker.Changed += Replan;
            _picker.Dragged += added => _bar.SetStatus($"ลากคลุมได้ {added} ชิ้น");
            // Replan runs at once so rows and colours follow the new settings, then the picker is
            // asked to refresh.
            _bar.SettingsChanged += () =>
            {
                Replan();
                _picker.RefreshSoon();
            };
            // Create, zoom and sheet opening go through _picker.Request instead of running
            // directly; ZoomSample passes null when nothing is picked.
            _bar.Workbench.Create += () => _picker.Request(Create);
            _bar.Workbench.ZoomSample += () => _picker.Request(() => _picker.ZoomTo(_picker.Picks.FirstOrDefault()), true);
            _bar.OpenSheet += (work, partition) => _picker.Request(() => Open(work, partition));
            // On close, stopping the preview and refreshing the view run through
            // RevitTask.Current.Run; the refresh is skipped once the document is no longer valid.
            _bar.Workbench.Closed += () => RevitTask.Current.Run(command.CommandName, _ =>
            {
                _preview.Stop();

                // ให้วิววาดใหม่ ไม่ค้างภาพชั่วคราวของพรีวิว
                if (_document.IsValidObject)
                {
                    _ui.RefreshActiveView();
                }
            });
        }

        /// <summary>แถบนี้ยังเปิดอยู่</summary>
        public bool IsOpen => !_bar.IsClosed;

        /// <summary>เป็นโมเดลเดียวกันไหม — โฟกัสแถบเดิมแทนเปิดซ้ำ</summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            // The bar is shown before the picker starts.
            _bar.Show();
            _picker.Start();
        }

        // ชิ้นที่เลือกได้ = คาน/พื้นทั้งตัว · ชิ้นของบันได → บันได
        // เสาย่อย → เสาแม่ · ชิ้นย่อยของฐานราก → ฐาน
        private Element? Top(Element e)
        {
            // Order matters: beams and floors are kept as they are before the stair lookup is
            // tried.
            if (_beams.AllowElement(e) || _floors.AllowElement(e))
            {
                return e;
            }
            // Any element belonging to a stair resolves to that stair.
            if (RevitStairRebar.StairsOf(e) is { } stair)
            {
                return stair;
            }
            if (_columns.AllowElement(e))
            {
                // A column nested in another allowed column resolves to the parent; a column
                // nested in a footing stays itself, because columns are checked before footings.
                return e is FamilyInstance { SuperComponent: FamilyInstance parentColumn } &&
                    _columns.AllowElement(parentColumn)
                        ? parentColumn
                        : e;
            }

            // A nested part whose parent is an allowed footing resolves to that footing.
            if (e is FamilyInstance { SuperComponent: FamilyInstance parent } && _footings.AllowElement(parent))
            {
                return parent;
            }

            // Only a top-level footing instance is kept; anything else maps to null.
            return e is FamilyInstance { SuperComponent: null } && _footings.AllowElement(e) ? e : null;
        }

        /// <summary>อ่านแถวใหม่เมื่อชุดที่เลือกเปลี่ยน แล้วระบายสีชิ้นตามแถว —
        /// แถวที่ไม่ติ๊กจางลง / อันที่ชี้อยู่เป็นสีส้ม</summary>
        private void Replan()
        {
            // Picks 101 and 205 give "101,205"; the same ids in another order give a different key
            // and cause a reread.
            string picked = string.Join(',', _picker.Picks.Select(i => i.Value));
            if (_rows == null || picked != _picked)
            {
                var fresh = Rows();
                _rows = fresh;
                _picked = picked;
                // The bar receives one item per row, plus the number of picks.
                _bar.SetItems(fresh.Select(r => new DwItem(r.Work, r.Partition, r.Title, r.Count, r.Sheet, r.UpToDate)).ToList(), _picker.Picks.Count);
            }

            // The block above guarantees _rows is set here.
            var rows = _rows!;
            List<(XYZ, XYZ, XYZ, ColorWithTransparency)> triangles = [];
            // Ticked rows are matched by their (Work, Partition) pair.
            var chosen = _bar.Chosen.Select(i => (i.Work, i.Partition)).ToHashSet();
            foreach (var row in rows)
            {
                foreach (var element in row.Elements)
                {
                    // Every element of a row takes its row's colour, opaque when ticked and at
                    // 0.65 transparency when not.
                    triangles.AddRange(_skin.Of(element, _bar.ColourOf(row.Work, row.Partition), chosen.Contains((row.Work, row.Partition)) ? 0 : 0.65));
                }
            }

            // A hovered element that is not already picked is added in solid orange.
            if (_picker.Hover is { } hovered && !_picker.Picks.Contains(hovered))
            {
                var hot = _document.GetElement(hovered);
                if (hot != null)
                {
                    triangles.AddRange(_skin.Of(hot, System.Windows.Media.Color.FromRgb(240, 154, 94), 0));
                }
            }

            _preview.ShowFlat(triangles);

            // แถวที่ยังไม่มีเหล็ก วาดแบบขยายไม่ได้ ต้องบอก — ช่างเห็นแค่รายการ
            // แล้วสั่ง ไม่มีที่รู้ว่าทำไมว่างเปล่า
            int drawable = rows.Count(r => r.Count > 0);
            // With no rows the hint depends on whether picking is active; otherwise, for example,
            // 3 rows with one holding bars give "3 แถว · มีเหล็ก 1 แถว". The flag is raised only
            // when rows exist but none has bars.
            _bar.SetStatus(rows.Count == 0
                    ? _picker.Picking
                        ? "คลิกฐานราก/เสา/คานทีละตัว · ลากกรอบ = ทุกตัวในกรอบ · คลิกซ้ำ = เอาออก"
                        : "กด เลือกโครงสร้าง แล้วคลิกในวิว"
                    : $"{rows.Count} แถว · มีเหล็ก {drawable} แถว",
                rows.Count > 0 && drawable == 0);
            if (rows.Count > 0 && drawable == 0)
            {
                // The early return skips HideNotice so the notice stays up.
                _bar.Workbench.ShowNotice("nobars", "ยังทำแบบขยายไม่ได้ — ที่เลือกยังไม่มีเหล็ก",
                    ["แบบขยายวาดจากเหล็กที่สร้างด้วยคำสั่งเหล็กเสริม", "สร้างเหล็กก่อน แล้วกลับมาเลือกใหม่"], true);
                return;
            }

            _bar.Workbench.HideNotice();
        }

        private void Create()
        {
            // Dropping the cache and reads makes Rows read the current model, so sheets are drawn
            // from the bars as they are now.
            _rows = null;
            _picked = "";
            _reads.Clear();
            _skin.Clear();

            var rows = Rows();
            Replan(); // นับแถว/สถานะ/สีจากชุดเดียวกับที่จะสั่งทำ

            var chosen = _bar.Chosen.Select(i => (i.Work, i.Partition)).ToHashSet();
            // Only rows that are ticked and have Count above zero are drawn.
            var toMake = rows.Where(r => chosen.Contains((r.Work, r.Partition)) && r.Count > 0).ToList();
            if (toMake.Count == 0)
            {
                _bar.SetStatus(rows.Count == 0
                    ? "ยังไม่ได้เลือก — กด เลือกโครงสร้าง แล้วคลิกในวิว"
                    : "ไม่มีแถวที่ติ๊กและมีเหล็ก — สร้างเหล็กด้วยคำสั่งเหล็กเสริมก่อน",
                    true);
                return;
            }

            List<string> made = [];
            List<string> missed = [];
            List<string> kept = [];
            List<DwItem> done = [];
            bool cancelled = false;
            // The progress run is sized to the rows that will be drawn.
            using (var run = new SheetRun("สร้างแบบขยาย", _revit, toMake.Count))
            {
                try
                {
                    using var tx = new Transaction(_document, "Drawing Detail: แบบขยาย");
                    tx.Start();
                    var options = tx.GetFailureHandlingOptions();
                    // The failure preprocessor is attached before any sheet is drawn, so it covers
                    // every row in this transaction.
                    options.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings("Drawing Detail"));
                    tx.SetFailureHandlingOptions(options);
                    // Each row has its own try, so one failed row is recorded and the rest still
                    // draw inside the same transaction.
                    foreach (var row in toMake)
                    {
                        run.Next(row.Partition);
                        try
                        {
                            // Layouts, number prefix and start number are read per work kind from
                            // the bar.
                            var layouts = _bar.LayoutsOf(row.Work);
                            var prefix = _bar.NumberPrefix(row.Work);
                            var start = _bar.NumberStart(row.Work);
                            ViewSheet sheet;
                            if (row.Work == DlWork.Footing)
                            {
                                // A footing row without an anchor throws
                                // InvalidOperationException, which the filter below records as a
                                // miss.
                                if (row.Footing == null)
                                {
                                    throw new InvalidOperationException("อ่านเหล็กในฐานไม่ได้");
                                }
                                if (row.Held)
                                {
                                    // Rows marked Held are listed in the status after the run.
                                    kept.Add(row.Partition + " ใช้ฐานเดิม " + row.Footing.Name);
                                }
                                // The flag passed is true only when no layouts are set and the row
                                // has no sheet yet.
                                sheet = FootingDetailSheets.Draw(_document, row.Footing, row.Partition, FdQuick.AllParts, prefix, start, _bar.Paper,
                                    layouts == null && row.Sheet == null, layouts);
                            }
                            else if (row.Work == DlWork.Stair)
                            {
                                var dwg = new RevitModelWriter(_document);
                                // Stair, slab and column rows use only the first layout; the !
                                // operators rely on each kind's optional field being filled by
                                // Rows.
                                sheet = dwg.StairSheet(row.Stairs!, row.Bars, row.Partition, prefix, start, _bar.Paper, layouts?[0]);
                                // The stored state holds the element unique ids, title, bar notes,
                                // layout name and current time.
                                dwg.KeepStairSheetState(sheet,
                                    new BdSheetState([row.Stairs!.Stairs.UniqueId], row.Title, ColumnNotes(row.Bars), layouts?[0].Name, DateTime.Now));
                            }
                            else if (row.Work == DlWork.Slab)
                            {
                                var dwg = new RevitModelWriter(_document);
                                sheet = dwg.SlabSheet(row.Floors!, row.Reinforcement!, row.Partition, prefix, start, _bar.Paper, layouts?[0]);
                                dwg.KeepSlabSheetState(sheet,
                                    new BdSheetState(row.Floors!.Select(f => f.Floor.UniqueId).ToList(), row.Title, SlabNotes(dwg, row.Reinforcement!), layouts?[0].Name, DateTime.Now));
                            }
                            else if (row.Work == DlWork.Column)
                            {
                                var dwg = new RevitModelWriter(_document);
                                sheet = dwg.ColumnSheet(row.Stack!, row.Bars, row.Partition, prefix, start, _bar.Paper, layouts?[0]);
                                dwg.KeepColumnSheetState(sheet,
                                    new BdSheetState(row.Stack!.Select(c => c.Column.UniqueId).ToList(), row.Title, ColumnNotes(row.Bars), layouts?[0].Name, DateTime.Now));
                            }
                            else
                            {
                                // Every other kind is drawn as a beam from row.Line.
                                sheet = BeamDetailSheets.Draw(_document, row.Line!, row.Partition, layouts?[0], prefix, start, _bar.Paper);
                            }
                            made.Add(sheet.SheetNumber);
                            // The new sheet number is kept with the row so Untick can clear
                            // exactly the rows that succeeded.
                            done.Add(new DwItem(row.Work, row.Partition, row.Title, row.Count, sheet.SheetNumber, true));
                            run.Done();
                            Log.Information("Drawing Detail sheet {Sheet} ({Work} {Type}, {Layout}): {Notes}",
                                sheet.SheetNumber, row.Work, row.Partition,
                                layouts == null ? _bar.Paper.Size : string.Join(" + ", layouts.Select(l => l.Name)),
                                string.Join(" | ", RevitModelWriter.SheetNotes));
                        }
                        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                        {
                            // Only Revit API, InvalidOperation and Argument exceptions count as
                            // misses; OperationCanceledException matches none of these and leaves
                            // the loop for the outer catch.
                            missed.Add(row.Partition + ": " + ex.Message);
                            Log.Warning(ex, "Drawing Detail: sheet of {Type} failed", row.Partition);
                        }
                    }

                    // A run where every row failed is rolled back, so the model is unchanged.
                    if (made.Count > 0) tx.Commit();
                    else tx.RollBack();
                }
                catch (OperationCanceledException)
                {
                    cancelled = true; // Transaction ถูกย้อนกลับหมด
                }
            }

            // The cache is dropped again so Replan reads rows from the model after the commit or
            // rollback.
            _rows = null;
            _picked = "";
            _reads.Clear();
            Replan();
            if (cancelled)
            {
                _bar.SetStatus("ยกเลิกแล้ว — ย้อนกลับทั้งหมด ไม่มีอะไรเปลี่ยนในโมเดล", false);
                return;
            }

            // ปลดเลือกเฉพาะตัวที่สร้างได้จริง
            if (made.Count > 0)
            {
                // Only rows that produced a sheet are unticked, then Replan repaints with the new
                // ticks.
                _bar.Untick(done);
                Replan();
            }
            // For example, two sheets made and one miss give the two sheet numbers plus " ·
            // ไม่สำเร็จ 1"; the flag is raised when nothing was made or anything failed.
            _bar.SetStatus(made.Count > 0
                    ? $"สร้างแบบขยายแล้ว {made.Count} แผ่น: {string.Join(" · ", made)}{(missed.Count > 0 ? $" · ไม่สำเร็จ {missed.Count}" : "")}{(kept.Count > 0 ? " · " + string.Join(" · ", kept) : "")} · Ctrl+Z ย้อนได้ทั้งชุด"
                    : "สร้างแบบขยายไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล",
                made.Count == 0 || missed.Count > 0);
            if (missed.Count > 0)
            {
                // The notice key carries UTC ticks so each run gets its own notice; at most five
                // failures are listed.
                _bar.Workbench.ShowNotice("made:" + DateTime.UtcNow.Ticks,
                    made.Count > 0 ? $"สร้างแล้ว {made.Count} แผ่น · ไม่สำเร็จ {missed.Count}"
                        : "สร้างแบบขยายไม่สำเร็จ",
                    missed.Take(5).ToList(), made.Count > 0);
            }
        }

        /// <summary>บันทึกของเหล็กแต่ละชุด (เสา/บันได)</summary>
        private IReadOnlyList<FdBarNote> ColumnNotes(IEnumerable<Rebar> bars)
        {
            // TotalLength is in feet, Revit's internal length unit; 304.8 converts it to
            // millimetres, so 10 ft rounds to 3048. A missing bar type gives an empty name.
            return bars
                .Select(b => new FdBarNote(RevitModelWriter.ColumnWords(b), _document.GetElement(b.GetTypeId())?.Name ?? "",
                    b.NumberOfBarPositions, Math.Round(b.TotalLength * 304.8), b.UniqueId)).ToList();
        }

        /// <summary>บันทึกของเหล็กพื้น (Area Reinforcement / เหล็กแถบ)</summary>
        private IReadOnlyList<FdBarNote> SlabNotes(RevitModelWriter writer, IEnumerable<Element> reinforcement)
        {
            // Area reinforcement records its description, the count of bars in its system and
            // length 0; strip rebar is recorded like a column bar; any other element counts as 1
            // with length 0.
            return reinforcement.Select(e => e switch
            {
                AreaReinforcement a => new FdBarNote("area", string.Join(" | ", writer.AreaWords(a)),
                    a.GetRebarInSystemIds().Count, 0, e.UniqueId),
                Rebar bar => new FdBarNote("strip", _document.GetElement(bar.GetTypeId())?.Name ?? "",
                    bar.NumberOfBarPositions, Math.Round(bar.TotalLength * 304.8), e.UniqueId),
                _ => new FdBarNote(e.GetType().Name, _document.GetElement(e.GetTypeId())?.Name ?? "", 1, 0, e.UniqueId),
            }).ToList();
        }

        private void Open(DlWork work, string partition)
        {
            var dwg = new RevitModelWriter(_document);
            // The sheet lookup is picked by work kind, and any kind not listed falls back to the
            // beam lookup.
            var sheet = work == DlWork.Footing ? dwg.FootingSheetOf(partition)
                : work == DlWork.Column ? dwg.ColumnSheetOf(partition)
                : work == DlWork.Slab ? dwg.SlabSheetOf(partition)
                : work == DlWork.Stair ? dwg.StairSheetOf(partition) : dwg.BeamSheetOf(partition);
            if (sheet == null)
            {
                // The row's sheet may have been removed since the rows were read.
                _bar.SetStatus("ไม่พบ Sheet ของแถวนี้แล้ว", true);
                return;
            }

            // The view change is requested before the bar closes, which also ends this session.
            _ui.RequestViewChange(sheet);
            _bar.Close();
        }

        /// <summary>
        /// True only for an element that neither the beam nor the column filter accepts and whose
        /// category is structural foundation; a null category gives false.
        /// </summary>
        private bool IsBareFooting(FamilyInstance p) => !_beams.AllowElement(p) && ((!_columns.AllowElement(p) && (p.Category?.BuiltInCategory) is BuiltInCategory.OST_StructuralFoundation));

        /// <summary>
        /// One row per work kind and partition: the elements that share it, the data needed to draw
        /// its sheet, and its existing sheet, if any.
        /// </summary>
        private sealed record Row(
            DlWork Work,
            string Partition,
            string Title,
            IReadOnlyList<Element> Elements,
            FootingDetailSheets.Anchor? Footing,
            BeamDetailSheets.Held? Line,
            IReadOnlyList<Rebar> Bars,
            string? Sheet,
            bool? UpToDate,
            bool Held = false,
            IReadOnlyList<RevitColumnRebar.Read>? Stack = null,
            IReadOnlyList<RevitSlabRebar.Read>? Floors = null,
            IReadOnlyList<Element>? Reinforcement = null,
            RevitStairRebar.Read? Stairs = null)
        {
            /// <summary>
            /// Plain bars plus reinforcement elements, so 12 bars and 2 area reinforcements give
            /// 14; rows with 0 are listed but never drawn.
            /// </summary>
            public int Count => Bars.Count + (Reinforcement?.Count ?? 0);
        }
    }
}
