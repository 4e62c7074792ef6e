using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.WallCornice;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Border the shown roof's edges with a ครอบหลังคา (flashing) family, with the corner
/// courses mitred. Pick the overhanging edges, check the plan in the Revit view behind
/// the panel, then build.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RoofBorderCommand : CommandBase
{
    /// <summary>
    /// Holds the one live panel across runs of the command, so running it again can bring the open
    /// panel forward instead of opening a second one.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "Roof Border";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        // Family documents are rejected because flashing is placed in a project model.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        // Without a framing family there is nothing to place: say so up front.
        if (RevitWallCornice.FramingTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มี Structural Framing — โหลดแฟมิลี่ครอบหลังคา (Framing) ก่อน แล้วสั่งใหม่",
                MessageKind.Info);
            return Result.Failed;
        }

        var open = _open;
        if (open is { IsOpen: true })
        {
            // The same model keeps its panel and what it has already collected. A panel left on
            // another model is closed first, so only one panel is ever open.
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }

            open.Close();
        }

        // ui cannot be null here, because a null ui leaves document null and returns above.
        _open = new Session(this, commandData.Application, ui!);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One open panel: the plan, the preview and the commands.</summary>
    private sealed class Session
    {
        private readonly RoofBorderCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly nint _revit;
        private readonly RoofBorderBar _bar;
        private readonly StructurePreview _preview;
        private readonly Dictionary<string, FamilySymbol> _types;
        private readonly List<ElementId> _roofs = [];

        /// <summary>The profile of each type, read the first time it is offered.</summary>
        private readonly Dictionary<ElementId, FlashingProfile> _profiles = [];
        private bool _picking;

        /// <summary>An action that arrived mid-pick: it runs once the pick ends.</summary>
        private (string What, Action Work)? _pending;

        public Session(RoofBorderCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;
            // Types that share a name collapse to one entry, and the first one found wins.
            _types = RevitWallCornice.FramingTypes(_document).GroupBy(RevitWallCornice.Name)
                .ToDictionary(group => group.Key, group => group.First());

            _bar = new RoofBorderBar([.. _types.Keys], LoadType(), _revit);
            _preview = StructurePreview.Start(_document);

            _bar.Pick += () => Request("pick", Pick);

            // Picking the next edge finishes this one: the key confirms what was
            // picked and brings the next pick up on its own.
            _bar.FinishPick += () => { if (_picking) { RevitPickKeys.Finish(_revit); } };
            _bar.CancelPick += () => { if (_picking) { RevitPickKeys.Cancel(_revit); } };

            _bar.Changed += () =>
            {
                // The choice is saved right away, even when the redraw has to wait for a pick to
                // end.
                SaveType(_bar.TypeName);
                Request("type", () => Show(said: null));
            };
            _bar.Create += () => Request("create", Create);
            // The preview is stopped through a Revit posting, so the view is updated in API
            // context after the panel has gone.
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

        /// <summary>
        /// A closed model is checked first, so Equals is never asked about a dead document.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        /// <summary>Show the panel and, if a roof is already selected, read it.</summary>
        public void Start()
        {
            _bar.Show();
            // Only footprint roofs from the current selection are kept; other selected elements
            // are ignored.
            _roofs.AddRange(_ui.Selection.GetElementIds()
                .Where(id => _document.GetElement(id) is FootPrintRoof));
            if (_roofs.Count > 0)
            {
                Task("start", () => Show(said: null));
            }
        }

        /// <summary>
        /// Run a change, but never under the pick: this handler is not a Revit posting,
        /// so it cannot call <c>PickObjects</c> until the pick has let go.
        /// </summary>
        private void Request(string what, Action work)
        {
            // Only the latest request is kept: a second request during the same pick replaces the
            // first. Cancelling the pick unwinds PickObjects, and the finally block in Pick then
            // runs the held request.
            if (_picking)
            {
                _pending = (what, work);
                RevitPickKeys.Cancel(_revit);
                return;
            }

            Task(what, work);
        }

        /// <summary>Run <paramref name="work"/> on Revit's thread and keep the panel live.</summary>
        /// <remarks>
        /// The flag is set before the posting: Revit services one posting at a time
        /// and the pick runs inside one, so a change from the panel waits there until the
        /// pick has let go (see <see cref="Request"/>).
        /// </remarks>
        private void Task(string what, Action work)
        {
            // The panel goes busy now, not when the posting runs, so it cannot start more work
            // before this posting is serviced.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The panel may have been closed between posting and running; the work is
                    // dropped then.
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception error) when (error is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Serilog.Log.Error(error, "Roof Border: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + error.Message, true, false);
                }
                finally
                {
                    // A closed panel is not touched again.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>Pick roofs without closing: "+" carries on from the selection.</summary>
        /// <remarks>
        /// Dragging around empty space makes a band and the roofs it touches join the
        /// selection — the same rule Revit uses picking single objects, with no verb
        /// switch in between. "Finish" can be pressed at any time, even with nothing
        /// picked: that is what removes a roof again (the same gesture as Esc).
        /// </remarks>
        private void Pick()
        {
            // _picking must be set before PickObjects blocks, since the panel handlers check it to
            // decide between queueing and cancelling.
            _picking = true;
            _bar.SetPicking(true);
            // The panel is cleared of busy during the pick so Finish, Cancel and the other buttons
            // stay usable while Revit waits for picks.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("เลือกหลังคา: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายหลัง · ✓ Finish = จบ",
                    false, true);

                // A fresh list: reusing one the design API kept would be mutated after the call.
                var prepicked = _roofs.Select(_document.GetElement)
                    .Where(element => element is not null)
                    .Select(element => new Reference(element))
                    .ToList();
                var picked = _ui.Selection.PickObjects(
                    ObjectType.Element, new RoofsOnly(),
                    "Roof Border — เลือกหลังคา แล้วกด Finish", prepicked);
                // The pick result replaces the list, so a roof deselected during the pick is
                // dropped too.
                _roofs.Clear();
                _roofs.AddRange(picked.Select(reference => reference.ElementId));
                Show(said: null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled pick keeps the list as it was before the pick and only redraws.
                Show(said: null);
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false);

                // This runs after _picking is cleared, so Task posts the held work rather than
                // queueing it again.
                if (_pending is { } pending)
                {
                    _pending = null;
                    Task(pending.What, pending.Work);
                }
            }
        }

        /// <summary>The flashing loaded family behind the current type, remembered once.</summary>
        private (FamilySymbol Symbol, FlashingProfile Profile)? Flashing()
        {
            if (_bar.TypeName is not { } name
                || !_types.TryGetValue(name, out var symbol)
                || !symbol.IsValidObject)
            {
                return null;
            }

            // Measuring happens once per type per session, and the result is reused on every
            // redraw.
            if (!_profiles.TryGetValue(symbol.Id, out var profile))
            {
                _profiles[symbol.Id] = profile = RevitRoofBorder.Measure(_document, symbol);
            }

            return (symbol, profile);
        }

        /// <summary>Each picked roof's eaves with the course plan built from its corners.</summary>
        private List<(RoofOutline Outline, RoofBorderPlan Plan)> Plans(FlashingProfile profile)
        {
            var plans = new List<(RoofOutline, RoofBorderPlan)>();
            foreach (var id in _roofs)
            {
                // Roofs deleted since they were picked, or whose outline cannot be read, are
                // skipped without dropping them from _roofs.
                if (_document.GetElement(id) is not FootPrintRoof roof
                    || RevitRoofBorder.Read(roof) is not { } outline)
                {
                    continue;
                }

                plans.Add((outline, RoofBorderPlanner.Plan(outline.Edges, profile.OuterMm)));
            }

            return plans;
        }

        /// <summary>Show the journey's progress.</summary>
        /// <param name="said">A finished step's summary, shown ahead of the state.</param>
        private void Show(string? said)
        {
            var flashing = Flashing();
            var plans = flashing is null ? [] : Plans(flashing.Value.Profile);
            var pieces = plans.Sum(p => p.Plan.Pieces.Count);

            _bar.SetFound(_roofs.Count, pieces);

            // The whole run in one colour. A transparent end tints nothing, so the
            // facet below the eave still shows through.
            var boxes = new List<(XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Outline)>();
            if (flashing is { } flash)
            {
                // RGB with a transparency of 90, which makes the fill see-through.
                var fill = new ColorWithTransparency(242, 163, 58, 90);
                // A transparency of 0 makes the outline solid.
                var outline = new ColorWithTransparency(201, 120, 30, 0);
                foreach (var (roof, plan) in plans)
                {
                    boxes.AddRange(plan.Pieces.Select(
                        piece => (Box(roof, piece, flash.Profile), fill, outline)));
                }
            }

            _preview.ShowBoxes(boxes);
            _ui.UpdateAllOpenViews();

            // Counts eave edges across all plans; the status line reports this as the number
            // skipped.
            var run = plans.Sum(p => p.Outline.Edges.Count(edge => edge.Eave));
            var total = plans.SelectMany(p => p.Plan.Pieces)
                .Sum(p => Math.Sqrt(((p.X1 - p.X0) * (p.X1 - p.X0)) + ((p.Y1 - p.Y0) * (p.Y1 - p.Y0))));
            var state = _roofs.Count == 0
                ? "ยังไม่ได้เลือกหลังคา"
                : flashing is not null
                    ? plans.Count == 0
                        ? $"{_roofs.Count} หลังคา · อ่านขอบหลังคาไม่ได้ (รองรับหลังคา Footprint)"
                        : $"{_roofs.Count} หลังคา · ครอบ {pieces} ชิ้น (ข้ามชายคา {run}) · มุม {plans.Sum(p => p.Plan.Joins.Count + p.Plan.Pieces.Count(x => x.MiterEnd))} · ยาวรวม {total / 1000.0:0.00} ม. (แปลน) · ตัวอย่างสีส้ม"
                    : "เลือกครอบ (Framing) ก่อน";

            _bar.SetStatus(said is null ? state : said + " · " + state, false, said is not null);
        }

        /// <summary>The family's measured box, in feet around the course's middle line.</summary>
        private static XYZ[] Box(RoofOutline roof, RoofPiece piece, FlashingProfile profile)
        {
            var from = RevitRoofBorder.At(roof, piece, end: false);
            var to = RevitRoofBorder.At(roof, piece, end: true);
            // left is horizontal and square to the course: Z × along turns the run direction 90°
            // toward its left side.
            var along = (to - from).Normalize();
            var left = XYZ.BasisZ.CrossProduct(along).Normalize();

            // Follows the picked profile: a wider flashing shows as a wider
            // section across the eave.
            var inner = profile.InnerMm / 304.8;
            var outer = profile.OuterMm / 304.8;
            var below = profile.BelowMm / 304.8;
            var above = profile.AboveMm / 304.8;
            XYZ At(XYZ point, double across, double up) => point + (left * across) + (XYZ.BasisZ * up);

            // The four bottom corners come first, then the four top corners in the same order, so
            // corner i and corner i+4 stand one above the other.
            return
            [
                At(from, -outer, -below), At(to, -outer, -below), At(to, inner, -below), At(from, inner, -below),
                At(from, -outer, above), At(to, -outer, above), At(to, inner, above), At(from, inner, above),
            ];
        }

        /// <summary>Build the collected roofs' borders in one undo.</summary>
        private void Create()
        {
            if (Flashing() is not { } flashing)
            {
                _bar.SetStatus("เลือกครอบ (Framing) ก่อน", true, false);
                return;
            }

            var (chosen, profile) = flashing;
            // Roofs whose plan came out with no pieces are left out of the build and the counts.
            var ready = Plans(profile).Where(p => p.Plan.Pieces.Count > 0).ToList();
            if (ready.Count == 0)
            {
                _bar.SetStatus("ไม่มีครอบให้สร้าง — เลือกหลังคาก่อน", true, false);
                return;
            }

            // Mitres are a family's doing in Revit: a cut line belongs to the type
            // that knows how to trim its paired run. Only when any angle calls for
            // one — the common square-return roof keeps the family the user picked.
            var exact = chosen;
            var miters = ready.Any(p => p.Plan.Pieces.Any(piece => piece.MiterStart || piece.MiterEnd));
            if (miters)
            {
                try
                {
                    // If no mitred copy comes back, or making one throws, the build still goes
                    // ahead with the picked type, only without mitres.
                    exact = RevitRoofBorder.Mitred(_document, chosen) ?? chosen;
                }
                catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException
                    or InvalidOperationException)
                {
                    Serilog.Log.Warning(error, "Roof Border: no mitred copy of {Family}", chosen.Family.Name);
                }
            }

            var placed = 0;
            var joined = 0;
            var joins = 0;
            // Every roof goes into a single transaction, so one Ctrl+Z removes the whole batch. If
            // anything throws before Commit, disposing the transaction rolls it back and Task
            // reports the error.
            using (var trans = new Transaction(_document, _command.CommandName))
            {
                trans.Start();
                foreach (var (outline, plan) in ready)
                {
                    var made = RevitRoofBorder.Make(_document, outline, plan, exact);
                    placed += made.Placed.Count;
                    joined += made.Joined;
                    joins += plan.Joins.Count;
                }

                trans.Commit();
            }

            // Counts mitres at piece ends only, so each mitred corner is counted once.
            var run = ready.Sum(p => p.Plan.Pieces.Count(x => x.MiterEnd));
            Serilog.Log.Information(
                "Roof Border: {Roofs} roof(s), {Pieces} piece(s) of {Type} as {Family} (in {Inner:0} · out {Outer:0} mm), {Mitres} mitred, {Joined}/{Joins} corner(s) joined",
                ready.Count, placed, _bar.TypeName, exact.Family.Name, run, profile.InnerMm, profile.OuterMm, joined, joins);

            // The list is emptied after building so a second Create does not place the same
            // borders twice.
            _roofs.Clear();
            Show(
                said: $"สร้างครอบแล้ว {placed} ชิ้น · มุมตัด 45° {run}" + (joins > 0 ? $" · Join มุม {joined}" : "") + " · Ctrl+Z ย้อนได้ทั้งชุด");
        }

        /// <summary>Hand picks only to roofs bordered here.</summary>
        private sealed class RoofsOnly : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitRoofBorder.Offered(element);

            /// <summary>
            /// Only whole elements can be picked, never faces or edges within them.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>Where the last type used is kept between sessions.</summary>
        private static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "roofborder.txt");

        /// <summary>The type used last time, if it is still there to be offered.</summary>
        private static string? LoadType()
        {
            try
            {
                // A missing, empty or blank file gives null, which means no type is preselected.
                return System.IO.File.Exists(File)
                    ? System.IO.File.ReadAllText(File).Trim() is { Length: > 0 } t ? t : null
                    : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>Remember which type the user picked.</summary>
        private static void SaveType(string? type)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // A null type is stored as an empty file, which LoadType reads back as null.
                System.IO.File.WriteAllText(File, type ?? "");
            }
            catch (IOException error)
            {
                Serilog.Log.Warning(error, "Roof Border: could not keep the type");
            }
        }
    }
}
