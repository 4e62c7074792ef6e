using System.Diagnostics;
using System.Globalization;
using System.IO;
using Obtalix.Core.Changes;
using Obtalix.Core.RoofCovering;
using Obtalix.Ui;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Revit.Adapter;
using Serilog;
using AUI = Autodesk.Revit.UI;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Quick Roof — one bar for a whole roof, both its parts: the sheet and the caps.  Pick the families once (a curtain panel
/// for the sheet, a family for each cap part), pick the roofs, Create.  The sheet is laid as a pattern over the roof's upward
/// faces (RevitRoofPanel); the caps are a row of pieces along the ridges, hips and valleys (RevitRoofCovering).
///
/// Create builds everything in one transaction group, so one Ctrl+Z undoes it all; Quick Roof's own earlier caps on the
/// same roofs are replaced.
/// </summary>
public sealed class QuickRoofCommand : CommandBase
{
    protected override string CommandName => "Quick Roof";

    protected override Autodesk.Revit.UI.Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return AUI.Result.Cancelled;
        }

        if (RevitRoofPanel.PanelTypes(document).Count == 0 || RevitRoofCovering.CapTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีแผ่น Curtain Panel แบบ Pattern หรือแฟมิลี่ครอบ (Generic Model Adaptive 2 จุด) — โหลดทั้งสองก่อน แล้วสั่งใหม่", MessageKind.Info);
            return AUI.Result.Cancelled;
        }

        // One session at a time: running the command again on the same document brings the open bar forward, on another
        // document it closes the old bar first.
        if (_open is { IsOpen: true } session)
        {
            // The same document just brings the open bar forward; a different document closes the
            // old session before a new one is made.
            if (session.IsOn(document)) { session.Activate(); return AUI.Result.Succeeded; }
            session.Close();
        }
        _open = new Session(this, commandData.Application, ui!);
        _open.Start();
        return AUI.Result.Succeeded;
    }

    private static Session? _open;

    private sealed class Session
    {
        public Session(QuickRoofCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;

            // One entry per FAMILY name; the bar offers names, and the symbols are looked up again by name when they are used.
            _panels = RevitRoofPanel.PanelTypes(_document).GroupBy(RevitRoofPanel.Name).ToDictionary(g => g.Key, g => g.First());
            _caps = RevitRoofCovering.CapTypes(_document).GroupBy(RevitRoofCovering.Name).ToDictionary(g => g.Key, g => g.First());

            // Last time's picks first; a part kept as empty stays unpicked, a part never kept gets a guess.
            var kept = Settings.Load();
            var capNames = _caps.Keys.ToList();
            // A part kept with an empty value stays null (unpicked); only parts missing from the
            // file get a guessed family.
            var families = Parts.ToDictionary(p => p, p => kept.Families.TryGetValue(p, out var last) ? (last.Length == 0 ? null : last)
                : RevitRoofCovering.Guess(p, capNames));
            _bar = new QuickRoofBar(_panels.Keys.ToList(), kept.Panel, kept.UMm, kept.VMm, capNames, families, kept.MaxMm, kept.OffsetMm, _revit);
            // Dock in the shared pane; if that is not possible, keep the side panel inside the bar.
            _docked = ObtalixPane.Put(application, _bar.Side);
            if (!_docked)
                _bar.KeepSideInBar();
            _bar.Pick += () => Request("pick", Pick);
            // Finish and Cancel only reach Revit while a pick is running; otherwise the key sent
            // would act on Revit itself.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            _bar.Changed += () =>
            {
                Keep();
                Request("settings", () => Show());
            };
            _bar.Create += () => Request("create", Create);
            // The shared pane is cleared only if it still shows this bar's side panel, so a pane
            // since taken by another bar is left alone.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, app => { if (_docked && ReferenceEquals(ObtalixPane.Content, _bar.Side)) ObtalixPane.Put(app, null); });
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _roofs.AddRange(_ui.Selection.GetElementIds().Where(id =>
            {
                var element = _document.GetElement(id);
                // Only roofs already selected that the command offers are taken in; other selected
                // elements are ignored.
                return element is not null && RevitRoofCovering.Offered(element);
            }));
            if (_roofs.Count > 0)
                Task("start", () => Show());
        }

        /// <summary>
        /// The current picks as the settings file holds them.  Every part ALWAYS gets a line — empty for one left unpicked —
        /// so a part left unpicked is remembered as unpicked instead of being guessed again next time.
        /// </summary>
        private void Keep() => Settings.Save(new Settings(_bar.Panel, _bar.UMm, _bar.VMm, _bar.MaxMm, _bar.OffsetMm, Parts.ToDictionary(p => p, p => _bar.Cap(p) ?? "")));

        /// <summary>
        /// While a pick is under way, a request cancels the pick and waits: it runs once the pick lets go.  Otherwise it runs
        /// now.
        /// </summary>
        private void Request(string what, Action work)
        {
            // A pick blocks the Revit call until it ends, so the request is stored and the pick
            // cancelled; Pick's finally then runs it. Only the latest request clicked during a
            // pick is kept.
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
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // Work is queued on Revit's side and may run after the bar has been closed, so
                    // it checks first and does nothing if so.
                    if (_bar.IsClosed) return; // closed while this was queued: nothing left to change
                    if (!_document.IsValidObject)
                    {
                        _bar.Close(); // the picked roofs went with the file
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    work();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error(ex, "Quick Roof: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true);
                }
                finally
                {
                    // A closed bar is not touched again; only an open one is taken out of busy.
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            });
        }

        /// <summary>
        /// Picks the roofs, starting from the ones already picked.  The bar shows the pick as under way for its whole length;
        /// ESC cancels the pick and leaves the selection as it was.
        /// </summary>
        private void Pick()
        {
            _picking = true;
            _bar.SetPicking(true);
            // Busy is cleared while picking so the bar's Finish and Cancel buttons stay usable
            // during the pick.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("เลือกหลังคาทั้งชิ้น: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายหลัง · ✓ Finish = จบ", false);
                // Earlier picks that no longer exist in the file are skipped, so they are not
                // preselected.
                var previous = _roofs.Select(id => _document.GetElement(id)).Where(e => e is not null).Select(e => new Reference(e!)).ToList();
                var references = _ui.Selection.PickObjects(ObjectType.Element, new RoofsOnly(), "Quick Roof — เลือกหลังคา แล้วกด Finish", previous);
                _roofs.Clear();
                _roofs.AddRange(references.Select(r => r.ElementId));
                Show();
            }
            catch (OperationCanceledException)
            {
                Show(); // back out with the selection unchanged
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false);
                // A request clicked while the pick was under way runs now.
                if (_pending is { } waiting) { _pending = null; Task(waiting.What, waiting.Work); }
            }
        }

        private List<RoofBase> Roofs() => _roofs.Select(id => _document.GetElement(id)).OfType<RoofBase>().ToList();

        /// <summary>The faces a sheet is laid over: the roof's planar faces that look upward and carry a reference.</summary>
        private static List<PlanarFace> Tops(RoofBase roof)
        {
            var tops = new List<PlanarFace>();
            // References are computed so that each top face can be handed to the panel maker as a
            // host reference.
            foreach (var geometry in roof.get_Geometry(new Options { ComputeReferences = true }) ?? Enumerable.Empty<GeometryObject>())
            {
                if (geometry is not Solid solid) continue;
                foreach (Face face in solid.Faces)
                {
                    // A face counts as upward only when its normal's Z is above 0.05; walls,
                    // soffits and nearly vertical faces are left out, as are faces without a
                    // reference that a panel cannot be hosted on.
                    if (face is not PlanarFace plane || plane.FaceNormal is not { } normal || normal.Z <= 0.05 || face.Reference is null) continue;
                    tops.Add(plane);
                }
            }
            return tops;
        }

        /// <summary>Which family is chosen for each roof part, as the symbol Create places.</summary>
        private Dictionary<CoverPart, FamilySymbol> Chosen()
        {
            var chosen = new Dictionary<CoverPart, FamilySymbol>();
            foreach (var part in Parts)
            {
                var name = _bar.Cap(part);
                if (name is not null && _caps.TryGetValue(name, out var symbol) && symbol.IsValidObject)
                    chosen[part] = symbol;
            }
            return chosen;
        }

        /// <summary>
        /// The cap run over every roof, with the pieces the chosen families would make; parts without a family are left out.
        /// Unless our old pieces are gone already, the roof lines are read as if they were, so the count does not change
        /// once Create removes them.
        /// </summary>
        private (RoofCoveringPlan Caps, int Old, int Withheld) Plan(IReadOnlyDictionary<CoverPart, FamilySymbol> chosen, bool oursGone)
        {
            var pieces = new List<CoverPiece>();
            var old = 0;
            var withheld = 0;
            foreach (var roof in Roofs())
            {
                // Only ridges, hips and valleys are capped; other roof lines read here are dropped
                // before counting and planning.
                var run = RevitRoofCovering.Read(_document, roof).Where(l => Kinds.Contains(l.Kind)).ToList();
                if (!oursGone)
                {
                    var previous = RevitRoofCovering.Ours(_document, roof);
                    if (previous.Count > 0)
                    {
                        var without = previous.ToList();
                        // Read again with our earlier pieces passed in, so the lines they sit on
                        // are read as if those pieces were already gone and the estimate matches
                        // what Create will build after removing them.
                        run = RevitRoofCovering.Read(_document, roof, without).Where(l => Kinds.Contains(l.Kind)).ToList();
                    }
                }
                old += run.Count;
                // Lines already covered by pieces placed by hand are counted here and shown as
                // skipped on the status line.
                withheld += run.Count(l => l.Covered);
                pieces.AddRange(RoofCoveringPlanner.Plan(run, Kinds, _bar.MaxMm, chosen.ContainsKey, _bar.OffsetMm).Pieces);
            }
            return (new RoofCoveringPlan(pieces), old, withheld);
        }

        /// <summary>
        /// Puts the tallies and the status on the bar.  <paramref name="made"/> is the panel count, the area and the cap
        /// pieces that Create built; when given, those figures are shown instead of a fresh estimate.
        /// </summary>
        private void Show(string? said = null, (int Panels, double M3, RoofCoveringPlan Caps)? made = null)
        {
            var roofs = Roofs();
            var tops = roofs.Sum(r => Tops(r).Count);
            // Face area comes in square feet; each foot is 304.8 mm, so 1 sq ft becomes 92,903.04
            // sq mm.
            var area = roofs.Sum(r => Tops(r).Sum(f => f.Area)) * 304.8 * 304.8;
            var chosen = Chosen();
            int panels;
            RoofCoveringPlan caps;
            int old = 0, withheld = 0;
            // After Create the built figures replace the estimate, because the roof list is
            // cleared straight afterwards and a fresh estimate would read from nothing.
            if (made is { } built) { panels = built.Panels; area = built.M3; caps = built.Caps; }
            else
            {
                // With no panel family picked the estimate is zero rather than a count for a sheet
                // that would not be built.
                panels = _bar.Panel is null ? 0 : RoofPanelPlanner.Estimate(area, _bar.UMm, _bar.VMm);
                // Panels come from the surface AREA, not existing panels: nothing to count from when creating fresh.
                (caps, old, withheld) = chosen.ContainsKey(CoverPart.Ridge) ? Plan(chosen, oursGone: false) : (new RoofCoveringPlan([]), 0, 0);
            }
            _bar.SetTally(panels, area, Parts.ToDictionary(p => p, p => (caps.Count(p), caps.LengthMm(p))), made is not null);
            _bar.SetFound(roofs.Count, panels + caps.Pieces.Count);
            var found = roofs.Count == 0 ? "ยังไม่ได้เลือกหลังคา"
                : $"{roofs.Count} หลังคา · {tops} ผืน · สัน {old} เส้น"
                    + (withheld > 0 ? $" (ครอบวางเอง {withheld} — ข้าม)" : "")
                    + (_bar.Panel is null ? " · ยังไม่ได้เลือกแผ่น" : "")
                    + (chosen.ContainsKey(CoverPart.Ridge) ? "" : " · ยังไม่ได้เลือกครอบสัน");
            _bar.SetStatus(said is null ? found : said + " · " + found, false, said is not null);
        }

        private void Create()
        {
            var roofs = Roofs();
            if (roofs.Count == 0) { _bar.SetStatus("ยังไม่ได้เลือกหลังคา", true); return; }
            // The panel comes from the family name picked on the bar, looked up again in this file.
            var panel = _bar.Panel is { } panelName && _panels.TryGetValue(panelName, out var p) && p.IsValidObject ? p : null;
            var chosen = Chosen();
            // Neither a panel nor a cap chosen: nothing to build.
            if (panel is null && !chosen.ContainsKey(CoverPart.Ridge)) { _bar.SetStatus("เลือกแผ่นหรือครอบสันก่อน", true); return; }
            var stopwatch = Stopwatch.StartNew();

            var panels = 0;
            var m3 = 0.0;
            var old = 0;
            var caps = new RoofCoveringPlan([]);
            // One progress step per top face plus three per roof for the panel work, and one more
            // for the caps; Math.Min below keeps the reported step from passing this total if Make
            // reports more steps than counted.
            var steps = (panel is null ? 0 : roofs.Sum(r => Tops(r).Count + 3)) + 1;
            var done = 0;
            using var progress = ProgressWindow.Show("Quick Roof — สร้างแผ่นและครอบ", _revit);
            using var group = new TransactionGroup(_document, "Quick Roof");
            group.Start();
            var committed = false;
            try
            {
                if (panel is not null)
                {
                    foreach (var roof in roofs)
                    {
                        var tops = Tops(roof);
                        m3 += tops.Sum(f => f.Area) * 304.8 * 304.8;
                        // Each step's progress message names the mass it belongs to.
                        var mass = RevitRoofPanel.MassName(roof);
                        panels += RevitRoofPanel.Make(_document, roof, tops.Select(f => f.Reference), panel, _bar.UMm, _bar.VMm,
                            step => { progress.CancellationToken.ThrowIfCancellationRequested(); progress.Report(new ChangeProgress(Math.Min(++done, steps), steps, mass + " · " + step)); });
                    }
                }

                if (chosen.ContainsKey(CoverPart.Ridge))
                {
                    progress.CancellationToken.ThrowIfCancellationRequested();
                    progress.Report(new ChangeProgress(Math.Min(++done, steps), steps, "ครอบ"));
                    using var transaction = new Transaction(_document, "Quick Roof — ครอบ");
                    transaction.Start();
                    // Our own earlier pieces on these roofs go first.
                    var previous = roofs.SelectMany(r => RevitRoofCovering.Ours(_document, r)).Distinct().ToList();
                    if (previous.Count > 0) _document.Delete(previous);
                    old = previous.Count;
                    // The plan is made after the delete inside the same transaction, so oursGone
                    // is true and the roof lines are read as they now stand.
                    caps = Plan(chosen, oursGone: true).Caps;
                    RevitRoofCovering.Make(_document, caps.Pieces, chosen);
                    transaction.Commit();
                }

                // Assimilate merges the panel and cap transactions into one undo entry, so a
                // single Ctrl+Z removes everything this Create built.
                group.Assimilate();
                committed = true;
            }
            finally
            {
                // Anything short of Assimilate, including a cancel from the progress window, rolls
                // back the whole group, so no panels or caps from a half-finished run stay in the
                // model.
                if (!committed && group.HasStarted()) group.RollBack();
            }

            Log.Information("Quick Roof: {Roofs} roof(s), {Panels} panel(s), {Caps} cap(s) ({Removed} old removed) in {Ms} ms",
                roofs.Count, panels, caps.Pieces.Count, old, stopwatch.ElapsedMilliseconds);
            Show($"สร้างแล้ว แผ่น {panels:#,0} · ครอบ {caps.Pieces.Count}" + (old > 0 ? $" (แทนของเดิม {old})" : "") + " · Ctrl+Z ย้อนได้ทั้งชุด", made: (panels, m3, caps));
            // The picked roofs are dropped after building, so a second Create does not rebuild
            // over the same roofs without a new pick.
            _roofs.Clear();
        }

        private static readonly CoverPart[] Parts = [CoverPart.Ridge, CoverPart.HipEnd, CoverPart.RidgeEnd, CoverPart.Junction3, CoverPart.Junction4];
        private static readonly HashSet<RoofLineKind> Kinds = [RoofLineKind.Ridge, RoofLineKind.Hip];
        private readonly QuickRoofCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly nint _revit;
        private readonly QuickRoofBar _bar;
        private readonly Dictionary<string, FamilySymbol> _panels;
        private readonly Dictionary<string, FamilySymbol> _caps;
        private readonly bool _docked;
        private readonly List<ElementId> _roofs = [];
        private bool _picking;
        private (string What, Action Work)? _pending; // a request clicked under way — runs once the pick lets go

        /// <summary>Lets the pick select only the roofs Quick Roof offers.</summary>
        private sealed class RoofsOnly : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitRoofCovering.Offered(element);
            /// <summary>
            /// Picking returns whole elements, so sub-element references are never allowed.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }

    /// <summary>
    /// Remembered across runs, under the user's profile: per-user and not part of any model.  One line per thing kept:
    /// <c>panel</c> for the curtain panel, the numbers for their own settings, and each part's own name for its family.
    /// </summary>
    private sealed record Settings(string? Panel, double UMm, double VMm, double MaxMm, double OffsetMm, IReadOnlyDictionary<CoverPart, string> Families)
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "quickroof.txt");

        public static Settings Load()
        {
            string? panel = null;
            // Defaults in millimetres used when there is no file or a key is absent.
            var u = 340.0;
            var v = 300.0;
            var max = 330.0;
            var offset = 40.0;
            var families = new Dictionary<CoverPart, string>();
            try
            {
                if (System.IO.File.Exists(File))
                    foreach (var line in System.IO.File.ReadAllLines(File))
                    {
                        var cut = line.IndexOf('=');
                        if (cut < 0) continue;
                        var key = line[..cut];
                        var value = line[(cut + 1)..];
                        // A value that does not parse leaves number at 0, so a bad u, v, max or
                        // offset line sets that setting to 0, not to its default.
                        double.TryParse(value, NumberStyles.Float, Invariant, out var number);
                        switch (key)
                        {
                            case "panel": panel = value.Length == 0 ? null : value; break;
                            case "u": u = number; break;
                            case "v": v = number; break;
                            case "max": max = number; break;
                            case "offset": offset = number; break;
                            default:
                                // The part's own name for its family; an empty value means kept as none.
                                if (Enum.TryParse(key, out CoverPart part)) families[part] = value;
                                break;
                        }
                    }
            }
            catch (IOException) { /* no settings yet, or another Revit writing them: defaults */ }
            return new Settings(panel, u, v, max, offset, families);
        }

        public static void Save(Settings settings)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // The part families go by the part's own name.
                var lines = new List<string>
                {
                    "panel=" + settings.Panel,
                    "u=" + settings.UMm.ToString(Invariant),
                    "v=" + settings.VMm.ToString(Invariant),
                    "max=" + settings.MaxMm.ToString(Invariant),
                    "offset=" + settings.OffsetMm.ToString(Invariant),
                };
                // Each part is written under its enum name, the same name Load parses back.
                lines.AddRange(settings.Families.Select(f => $"{f.Key}={f.Value}"));
                System.IO.File.WriteAllLines(File, lines);
            }
            catch (IOException ex) { Log.Warning(ex, "Quick Roof: could not keep the settings"); }
        }
    }
}
