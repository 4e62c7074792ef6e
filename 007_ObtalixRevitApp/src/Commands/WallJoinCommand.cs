using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.WallJoins;
using Obtalix.Revit.App.Ribbon;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Join the walls that host window/door openings, so a frame cut through its host is cut only
/// through the host's surface-layer plane and the wall behind it is left alone. The evidence:
/// the Revit reference is <c>InstanceIsCuttingUsingInstanceGeometry</c>, whenever a
/// surface joint (or nothing) sits between the opening and a wall that touches it — and a
/// body-level JoinGeometry would be wrong too, because a frame cut is a boolean <c>SolidCut</c>,
/// Revit's cut-dominates match keeps both walls' cut halves, and the pocket runs the full body.
/// `WallCutUtils.AddCutInstance` produces exactly the per-plane cutter that begets.
///
/// The shape is the camera command's: pick, one undoable batch, live in a kit panel. The panel
/// says what it is executing NOW (Revit serialises every caller through the External Event, so a
/// run over several possible hosts reads as stuck while it works — a flashing colour is what a
/// stuck command looks like too), and the Join button is disabled until a pick has
/// actually been matched. Closing it puts back the colours, the walls and the joins it owns.
/// </summary>
[Transaction(TransactionMode.Manual)]
[RevitShortcut(RevitCommands.WallJoin, "W","J")]
public sealed class WallJoinCommand : CommandBase
{
    /// <summary>
    /// One session across all documents: a second launch on the same document brings the open panel
    /// forward, and a launch on another document closes the old panel first.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "Wall Join";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument ui = commandData.Application.ActiveUIDocument;
        Document? document = ui?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // Read into a local so the checks and the Close act on the same session even though _open
        // is reassigned below.
        Session? open = _open;
        if (open is { IsOpen: true })
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }
            // The old panel is closed before the new session replaces it, so only one bar stays
            // up.
            open.Close();
        }

        _open = new Session(this, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// One open Wall Join completion for one document, on the thread that owns Revit. Only called
    /// from the External Event task that observed the user's action.
    /// </summary>
    private sealed class Session
    {
        private static string TolerancePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OBTALIX", "Revit", "walljoin.txt");

        private readonly WallJoinCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        /// <summary>
        /// Main window handle, kept so Finish and Cancel can be sent as key input to Revit's active
        /// pick.
        /// </summary>
        private readonly nint _revit;
        private readonly WallJoinBar _bar;
        private readonly HashSet<string> _picked = new();
        private IReadOnlyList<JoinPair> _pairs = Array.Empty<JoinPair>();

        // True the whole time Revit's modeless pick is running — Esc and ✗ then both mean
        // "withdraw the rubber band", handled by the filter and SelectionCancelled.
        private bool _picking;

        // What the user clicked while the pick was up. Revit serialises every ExternalEvent caller
        // (one per document per application), so THIS command's own External Event run simply
        // waits its turn — queued behind the modeless PickObjects / Select PreToken. A click on
        // the panel made in that window is parked here and run, in order, the moment the pick
        // returns — exiting it with Cancel when it was a withdrawal, so the pick is not shown to
        // the user again. Parking it, rather than cancelling it as an event already observed: that
        // is what delayed a Tolerance change by a full pick and double-counted a Pick walls click.
        private (string What, Action Work)? _pending;

        // The colours this command shows while a pair is picked, kept until they change or the bar
        // closes. The key is Nullable on purpose: `new View()` is not something Revit allows.
        private Autodesk.Revit.DB.View? _colouredIn;
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _before = new();

        public Session(WallJoinCommand command, UIDocument ui, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = revit;
            _bar = new WallJoinBar(LoadTolerance(), revit);

            _bar.PickWalls += () => Request("pick walls", PickWalls);
            // Revit's modeless pick pre-tokens no keys and keeps its own pop-up open over the
            // panel's buttons, so Finish / Cancel are keyboard input to that ACTIVE pick, not a
            // second pick — see RevitPickKeys.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            _bar.ToleranceChanged += tol =>
            {
                // Persist the width even if this run is overtaken — the next launch starts here.
                SaveTolerance(tol);
                // The save happens at once on the UI thread, and only the re-plan waits for or is
                // parked behind a pick.
                Request("tolerance", () => Show(null));
            };
            _bar.Join += () => Request("join", Join);

            // Closing runs as its own External Event task, putting back the colours and clearing
            // the selection, unless the document has already closed.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ =>
            {
                if (!_document.IsValidObject)
                {
                    return; // every element this command held went with the document
                }
                Colour(new HashSet<string>(), new HashSet<string>());
                _ui.Selection.SetElementIds(new List<ElementId>());
            });
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            foreach (ElementId id in _ui.Selection.GetElementIds())
            {
                Element? element = _document.GetElement(id);
                if (element != null && RevitWallJoin.Offered(element))
                {
                    _picked.Add(RevitWallJoin.Id(id));
                }
            }

            if (_picked.Count > 0)
            {
                Task("start", () => Show(null));
                return;
            }
            _bar.SetStatus(
                "กด เลือกผนัง แล้วลากคลุมผนังที่ต้องการ (ผนังที่มีประตู/หน้าต่าง" +
                "ผนังเดียวก็ได้ ผนังที่ประกบมันมาด้วยเอง) · ✓ Finish · แล้วกด Join");
        }

        // Panel buttons. While the modeless pick is up the panel is owned by it, so a
        // click is parked (Cancel ends a withdrawal's pick) and run when the pick returns; on an
        // open model it runs at once. Every queued task re-checks the bar and the document.
        private void Request(string what, Action work)
        {
            if (_picking)
            {
                _pending = (what, work);
                // Ending the pick is what frees this External Event pass; the parked work then
                // runs from PickWalls' finally block. A second click during the same pick replaces
                // the first, so only the latest request runs.
                RevitPickKeys.Cancel(_revit);
                return;
            }
            Task(what, work);
        }

        private void Task(string what, Action work)
        {
            // Busy is set before queuing because the run may wait behind another External Event
            // caller.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    if (_bar.IsClosed)
                    {
                        return; // the user closed the bar while this run had it in line
                    }
                    if (!_document.IsValidObject)
                    {
                        // The document is gone, so the bar cannot act on it any more and is closed
                        // rather than left showing stale pairs.
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    work();
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(ex, "Wall Join: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true);
                }
                finally
                {
                    // SetBusy is skipped once the bar has closed, because a closed bar takes no
                    // further updates.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>
        /// Walls only this time. Revit's internal walk away from Wall Sweeps and Reveals:
        /// they never appear in a cutter's CanCutElements, and BeginAddCutOperation cut one
        /// ANYWAY — which is how Reveal 'Blind' ID 2152528, 1500 mm under its host's edge,
        /// obeyed it. (The Wall API is one adapter wide: it cannot say whether a wall is a cutter
        /// in this project, so CutMatrix decides when a footprint decides and is honest at the
        /// margin.)
        /// </summary>
        private sealed class WallsOnly : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitWallJoin.Offered(element);

            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private void PickWalls()
        {
            // Set before the pick starts, so a panel click made while the pick is up goes to
            // Request's parking path and not to a second External Event run.
            _picking = true;
            _bar.SetPicking(true);
            // Busy is cleared while picking so the panel's Finish and Cancel buttons stay usable
            // during the pick.
            _bar.SetBusy(false); // the panel says what is happening and what its buttons mean
            try
            {
                _bar.SetStatus(
                    "เลือกผนัง: คลิก · Ctrl+คลิก = เพิ่ม · Shift+คลิก = เอาออก · " +
                    "ลากเมาส์คลุม = หลายผนัง · ✓ Finish = จบ · ✗ Cancel = เลิก");
                // Re-show the walls already picked, so Finish of the AddToSelection dance keeps
                // them; a user click picks nothing new, so the bar reflects clicks (and Cancel
                // keeps what was picked before).
                var highlighted = _picked
                    .Select(id => _document.GetElement(RevitWallJoin.Id(id)))
                    .OfType<Wall>()
                    .Select(w => new Reference(w))
                    .ToList();

                IList<Reference> refs = _ui.Selection.PickObjects(
                    ObjectType.Element, new WallsOnly(),
                    "Wall Join — เลือกผนัง แล้วกด Finish", highlighted);

                // The pick result replaces the earlier set, so a Shift+click that removed a wall
                // also drops it here.
                _picked.Clear();
                foreach (Reference reference in refs)
                {
                    _picked.Add(RevitWallJoin.Id(reference.ElementId));
                }
                Show(null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc / a right-click that ended the pick: keep the walls already found.
                Show(null);
            }
            finally
            {
                // Cleared before the parked work runs, so that work's own Task call is not parked
                // again.
                _picking = false;
                _bar.SetPicking(false);
                // Acting on the panel while the pick was up — took the pick away (✗), replaced it
                // (Pick walls), or found a Join waiting (the pick had just ended) — runs NOW, from
                // this External Event pass, not as a second ExternalEvent call. A Cancel whose pick
                // had already ended by then is ignored, so the pick can never be shown once more.
                if (_pending is { } request)
                {
                    _pending = null;
                    Task(request.What, request.Work);
                }
            }
        }

        private void Show(string? said)
        {
            IReadOnlyList<JoinWall> walls = RevitWallJoin.Read(_document);
            // A pick survives only while it still names a placed wall.
            _picked.IntersectWith(walls.Select(w => w.Id));

            _pairs = WallJoinPlanner.Plan(
                walls, _picked, _bar.ToleranceMm, RevitWallJoin.Joined(_document, walls));

            HashSet<string> hosts = _pairs.Select(p => p.HostId).ToHashSet();
            // A wall that hosts one pair and is the other wall of another is coloured blue, as a
            // host, never green.
            HashSet<string> others = _pairs.Select(p => p.OtherId).Where(id => !hosts.Contains(id)).ToHashSet();
            Colour(hosts, others);
            // The selection is emptied so Revit's highlight does not hide the preview colours.
            _ui.Selection.SetElementIds(new List<ElementId>()); // no highlight among the kit's colours

            _bar.SetFound(_picked.Count, _pairs);

            // Already-joined pairs are still listed and counted but are not joined again; Join
            // works only on the fresh ones.
            int fresh = _pairs.Count(p => !p.Joined);
            string status = _picked.Count == 0
                ? "ยังไม่ได้เลือกผนัง"
                : _pairs.Count == 0
                    ? $"เลือก {_picked.Count} แผง · ไม่พบผนังที่มีช่องเปิดกับผนังที่ประกบกัน (ห่างไม่เกิน {_bar.ToleranceMm:0.#} mm)"
                    : $"พบ {_pairs.Count} คู่ · ใหม่ {fresh} · Join แล้ว {_pairs.Count - fresh} · บนแบบ: ผนังมีช่องเปิด สีน้ำเงิน · ผนังประกบ สีเขียว";
            // When there is a message, such as a Join result, it comes first and the bar shows it
            // as emphasised.
            _bar.SetStatus(said == null ? status : said + " · " + status, false, said != null);
        }

        private void Join()
        {
            List<JoinPair> fresh = _pairs.Where(p => !p.Joined).ToList();
            if (fresh.Count == 0)
            {
                _bar.SetStatus("ไม่มีคู่ใหม่ให้ Join — คู่ที่พบ Join อยู่แล้ว");
                return;
            }

            // Conclude the demonstration, then make the joins as one undoable batch.
            Colour(new HashSet<string>(), new HashSet<string>());
            WallJoinOutcome outcome;
            using (var transaction = new Transaction(_document, "Wall Join"))
            {
                transaction.Start();
                outcome = RevitWallJoin.Join(_document, fresh);
                transaction.Commit();
            }

            Log.Information(
                "Wall Join: {Pairs} pair(s) planned, {Joined} joined, {Switched} switched to host cutting, {Failed} failed",
                fresh.Count, outcome.Joined, outcome.Switched, outcome.Failed.Count);
            foreach (string failure in outcome.Failed)
            {
                Log.Warning("Wall Join: {Failure}", failure);
            }

            // After a join the pick is emptied, so Show finds no pairs and the panel needs a fresh
            // pick before the next Join.
            _picked.Clear();
            Show(outcome.Failed.Count == 0
                ? $"Join แล้ว {outcome.Joined} คู่ — ช่องเปิดเจาะทะลุผนังที่ประกบ · Ctrl+Z ย้อนได้ทั้งชุด"
                : $"Join แล้ว {outcome.Joined} คู่ · ไม่สำเร็จ {outcome.Failed.Count}: {outcome.Failed[0]}");
        }

        /// <summary>
        /// Show the pair while it is picked — the window's wall blue, the walls it joins its next
        /// to green — and put back what was there before once it is not. Only the session's own
        /// overrides are touched, never another command's.
        /// </summary>
        private void Colour(IReadOnlySet<string> hosts, IReadOnlySet<string> others)
        {
            Autodesk.Revit.DB.View view = _ui.ActiveView;
            var targets = hosts.Select(id => (Id: RevitWallJoin.Id(id), Host: true))
                .Concat(others.Select(id => (Id: RevitWallJoin.Id(id), Host: false)))
                .Where(p => _document.GetElement(p.Id) != null && view.AreGraphicsOverridesAllowed())
                .ToList();
            // Nothing to put back and nothing to colour: this returns without a transaction, so no
            // empty transaction is committed.
            if (_before.Count == 0 && targets.Count == 0)
            {
                return;
            }

            using Transaction transaction = new(_document, "Wall Join: ตัวอย่างสี (ชั่วคราว)");
            transaction.Start();

            // The colours are put back in the view they were set in, which may no longer be the
            // active view. If that view is gone, the saved overrides are dropped.
            Autodesk.Revit.DB.View? remember = _colouredIn;
            if (remember != null && remember.IsValidObject)
            {
                foreach ((ElementId id, OverrideGraphicSettings original) in _before)
                {
                    if (_document.GetElement(id) != null)
                    {
                        remember.SetElementOverrides(id, original);
                    }
                }
            }
            // Clearing here keeps _before to the latest preview, so an override is never put back
            // twice.
            _before.Clear();

            // A solid fill, because a hatch pattern is what a wall's own surface drawing is made
            // of — a line colour alone reads as nothing once the cut draws through.
            ElementId solid = FillPatternElement.GetFillPatternElementByName(
                                  _document, FillPatternTarget.Drafting, "<Solid fill>")?.Id
                              ?? new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement))
                                  .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id;

            foreach ((ElementId id, bool isHost) in targets)
            {
                // If an id appears in both lists, the later entry overwrites its colour but still
                // saves the overrides already in the view.
                _before[id] = view.GetElementOverrides(id); // original overrides come back intact
                Autodesk.Revit.DB.Color colour = isHost
                    ? new Autodesk.Revit.DB.Color(44, 118, 204)
                    : new Autodesk.Revit.DB.Color(46, 139, 62);
                var graphics = new OverrideGraphicSettings()
                    .SetProjectionLineColor(colour)
                    .SetCutLineColor(colour)
                    .SetSurfaceForegroundPatternColor(colour)
                    .SetCutForegroundPatternColor(colour);
                if (solid != null)
                {
                    graphics.SetSurfaceForegroundPatternId(solid).SetCutForegroundPatternId(solid);
                }
                view.SetElementOverrides(id, graphics);
            }

            _colouredIn = view;
            transaction.Commit();
        }

        private static double LoadTolerance()
        {
            try
            {
                // A file that is missing, unreadable as an invariant-culture number or negative
                // falls back to the default. 0 is a valid gap.
                if (File.Exists(TolerancePath)
                    && double.TryParse(File.ReadAllText(TolerancePath).Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double tol)
                    && tol >= 0)
                {
                    return tol;
                }
            }
            catch (IOException)
            {
                // A missing remembered width is not an error — the default is right.
            }
            // The default gap, in the same units as ToleranceMm: 15 mm.
            return 15;
        }

        private static void SaveTolerance(double tolerance)
        {
            try
            {
                // Creates the OBTALIX\Revit folder under the user's application data on first
                // save. WriteAllText would fail if it did not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(TolerancePath)!);
                // Written in the invariant culture to match the parse in LoadTolerance, so a comma
                // decimal separator never breaks the round trip.
                File.WriteAllText(TolerancePath,
                    tolerance.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Wall Join: could not keep the tolerance");
            }
        }
    }
}
