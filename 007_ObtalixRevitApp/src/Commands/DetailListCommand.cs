/*
 * Runs a modeless window that lists the footing and beam detail sheets in the open model and lets
 * the user preview, zoom to, open and redraw them. The command keeps one static Session and reuses
 * it for the same document. Session reads the sheets into rows and keeps per-row lookups under the
 * key "Work|partition". It also draws highlight boxes around the source elements and caches a PNG
 * picture of each sheet. All window events are queued through RevitTask into Run, which drops work
 * while another item is running or after the window has closed.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Pdf;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class DetailListCommand : CommandBase
{
    static Session? _open;

    protected override string CommandName => "Detail List";

    protected override Result Run(ExternalCommandData commandData)
    {
        // ActiveUIDocument can be null when no project is open; the null-conditional keeps
        // document null in that case, so the check below also covers a missing UI document.
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        // RebarBendSets.Use is called with the document on every launch, including when the
        // existing window is only brought forward.
        RebarBendSets.Use(document);
        // Only one window is kept across launches. If it is open on the same document it is
        // brought forward; if it is open on another document it is closed first, and a new session
        // replaces it.
        if (_open is { IsOpen: true } existing)
        {
            if (existing.IsOn(document)) { existing.Activate(); return Result.Succeeded; }
            existing.Close();
        }
        // ui cannot be null here, because document was taken from it and passed the null check
        // above.
        _open = new Session(CommandName, ui!, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// Holds the state of one window for one document. Read rebuilds _rows, _targets and _sheets,
    /// and the other handlers look up the shown or chosen row by its key in those maps.
    /// </summary>
    sealed class Session
    {
        readonly string _name;
        readonly UIDocument _ui;
        readonly Document _document;
        readonly DetailListWindow _window;
        readonly StructurePreview _preview;
        /// <summary>
        /// Per row key, the footing anchor or the held beam set found by the last Read; Paint, Zoom
        /// and beam redraws read from it.
        /// </summary>
        readonly Dictionary<string, Target> _targets = new();
        readonly Dictionary<string, ElementId> _sheets = new();
        /// <summary>
        /// Per row key, the last exported picture file together with the row's MadeAt at export
        /// time; Picture reuses the file while that stamp still matches.
        /// </summary>
        readonly Dictionary<string, (DateTime? Stamp, string File)> _pictures = new();
        IReadOnlyList<DlListRow> _rows = [];
        /// <summary>
        /// Set only while Run is executing a work item.
        /// </summary>
        bool _busy;
        readonly IntPtr _revit;

        public Session(string name, UIDocument ui, IntPtr revit)
        {
            _revit = revit;
            _name = name;
            _ui = ui;
            _document = ui.Document;
            _window = new DetailListWindow(revit);
            _preview = StructurePreview.Start(_document);
            _preview.OnlyInVeilView = true;
            // Paint and Picture are queued as two separate items, so a picture export does not
            // hold up the highlight.
            _window.ShownChanged += _ => { Run(Paint); Run(Picture); };
            _window.Update += () => Run(Update);
            _window.Zoom += () => Run(Zoom);
            _window.OpenSheet += key => Run(() => Open(key));
            // This goes straight to RevitTask instead of Run, because Run returns at once when the
            // window is closed. It stops the preview and refreshes the view only if the document
            // is still valid.
            _window.Closed += () => RevitTask.Current.Run(_name, _ =>
            {
                _preview.Stop();
                if (_document.IsValidObject) _ui.RefreshActiveView();
            });
        }

        // One model, one list. A second window wrote to its own copy of the
        // model, so neither saw the other's sheets and both could draw a
        // reinforcement-2 on the same A-01.
        public bool IsOpen => !_window.IsClosed;
        /// <summary>
        /// The validity check comes first, so a session whose document has closed never matches a
        /// new document.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
        public void Activate() => _window.Activate();
        public void Close() => _window.Close();

        /// <summary>
        /// Read and Paint run directly here; only the picture export is queued, through Run.
        /// </summary>
        public void Start()
        {
            _window.Show();
            Read();
            Paint();
            Run(Picture);
        }

        /// <summary>
        /// Every window action goes through here. An item that arrives while another is running is
        /// dropped, not deferred. If the document is no longer valid, the window is closed instead.
        /// Only Revit, invalid-operation, argument and IO errors are logged and shown in the status
        /// line; any other exception is not caught here.
        /// </summary>
        void Run(Action work) => RevitTask.Current.Run(_name, _ =>
        {
            if (_window.IsClosed || _busy) return;
            if (!_document.IsValidObject) { _window.Close(); return; }
            _busy = true;
            try { work(); }
            catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException or IOException)
            {
                Serilog.Log.Error(error, "{Name} failed", _name);
                _window.SetStatus($"ทำไม่สำเร็จ: {error.Message}", error: true);
            }
            finally { _busy = false; }
        });

        /// <summary>
        /// Rebuilds every row from scratch: the key maps are cleared first, and one row is added
        /// per footing sheet and per beam sheet that RevitModelWriter reports.
        /// </summary>
        void Read()
        {
            _targets.Clear();
            _sheets.Clear();
            var rows = new List<DlListRow>();
            var writer = new RevitModelWriter(_document);

            foreach (var (sheet, partition, state) in writer.FootingSheets())
            {
                var anchor = FootingDetailSheets.Held(_document, state);
                var standIn = anchor is null ? FootingDetailSheets.StandIn(_document, partition) : null;
                var headline = anchor ?? standIn;
                // For example, a footing on partition P1 gets the key "Footing|P1", and beam rows
                // use the "Beam|" prefix. Paint, Picture, Zoom, Open and Update all find the row
                // again through this key.
                var key = $"{DlWork.Footing}|{partition}";
                _targets[key] = new Target(headline, null);
                _sheets[key] = sheet.Id;
                var notes = anchor is null ? Array.Empty<FdBarNote>()
                    : FootingDetailSheets.Notes(_document, anchor.Bars);
                var status = FdList.Status(state, anchor is not null, notes);
                var read = headline?.Read;
                // The scale comes from the placed view whose stored source ends in "|Plan". If
                // there is none, the state's recorded scale is used, or 0 when there is no state.
                rows.Add(new DlListRow(DlWork.Footing, partition, sheet.SheetNumber, partition,
                    $"{headline?.Footing.Symbol.Name ?? "–"}{(read is null ? "" : $" · {read.WidthMm:0}×{read.LengthMm:0}×{read.ThicknessMm:0}")} · {(headline is null ? 0 : RevitFootingRebarReader.SameType(headline.Footing).Count)} ฐาน",
                    state?.AnchorName ?? standIn?.Name ?? "–",
                    ScaleOn(sheet, "|Plan") is var scale && scale > 0 ? scale : state?.Scale ?? 0,
                    status, StandIn: status == FdStatus.AnchorGone ? standIn?.Name : null,
                    Changes: state is not null && anchor is not null
                        ? FdList.Changes(state.Bars, notes) : [],
                    MadeAt: state?.MadeAt,
                    CanUpdate: headline is not null, Layout: state?.Layout));
            }

            foreach (var (sheet, partition, state) in writer.BeamSheets())
            {
                // With no saved state, the beams are found by partition alone; otherwise they are
                // found from the state.
                var held = state is null
                    ? BeamDetailSheets.ByPartition(_document, partition)
                    : BeamDetailSheets.Of(_document, state);
                var key = $"{DlWork.Beam}|{partition}";
                _targets[key] = new Target(null, held);
                _sheets[key] = sheet.Id;
                // Counts the beam ids in the saved state that no longer resolve to an element.
                var missing = state is null ? 0 : state.Beams.Count(id => _document.GetElement(id) is null);
                var notes = held is null ? Array.Empty<FdBarNote>() : BeamDetailSheets.Notes(_document, held.Bars);
                // Without a state the status is Unknown. A missing beam set or any deleted beam
                // gives AnchorGone. Otherwise a footing-shaped state is built from the beam bars,
                // so FdList.Status compares them the same way.
                var status = state is null ? FdStatus.Unknown
                    : held is null ? FdStatus.AnchorGone
                    : missing > 0 ? FdStatus.AnchorGone
                    : FdList.Status(
                        new FdSheetState("beam", "", 1, [], state.Bars, state.MadeAt), true, notes);
                var read = held?.Read;
                // For beam rows the anchor column shows the element id of the first read beam.
                rows.Add(new DlListRow(DlWork.Beam, partition, sheet.SheetNumber, partition,
                    read is null ? "ไม่พบคานต้นแบบ" : $"{read.Title} · {read.Beams.Count} คาน",
                    read is null ? "–" : read.Beams[0].Id.Value.ToString(CultureInfo.InvariantCulture),
                    ScaleOn(sheet, "|Elevation") is var fit && fit > 0 ? fit : 0,
                    status,
                    StandIn: missing > 0 && held is not null ? $"เหลือ {held.Read.Beams.Count} คาน" : null,
                    Changes: state is not null && held is not null && missing == 0
                        ? FdList.Changes(state.Bars, notes, DetailList.BeamSideWord) : [],
                    MadeAt: state?.MadeAt, CanUpdate: held is not null && held.Bars.Count > 0,
                    Layout: state?.Layout));
            }

            _rows = rows;
            _window.SetLibrary(Library());
            _window.SetRows(rows);
            // The status line names at most the first three sheets that are not UpToDate.
            var attention = rows.Count(r => r.Status != FdStatus.UpToDate);
            _window.SetStatus(rows.Count == 0 ? "ยังไม่มีแบบขยายในไฟล์นี้"
                : attention == 0 ? $"{rows.Count} แผ่น ทันสมัยทั้งหมด"
                : string.Join(" · ", rows.Where(r => r.Status != FdStatus.UpToDate).Take(3)
                    .Select(r => $"{r.Sheet} {FdList.StatusText(r.Status, r.StandIn)}")), error: false);
        }

        /// <summary>
        /// Groups the saved layouts by kind of work. Each group's default is the layout named by
        /// DetailLayout.Defaults, or null when there is none for that kind.
        /// </summary>
        static IReadOnlyDictionary<DlWork, (IReadOnlyList<string> Names, string Default)> Library()
        {
            var dir = DetailLayoutCommand.Folder;
            var defaults = DetailLayout.Defaults(dir);
            return DetailLayout.Load(dir)
                .GroupBy(l => l.Work)
                .ToDictionary(g => g.Key,
                    g => ((IReadOnlyList<string>)g.Select(l => l.Name).ToList(),
                        defaults.TryGetValue(g.Key, out var d) ? d : null));
        }

        /// <summary>
        /// Returns 0 when no placed view carries a stored source ending in the given text.
        /// </summary>
        int ScaleOn(ViewSheet sheet, string ending)
            => sheet.GetAllPlacedViews().Select(_document.GetElement).OfType<View>()
                .FirstOrDefault(v => ManagedElementStorage.Read(v)?.Source?.EndsWith(ending, StringComparison.Ordinal) == true)
                ?.Scale ?? 0;

        void Paint()
        {
            var boxes = new List<(XYZ[] Corners, ColorWithTransparency Color, ColorWithTransparency Edge)>();
            var fill = new ColorWithTransparency(240, 154, 94, 0);      // Obtalix orange
            var edge = new ColorWithTransparency(144, 92, 56, 0);
            // The highlight follows the row currently shown in the window; with no shown row,
            // target is null and an empty box list is sent, which clears earlier boxes.
            Target? target = _window.Shown is { } key && _targets.TryGetValue(key, out var found) ? found : null;
            if (target?.Footing is { } anchor && anchor.Footing.IsValidObject)
            {
                // The read sizes are in millimetres; everything handed to
                // ShowBoxes is feet.
                XYZ P(double x, double y, double z) => anchor.Frame.OfPoint(new XYZ(x / 304.8, y / 304.8, z / 304.8));
                // For example, with a width of 1000 mm, x runs from -15 mm to 1015 mm, which is
                // about -0.049 ft to 3.33 ft. Frame then places these local points in the model.
                var w = anchor.Read.WidthMm;
                var l = anchor.Read.LengthMm;
                var t = anchor.Read.ThicknessMm;
                boxes.Add((
                [
                    P(-15, -15, -15), P(w + 15, -15, -15), P(w + 15, l + 15, -15), P(-15, l + 15, -15),
                    P(-15, -15, t + 15), P(w + 15, -15, t + 15), P(w + 15, l + 15, t + 15), P(-15, l + 15, t + 15),
                ], fill, edge));
            }
            // The Beams are what the Sheet is cut through, so they outline
            // with it. A tight box — it is what is marked, so grow it a little
            // and nothing hides behind it.
            foreach (var beam in target?.Beam?.Read.Beams ?? [])
                if (beam.IsValidObject && beam.get_BoundingBox(null) is { } b)
                {
                    // 15 / 304.8 is about 0.049 ft.
                    var grow = 15 / 304.8;          // 15 mm either side
                    var lo = b.Min - new XYZ(grow, grow, grow);
                    var hi = b.Max + new XYZ(grow, grow, grow);
                    boxes.Add((
                    [
                        new(lo.X, lo.Y, lo.Z), new(hi.X, lo.Y, lo.Z), new(hi.X, hi.Y, lo.Z), new(lo.X, hi.Y, lo.Z),
                        new(lo.X, lo.Y, hi.Z), new(hi.X, lo.Y, hi.Z), new(hi.X, hi.Y, hi.Z), new(lo.X, hi.Y, hi.Z),
                    ], fill, edge));
                }
            // An open Sheet replaces the veil, so only while a view is open.
            _preview.VeilView = (_ui.ActiveView is ViewSheet ? null : _ui.ActiveView.Id);
            // A fresh list is passed each call, so the previous row's boxes go away.
            _preview.ShowBoxes(boxes);
            _ui.RefreshActiveView();
        }

        void Picture()
        {
            // Returns without a message when no row is shown or its sheet no longer exists.
            if (_window.Shown is not { } key || !_sheets.TryGetValue(key, out var sheetId)
                    || _document.GetElement(sheetId) is not ViewSheet sheet)
                return;
            // Per Sheet, and rebuilt once the model says it changed.
            var stamp = _rows.FirstOrDefault(r => r.Key == key)?.MadeAt;
            // The cache is used only while the stamp matches and the file is still on disk.
            if (_pictures.TryGetValue(key, out var cached) && cached.Stamp == stamp
                    && File.Exists(cached.File))
            { _window.SetPicture(key, cached.File, ""); return; }

            _window.SetPicture(key, null, "กำลังสร้างภาพแผ่น…");
            var folder = Path.Combine(Path.GetTempPath(), "OBTALIX", "detail-list");
            Directory.CreateDirectory(folder);
            // Unique per render, never overwritten — a viewer holding the
            // previous file open would otherwise crash Revit on the next one.
            var name = $"{sheet.UniqueId}-{DateTime.Now:HHmmssfff}";
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(folder, name),
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = 1600,
            };
            // Only this one sheet is exported.
            options.SetViewsAndSheets([sheet.Id]);

            var stopwatch = Stopwatch.StartNew();
            _document.ExportImage(options);
            // The search accepts anything between the base name and .png, so whatever name
            // ExportImage actually writes under that base is found.
            var file = Directory.GetFiles(folder, name + "*.png").FirstOrDefault();
            Serilog.Log.Information("Detail List: picture of {Sheet} in {Ms} ms", sheet.SheetNumber, stopwatch.ElapsedMilliseconds);
            if (file is null) { _window.SetPicture(key, null, "สร้างภาพแผ่นไม่ได้"); return; }
            // The previous file is deleted only if the new render produced a different path. A
            // failed delete is ignored and leaves the old file in the temp folder.
            if (_pictures.TryGetValue(key, out var last) && last.File != file)
                try { File.Delete(last.File); } catch (IOException) { }   // an old re-selection may still show it
            _pictures[key] = (stamp, file);
            _window.SetPicture(key, file, "");
        }

        void Zoom()
        {
            // A footing row zooms to its single anchor footing, while a beam row zooms to those of
            // its beams that are still valid.
            var shown = _window.Shown is { } key && _targets.TryGetValue(key, out var target)
                ? target.Footing is { } footing ? [footing.Footing.Id]
                  : target.Beam?.Read.Beams.Where(b => b.IsValidObject).Select(b => b.Id).ToList() ?? []
                : [];
            if (shown.Count == 0) { _window.SetStatus("แถวนี้ไม่มีต้นแบบในโมเดล", error: true); return; }
            _ui.ShowElements(shown);
        }

        void Update()
        {
            // Each chosen entry pairs a row with the layout name picked for it, which may be null.
            var done = _window.Chosen;
            if (done.Count == 0) { _window.SetStatus("ยังไม่ได้ติ๊กแผ่นที่จะอัปเดต", error: true); return; }
            var writer = new RevitModelWriter(_document);
            // States are keyed by partition. A repeated partition would make ToDictionary throw
            // ArgumentException, which Run reports in the status line.
            var states = writer.FootingSheets().ToDictionary(s => s.Item2, s => s.Item3);
            var layouts = DetailLayout.Load(DetailLayoutCommand.Folder);

            var made = new List<string>();
            var failed = new List<string>();
            var rebound = new List<string>();
            var cancelled = false;
            using (var run = new SheetRun("อัปเดตแบบขยาย", _revit, done.Count))
            try
            {
                // All chosen sheets are drawn in one transaction, so the result can be undone as a
                // single step.
                using (var tx = new Transaction(_document, "Detail List: อัปเดตแบบขยาย"))
                {
                    tx.Start();
                    // Per-view regens are unavoidable with DetailUse
                    // overridden; swallow the benign warnings but keep the
                    // errors, which still fail the draw.
                    var options = tx.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings(_name));
                    tx.SetFailureHandlingOptions(options);
                    // Each row has its own try, so a failing sheet is recorded and the loop moves
                    // on to the next one.
                    foreach (var (row, layoutName) in done)
                    {
                        run.Next(row.Sheet);
                        try
                        {
                            ViewSheet sheet;
                            if (row.Work == DlWork.Footing)
                            {
                                var state = states.GetValueOrDefault(row.Partition);
                                var anchor = FootingDetailSheets.Held(_document, state)
                                    ?? FootingDetailSheets.StandIn(_document, row.Partition)
                                    ?? throw new InvalidOperationException("ไม่มีฐานใน Type นี้ที่มีเหล็ก");
                                // Records sheets that are now drawn from a different footing than
                                // the one stored in their state.
                                if (state is not null && anchor.Footing.UniqueId != state.Anchor)
                                    rebound.Add(row.Sheet + " ผูกกับ " + anchor.Name);
                                // The saved parts are reused when there are any; otherwise every
                                // part is drawn.
                                IReadOnlySet<FrSheetPart> parts = state is { Parts.Count: > 0 }
                                    ? state.Parts.ToHashSet() : FdQuick.AllParts;
                                // The Layouts the partition's Sheets were drawn
                                // with first, then the chosen Layout.
                                var names = FootingDetailSheets.SetOf(layouts, new RevitModelWriter(_document)
                                    .FootingSheetSet(row.Partition).Select(s => s.Item3?.Layout))
                                    ?? FootingDetailSheets.SetOf(layouts, [layoutName]);
                                sheet = FootingDetailSheets.Draw(_document, anchor, row.Partition, parts,
                                    "F-", 1, null, names is null && _window.Rescale, names);
                            }
                            else
                            {
                                // Beam rows are redrawn from the beams found by the last Read, not
                                // looked up again here.
                                var held = _targets.GetValueOrDefault(row.Key)?.Beam;
                                if (held is null) throw new InvalidOperationException("ไม่พบคานต้นแบบ");
                                var layout = layoutName is null ? null : layouts
                                    .FirstOrDefault(l => l.Work == DlWork.Beam && l.Name == layoutName);
                                sheet = BeamDetailSheets.Draw(_document, held, row.Partition, layout,
                                    "B-", 1, FdQuick.Paper("A3"));
                            }
                            // The number recorded is that of the sheet the draw returns.
                            made.Add(sheet.SheetNumber);
                            run.Done();
                            Serilog.Log.Information("Detail List: {Sheet} ({Work} {Partition}, {Layout}) drawn again: {Notes}",
                                sheet.SheetNumber, row.Work, row.Partition, layoutName ?? "-",
                                string.Join(" | ", RevitModelWriter.SheetNotes));
                        }
                        catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                        { failed.Add($"{row.Sheet}: {error.Message}"); Serilog.Log.Warning(error, "Detail List: {Sheet} failed", row.Sheet); }
                    }
                    // The transaction commits when at least one sheet was drawn, and the failed
                    // ones are left out.
                    if (made.Count > 0) tx.Commit(); else tx.RollBack();
                }
            }
            catch (OperationCanceledException)
            {
                // Nothing is written until the transaction commits, so
                // cancelling reverts the whole update — every Sheet, not
                // just the one on screen.
                cancelled = true;
                made.Clear();
            }

            if (cancelled)
            {
                // The model is read again so the list matches the rolled-back model.
                Read();
                Paint();
                _window.SetStatus("ยกเลิกแล้ว — ย้อนกลับทั้งหมด ไม่มีอะไรเปลี่ยนในโมเดล", error: false);
                return;
            }
            // Rows are unticked by matching their sheet number against the drawn numbers, so a row
            // whose redraw returned a different number stays ticked.
            _window.Untick(done.Where(c => made.Contains(c.Item1.Sheet)).Select(c => c.Item1.Key));
            Read();
            Paint();
            // The status is shown as an error when nothing was drawn or when any row failed.
            // Failure details are cut to the first three.
            _window.SetStatus(made.Count == 0
                ? "อัปเดตไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (failed.Count > 0 ? ": " + string.Join(" · ", failed.Take(3)) : "")
                : $"อัปเดตแล้ว {made.Count} แผ่น: {string.Join(" · ", made)}"
                    + (rebound.Count > 0 ? $" · {string.Join(" · ", rebound)}" : "")
                    + (failed.Count > 0 ? $" · ไม่สำเร็จ {failed.Count}: {string.Join(" · ", failed.Take(3))}" : "")
                    + " · Ctrl+Z ย้อนได้ทั้งชุด",
                error: made.Count == 0 || failed.Count > 0);
            // Redrawn Sheets get a fresh picture.
            foreach (var (row, _) in done) _pictures.Remove(row.Key);
            // Called directly, because this already runs inside Run with _busy set, and a queued
            // Run would be dropped.
            Picture();
        }

        void Open(string key)
        {
            // Asks Revit to switch to the sheet; if the sheet has been deleted since the last
            // Read, only the status line changes.
            if (_sheets.TryGetValue(key, out var id) && _document.GetElement(id) is ViewSheet sheet)
                _ui.RequestViewChange(sheet);
            else _window.SetStatus("ไม่พบ Sheet นี้แล้ว", error: true);
        }

        /// <summary>
        /// Read sets Footing for footing rows and Beam for beam rows, and the other is null.
        /// </summary>
        sealed record Target(FootingDetailSheets.Anchor? Footing, BeamDetailSheets.Held? Beam);
    }
}
