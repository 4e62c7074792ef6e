/*
 * Adds footing reinforcement in Revit without a template, through two external commands that
 * differ only in the footing kind they fix. Run checks for a project document, then either brings
 * back the one live Session or closes it and opens a new one. The Session collects footings from
 * Revit's selection or from picking, reads each one, isolates them in the view and draws planned
 * bars as preview triangles. Window events are queued onto the Revit thread through RevitTask, and
 * settings changes pass through a 250 ms timer first. Apply plans and creates the bars for each
 * footing in its own subtransaction inside one transaction, and a failure preprocessor collects
 * notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>Footing bars without a template: pick footings in the view, see the bars
/// as they go in, then build them into the model.</summary>
public abstract class FootingBarsCommand : CommandBase
{
    /// <summary>
    /// Lets only family instances in the structural foundation category through, and AllowReference
    /// returning false means picks resolve to whole elements, not faces or edges; Start reuses
    /// AllowElement to filter Revit's current selection.
    /// </summary>
    private sealed class FootingsOnly : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            return e is FamilyInstance && e.Category?.BuiltInCategory ==
                BuiltInCategory.OST_StructuralFoundation;
        }

        public bool AllowReference(Reference r, XYZ p)
        {
            return false;
        }
    }

    /// <summary>
    /// Set by each sealed subclass; it picks the command name, the pick-bar icon and the kind that
    /// Reread checks picked footings against.
    /// </summary>
    protected abstract FoKind Kind { get; }

    /// <summary>A footing with a four-cornered outline, or one that cannot be read, is rectangular.</summary>
    internal static FoKind KindOf(FamilyInstance footing)
    {
        // Read may return null, and that case counts as rectangular; otherwise only an outline of
        // exactly four points is rectangular, so three points or five points both give Triangular.
        RevitFootingTemplates.Cap cap = RevitFootingTemplates.Read(footing);
        return cap == null || cap.Outline.Count == 4 ? FoKind.Rectangular : FoKind.Triangular;
    }

    // One window at a time; a second run would leave its selection highlight on the model.
    private static Session _open;

    /// <summary>
    /// Second way in, with saved host settings: it closes any open session whatever its document or
    /// kind, and loads settings only when they hold at least one type; a null kept leaves settings
    /// null, so kept.Selected is reached only when kept exists.
    /// </summary>
    internal static void Open(UIDocument ui, IntPtr revit, FoKind kind, HostRebarSettings kept)
    {
        // Reads the static into a local once so the test and the Close call act on the same
        // session.
        Session open = _open;
        if (open != null && open.IsOpen)
            open.Close();
        _open = new Session(FoType.KindEnglish(kind), kind, ui, revit);
        FootingRebarSettings settings = kept?.Read<FootingRebarSettings>();
        if (settings != null && settings.Types != null && settings.Types.Count > 0)
            _open.Load(settings, kept.Selected);
        _open.Start();
    }

    /// <summary>
    /// Called from Pick so Revit's main window comes forward before the pick starts.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    protected override string CommandName { get { return FoType.KindEnglish(Kind); } }

    /// <summary>
    /// Returns Cancelled with an info message when there is no active document or it is a family
    /// document; a live session on the same document and kind is only activated, and any other live
    /// session is closed before a new one starts.
    /// </summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument ui = commandData.Application.ActiveUIDocument;
        Document document = ui == null ? null : ui.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        Session open = _open;
        if (open != null && open.IsOpen)
        {
            if (open.IsOn(document) && open.Kind == Kind)
            {
                open.Activate();
                return Result.Succeeded;
            }
            open.Close();
        }
        // Passes Revit's main window handle, which the window and the pick later bring to the
        // foreground.
        _open = new Session(CommandName, Kind, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One live window for one kind of footing. It reads the document only on the
    /// Revit thread (through <see cref="RevitTask"/>) and draws with
    /// <see cref="StructurePreview"/>, so the bars stay visible while Revit is busy.</summary>
    private sealed class Session
    {
        private readonly string _name;
        private readonly UIDocument _ui;
        private readonly IntPtr _revit;
        private readonly Document _document;
        private readonly FootingRebarWindow _window;
        private readonly FootingTemplateViews.Isolation _isolation;
        private readonly StructurePreview _preview;
        /// <summary>
        /// Element ids of the chosen footings, kept free of duplicates and in pick order; _footings
        /// is rebuilt from it by Reread.
        /// </summary>
        private readonly List<ElementId> _picks = new List<ElementId>();
        /// <summary>
        /// Delays redraws so that a burst of settings changes gives a single Draw.
        /// </summary>
        private readonly DispatcherTimer _redraw = new DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(250) };
        private bool _closed;
        private List<RevitFootingBars.Read> _footings = new List<RevitFootingBars.Read>();

        public Session(string name, FoKind kind, UIDocument ui, IntPtr revit)
        {
            _name = name;
            Kind = kind;
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _window = new FootingRebarWindow(kind, RevitFootingTemplates.Bars(_document),
                RevitColumnRebar.CoverTypes(_document), FootingTemplateViews.Folder, revit);
            _isolation = new FootingTemplateViews.Isolation(ui, _name);
            _preview = StructurePreview.Start(_document);
            // The tick stops the timer, so each burst draws once; SettingsChanged restarts it, so
            // the draw comes 250 ms after the last change.
            _redraw.Tick += (_, _) => { _redraw.Stop(); Run(Draw); };
            _window.SettingsChanged += () => { _redraw.Stop(); _redraw.Start(); };
            _window.PickMore += Pick;
            _window.Apply += () => Run(Apply);
            // _closed is set at once so Draw and Reread jobs still queued draw nothing; cleanup
            // runs on the Revit thread, and document validity is checked before each step because
            // the model may have been closed.
            _window.Closed += () => { _closed = true; _redraw.Stop();
                RevitTask.Current.Run(_name, _ => {
                    _preview.Stop();
                    if (_document.IsValidObject)
                        _isolation.Restore();
                    if (_document.IsValidObject)
                        _ui.RefreshActiveView();
                }); };
        }

        public FoKind Kind { get; }
        /// <summary>
        /// Icon name shown on the pick bar, chosen by kind.
        /// </summary>
        private string Icon { get { return Kind == FoKind.Triangular ? "FootingTriangular" : "FootingRectangular"; } }
        public bool IsOpen { get { return !_closed; } }
        /// <summary>
        /// Returns false once the document is closed, so Run starts a fresh session.
        /// </summary>
        public bool IsOn(Document document) { return _document.IsValidObject && _document.Equals(document); }
        public void Activate() { _window.Activate(); }
        public void Close() { _window.Close(); }

        public void Load(FootingRebarSettings settings, string selected) { _window.Load(settings, selected); }

        /// <summary>
        /// Order matters: the selection is gathered first, then Reread isolates it and clears
        /// Revit's selection, and only then is the window shown.
        /// </summary>
        public void Start()
        {
            FootingsOnly footings = new FootingsOnly();
            // Footings already in Revit's own selection become the working set.
            foreach (Element element in _ui.Selection.GetElementIds().Select(_document.GetElement)
                .OfType<Element>().Where(footings.AllowElement))
                if (!_picks.Contains(element.Id))
                    _picks.Add(element.Id);
            Reread();
            _window.Show();
        }

        /// <summary>Run work on the Revit thread; a failure is reported in the window.</summary>
        private void Run(Action work)
        {
            RevitTask.Current.Run(_name, _ =>
            {
                if (!_document.IsValidObject) return;
                try { work(); }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException
                    || e is InvalidOperationException || e is ArgumentException)
                {
                    Log.Warning(e, "Footing bars failed");
                    _window.SetStatus("ทำไม่สำเร็จ — " + e.Message, true);
                }
            });
        }

        /// <summary>Let the user point at footings in the view. The window steps out of the
        /// way for the duration of the pick; nothing has been written until Build.</summary>
        private void Pick()
        {
            _window.Hide();
            RevitTask.Current.Run(_name, _ =>
            {
                if (_document.IsValidObject)
                    _isolation.Restore();
                // Revit holds its own foreground while it serves one of our jobs.
                SetForegroundWindow(_revit);
                // The finally block runs Reread even when the pick is cancelled, which isolates
                // the set again and refreshes the window; the window is activated only if the user
                // did not close it meanwhile.
                try
                {
                    // One footing, or a rectangle — footings are flat, so a rectangle
                    // over a plan view picks whatever lies inside it.
                    IList<Reference> picked = PickWithBar.Many(_ui, _revit, new FootingsOnly(),
                        Icon, FoType.KindEnglish(Kind),
                        "คลิกฐานราก หรือลากกรอบ (ทั้งชั้นได้) · ระบบอ่านรูปฐาน เข็ม ระยะหุ้มเอง · Finish = กลับไปที่หน้าต่าง");
                    // References that do not resolve to a family instance are skipped, and
                    // footings already in the set are not added twice.
                    foreach (Reference pick in picked)
                    {
                        FamilyInstance footing = _document.GetElement(pick) as FamilyInstance;
                        if (footing != null && !_picks.Contains(footing.Id))
                            _picks.Add(footing.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Finish ends the pick.
                }
                finally
                {
                    Reread();
                    if (!_closed)
                        _window.Activate();
                }
            });
        }

        /// <summary>Rebuild the bar list from what is selected.</summary>
        private void Reread()
        {
            _picks.RemoveAll(id => !(_document.GetElement(id) is FamilyInstance));
            _footings = _picks.Select(_document.GetElement).OfType<FamilyInstance>()
                .Select(RevitFootingBars.ReadFooting).OfType<RevitFootingBars.Read>().ToList();
            _window.SetFootings(_footings.Select(f => new FootingRebarWindow.Picked(
                f.Footing.UniqueId, f.Cap, f.Title)).ToList());
            int wrong = _footings.Count(f => f.Cap.Triangular != (Kind == FoKind.Triangular));
            _window.SetStatus(_footings.Count == 0
                ? "ยังไม่ได้เลือกฐานราก — กด เลือกฐานราก แล้วคลิกฐานในวิว · ตอนนี้แสดงฐานตัวอย่าง"
                : $"เลือก {_footings.Count} ฐาน · เข็ม {_footings.Sum(f => f.Cap.Piles.Count)} ต้น" +
                    (wrong > 0 ? $" · {wrong} ฐานรูปไม่ตรงคำสั่ง ({FoType.KindName(Kind)})" : ""),
                wrong > 0);
            // Once the set exists, show just it so the change being previewed is visible.
            if (_closed || _picks.Count == 0)
            {
                Draw();
                return;
            }
            // Isolates the footings together with the bars they already own, so existing bars stay
            // in sight next to the preview.
            _isolation.Isolate(_picks,
                _footings.SelectMany(f => RevitFootingBars.Owned(f.Footing)).Select(r => r.Id).ToList());
            // Isolation puts the footings into a selection together with their bars,
            // and a selected group gets dimension handles drawn over it.
            _ui.Selection.SetElementIds(new List<ElementId>());
            Draw();
        }

        /// <summary>The bars the window would build, in the window's colours.</summary>
        private void Draw()
        {
            if (!_document.IsValidObject) return;
            List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Colour)> triangles =
                new List<(XYZ, XYZ, XYZ, ColorWithTransparency)>();
            if (!_closed)
                foreach (RevitFootingBars.Read footing in _footings)
                {
                    FoPlan plan = FootingRebarPlanner.Plan(
                        footing.Cap.WithCover(_window.Covers.Item1, _window.Covers.Item2, _window.Covers.Item3), _window.Type);
                    foreach (FoSet set in plan.Sets)
                    {
                        System.Windows.Media.Color color = FootingRebarPreview.ColourOf(set.Role);
                        ColorWithTransparency colour = new ColorWithTransparency(color.R, color.G, color.B, 0);
                        foreach (IReadOnlyList<FrPt> curve in set.Bars)
                        {
                            // Closed sets repeat the first point to close the loop, for example
                            // P0,P1,P2,P3 becomes P0,P1,P2,P3,P0; open sets get their hooks added
                            // by the planner.
                            IReadOnlyList<FrPt> solid = set.Closed ? [.. curve, curve[0]]
                                : FootingRebarPlanner.WithHooks(set, curve);
                            foreach (FrTri f in FrSolid.Tube(solid, set.Bar.D, false, 6, false))
                                triangles.Add((RevitFootingBars.World(footing.Frame, f.A), RevitFootingBars.World(footing.Frame, f.B),
                                    RevitFootingBars.World(footing.Frame, f.C), colour));
                        }
                    }
                }
            _preview.ShowFlat(triangles);
            _ui.RefreshActiveView();
        }

        /// <summary>The Build button of the window: the bars, into the model, in one
        /// undoable transaction.</summary>
        private void Apply()
        {
            FootingRebarSettings settings = _window.Settings;
            FoType type = _window.Type;
            int done = 0;
            int sets = 0;
            List<string> notes = new List<string>();
            List<string> failed = new List<string>();
            List<ElementId> made = new List<ElementId>();
            DropFailingBars recover = new DropFailingBars(_name);
            using (Transaction build = new Transaction(_document, FoType.KindEnglish(Kind) + ": เหล็กเสริมฐานราก"))
            {
                build.Start();
                FailureHandlingOptions options = build.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(recover);
                build.SetFailureHandlingOptions(options);
                foreach (RevitFootingBars.Read footing in _footings)
                {
                    if (!RebarHostData.IsValidHost(footing.Footing))
                    {
                        failed.Add($"ฐาน {footing.Footing.Id.Value}: รับเหล็กไม่ได้");
                        continue;
                    }
                    using (SubTransaction one = new SubTransaction(_document))
                    {
                        one.Start();
                        try
                        {
                            FoPlan plan = FootingRebarPlanner.Plan(
                                footing.Cap.WithCover(_window.Covers.Item1, _window.Covers.Item2, _window.Covers.Item3), type);
                            // Inside the subtransaction the host cover is set, the bars are made,
                            // and the settings are written to the host; Open can read them back
                            // later, and a rollback undoes all three together.
                            RevitFootingBars.SetCover(footing.Footing, settings.Cover, settings.CoverBottom, settings.CoverOther);
                            var made1 = RevitFootingBars.Make(footing, plan, type.Mark);
                            RevitRebarHosts.Write(footing.Footing,
                                HostRebarSettings.Of("footing", Kind.ToString(), settings, type.Mark));
                            one.Commit();
                            done++;
                            sets += made1.Item1.Count;
                            notes.AddRange(made1.Item2);
                            made.AddRange(made1.Item1);
                        }
                        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException
                            || e is InvalidOperationException || e is ArgumentException)
                        {
                            one.RollBack();
                            failed.Add($"ฐาน {footing.Footing.Id.Value}: {e.Message}");
                            Log.Warning(e, "Footing bars failed in a footing");
                        }
                    }
                }
                // Regenerate runs first so the new bars exist in the view before they are unhidden
                // and optionally painted with the preview colours.
                if (made.Count > 0)
                {
                    _document.Regenerate();
                    // Keep the new bars visible in the view, painted in the window's colours if asked.
                    RevitStairRebar.Unobscure(_ui.ActiveView, made);
                    if (_window.Override)
                        RevitStairRebar.Paint(_ui.ActiveView, made,
                            role => { System.Windows.Media.Color c = FootingRebarPreview.ColourOf(role); return (c.R, c.G, c.B); });
                }
                // The outer transaction commits only if at least one footing succeeded; otherwise
                // the model is left unchanged.
                if (done > 0) build.Commit(); else build.RollBack();
            }
            // The preprocessor acts when the transaction commits, so its notes and count are read
            // only after the using block; its count is subtracted from the reported set total.
            notes.AddRange(recover.Said);
            sets -= recover.Count;
            Serilog.Log.Information("{Name}: {Done} footings, {Sets} sets, {Failed} failed: {Notes}",
                _name, done, sets, failed.Count, string.Join(" | ", notes.Distinct()));
            // Clears the preview once real bars exist, so it no longer overlays them.
            if (done > 0)
                _preview.ShowFlat(Array.Empty<(XYZ, XYZ, XYZ, ColorWithTransparency)>());
            // A clean build closes the window, and its Closed handler then restores isolation and
            // stops the preview.
            if (done > 0 && failed.Count == 0 && notes.Count == 0)
            {
                _window.Close();
                return;
            }
            Reread();
            // Shows at most three messages, failures first, for example two failures and four
            // distinct notes show both failures and one note; the status is flagged when anything
            // failed or nothing was built.
            List<string> said = failed.Concat(notes.Distinct()).Take(3).ToList();
            _window.SetStatus(done > 0
                ? $"สร้างแล้ว {done} ฐาน · Rebar {sets} ชุด" + (said.Count > 0 ? " · " + string.Join(" · ", said) : "")
                : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (said.Count > 0 ? " · " + string.Join(" · ", said) : ""),
                failed.Count > 0 || done == 0);
        }
    }
}

/// <summary>
/// Command fixed to rectangular footings.
/// </summary>
public sealed class FootingRectangularCommand : FootingBarsCommand
{
    protected override FoKind Kind { get { return FoKind.Rectangular; } }
}

/// <summary>
/// Command fixed to triangular footings.
/// </summary>
public sealed class FootingTriangularCommand : FootingBarsCommand
{
    protected override FoKind Kind { get { return FoKind.Triangular; } }
}
