using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.WallCornice;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using ADB = Autodesk.Revit.DB;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Apply a cornice band along walls. The band's size is a Structural Framing type in the file. In
/// horizontal mode the picked wall faces are traced at the chosen level + height and the band runs along
/// them, joined and mitred where the runs meet; in vertical mode points picked on a wall face start bands
/// that run up the wall's height, leaving the openings free. The pieces are previewed on the walls and
/// placed in one transaction.
/// </summary>
public sealed partial class WallSweepCommand : CommandBase
{
    /// <summary>
    /// Only one session is kept across runs, so a second run on the same document brings back the
    /// open bar instead of opening another.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "Wall Sweep";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? ui = commandData.Application.ActiveUIDocument;
        ADB.Document? document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // This runs before the framing check, so the count below can include what it offers.
        RevitCorniceFamily.Offer(document, "Wall Sweep - Rectangular");
        if (RevitWallCornice.FramingTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มี Structural Framing — โหลดแฟมิลี่ Framing ที่จะใช้เป็นบัวก่อน แล้วสั่งใหม่",
                MessageKind.Info);
            return Result.Cancelled;
        }

        // A session already open on this document is brought back rather than opening a second bar.
        if (_open is { } open && open.IsOpen)
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }

            open.Close();
        }

        // ui is non-null here because document was read through it and was checked for null above.
        _open = new Session(this, commandData.Application, ui!);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>The keepable part of the strip: what kind of band and where. The band's SIZE is the picked
    /// Structural Framing symbol itself (Revit, not this keeps) — so there's no width box to store.</summary>
    private sealed record Settings(string? Type, string? Level, double HeightMm, bool Vertical)
    {
        private static string File => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "wallsweep.txt");

        public static Settings Load()
        {
            try
            {
                if (System.IO.File.Exists(File))
                {
                    string[] lines = System.IO.File.ReadAllLines(File);
                    // A missing or empty line reads as null, so a short or blank file still loads.
                    string? At(int i) => lines.Length > i && lines[i].Length > 0 ? lines[i] : null;

                    // The height is parsed with the invariant culture to match Save. A value that
                    // can't be parsed becomes 0. Only "v" means vertical, and anything else means
                    // horizontal.
                    return new Settings(At(0), At(1),
                        At(2) is { } h && double.TryParse(h, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double hh) ? hh : 0,
                        At(3) == "v");
                }
            }
            catch (System.IO.IOException)
            {
            }

            return new Settings(null, null, 0, false);
        }

        public static void Save(Settings settings)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
                // This fixed four-line order (type, level, height, mode) must stay in step with
                // Load.
                System.IO.File.WriteAllLines(File,
                [
                    settings.Type ?? "", settings.Level ?? "",
                    settings.HeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    settings.Vertical ? "v" : "h",
                ]);
            }
            catch (System.IO.IOException exception)
            {
                Log.Warning(exception, "Wall Sweep: could not keep the settings");
            }
        }
    }

    /// <summary>One modeless pass: a bar that picks walls, previews the band pieces on them and places
    /// them as Structural Framing members on <see cref="Create"/>.</summary>
    private sealed partial class Session
    {
        private readonly WallSweepCommand _command;
        private readonly UIDocument _ui;
        private readonly ADB.Document _document;
        private readonly IntPtr _revit;
        private readonly WallSweepBar _bar;
        private readonly StructurePreview _preview;
        private readonly Dictionary<string, ADB.FamilySymbol> _types;
        private readonly Dictionary<string, ADB.Level> _levels;
        private readonly Dictionary<ADB.ElementId, CorniceType> _sections = [];
        private readonly List<ADB.Reference> _faces = [];       // Horizontal mode: picked wall faces
        private readonly List<ADB.Reference> _points = [];      // Vertical mode: a point on the wall's face
        private bool _picking;
        private (string What, Action Work)? _pending;

        public Session(WallSweepCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;
            // On a duplicate type name the first symbol is the one kept.
            _types = RevitWallCornice.FramingTypes(_document)
                .GroupBy(RevitWallCornice.Name)
                .ToDictionary(g => g.Key, g => g.First());
            // One entry per level name; on a name clash the lowest level is the one kept.
            _levels = new ADB.FilteredElementCollector(_document).OfClass(typeof(ADB.Level)).Cast<ADB.Level>()
                .OrderBy(l => l.Elevation)
                .GroupBy(l => l.Name)
                .ToDictionary(g => g.Key, g => g.First());

            Settings settings = Settings.Load();
            _bar = new WallSweepBar(_levels.Keys.ToList(), settings.Level, settings.HeightMm,
                _types.Keys.ToList(),
                settings.Type ?? RevitCorniceFamily.First(_document, "Wall Sweep - Rectangular"),
                settings.Vertical, _revit);
            _preview = StructurePreview.Start(_document);

            _bar.Pick += () => Request("pick", Pick);
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            _bar.ModeChanged += () =>
            {
                // A mode change is saved at once, outside the queued task, so it is kept even if
                // the task is parked or dropped.
                Keep();
                Request("mode", () =>
                {
                    // Faces and points belong to different modes, so switching mode drops both
                    // lists.
                    _faces.Clear();
                    _points.Clear();
                    Show();
                });
            };
            _bar.Changed += () => { Keep(); Request("settings", () => Show()); };
            _bar.Create += () => Request("create", Create);

            // Closed: take the preview down and redraw the views without it.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ =>
            {
                _preview.Stop();
                if (_document.IsValidObject)
                {
                    _ui.UpdateAllOpenViews();
                }
            });
        }

        /// <summary>False once this pass was closed.</summary>
        public bool IsOpen => !_bar.IsClosed;

        /// <summary>True while this pass works on that document.</summary>
        public bool IsOn(ADB.Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start() => _bar.Show();

        /// <summary>Keep the type / level / height / mode for the next run.</summary>
        private void Keep() => Settings.Save(new Settings(_bar.TypeName, _bar.LevelName, _bar.HeightMm, _bar.Vertical));

        /// <summary>Run what a tab asked for — or, if the bar is open for a pick, remember it (the active
        /// selection ends first and then it runs, so a checkbox toggled mid-pick matches what's finally
        /// picked) and abandon the pick.</summary>
        private void Request(string what, Action work)
        {
            // While a pick is active the Revit API context is busy. The request is parked, the
            // pick is cancelled, and the request runs from Pick's finally. Only the latest request
            // is kept, and a newer one overwrites an older one.
            if (_picking)
            {
                _pending = (what, work);
                RevitPickKeys.Cancel(_revit);
            }
            else
            {
                Task(what, work);
            }
        }

        /// <summary>Run a Revit task with the bar busy, and free it again when the work is done.</summary>
        private void Task(string what, Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may have closed between queueing the task and running it, so the
                    // work is dropped.
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    // The document may have been closed while the bar stayed open. The pass is
                    // ended rather than letting work touch a dead document.
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        CommandBase.Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Log.Error(exception, "Wall Sweep: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + exception.Message, true, false);
                }
                finally
                {
                    // A closed bar is never touched again, not even to clear its busy state.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>Pick the wall faces, or the points on a wall's face in vertical mode.</summary>
        private void Pick()
        {
            _picking = true;
            _bar.SetPicking(true);
            // The bar is freed during the pick so its Finish and Cancel buttons can reach the
            // pick.
            _bar.SetBusy(false);

            try
            {
                if (_bar.Vertical)
                {
                    // Each vertical pick starts a new set of points, while horizontal picks
                    // replace the faces only after a finished pick.
                    _points.Clear();
                    try
                    {
                        // Points on the wall's face — one at a time until Esc.
                        while (true)
                        {
                            _bar.SetStatus($"แนวตั้ง: คลิกจุดบนผิวผนัง ({_points.Count} จุด) · Esc หรือ ✓ Finish = จบ", false, true);
                            _points.Add(_ui.Selection.PickObject(ObjectType.PointOnElement, new WallFaces(),
                                "Wall Sweep — คลิกจุดบนผิวผนังที่จะตั้งบัว · Esc = จบ"));
                            Show();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Esc — the build step runs on what's accumulated.
                    }

                    Show();
                    return;
                }

                _bar.SetStatus("แนวนอน: คลิกผิวผนังด้านที่จะติดบัว · Ctrl+คลิก = เพิ่ม · ✓ Finish = จบ", false, true);
                IList<ADB.Reference> picked = _ui.Selection.PickObjects(ObjectType.Face, new WallFaces(),
                    "Wall Sweep — คลิกผิวผนังด้านที่จะติดบัว แล้วกด Finish");
                _faces.Clear();
                _faces.AddRange(picked);
                Show();
            }
            catch (OperationCanceledException)
            {
                // A cancelled pick keeps the faces picked before.
                Show();
            }
            finally
            {
                // The flag is cleared before the parked work runs. Otherwise Request would park
                // that work again instead of running it.
                _picking = false;
                _bar.SetPicking(false);
                if (_pending is { } pending)
                {
                    // The parked work is cleared before it runs, so a failure in it can't make it
                    // run a second time.
                    _pending = null;
                    Task(pending.What, pending.Work);
                }
            }
        }

        /// <summary>Whether the chosen type cuts its corners at 45° (its family has a mitre axis).</summary>
        private bool Mitred() => _bar.TypeName is { } name && _types.TryGetValue(name, out var type)
            && type.IsValidObject && RevitCorniceFamily.AxisOf(type) is not null;

        /// <summary>The picked band type's measured section — null until the type names one.</summary>
        private CorniceType? Section()
        {
            // The type must still be valid, because a symbol deleted after the session opened
            // would throw when measured.
            if (_bar.TypeName is { } name && _types.TryGetValue(name, out ADB.FamilySymbol? type) && type.IsValidObject)
            {
                // Sections are cached by type id, so each type is measured once per session.
                if (!_sections.TryGetValue(type.Id, out CorniceType? section))
                {
                    _sections[type.Id] = section = RevitWallCornice.Measure(_document, type);
                }

                return section;
            }

            return null;
        }

        /// <summary>The band's bottom in project mm: the chosen level + its height above it.</summary>
        private double BottomMm() =>
            (_bar.LevelName is { } name && _levels.TryGetValue(name, out ADB.Level? level) && level.IsValidObject
                ? level.Elevation * 304.8 : 0) + _bar.HeightMm;

        /// <summary>The pieces the current picks come to, for the section measured above. Horizontal pieces
        /// run along each face, shifted by the face's start; vertical ones run up the wall from the bottom.
        /// Each piece is paired with its own face.</summary>
        private (List<(CorniceFace Face, CornicePiece Piece)> Pieces, IReadOnlyList<CorniceJoin> Joins,
                IReadOnlyList<CorniceMiter> Miters, double LengthMm)
            Plan(CorniceType section)
        {
            double bottom = BottomMm();
            var pieces = new List<(CorniceFace Face, CornicePiece Piece)>();

            if (_bar.Vertical)
            {
                double length = 0;
                foreach (ADB.Reference reference in _points)
                {
                    CorniceFace? face = RevitWallCornice.Read(_document, reference, 15);
                    // A wall whose top is at or below the band's bottom gives no vertical piece,
                    // so its point is skipped.
                    if (face is null || face.TopMm <= bottom)
                    {
                        continue;
                    }

                    // The picked point's distance along the face from its origin, in mm (feet ×
                    // 304.8). A point 2 ft along gives a start of 609.6 mm.
                    double startMm = (reference.GlobalPoint - face.Origin).DotProduct(face.Along) * 304.8;
                    foreach (CornicePiece piece in SweepPlanner.Vertical(
                        RevitWallCornice.Id(face.Host.Id), startMm, bottom,
                        face.TopMm, section.BandMm, face.Openings))
                    {
                        pieces.Add((face, piece));
                        length += piece.EndV - piece.StartV;
                    }
                }

                // Vertical pieces are never joined or mitred, so both lists are empty.
                return (pieces, [], [], length);
            }

            // Horizontal: each picked face becomes one traced run, keyed by its index in the list.
            var faces = new List<CorniceFace>();
            var profiles = new List<SweepFace>();
            foreach (ADB.Reference reference in _faces)
            {
                if (RevitWallCornice.Read(_document, reference, 15) is not { } face)
                {
                    continue;
                }

                ADB.XYZ start = RevitWallCornice.At(face, face.StartMm, 0, 0), end = RevitWallCornice.At(face, face.EndMm, 0, 0);
                // The run id is the face's index in faces, not in _faces. Faces that fail to read
                // are skipped, so the piece lookup below has to index this list.
                string id = faces.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                faces.Add(face);
                profiles.Add(new SweepFace(id, start.X * 304.8, start.Y * 304.8,
                    end.X * 304.8, end.Y * 304.8, face.Out.X, face.Out.Y,
                    // Openings are measured from the face's start (StartMm): re-base them onto the run,
                    // which starts at 0.
                    face.Openings.Select(o => o with { LeftMm = o.LeftMm - face.StartMm, RightMm = o.RightMm - face.StartMm }).ToList()));
            }

            CornicePlan plan = SweepPlanner.Horizontal(profiles, bottom, section.BandMm, section.ProjectionMm,
                null, Mitred());
            foreach (CornicePiece piece in plan.Pieces)
            {
                // The planner hands the run id back in OpeningId. It is parsed to find the face
                // the piece belongs to, so the id format must match the one written above.
                CorniceFace face = faces[int.Parse(piece.OpeningId, System.Globalization.CultureInfo.InvariantCulture)];
                // Pieces come back measured from the run's start at 0. Adding StartMm puts them
                // back in the face's own coordinates. With StartMm 500, a piece spanning 0–1200
                // becomes 500–1700.
                pieces.Add((face, piece with { StartU = piece.StartU + face.StartMm, EndU = piece.EndU + face.StartMm }));
            }

            // The total length is the sum of the planner's per-run lengths, not of the shifted
            // pieces.
            return (pieces, plan.Joins, plan.Miters, plan.Lengths.Values.Sum());
        }

        private void Show(string? said = null)
        {
            CorniceType? section = Section();
            // The count shown follows the current mode's list, either points or faces.
            string choose = _bar.Vertical ? _points.Count > 0 ? $"{_points.Count} จุด" : ""
                : _faces.Count > 0 ? $"{_faces.Count} ผนัง" : "";
            (List<(CorniceFace Face, CornicePiece Piece)> pieces, IReadOnlyList<CorniceJoin> joins,
                IReadOnlyList<CorniceMiter> miters, double length) =
                section is null ? ([], [], [], 0) : Plan(section);

            _bar.SetFound(choose, pieces.Count);

            // Each piece drawn as the box it stands for, on its wall, so the placement is checkable before
            // anything is built.
            List<(ADB.XYZ[] Quad, ADB.ColorWithTransparency FillTint, ADB.ColorWithTransparency LineTint)> boxes = [];
            if (section is not null)
            {
                ADB.ColorWithTransparency fill = new(242, 163, 58, 90), line = new(201, 120, 30, 0);
                foreach ((CorniceFace face, CornicePiece piece) in pieces)
                {
                    boxes.Add((WallCorniceCommand.Session.Box(face, piece, section), fill, line));
                }
            }

            _preview.ShowBoxes(boxes);
            // The preview overlay is not a model change, so the views need an explicit redraw to
            // show it.
            _ui.UpdateAllOpenViews();     // the overlay shows without a model change

            string found = choose.Length == 0 ? "ยังไม่ได้เลือก" :
                section is null ? "เลือกขนาดบัว (Framing) ก่อน" :
                pieces.Count == 0 ? $"{choose} · ไม่มีบัวให้สร้าง (ระดับ + สูง อยู่เหนือยอดผนัง?)" :
                $"{choose} · บัว {pieces.Count} ชิ้น" +
                (miters.Count > 0 ? $" · มุมตัด 45° {miters.Count}" : "") +
                (joins.Count > 0 ? $" · มุมชน {joins.Count}" : "") +
                $" · ยาวรวม {length / 1000:0.00} ม. · ตัวอย่างสีส้มบนผนัง";
            _bar.SetStatus(said is null ? found : said + " · " + found, false, said is not null);
        }

        private void Create()
        {
            CorniceType? section = Section();
            // The type name is looked up again because Place needs the symbol itself and not only
            // its measured section.
            if (section is null || _bar.TypeName is not { } name || !_types.TryGetValue(name, out ADB.FamilySymbol? type))
            {
                _bar.SetStatus("เลือกขนาดบัว (Framing) ก่อน", true, false);
                return;
            }

            (List<(CorniceFace Face, CornicePiece Piece)> pieces, IReadOnlyList<CorniceJoin> joins,
                IReadOnlyList<CorniceMiter> miters, double length) =
                Plan(section);
            if (pieces.Count == 0)
            {
                _bar.SetStatus("ไม่มีบัวให้สร้าง — เลือกผนังก่อน", true, false);
                return;
            }

            // One transaction for the whole sweep: Ctrl+Z undoes it as a block.
            int baked;
            int joined;
            int mitred;
            using (var transaction = new ADB.Transaction(_document, "Wall Sweep"))
            {
                transaction.Start();
                IReadOnlyList<ADB.FamilyInstance> created = RevitWallCornice.Place(_document, pieces, type, section, "Wall Sweep");
                // Joins and mitres refer to the pieces by position in the list Place returns, so
                // they have to run on that list.
                joined = RevitWallCornice.JoinAll(_document, created, joins);
                mitred = RevitCorniceFamily.SetMiters(_document, created, miters);
                baked = created.Count;
                transaction.Commit();
            }

            Serilog.Log.Information("Wall Sweep: {Mode}, {Picked} picked, {Pieces} piece(s) of {Type} ({Band}x{Projection} mm), {Joined}/{Joins} corner(s) joined, {Mitred} mitred, level {Level} + {Height} mm, {Length:0} mm long",
                _bar.Vertical ? "vertical" : "horizontal", _bar.Vertical ? _points.Count : _faces.Count,
                baked, name, section.BandMm, section.ProjectionMm, joined, joins.Count, mitred, _bar.LevelName, _bar.HeightMm, length);

            // The picks are cleared so that pressing Create again doesn't place a second copy on
            // top of the first.
            _faces.Clear();             // each run bands afresh; re-running would just place it again
            _points.Clear();
            Show($"สร้างบัวแล้ว {baked} ชิ้น"
                    + (mitred > 0 ? $" · มุมตัด 45° {mitred}" : "")
                    + (joined > 0 ? $" · Join มุม {joined}" : "")
                    + $" · ยาวรวม {length / 1000:0.00} ม. · Ctrl+Z ย้อนได้ทั้งชุด");
        }

        /// <summary>Lets only walls be picked.</summary>
        private sealed class WallFaces : ISelectionFilter
        {
            public bool AllowElement(ADB.Element element) => element is ADB.Wall;

            /// <summary>
            /// Any reference on an allowed wall is accepted, whether it is a face or a point.
            /// </summary>
            public bool AllowReference(ADB.Reference reference, ADB.XYZ position) => true;
        }
    }
}
