/*
 * Runs a modeless stair-rebar tool in Revit, with one command per stair kind sharing a single
 * static Session. The session collects picked Stairs, reads their flights and landings, and
 * previews the planned bars as coloured tube triangles. Window events drive it: settings changes
 * restart a 250 ms timer that redraws, a pick request hides the window and runs element picking,
 * and Apply builds real Rebar in one transaction with a sub-transaction per stairs. Revit work
 * goes through RevitTask.Current.Run. DropFailingBars is the transaction's failures preprocessor:
 * it deletes bar sets Revit cannot build so the rest can still commit, and Apply reports them.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Transform = Autodesk.Revit.DB.Transform;
using System.Windows.Threading;
namespace Obtalix.Revit.App.Commands;

/// <summary>ใส่เหล็กเสริมบันได — ตัวเหล็กเป็น Rebar ของ Revit เอง</summary>
[Transaction(TransactionMode.Manual)]
public abstract class StairRebarCommand : CommandBase
{
    /// <summary>
    /// Static on the abstract base, so all three stair commands share one session slot; starting a
    /// new session first closes the one held here.
    /// </summary>
    static Session _open;
    protected abstract StKind Kind { get; }

    protected override string CommandName => StType.KindEnglish(Kind);

    /// <summary>
    /// Needs an open project document. If a session is still open on the same document and of the
    /// same kind, its window is only brought forward. If the document or kind differs, that session
    /// is closed and a fresh one is started. For example, running the Landing command while a
    /// Straight window is open closes the Straight window.
    /// </summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var doc = ui?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        var open = _open;
        if (open != null && open.IsOpen)
        {
            if (open.IsOn(doc) && open.Kind == Kind) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }
        _open = new Session(CommandName, Kind, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// Called before picking so Revit's main window has focus for clicks while the tool window is
    /// hidden.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Unlike Run, this always replaces any open session. Kept settings are loaded only when they
    /// hold at least one type. A null kept value leaves the window at its defaults.
    /// </summary>
    internal static void Open(UIDocument ui, IntPtr revit, StKind kind, HostRebarSettings kept)
    {
        var open = _open;
        if (open != null && open.IsOpen) open.Close();
        _open = new Session(StType.KindEnglish(kind), kind, ui, revit);
        var settings = kept?.Read<StairRebarSettings>();
        if (settings != null && settings.Types is { Count: > 0 }) _open.Load(settings, kept.Selected);
        _open.Start();
    }

    /// <summary>
    /// Holds everything for one document and one stair kind: the window, view isolation, preview
    /// and picked stairs ids. After the window closes, _closed stays true and Draw sends an empty
    /// triangle list.
    /// </summary>
    sealed class Session
    {
        readonly string _name;
        readonly UIDocument _ui;
        readonly IntPtr _revit;
        readonly Document _document;
        readonly StairRebarWindow _window;
        readonly FootingTemplateViews.Isolation _isolation;
        readonly StructurePreview _preview;
        readonly List<ElementId> _picks = new();
        bool _closed;

        public Session(string name, StKind kind, UIDocument ui, IntPtr revit)
        {
            _name = name; Kind = kind; _revit = revit; _ui = ui; _document = ui.Document;
            _window = new StairRebarWindow(kind, RevitFootingTemplates.Bars(_document),
                RevitColumnRebar.CoverTypes(_document), FootingTemplateViews.Folder, revit);
            _isolation = new FootingTemplateViews.Isolation(ui, _name);
            _preview = StructurePreview.Start(_document);
            // Tick stops the timer first, so each Start yields at most one redraw.
            _redraw.Tick += (_, _) => { _redraw.Stop(); Run(Draw); };
            // Every settings change restarts the 250 ms wait, so a quick burst of edits produces a
            // single redraw after the last one.
            _window.SettingsChanged += () => { _redraw.Stop(); _redraw.Start(); };
            _window.PickMore += Pick;
            _window.Apply += () => Run(Apply);
            // The document may have been closed before the window, so view restore and refresh run
            // only while it is still valid.
            _window.Closed += () =>
            {
                _closed = true; _redraw.Stop();
                RevitTask.Current.Run(_name, _ =>
                {
                    _preview.Stop();
                    if (_document.IsValidObject) _isolation.Restore();
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                });
            };
        }

        public StKind Kind { get; }
        string Icon => Kind switch { StKind.Landing => "StairLanding", StKind.Stepped => "StairStepped", _ => "StairStraight" };

        public bool IsOpen => !_closed;
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
        public void Activate() => _window.Activate();
        public void Close() => _window.Close();
        public void Load(StairRebarSettings settings, string selected) => _window.Load(settings, selected);

        public void Start()
        {
            // Seeds the picks from the current selection; StairsOf maps a selected element to its
            // Stairs, and duplicates are skipped.
            foreach (var stairs in _ui.Selection.GetElementIds().Select(_document.GetElement).OfType<Element>().Select(RevitStairRebar.StairsOf).OfType<Stairs>())
                if (!_picks.Contains(stairs.Id)) _picks.Add(stairs.Id);
            Reread();
            _window.Show();
        }

        /// <summary>
        /// Work is skipped once the document is gone. Revit, invalid-operation and argument
        /// exceptions are logged and shown in the status line; any other exception is not caught
        /// here.
        /// </summary>
        void Run(Action work) => RevitTask.Current.Run(_name, _ =>
        {
            if (!_document.IsValidObject) return;
            try { work(); }
            catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
            { Log.Warning(error, "Stair Rebar failed"); _window.SetStatus("ทำไม่สำเร็จ — " + error.Message, true); }
        });

        /// <summary>
        /// The isolation is restored before picking so every element can be clicked. Esc ends
        /// picking through OperationCanceledException without an error. The finally block rereads
        /// and returns to the window whether picking finished or was cancelled, unless the window
        /// closed meanwhile.
        /// </summary>
        void Pick()
        {
            _window.Hide();
            RevitTask.Current.Run(_name, _ =>
            {
                if (_document.IsValidObject) _isolation.Restore();
                SetForegroundWindow(_revit);
                try
                {
                    foreach (var pick in PickWithBar.Many(_ui, _revit, new RevitStairRebar.StairsOnly(), Icon, StType.KindEnglish(Kind),
                        "คลิกบันได (Stairs หรือช่วง/ชานพัก) หรือลากกรอบ · ระบบอ่านช่วง ชานพัก ที่รองรับเอง · Finish = กลับไปที่หน้าต่าง"))
                    {
                        var element = _document.GetElement(pick);
                        var stairs = element == null ? null : RevitStairRebar.StairsOf(element);
                        if (stairs != null && !_picks.Contains(stairs.Id)) _picks.Add(stairs.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                finally { Reread(); if (!_closed) _window.Activate(); }
            });
        }

        void Reread()
        {
            // Elements can be deleted or changed between picks, so ids that no longer resolve to
            // Stairs are dropped before reading.
            _picks.RemoveAll(id => _document.GetElement(id) is not Stairs);
            _stairs = _picks.Select(_document.GetElement).OfType<Stairs>().Select(RevitStairRebar.ReadStairs).OfType<RevitStairRebar.Read>().ToList();
            _window.SetStairs(_stairs.Select(s => new StairRebarWindow.Picked(s.Stairs.UniqueId, s.FlightList, s.LandingList,
                $"บันได {s.Stairs.Id.Value} · {s.Title}", Places(s))).ToList(), _stairs.FirstOrDefault()?.Cover ?? 25);
            _window.SetStatus(_stairs.Count == 0
                ? "ยังไม่ได้เลือกบันได — กด เลือกบันได แล้วคลิกบันไดในวิว · ตอนนี้แสดงบันไดตัวอย่าง"
                : $"เลือก {_stairs.Count} บันได · {_stairs.Sum(s => s.Flights.Count)} ช่วง · ชานพัก {_stairs.Sum(s => s.Landings.Count)}", false);
            // With nothing picked, isolation is skipped and Draw runs on an empty list, which
            // leaves the preview empty.
            if (_closed || _picks.Count == 0) { Draw(); return; }
            // เหล็กเสริมเป็นของ host — แสดงเฉพาะ host ที่เลือก (+ เหล็กของ host เหล่านั้น)
            _isolation.Isolate(_picks, _stairs.SelectMany(s => RevitStairRebar.Owned(s.Stairs)).Select(r => r.Id).ToList());
            _ui.Selection.SetElementIds(new List<ElementId>());
            Draw();
        }

        // อ่าน Revit แล้ว แสดงเหล็กที่จะสร้างจริง (planner แบบเดียวกับที่ Make ใช้) เป็นตัน แบบเดียวกับ column/footing
        const double Mm = 304.8;
        List<RevitStairRebar.Read> _stairs = [];
        readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };

        /// <summary>
        /// Gives the window one place per flight, then one per landing, in read order.
        /// </summary>
        static IReadOnlyList<StPlace> Places(RevitStairRebar.Read s) =>
            s.Flights.Select(f => Dfx("flight", f.Item.No, f.Frame))
             .Concat(s.Landings.Select(l => Dfx("landing", l.Item.No, l.Frame))).ToList();

        /// <summary>
        /// A set whose Part starts with "flight" is matched to a flight by number, anything else to
        /// a landing. A missing match returns null, and Draw skips that set.
        /// </summary>
        static Transform FrameOf(RevitStairRebar.Read s, StSet set) => set.Part.StartsWith("flight", StringComparison.Ordinal)
            ? s.Flights.FirstOrDefault(f => f.Item.No == set.No)?.Frame : s.Landings.FirstOrDefault(l => l.Item.No == set.No)?.Frame;

        /// <summary>
        /// Each stairs is planned with the window's current type and the stairs' cover through
        /// StairRebarPlanner, which Apply also calls. Each bar from Bars(set, 120) becomes a
        /// 6-sided tube in the part's local coordinates. World maps every triangle vertex through
        /// the part frame. Transparency 0 draws the colour solid.
        /// </summary>
        void Draw()
        {
            if (!_document.IsValidObject) return;
            var triangles = new List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Colour)>();
            if (!_closed) foreach (var stairs in _stairs)
            {
                var plan = StairRebarPlanner.Plan(stairs.FlightList, stairs.LandingList, _window.Type, stairs.Cover);
                foreach (var set in plan.Sets)
                {
                    var frame = FrameOf(stairs, set);
                    if (frame == null) continue;
                    var colour = StairRebarPreview.ColourOf(set.Role);
                    var colourOf = new ColorWithTransparency((uint)colour.R, (uint)colour.G, (uint)colour.B, 0);
                    foreach (var bar in StairRebarPlanner.Bars(set, 120))
                    {
                        foreach (var tri in FrSolid.Tube(bar, set.Bar.D, false, 6, false))
                            triangles.Add((RevitStairRebar.World(frame, tri.A.X, tri.A.Y, tri.A.Z),
                                RevitStairRebar.World(frame, tri.B.X, tri.B.Y, tri.B.Z), RevitStairRebar.World(frame, tri.C.X, tri.C.Y, tri.C.Z), colourOf));
                    }
                }
            }
            _preview.ShowFlat(triangles);
            _ui.RefreshActiveView();
        }

        /// <summary>
        /// Only the X and Y of BasisX are passed, so the place carries a plan direction with no
        /// tilt.
        /// </summary>
        static StPlace Dfx(string part, int no, Transform f) => new(part, no, f.Origin.X * Mm, f.Origin.Y * Mm, f.Origin.Z * Mm, f.BasisX.X, f.BasisX.Y);

        /// <summary>
        /// Each stairs gets its own SubTransaction, so a failure rolls back that stairs alone and
        /// the others stay. Hosts Revit rejects are listed and skipped. The settings are written
        /// onto the host after Make, inside the same sub-transaction. The outer transaction commits
        /// only when at least one stairs succeeded; otherwise it is rolled back.
        /// </summary>
        void Apply()
        {
            var settings = _window.Settings;
            var type = _window.Type;
            var done = 0; var sets = 0;
            var notes = new List<string>(); var failed = new List<string>();
            var core = new List<ElementId>();
            var drops = new DropFailingBars(_name);
            using (var transaction = new Transaction(_document, "Stair Rebar: เหล็กเสริมบันได"))
            {
                transaction.Start();
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(drops);
                transaction.SetFailureHandlingOptions(options);
                foreach (var stairs in _stairs)
                {
                    if (!RebarHostData.IsValidHost(stairs.Stairs)) { failed.Add($"บันได {stairs.Stairs.Id.Value}: รับเหล็กไม่ได้"); continue; }
                    using var work = new SubTransaction(_document);
                    work.Start();
                    try
                    {
                        var plan = StairRebarPlanner.Plan(stairs.FlightList, stairs.LandingList, type, stairs.Cover);
                        var (made, said) = RevitStairRebar.Make(stairs, plan, settings);
                        RevitRebarHosts.Write(stairs.Stairs, HostRebarSettings.Of("stair", Kind.ToString(), settings, type.Mark));
                        work.Commit();
                        done++; sets += made.Count; notes.AddRange(said); core.AddRange(made);
                    }
                    catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                    { work.RollBack(); failed.Add($"บันได {stairs.Stairs.Id.Value}: {error.Message}"); Log.Warning(error, "Stair rebar failed in a stairs"); }
                }
                // View changes are applied only when bars were made, after Regenerate.
                if (core.Count > 0)
                {
                    _document.Regenerate();
                    // เหล็กในเนื้อ host ถูกบัง — ทำให้มองเห็นในวิวปัจจุบัน
                    RevitStairRebar.Unobscure(_ui.ActiveView, core);
                    // Colours follow the same role palette as the preview.
                    if (_window.Override) RevitStairRebar.Paint(_ui.ActiveView, core, role =>
                    { var c = StairRebarPreview.ColourOf(role); return (c.R, c.G, c.B); });
                }
                if (done > 0) transaction.Commit(); else transaction.RollBack();
            }
            // DropFailingBars runs during commit, so its notes and count exist only after the
            // block. Sets is reduced by the deleted bars: 10 made with 2 dropped reports 8.
            notes.AddRange(drops.Said); sets -= drops.Count;
            Log.Information("Stair Rebar: {Done} stairs, {Sets} sets, {Failed} failed: {Notes}", done, sets, failed.Count, string.Join(" | ", notes.Distinct()));
            // Clears the preview so it does not sit over the created bars.
            if (done > 0) _preview.ShowFlat([]);
            // A clean run with no failures and no notes closes the window. Otherwise the list is
            // reread and the status shows at most three failures or notes. It is flagged as an
            // error when anything failed or nothing was made.
            if (done > 0 && failed.Count == 0 && notes.Count == 0) { _window.Close(); return; }
            Reread();
            var tail = failed.Concat(notes.Distinct()).Take(3).ToList();
            _window.SetStatus(done > 0
                ? $"สร้างแล้ว {done} บันได · Rebar {sets} ชุด" + (tail.Count > 0 ? " · " + string.Join(" · ", tail) : "")
                : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (tail.Count > 0 ? " · " + string.Join(" · ", tail) : ""), failed.Count > 0 || done == 0);
        }

    }
}

/// <summary>เมื่อ Revit สร้างชุดเหล็กไม่ได้ ทั้ง transaction จะถูกยกเลิก — ตรงนี้ลบเฉพาะชุดเหล็กที่มีปัญหา เก็บข้อความไว้รายงาน และลบคำเตือนทิ้ง</summary>
internal sealed class DropFailingBars(string what) : IFailuresPreprocessor
{
    /// <summary>
    /// One message per failing bar, read by Apply after the commit.
    /// </summary>
    readonly List<string> _said = [];
    public IReadOnlyList<string> Said => _said;
    /// <summary>
    /// Accumulates over every call as the number of Rebar elements deleted.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>
    /// Warnings are logged and deleted. For other failures, only failing elements that are Rebar
    /// are collected; failures naming no Rebar are left for Revit to handle. Each bar's stored Side
    /// is split on '|'. The first piece has flight or landing swapped for Thai labels, and the
    /// second becomes a role name. A bar with no stored Side gives empty labels. Each bar id is
    /// queued for deletion once.
    /// </summary>
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
    {
        var drop = new List<ElementId>();
        foreach (var message in failures.GetFailureMessages().ToList())
        {
            if (message.GetSeverity() == FailureSeverity.Warning) { Log.Information("{What}: Revit warned — {Text}", what, message.GetDescriptionText()); failures.DeleteWarning(message); continue; }
            var bars = message.GetFailingElementIds().Select(failures.GetDocument().GetElement).OfType<Rebar>().ToList();
            if (bars.Count == 0) continue;
            foreach (var bar in bars)
            {
                var pair = ManagedElementStorage.Read(bar)?.Side?.Split('|') ?? Array.Empty<string>();
                var high = pair.Length > 0 ? pair[0].Replace("flight", "ช่วง").Replace("landing", "ชานพัก") : "";
                var role = pair.Length > 1 ? StairRebarPreview.RoleName(pair[1]) : "";
                _said.Add($"{high} {role}: Revit สร้างไม่ได้ ({message.GetDescriptionText()}) — ข้ามชุดนี้ ลองลด Hook หรือขนาดเหล็ก");
                if (!drop.Contains(bar.Id)) drop.Add(bar.Id);
            }
            Log.Warning("{What}: Revit could not make {Count} bar sets — {Text}", what, bars.Count, message.GetDescriptionText());
        }
        // With nothing to delete, processing continues as usual. Otherwise the bars are removed
        // and ProceedWithCommit lets the commit go on without them.
        if (drop.Count == 0) return FailureProcessingResult.Continue;
        Count += drop.Count;
        failures.DeleteElements(drop);
        return FailureProcessingResult.ProceedWithCommit;
    }
}

/// <summary>
/// The three concrete commands only choose the stair kind; all behaviour lives in the base class.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class StairStraightRebarCommand : StairRebarCommand { protected override StKind Kind => StKind.Straight; }
[Transaction(TransactionMode.Manual)]
public sealed class StairLandingRebarCommand : StairRebarCommand { protected override StKind Kind => StKind.Landing; }
[Transaction(TransactionMode.Manual)]
public sealed class StairSteppedRebarCommand : StairRebarCommand { protected override StKind Kind => StKind.Stepped; }
