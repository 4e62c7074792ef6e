/*
 * Runs a modeless footing-detail session in Revit. The command first requires a project document
 * and a plan, 3D or section view, then either brings forward the session already open on that
 * document or closes it and starts a new one. The session lets the user pick structural
 * foundations and reads each one once into a cached Footing record. It groups the footings by
 * partition into types shown on the bar and draws coloured preview boxes around them. Create
 * re-reads the picks and draws one detail sheet per ticked type inside a single transaction, which
 * commits only if at least one sheet was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// แบบขยายฐานราก — เลือกฐานในวิว แล้วสร้าง Sheet แบบขยายแยกตาม Type ของฐาน จากเหล็กที่มีอยู่ในฐาน
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class FootingDetailCommand : CommandBase
{
    /// <summary>หน้าต่างที่เปิดอยู่ (modeless) — สั่งซ้ำในไฟล์เดิม = เรียกหน้าต่างเดิมขึ้นมา</summary>
    static Session? _open;

    protected override string CommandName => "Footing Detail";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument) { Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Failed; }
        RebarBendSets.Use(document);
        if (ui!.ActiveView is not (ViewPlan or View3D or ViewSection)) { Tell("เปิดแปลน วิว 3D หรือรูปตัดที่เห็นฐานรากก่อน แล้วสั่งใหม่", MessageKind.Info); return Result.Failed; }
        // _open is static, so one session lives across command runs. A session still open on
        // another document is closed and replaced, not reused.
        if (_open is { IsOpen: true } open)
        {
            if (open.IsOn(document)) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }
        _open = new Session(this, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    sealed class Session
    {
        readonly UIDocument _ui;
        readonly Document _document;
        readonly FootingDetailBar _bar;
        readonly BarPicker _picker;
        readonly StructurePreview _preview;
        readonly IntPtr _revit;
        readonly Dictionary<ElementId, Footing?> _read = new();
        readonly RevitFootingRebarReader.FootingsOnly _footings = new();

        public Session(FootingDetailCommand command, UIDocument ui, IntPtr revit)
        {
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _bar = new FootingDetailBar(revit);
            // Only layouts whose Work is Footing are offered, along with the saved default for
            // Footing if one exists.
            _bar.SetLayouts(DetailLayout.Load(DetailLayoutCommand.Folder).Where(l => l.Work == DlWork.Footing).ToList(),
                DetailLayout.Defaults(DetailLayoutCommand.Folder).GetValueOrDefault(DlWork.Footing));
            _preview = StructurePreview.Start(_document);
            _picker = new BarPicker(command.CommandName, ui, revit, _bar.Workbench,
                Top, "Footing Detail — คลิกฐานรากทีละฐาน (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกฐานในกรอบ · Finish / Esc = จบ",
                [BuiltInCategory.OST_StructuralFoundation]);
            _picker.Changed += Replan;
            _picker.Dragged += added => _bar.SetStatus($"ลากคลุมได้ {added} ฐาน");
            _bar.SettingsChanged += () => { Replan(); _picker.RefreshSoon(); };
            // Create, zoom and open-sheet actions from the bar are routed through _picker.Request
            // instead of being run directly from the bar's events. Only the zoom passes resume:
            // true.
            _bar.Workbench.Create += () => _picker.Request(Create);
            _bar.Workbench.ZoomSample += () => _picker.Request(() => _picker.ZoomTo(_picker.Picks.FirstOrDefault()), resume: true);
            _bar.OpenSheet += partition => _picker.Request(() => Open(partition));
            // When the bar closes, the preview is stopped and the view is redrawn through
            // RevitTask. The IsValidObject check skips the redraw if the document has gone away
            // since the session began.
            _bar.Workbench.Closed += () => RevitTask.Current.Run(command.CommandName, app =>
            {
                _preview.Stop();
                if (_document.IsValidObject) _ui.RefreshActiveView();
            });
        }

        public bool IsOpen => !_bar.IsClosed;
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();
        public void Start() { _bar.Show(); _picker.Start(); }

        /// <summary>คลิกโดนชิ้นย่อยของฐาน = ใช้ตัวแม่ (SuperComponent) ถ้า <see cref="RevitFootingRebarReader.FootingsOnly"/> รับได้ · คลิกตัวฐานเอง = ใช้ตัวมันถ้าไม่มีตัวแม่และรับได้</summary>
        Element? Top(Element e)
        {
            // A click on a nested family takes its SuperComponent if that parent passes the
            // foundation filter. A top-level instance is kept only if it passes itself, and
            // anything else yields null, so the pick is ignored.
            if (e is FamilyInstance child && child.SuperComponent is FamilyInstance parent && _footings.AllowElement(parent)) return parent;
            return e is FamilyInstance && ((FamilyInstance)e).SuperComponent is null && _footings.AllowElement(e) ? e : null;
        }

        Footing? Read(ElementId id)
        {
            // Results are cached per id, including null for elements that cannot be read, so
            // Replan does not re-read the model on every hover. Create clears this cache when the
            // model may have changed.
            if (_read.TryGetValue(id, out var cached)) return cached;
            Footing? footing = null;
            if (_document.GetElement(id) is FamilyInstance fi
                && RevitFootingRebarReader.Read(fi) is var (read, frame))
                footing = new Footing(fi, read, frame, FootingRebarMaker.Partition(fi), FootingDetailSheets.BarsIn(fi));
            return _read[id] = footing;
        }

        void Replan()
        {
            var footings = _picker.Picks.Select(Read).OfType<Footing>().ToList();
            var writer = new RevitModelWriter(_document);
            // Each partition becomes one type row. Its size, symbol name and top level come from
            // the first footing that has bars, or from the first footing if none has bars. The row
            // also counts all footings and those with bars, and records the existing sheet number
            // and the sheets already made for that partition.
            var types = footings.GroupBy(f => f.Partition).Select(g =>
            {
                var first = g.FirstOrDefault(f => f.Bars > 0) ?? g.First();
                return new FdType(g.Key, first.Element.Symbol.Name, first.Read.WidthMm, first.Read.LengthMm, first.Read.ThicknessMm,
                    g.Count(), g.Count(f => f.Bars > 0), writer.FootingSheetOf(g.Key)?.SheetNumber,
                    FdQuick.GroundAbove(writer.ProjectTopMm(first.Frame, first.Read.ThicknessMm)))
                {
                    Made = [.. writer.FootingSheetSet(g.Key).Select(s => new FdSheetRef(s.Sheet.SheetNumber, s.State?.Layout))],
                };
            }).ToList();
            _bar.SetTypes(types);
            // วาดกล่องทุกฐาน สีตาม Type — Type ที่ไม่ติ๊กแสดงแบบจาง ให้เห็นว่าอะไรถูกข้าม
            var boxes = new List<(XYZ[] Corners, ColorWithTransparency Solid, ColorWithTransparency Line)>();
            // Ticked partitions are drawn at full colour (fade 0). Unticked ones are faded 65 %
            // toward white.
            var ticked = _bar.Chosen.Select(t => t.Partition).ToHashSet();
            foreach (var f in footings) boxes.Add(Box(f, _bar.ColourOf(f.Partition), ticked.Contains(f.Partition) ? 0.0 : 0.65));
            // The hovered footing gets an extra orange box, but only when it is not already picked
            // and it reads as a footing.
            if (_picker.Hover is { } hover && !_picker.Picks.Contains(hover) && Read(hover) is { } over)
                boxes.Add(Box(over, System.Windows.Media.Color.FromRgb(240, 154, 94), 0.0));
            _preview.ShowBoxes(boxes);
            // The second argument flags the status as a warning when footings are picked but
            // FdQuick.Ready reports zero ready types.
            _bar.SetStatus(footings.Count == 0 ? _picker.Picking ? "คลิกฐานรากทีละฐาน · ลากกรอบ = ทุกฐานในกรอบ · คลิกซ้ำ = เอาออก" : "กด เลือกฐาน แล้วคลิกฐานรากในวิว"
                : FdQuick.Summary(types), footings.Count > 0 && FdQuick.Ready(types) == 0);
            // ฐานที่เลือกยังไม่มีเหล็กเลย = แจ้งเตือนกลางจอ
            if (footings.Count > 0 && FdQuick.Ready(types) == 0)
            {
                _bar.Workbench.ShowNotice("nobars", "ยังทำแบบขยายไม่ได้ — ฐานที่เลือกยังไม่มีเหล็ก",
                    new[] { "แบบขยายวาดจากเหล็กที่สร้างด้วย เหล็กเสริม › ฐานราก(Footing)", "สร้างเหล็กในฐาน Type นี้ก่อน แล้วกลับมาเลือกใหม่" }, warning: true);
                return;
            }
            _bar.Workbench.HideNotice();
        }

        static (XYZ[] Corners, ColorWithTransparency Solid, ColorWithTransparency Line) Box(Footing f, System.Windows.Media.Color c, double fade)
        {
            // กล่องตามขนาดฐาน เผื่อออกไป 15 มม. ทุกด้าน
            XYZ P(double x, double y, double z) => f.Frame.OfPoint(new XYZ(x / 304.8, y / 304.8, z / 304.8));
            double w = f.Read.WidthMm, l = f.Read.LengthMm, h = f.Read.ThicknessMm;
            // The box spans 0..width on x, 0..length on y and 0..thickness on z in the frame's
            // axes, each grown by 15 mm. The first four corners are the bottom face and the last
            // four the top.
            var corners = new[] { P(-15, -15, -15), P(w + 15, -15, -15), P(w + 15, l + 15, -15), P(-15, l + 15, -15),
                P(-15, -15, h + 15), P(w + 15, -15, h + 15), P(w + 15, l + 15, h + 15), P(-15, l + 15, h + 15) };
            // Each channel is blended toward 255 by the fade. For example, R 100 with fade 0.65
            // gives 100 + 155 × 0.65 = 200.75, which truncates to 200. The outline is then 60 % of
            // that value, 120.
            var solid = new ColorWithTransparency((uint)(c.R + (255 - c.R) * fade), (uint)(c.G + (255 - c.G) * fade), (uint)(c.B + (255 - c.B) * fade), 0);
            var line = new ColorWithTransparency((uint)(solid.GetRed() * 0.6), (uint)(solid.GetGreen() * 0.6), (uint)(solid.GetBlue() * 0.6), 0);
            return (corners, solid, line);
        }

        void Create()
        {
            // The cache is cleared so sheets are built from the rebar as it is now. Replan runs
            // next so that _bar.Chosen reflects fresh bar counts.
            _read.Clear();
            var footings = _picker.Picks.Select(Read).OfType<Footing>().ToList();
            Replan();
            var types = _bar.Chosen;
            if (types.Count == 0) { _bar.SetStatus(footings.Count == 0 ? "ยังไม่ได้เลือกฐาน — กด เลือกฐาน แล้วคลิกฐานรากในวิว" : "ไม่มี Type ที่ติ๊กและมีเหล็ก — สร้างเหล็กด้วย ฐานราก(Footing) ก่อน", true); return; }
            var made = new List<string>();
            var fail = new List<string>();
            var skip = new List<string>();
            var built = new List<string>();
            var canceled = false;   // ผู้ใช้กดยกเลิกระหว่างทำ
            // SheetRun is disposed after the try/catch. A cancel raised through it skips Commit,
            // and disposing the started transaction then rolls back everything drawn so far.
            using (var progress = new SheetRun("สร้างแบบขยายฐานราก", _revit, types.Count)) try
            {
                using var transaction = new Transaction(_document, "Footing Detail: แบบขยายฐานราก");
                transaction.Start();
                // QuietWarnings is installed as the failures preprocessor for the whole batch of
                // sheets.
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings("Footing Detail"));
                transaction.SetFailureHandlingOptions(options);
                var sheets = new RevitModelWriter(_document).FootingSheets();
                foreach (var type in types)
                {
                    progress.Next(type.Partition);
                    try
                    {
                        var state = sheets.FirstOrDefault(s => s.Partition == type.Partition).State;
                        // An anchor footing recorded on the type's existing sheet is reused. If
                        // that footing is not among the current picks, the sheet is still drawn
                        // from it, and a note is added to the status.
                        var anchor = FootingDetailSheets.Held(_document, state);
                        if (anchor is not null && !footings.Any(f => f.Element.Id == anchor.Footing.Id)) skip.Add($"{type.Partition} ใช้ฐานเดิม {anchor.Name}");
                        // With no held anchor, the first picked footing of this partition that has
                        // bars is used. If there is none, First throws InvalidOperationException,
                        // which the filter below records as a failure for this type only.
                        anchor ??= FootingDetailSheets.Of(footings.First(f => f.Partition == type.Partition && f.Bars > 0).Element)
                            ?? throw new InvalidOperationException("อ่านเหล็กในฐานไม่ได้");
                        // Type ที่ยังไม่มี Sheet ใช้ Auto Scale · มี Sheet แล้วใช้ Rescale
                        var useScale = type.Sheet is null ? _bar.AutoScale : _bar.Rescale;
                        var layouts = _bar.SetOf(type.Partition);
                        // Fitting the scale applies only when no layout set is chosen and the
                        // relevant scale option is on. A chosen layout set takes precedence.
                        var sheet = FootingDetailSheets.Draw(_document, anchor, type.Partition, _bar.Parts, _bar.NumberPrefix, _bar.NumberStart, _bar.Paper, fit: layouts is null && useScale, layouts);
                        made.Add(sheet.SheetNumber);
                        built.Add(type.Partition);
                        progress.Done();
                        Serilog.Log.Information("Footing Detail sheet {Sheet} ({Type}, {Paper}, from {Anchor}): {Notes}", sheet.SheetNumber, type.Partition,
                            layouts is null ? $"{_bar.Paper.Size}" : "layouts " + string.Join(" + ", layouts.Select(l => l.Name)), anchor.Name, string.Join(" | ", RevitModelWriter.SheetNotes));
                    }
                    catch (Exception exception) when (exception is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                    {
                        fail.Add($"{type.Partition}: {exception.Message}");
                        Serilog.Log.Warning(exception, "Footing Detail: sheet of {Type} failed", type.Partition);
                    }
                }
                // Rolling back when nothing was made keeps the undo list free of empty
                // transactions.
                if (made.Count > 0) transaction.Commit(); else transaction.RollBack();
            }
            catch (OperationCanceledException) { canceled = true; }
            // The transaction changed the model, so cached reads are dropped again before the
            // boxes and type rows are rebuilt.
            _read.Clear();
            Replan();
            if (canceled) { _bar.SetStatus("ยกเลิกแล้ว — ย้อนกลับทั้งหมด ไม่มีอะไรเปลี่ยนในโมเดล"); return; }
            // Types whose sheets were built are unticked, and the view is replanned again so their
            // boxes show as faded.
            if (made.Count > 0) { _bar.Untick(built); Replan(); }   // Type ที่สร้างแล้ว เอาติ๊กออก
            _bar.SetStatus(made.Count > 0
                ? $"สร้างแบบขยายแล้ว {made.Count} แผ่น: {string.Join(" · ", made)}{(fail.Count > 0 ? $" · ไม่สำเร็จ {fail.Count}" : "")}{(skip.Count > 0 ? " · " + string.Join(" · ", skip) : "")} · Ctrl+Z ย้อนได้ทั้งชุด"
                : "สร้างแบบขยายไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล", made.Count == 0 || fail.Count > 0);
            // มีที่สร้างไม่สำเร็จ = ขึ้น card กลางจอ ดูง่าย ไม่ต้องหาในแถบ
            if (fail.Count > 0) _bar.Workbench.ShowNotice("made:" + DateTime.UtcNow.Ticks,
                made.Count > 0 ? $"สร้างแล้ว {made.Count} แผ่น · ไม่สำเร็จ {fail.Count}" : "สร้างแบบขยายไม่สำเร็จ",
                fail.Take(5).ToList(), made.Count > 0);
        }

        void Open(string partition)
        {
            // The sheet is looked up again at click time, so a sheet deleted since the last Replan
            // gives a status message instead of a view change.
            var sheet = new RevitModelWriter(_document).FootingSheetOf(partition);
            if (sheet is null) { _bar.SetStatus("ไม่พบ Sheet ของ Type นี้แล้ว", true); return; }
            _ui.RequestViewChange(sheet);
            _bar.Close();
        }

        /// <summary>
        /// Partition is the grouping key from FootingRebarMaker.Partition. Bars is the count from
        /// FootingDetailSheets.BarsIn, and a value above zero marks a footing usable as a sheet
        /// anchor.
        /// </summary>
        sealed record Footing(FamilyInstance Element, FrFooting Read, Transform Frame, string Partition, int Bars);
    }
}
