/*
 * Runs a Revit command that adds cornice framing pieces around the openings of picked wall faces,
 * shown first as a live orange preview. Run checks the document and framing types, then opens a
 * modeless bar in a Session or brings back the one already open on the same document. Every bar
 * action goes through Request, which queues it while a face pick is running, cancels the pick, and
 * lets PickFaces start it when the pick returns. Show rebuilds the preview and status from the
 * picked faces, the chosen framing type and the bar settings, and Create places all pieces in one
 * transaction. The bar's type, offset and sides are saved to a small text file and read back when
 * the next session opens.
 */
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.WallCornice;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Obtalix.Revit.App.Commands;

/// <summary>Wall cornice: pick wall faces, preview the band around their openings,
/// then add the pieces in a single undoable step.</summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class WallCorniceCommand : CommandBase
{
    /// <summary>
    /// Static so the session and its bar outlive a single run of the command; a later run reuses or
    /// replaces it.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "Wall Cornice";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        // A null document means no model is active; family documents are turned away as well.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        RevitCorniceFamily.Offer(document, "Wall Cornice - Rectangular");

        // With no framing types the bar would have nothing to offer as a section, so the command
        // stops before opening it.
        if (RevitWallCornice.FramingTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มี Structural Framing — โหลดแฟมิลี่ Framing ที่จะใช้เป็นบัวก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // A bar still open on another document is closed, and a fresh session is started for the
        // current one.
        if (_open is { IsOpen: true } open)
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }
            open.Close();
        }

        // ui cannot be null here, because document came from it and passed the check above.
        _open = new Session(this, commandData.Application, ui!);
        _open.Start();
        return Result.Succeeded;
    }

    internal sealed partial class Session
    {
        private readonly WallCorniceCommand _command;
        private readonly UIApplication _application;
        private readonly UIDocument _ui;
        private readonly Autodesk.Revit.DB.Document _document;
        /// <summary>
        /// Main window handle, used to send finish or cancel to a face pick that is running.
        /// </summary>
        private readonly nint _revit;
        private readonly WallCorniceBar _bar;
        private readonly StructurePreview _preview;
        private readonly Dictionary<string, Autodesk.Revit.DB.FamilySymbol> _types;
        /// <summary>
        /// Measured sections, cached by symbol id for the whole session and never cleared.
        /// </summary>
        private readonly Dictionary<Autodesk.Revit.DB.ElementId, CorniceType> _sections = [];
        private readonly List<Autodesk.Revit.DB.Reference> _faces = [];
        /// <summary>
        /// True only while PickObjects is running; Request reads it to decide whether work must
        /// wait.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// Holds only one request, so a newer request made during a pick overwrites an older one.
        /// </summary>
        private (string What, Action Work)? _pending;

        public Session(WallCorniceCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _application = application;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;
            // Symbols are keyed by name; when two share a name, only the first one can be chosen.
            _types = RevitWallCornice.FramingTypes(_document)
                .GroupBy(RevitWallCornice.Name)
                .ToDictionary(g => g.Key, g => g.First());
            var saved = Settings.Load();
            _bar = new WallCorniceBar(
                [.. _types.Keys],
                saved.Type ?? RevitCorniceFamily.First(_document, "Wall Cornice - Rectangular"),
                saved.OffsetMm,
                saved.Sides,
                _revit);
            _preview = StructurePreview.Start(_document);

            _bar.PickFaces += () => Request("pick faces", PickFaces);
            // Finish and Cancel do nothing unless a pick is running.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            // Settings are saved before the redraw is queued, so they are kept even if the redraw
            // fails.
            _bar.Changed += () => { Keep(); Request("settings", () => Show(null)); };
            _bar.TypeChanged += _ => { Keep(); Request("type", () => Show(null)); };
            _bar.Create += () => Request("create", Create);
            // Closing stops the preview; the view refresh is skipped when the document is already
            // gone.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ =>
            {
                _preview.Stop();
                if (_document.IsValidObject) _ui.UpdateAllOpenViews();
            });
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// Validity is checked first, so a closed document is never compared.
        /// </summary>
        public bool IsOn(Autodesk.Revit.DB.Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _bar.SetStatus("กด เลือกผิวผนัง แล้วคลิกผิวด้านที่จะติดบัว (หลายผิวได้) · ✓ Finish · เลือกขนาดบัวจาก Framing ในไฟล์ · Offset · ด้าน · แล้วกด สร้างบัว");
        }

        private void Keep() => Settings.Save(new Settings(_bar.TypeName, _bar.OffsetMm, _bar.Sides));

        private void Request(string what, Action work)
        {
            // The pick blocks, so the work cannot run now: it is stored, the pick is cancelled,
            // and the finally block in PickFaces starts it.
            if (_picking)
            {
                _pending = (what, work);
                RevitPickKeys.Cancel(_revit);
                return;
            }

            Task(what, work);
        }

        private void Task(string what, Action work)
        {
            // Busy is set before the work is queued and cleared in finally, unless the bar closed
            // in the meantime.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may have closed between the request and the time the work runs.
                    if (_bar.IsClosed) return;
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error(ex, "Wall Cornice: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true);
                }
                finally
                {
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            });
        }

        private void PickFaces()
        {
            _picking = true;
            _bar.SetPicking(true);
            // Busy is cleared during the pick so the bar's Finish and Cancel buttons stay usable.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("คลิกผิวผนังด้านที่จะติดบัว · Ctrl+คลิก = เพิ่ม · ✓ Finish = จบ · ✗ Cancel = เลิก");
                var faces = _ui.Selection.PickObjects(
                    ObjectType.Face,
                    new WallFaces(),
                    "Wall Cornice — คลิกผิวผนังด้านที่จะติดบัว แล้วกด Finish");
                // The list is replaced only after a finished pick; a cancelled pick keeps the
                // earlier faces.
                _faces.Clear();
                _faces.AddRange(faces);
                Show(null);
            }
            catch (OperationCanceledException)
            {
                Show(null);
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false);
                // _picking is reset first, so the queued work runs through Task at once and is not
                // queued again.
                if (_pending is (var what, var next)) { _pending = null; Task(what, next); }
            }
        }

        /// <summary>
        /// The section is measured once per framing type and then reused from _sections. With no
        /// type chosen, or a type that no longer exists in the file, it yields null and nothing is
        /// drawn or made.
        /// </summary>
        /// <summary>Whether the chosen type cuts its corners at 45° (its family has a mitre axis).</summary>
        private bool Mitred() => _bar.TypeName is { } name && _types.TryGetValue(name, out var type)
            && type.IsValidObject && RevitCorniceFamily.AxisOf(type) is not null;

        /// <summary>
        /// A null result makes Show draw no boxes and makes Create stop with a prompt to choose a
        /// type.
        /// </summary>
        private CorniceType? Section()
        {
            var name = _bar.TypeName;
            if (name is null || !_types.TryGetValue(name, out var symbol) || !symbol.IsValidObject) return null;
            if (!_sections.TryGetValue(symbol.Id, out var section))
            {
                _sections[symbol.Id] = section = RevitWallCornice.Measure(_document, symbol);
            }

            return section;
        }

        /// <summary>The band laid on every picked face, pieces and all.</summary>
        private List<(CorniceFace Graph, CornicePlan Plan)> Plans(CorniceType section)
        {
            var result = new List<(CorniceFace, CornicePlan)>();
            foreach (var reference in _faces)
            {
                // A face that Read cannot turn into a graph is skipped, so there can be fewer
                // plans than picked faces.
                var graph = RevitWallCornice.Read(_document, reference, 15d);
                if (graph is null) continue;
                result.Add((graph, CornicePlanner.Plan(graph.Openings, section.BandMm, _bar.OffsetMm, _bar.Sides, Mitred())));
            }

            return result;
        }

        private void Show(string? said)
        {
            var section = Section();
            // With no section there are no plans, so the found count shows zero openings.
            var plans = section is null ? [] : Plans(section);
            int openings = plans.Sum(p => p.Graph.Openings.Count);
            _bar.SetFound(_faces.Count, openings);

            // Show the planned pieces in the model as orange boxes.
            var boxes = new List<(Autodesk.Revit.DB.XYZ[] Points, Autodesk.Revit.DB.ColorWithTransparency Fill, Autodesk.Revit.DB.ColorWithTransparency Outline)>();
            if (section is not null)
            {
                // The fourth argument is transparency: the fill is partly see-through and the
                // outline is opaque.
                var fill = new Autodesk.Revit.DB.ColorWithTransparency(242, 163, 58, 90);
                var outline = new Autodesk.Revit.DB.ColorWithTransparency(201, 120, 30, 0);
                foreach (var (face, plan) in plans)
                {
                    foreach (var piece in plan.Pieces) boxes.Add((Box(face, piece, section), fill, outline));
                }
            }

            _preview.ShowBoxes(boxes);
            _ui.UpdateAllOpenViews();

            // Conditions are checked in order: no faces, then no section, then no openings, then
            // the full summary. Lengths are summed in millimetres and divided by 1000 for metres;
            // openings of 2400 and 1800 mm show "4.20".
            string status = _faces.Count == 0 ? "ยังไม่ได้เลือกผิวผนัง"
                : section is null ? "เลือกขนาดบัว (Framing) ก่อน"
                : openings == 0 ? $"{_faces.Count} ผิว · ไม่พบช่องเปิดบนผิวที่เลือก"
                : $"{_faces.Count} ผิว · ช่องเปิด {openings} · บัว {plans.Sum(p => p.Plan.Pieces.Count)} ชิ้น · {(Mitred() ? $"มุมตัด 45° {plans.Sum(p => p.Plan.Miters.Count)} มุม" : $"มุมชน {plans.Sum(p => p.Plan.Joins.Count)} มุม")} · ยาวรวม {plans.Sum(p => p.Graph.Openings.Sum(o => p.Plan.LengthMm(o.Id))) / 1000:0.00} ม. · ตัวอย่างสีส้มบนผนัง";
            // A message passed in, such as the result of Create, goes in front of the summary and
            // sets the third flag.
            _bar.SetStatus(said is null ? status : $"{said} · {status}", false, said is not null);
        }

        /// <summary>The eight corners of a piece's band: its width laid across the
        /// run on the face, its projection standing out of the face.</summary>
        internal static Autodesk.Revit.DB.XYZ[] Box(CorniceFace face, CornicePiece piece, CorniceType section)
        {
            Autodesk.Revit.DB.XYZ P(double u, double v, double o) => RevitWallCornice.At(face, u, v, o);

            // The band straddles the run line, half on each side. Example: a run from (0,0) to
            // (1000,0) with a 100 mm band gives ox 0 and oy 50, so the corners lie at v -50 and
            // +50.
            double half = section.BandMm / 2;
            var du = piece.EndU - piece.StartU;
            var dv = piece.EndV - piece.StartV;
            double length = Math.Sqrt(du * du + dv * dv);
            // A zero-length piece gets no sideways offset, which avoids dividing by zero and
            // leaves a flat box.
            double ox = length > 0 ? -dv / length * half : 0, oy = length > 0 ? du / length * half : 0;
            // u and v use the same units as BandMm; the distance out of the face is converted from
            // millimetres to feet at 304.8 mm per foot.
            double projection = section.ProjectionMm / 304.8;
            // The first four corners lie on the face and the last four repeat them, in the same
            // order, at the projection.
            return
            [
                P(piece.StartU - ox, piece.StartV - oy, 0), P(piece.EndU - ox, piece.EndV - oy, 0),
                P(piece.EndU + ox, piece.EndV + oy, 0), P(piece.StartU + ox, piece.StartV + oy, 0),
                P(piece.StartU - ox, piece.StartV - oy, projection), P(piece.EndU - ox, piece.EndV - oy, projection),
                P(piece.EndU + ox, piece.EndV + oy, projection), P(piece.StartU + ox, piece.StartV + oy, projection),
            ];
        }

        private void Create()
        {
            var section = Section();
            // The symbol itself is needed to place pieces, so its lookup is repeated here.
            if (section is null || _bar.TypeName is not { } name || !_types.TryGetValue(name, out var symbol))
            {
                _bar.SetStatus("เลือกขนาดบัว (Framing) ก่อน", true);
                return;
            }

            // Faces whose plan has no pieces are dropped before the transaction starts.
            var plans = Plans(section).Where(p => p.Plan.Pieces.Count > 0).ToList();
            if (plans.Count == 0)
            {
                _bar.SetStatus("ไม่พบช่องเปิดบนผิวที่เลือก — เลือกผิวผนังก่อน", true);
                return;
            }

            int pieces = 0, joins = 0, miters = 0;
            // All faces go into one transaction, so a single undo removes the whole set; if Make
            // throws, Commit is never reached and Task's catch reports the error.
            using (var tx = new Autodesk.Revit.DB.Transaction(_document, "Wall Cornice"))
            {
                tx.Start();
                foreach (var (face, plan) in plans)
                {
                    var (ids, joined, mitred) = RevitWallCornice.Make(_document, face, plan, symbol, section);
                    pieces += ids.Count;
                    joins += joined;
                    miters += mitred;
                }

                tx.Commit();
            }

            int openings = plans.Sum(p => p.Graph.Openings.Count);
            Log.Information("Wall Cornice: {Faces} face(s), {Openings} opening(s), {Pieces} piece(s) of {Type} ({Band}x{Projection} mm), {Joined} corner(s) joined, {Mitred} mitred, offset {Offset}, {Sides}",
                plans.Count, openings, pieces, name, section.BandMm, section.ProjectionMm, joins, miters, _bar.OffsetMm, _bar.Sides);
            // The faces are cleared so that pressing Create again does not place the same pieces
            // twice; Show then draws an empty preview.
            _faces.Clear();
            // The message reports mitres when any were made; otherwise it reports joined corners.
            Show($"สร้างบัวแล้ว {openings} ช่อง · {pieces} ชิ้น · " + (miters > 0 ? $"มุมตัด 45° {miters}" : $"Join มุม {joins}") + " · Ctrl+Z ย้อนได้ทั้งชุด");
        }

        private sealed class WallFaces : ISelectionFilter
        {
            /// <summary>
            /// Only walls can be picked, and any face on a wall is accepted.
            /// </summary>
            public bool AllowElement(Autodesk.Revit.DB.Element element) => element is Autodesk.Revit.DB.Wall;

            public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position) => true;
        }
    }

    /// <summary>What the bar last said, so it comes back the next time it opens.</summary>
    private sealed record Settings(string? Type, double OffsetMm, CorniceSides Sides)
    {
        /// <summary>
        /// Kept in the user's roaming application data folder.
        /// </summary>
        private static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "wallcornice.txt");

        public static Settings Load()
        {
            try
            {
                if (System.IO.File.Exists(File))
                {
                    var lines = System.IO.File.ReadAllLines(File);
                    // The file has three lines: the type name, the offset in invariant culture,
                    // and the sides enum name. A missing or unreadable line falls back to 0 or
                    // Around.
                    double offset = lines.Length > 1 && double.TryParse(lines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
                    var sides = lines.Length > 2 && Enum.TryParse<CorniceSides>(lines[2], out var parsed) ? parsed : CorniceSides.Around;
                    // An empty first line reads back as null, matching the empty string that Save
                    // writes for no type.
                    return new Settings(lines.Length > 0 && lines[0].Length > 0 ? lines[0] : null, offset, sides);
                }
            }
            catch (IOException)
            {
            }

            // A missing file or an IO error gives the defaults: no type, zero offset, Around.
            return new Settings(null, 0, CorniceSides.Around);
        }

        public static void Save(Settings settings)
        {
            try
            {
                // The folder is created first, so the first save does not fail on a missing path.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllLines(File, [settings.Type ?? "", settings.OffsetMm.ToString(CultureInfo.InvariantCulture), settings.Sides.ToString()]);
            }
            catch (IOException ex)
            {
                // A failed save is only logged; the bar carries on with its current values.
                Log.Warning(ex, "Wall Cornice: could not keep the settings");
            }
        }
    }
}
