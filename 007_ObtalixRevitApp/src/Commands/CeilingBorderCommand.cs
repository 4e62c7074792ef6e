/*
 * Runs a Revit command that places structural framing pieces along the edges of chosen ceilings.
 * Run checks for a project document with framing types, then brings back the open Session or
 * replaces it with a new one. Bar events go through Request, which holds work back while a pick is
 * running, and Task, which runs work in the Revit API context through RevitTask and reports
 * failures on the bar. Show replans every ceiling and redraws the orange preview, and Create
 * places, rolls, joins and mitres the pieces in one transaction. Settings keeps the type name and
 * holes choice in a two-line text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.WallCornice;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Border a ceiling with framing: pick ceilings, pick a structural framing type, and runs
/// follow the boundary, with a live preview and one Undo for the whole set.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class CeilingBorderCommand : CommandBase
{
    protected override string CommandName => "Ceiling Border";
    /// <summary>
    /// Holds the current session across runs of the command, so a second run reuses or replaces it
    /// instead of opening another bar.
    /// </summary>
    static Session _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        RevitCorniceFamily.Offer(document, "Ceiling Border - Rectangular");
        if (RevitWallCornice.FramingTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มี Structural Framing — โหลดแฟมิลี่ Framing ที่จะใช้เป็นบัวก่อน แล้วสั่งใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        var open = _open;
        if (open != null && open.IsOpen)
        {
            // On the same document the existing bar is brought forward. On another document the
            // old bar is closed first and a new session takes over.
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }

            open.Close();
        }

        _open = new Session(this, commandData.Application, ui);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One session at a time.</summary>
    sealed partial class Session
    {
        readonly CeilingBorderCommand _command;
        readonly UIDocument _ui;
        readonly Document _document;
        readonly nint _revit;
        readonly CeilingBorderBar _bar;
        readonly StructurePreview _preview;
        /// <summary>
        /// Keyed by type name. GroupBy keeps the first symbol when two types share a name, so
        /// ToDictionary cannot meet a duplicate key.
        /// </summary>
        readonly Dictionary<string, FamilySymbol> _types;
        /// <summary>
        /// Caches the measured section per framing type id. Section fills it the first time a type
        /// is used.
        /// </summary>
        readonly Dictionary<ElementId, CorniceType> _sections = new();
        readonly List<ElementId> _ceilings = new();
        /// <summary>
        /// True while PickObjects is running. Request then stores its work in _pending instead of
        /// starting it.
        /// </summary>
        bool _picking;
        (string What, Action Work)? _pending;

        public Session(CeilingBorderCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;
            _types = RevitWallCornice.FramingTypes(_document)
                .GroupBy(RevitWallCornice.Name)
                .ToDictionary(g => g.Key, g => g.First());
            var settings = Settings.Load();
            _bar = new CeilingBorderBar(_types.Keys.ToList(),
                settings.Type ?? RevitCorniceFamily.First(_document, "Ceiling Border - Rectangular"), settings.Holes, _revit);
            _preview = StructurePreview.Start(_document);

            _bar.Pick += () => Request("pick", Pick);
            // Finish and Cancel only send keys to the Revit window while a pick is running. At
            // other times they do nothing.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            // A change on the bar saves the choice first, then replans and redraws with the new
            // type or holes setting.
            _bar.Changed += () =>
            {
                Keep();
                Request("settings", () => Show(null));
            };
            _bar.Create += () => Request("create", Create);
            // Closing stops the preview in the API context. The view refresh is skipped if the
            // document has been closed meanwhile.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ =>
            {
                _preview.Stop();
                if (_document.IsValidObject)
                {
                    _ui.UpdateAllOpenViews();
                }
            });
        }

        public bool IsOpen => !_bar.IsClosed;
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            // Ceilings already selected in Revit seed the list. The first preview is drawn only
            // when at least one was found.
            _ceilings.AddRange(_ui.Selection.GetElementIds().Where(id => _document.GetElement(id) is Ceiling));
            if (_ceilings.Count > 0)
            {
                Task("start", () => Show(null));
            }
        }

        /// <summary>The framing type and the holes choice keep across files.</summary>
        void Keep() => Settings.Save(new Settings(_bar.TypeName, _bar.Holes));

        void Request(string what, Action work)
        {
            // Only the latest request is kept, so a second request during the same pick replaces
            // the first. Cancelling the pick makes PickObjects throw, and Pick's finally block
            // then runs the stored work.
            if (_picking)
            {
                _pending = (what, work);
                RevitPickKeys.Cancel(_revit);
                return;
            }

            Task(what, work);
        }

        void Task(string what, Action work)
        {
            // The bar is marked busy before the work is queued. The finally block clears it unless
            // the bar has closed.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may have been closed between queueing and running, so queued work is
                    // dropped.
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Failed, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Log.Error(exception, "Ceiling Border: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + exception.Message, true, false);
                }
                finally
                {
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        void Pick()
        {
            _picking = true;
            _bar.SetPicking(true);
            // Busy is cleared during the pick so the bar's Finish and Cancel buttons stay usable.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("เลือกฝ้า: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายบาน · ✓ Finish = จบ", false, true);
                // The current ceilings are passed as the preselection, so a pick edits the set
                // instead of starting over. Ids whose elements are gone are dropped.
                var preselected = _ceilings.Select(id => _document.GetElement(id)).Where(e => e != null).Select(e => new Reference(e)).ToList();
                var picked = _ui.Selection.PickObjects(ObjectType.Element, new CeilingsOnly(),
                    "Ceiling Border — เลือกฝ้า แล้วกด Finish", preselected);
                _ceilings.Clear();
                _ceilings.AddRange(picked.Select(r => r.ElementId));
                Show(null);
            }
            catch (OperationCanceledException)
            {
                // Escape, or a cancel sent by Request, keeps the previous set and just redraws it.
                Show(null);
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false);
                // The pending work runs after _picking is cleared, so Request's check does not
                // hold it back again.
                if (_pending is { } pending)
                {
                    _pending = null;
                    Task(pending.What, pending.Work);
                }
            }
        }

        /// <summary>Whether the chosen type cuts its corners at 45° (its family has a mitre axis).</summary>
        private bool Mitred() => _bar.TypeName is { } name && _types.TryGetValue(name, out var type)
            && type.IsValidObject && RevitCorniceFamily.AxisOf(type) is not null;

        CorniceType Section()
        {
            var name = _bar.TypeName;
            // Returns null when no type is chosen, the name is unknown, or the symbol is no longer
            // valid. Callers treat null as no section chosen.
            if (name == null || !_types.TryGetValue(name, out var framing) || !framing.IsValidObject)
            {
                return null;
            }

            return _sections.TryGetValue(framing.Id, out var section) ? section : _sections[framing.Id] = RevitWallCornice.Measure(_document, framing);
        }

        /// <returns>
        /// Pieces with the face each belongs to, the joins and mitres between them, the total
        /// length, and the count of curved edges.
        /// </returns>
        (List<(CorniceFace Face, CornicePiece Piece)> Pieces, List<CorniceJoin> Joins, List<CorniceMiter> Miters, double Length, int Curved) Plan(CorniceType section)
        {
            var pieces = new List<(CorniceFace Face, CornicePiece Piece)>();
            var joins = new List<CorniceJoin>();
            var miters = new List<CorniceMiter>();
            var miter = Mitred();
            double length = 0;
            int curved = 0;
            // Ceilings that were deleted or whose outline cannot be read are skipped without a
            // message.
            foreach (var id in _ceilings)
            {
                if (_document.GetElement(id) is not Ceiling ceiling)
                {
                    continue;
                }

                var outline = RevitCeilingBorder.Read(_document, ceiling);
                if (outline == null)
                {
                    continue;
                }

                curved += outline.CurvedEdges;
                var planned = CeilingBorderPlanner.Plan(outline.Loops, _bar.Holes, outline.Underside, section.BandMm, section.ProjectionMm, miter);
                var faces = planned.Faces.ToDictionary(f => f.Id, f => RevitCeilingBorder.Face(ceiling, f));
                // The planner numbers joins and mitres within one ceiling's pieces. The offset
                // moves them into the combined list: if the first ceiling gave 4 pieces, the
                // second's join (0,1) becomes (4,5).
                int offset = pieces.Count;
                foreach (var band in planned.Bands.Pieces)
                {
                    pieces.Add((faces[band.OpeningId], band));
                }

                joins.AddRange(planned.Bands.Joins.Select(j => new CorniceJoin(j.A + offset, j.B + offset)));
                miters.AddRange(planned.Bands.Miters.Select(m => m with { A = m.A + offset, B = m.B + offset }));
                // Lengths are in millimetres, like BandMm and ProjectionMm, and are summed over
                // every ceiling.
                length += planned.Bands.Lengths.Values.Sum();
            }

            return (pieces, joins, miters, length, curved);
        }

        void Show(string said)
        {
            var section = Section();
            (var pieces, var joins, var miters, var length, int curved) = section is null ? (new List<(CorniceFace Face, CornicePiece Piece)>(), new List<CorniceJoin>(), new List<CorniceMiter>(), 0d, 0) : Plan(section);
            _bar.SetFound(_ceilings.Count, pieces.Count);
            var geometry = new List<(XYZ[] Outline, ColorWithTransparency Fill, ColorWithTransparency Line)>();
            if (section is not null)
            {
                var fill = new ColorWithTransparency(242, 163, 58, 90);
                var edge = new ColorWithTransparency(201, 120, 30, 0);
                foreach (var pair in pieces)
                {
                    geometry.Add((WallCorniceCommand.Session.Box(pair.Face, pair.Piece, section), fill, edge));
                }
            }

            _preview.ShowBoxes(geometry);
            _ui.UpdateAllOpenViews();
            // Three cases: no ceilings, no section, or a summary. Length is shown in metres, e.g.
            // 12500 mm shows as 12.50.
            string message = _ceilings.Count == 0
                ? "ยังไม่ได้เลือกฝ้า"
                : section is null
                    ? "เลือกขนาดบัว (Framing) ก่อน"
                    : $"{_ceilings.Count} ฝ้า · บัว {pieces.Count} ชิ้น · {(miters.Count > 0 ? $"มุมตัด 45° {miters.Count} · " : "")}มุมชน {joins.Count} · ยาวรวม {length / 1000:0.00} ม. · ตัวอย่างสีส้ม" + (curved > 0 ? $" · ขอบโค้ง {curved} เส้น ใช้เป็นเส้นตรง (รอบนี้รองรับขอบตรง)" : "");
            // A message passed in, such as the creation summary, is put in front of the current
            // summary.
            _bar.SetStatus(said == null ? message : said + " · " + message, false, said != null);
        }

        void Create()
        {
            var section = Section();
            if (section is null || _bar.TypeName is not { } name || !_types.TryGetValue(name, out var framing))
            {
                _bar.SetStatus("เลือกขนาดบัว (Framing) ก่อน", true, false);
                return;
            }

            (var pieces, var joins, var miters, double length, _) = Plan(section);
            // Each piece gets a roll direction from its ceiling's underside coefficients, (-A, -B,
            // 1) normalised. A flat underside with A = B = 0 gives straight up, (0, 0, 1). It is
            // null when the host is not a ceiling or its outline cannot be read.
            var roll = pieces.Select(pair => pair.Face.Host is Ceiling ceiling && RevitCeilingBorder.Read(_document, ceiling) is { } outline
                ? new XYZ(-outline.Underside.A, -outline.Underside.B, 1).Normalize() : null).ToList();
            // This check comes after roll is built but before any transaction, so an empty plan
            // leaves the document untouched.
            if (pieces.Count == 0)
            {
                _bar.SetStatus("ไม่มีบัวให้สร้าง — เลือกฝ้าก่อน", true, false);
                return;
            }

            int created, made;
            using (var trace = new Transaction(_document, "Ceiling Border"))
            {
                trace.Start();
                var elements = RevitWallCornice.Place(_document, pieces, framing, section, "Ceiling Border");
                // roll is indexed by element position, pairing each placed element with the piece
                // at the same index.
                for (int i = 0; i < elements.Count; i++)
                {
                    if (roll[i] is not null)
                    {
                        RevitWallCornice.Roll(_document, elements[i], roll[i]);
                    }
                }

                // The document is regenerated after placing and rolling, before joins and mitres
                // are applied.
                _document.Regenerate();
                made = RevitWallCornice.JoinAll(_document, elements, joins);
                RevitCorniceFamily.SetMiters(_document, elements, miters);
                created = elements.Count;
                // Placing, rolling, joining and mitring all commit in this one transaction, so a
                // single Undo removes the whole set.
                trace.Commit();
            }

            Log.Information("Ceiling Border: {Ceilings} ceiling(s), holes {Holes}, {Pieces} piece(s) of {Type} ({Band}x{Projection} mm), {Joined}/{Joins} corner(s) joined, {Length:0} mm long",
                _ceilings.Count, _bar.Holes, created, name, section.BandMm, section.ProjectionMm, made, joins.Count, length);
            // The set is cleared after creation. Show then reports no ceilings, with the creation
            // summary in front.
            _ceilings.Clear();
            Show($"สร้างบัวแล้ว {created} ชิ้น · Join มุม {made} · ยาวรวม {length / 1000:0.00} ม. · Ctrl+Z ย้อนได้ทั้งชุด");
        }

        /// <summary>Only elements the ceiling border accepts.</summary>
        sealed class CeilingsOnly : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitCeilingBorder.Offered(element);
            /// <summary>
            /// Only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }

    /// <summary>The framing remembers across files — like the cornice type.</summary>
    sealed record Settings(string Type, bool Holes)
    {
        /// <summary>
        /// Stored under the user's roaming application data folder, so the choice is shared by
        /// every model the user opens.
        /// </summary>
        static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "ceilingborder.txt");

        public static Settings Load()
        {
            try
            {
                if (System.IO.File.Exists(File))
                {
                    var lines = System.IO.File.ReadAllLines(File);
                    // The first line is the type name, and an empty line means none. The second
                    // line turns holes on only when it reads exactly "holes".
                    return new Settings(lines.Length > 0 && lines[0].Length > 0 ? lines[0] : null, lines.Length > 1 && lines[1] == "holes");
                }
            }
            catch (IOException)
            {
            }

            // A missing file, or an IOException while reading it, gives no type and holes off.
            return new Settings(null, false);
        }

        public static void Save(Settings settings)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                // A null type is written as an empty line, which Load reads back as null.
                System.IO.File.WriteAllLines(File, new[] { settings.Type ?? "", settings.Holes ? "holes" : "outer" });
            }
            catch (IOException exception)
            {
                Log.Warning(exception, "Ceiling Border: could not keep the settings");
            }
        }
    }
}
