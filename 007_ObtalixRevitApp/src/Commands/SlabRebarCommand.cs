using System.Runtime.InteropServices;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

public abstract class SlabRebarCommand : CommandBase
{
    protected abstract SbKind Kind { get; }
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);

    protected override string CommandName => SbType.KindEnglish(Kind);

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        // Only one session lives at a time. Running the same kind on the same document brings its
        // window forward; anything else closes it and starts fresh.
        var open = _open;
        if (open is not null && open.IsOpen)
        {
            if (open.IsOn(document) && open.Kind == Kind) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }
        _open = new Session(CommandName, Kind, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }
    private static Session? _open;

    /// <summary>Close any open slab-rebar command and open one of the given kind,
    /// on the kept settings when they hold any bar types.</summary>
    internal static void Open(UIDocument ui, nint revit, SbKind kind, HostRebarSettings? kept)
    {
        var open = _open;
        if (open is not null && open.IsOpen) open.Close();
        _open = new Session(SbType.KindEnglish(kind), kind, ui, revit);
        var previous = kept?.Read<SlabRebarSettings>();
        // Kept settings with no bar types are ignored, so the window opens on its defaults.
        if (previous?.Types is { Count: > 0 }) _open.Load(previous, kept!.Selected);
        _open.Start();
    }

    /// <summary>One open slab-rebar command.</summary>
    private sealed class Session
    {
        private readonly string _name;
        private readonly UIDocument _ui;
        private readonly nint _revit;
        private readonly Document _document;
        private readonly SlabRebarWindow _window;
        private readonly FootingTemplateViews.Isolation _isolation;
        private readonly StructurePreview _preview;
        bool _closed;
        private readonly List<ElementId> _picks = [];
        private List<RevitSlabRebar.Read> _floors = [];
        private readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };

        public Session(string name, SbKind kind, UIDocument ui, nint revit)
        {
            _name = name;
            Kind = kind;
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _window = new SlabRebarWindow(kind, RevitFootingTemplates.Bars(_document),
                RevitColumnRebar.CoverTypes(_document), FootingTemplateViews.Folder, revit);
            _isolation = new FootingTemplateViews.Isolation(ui, _name);
            _preview = StructurePreview.Start(_document);

            _redraw.Tick += (_, _) =>
            {
                // Stop first, so the timer fires only once per burst of changes.
                _redraw.Stop();
                Run(Draw);
            };
            // Debounce: every change restarts the 250 ms timer, so a burst of edits draws the
            // preview once, 250 ms after the last one.
            _window.SettingsChanged += () =>
            {
                _redraw.Stop();

                _redraw.Start();
            };
            _window.PickMore += Pick;
            _window.Apply += () => Run(Apply);
            // Closing can come from outside a Revit context, so the cleanup of preview, isolation
            // and view is queued as a Revit task.
            _window.Closed += () =>
            {
                _closed = true;
                _redraw.Stop();
                RevitTask.Current.Run(_name, _ =>
                {
                    _preview.Stop();
                    // The document may already be closed by the time the queued cleanup runs; each
                    // step checks it again.
                    if (_document.IsValidObject) _isolation.Restore();
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                });
            };
        }

        public bool IsOpen => !_closed;
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
        public void Activate() => _window.Activate();
        public void Close() => _window.Close();
        public SbKind Kind { get; }

        /// <summary>The kept settings, so a rerun opens on what you had.</summary>
        public void Load(SlabRebarSettings settings, string selected) => _window.Load(settings, selected);

        /// <summary>Start with the floors we already hold selected.</summary>
        public void Start()
        {
            // Only floors in the current selection are taken; other selected elements are dropped.
            _picks.AddRange(_ui.Selection.GetElementIds().Select(_document.GetElement).OfType<Floor>().Select(f => f.Id));
            Reread();
            _window.Show();
        }

        private string _icon => Kind switch
        {
            SbKind.OnGround => "SlabOnGround",
            SbKind.Topping => "ToppingSlab",
            SbKind.Cantilever => "CantileverSlab",
            _ => "SlabOnBeam",
        };

        /// <summary>Every supported slab model job runs inside a Revit context.</summary>
        void Run(Action work) => RevitTask.Current.Run(_name, _ =>
        {
            // The document may have closed between queuing and running the job; the job is then
            // dropped.
            if (!_document.IsValidObject) return;
            try { work(); }
            // Keep a Revit-side failure local to the window so the dialog can stay
            // open with its work and the error visible; unrelated bugs still escape.
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                                        or InvalidOperationException or ArgumentException)
            {
                Log.Warning(ex, "Slab Rebar failed");
                _window.SetStatus("ทำไม่สำเร็จ — " + ex.Message, true);
            }
        });

        /// <summary>Get out of the way, click floors in the view, come back.
        /// Anything we already hold stays in the list, so <b>Pick more</b> adds.</summary>
        void Pick()
        {
            // Hide the window during picking so it does not cover the view.
            _window.Hide();
            RevitTask.Current.Run(_name, _ =>
            {
                // Never leave the model isolated while we change the selection.
                if (_document.IsValidObject) _isolation.Restore();
                // Bring Revit forward so clicks land in the view rather than on another window.
                SetForegroundWindow(_revit);
                try
                {
                    // More than one floor per drag; the filter keeps stray picks out,
                    // and any floors we already hold stay.
                    foreach (var reference in PickWithBar.Many(_ui, _revit,
                                 new RevitSlabRebar.FloorsOnly(), _icon, SbType.KindEnglish(Kind),
                                 "คลิกพื้น (Floor) หรือลากกรอบ · ระบบหาคานใต้พื้นแล้วแบ่งช่องเอง · Finish = กลับไปที่หน้าต่าง"))
                    {
                        // Duplicates are skipped, so picking the same floor twice keeps one entry.
                        if (_document.GetElement(reference) is Floor floor && !_picks.Contains(floor.Id)) _picks.Add(floor.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                finally
                {
                    Reread();
                    // The window may have been closed while picking, so it is only brought back if
                    // still open.
                    if (!_closed) _window.Activate();
                }
            });
        }

        /// <summary>The floors as the window draws them, and the isolation and eye
        /// that point at exactly those floors. One place, so the two cannot drift.</summary>
        void Reread()
        {
            // Drop ids whose floor has been deleted or replaced since it was picked, so later
            // steps never hold a stale id.
            _picks.RemoveAll(id => _document.GetElement(id) is not Floor);

            // Floors whose geometry cannot be read come back null and are left out of the preview
            // and of Apply.
            _floors = _picks.Select(_document.GetElement).OfType<Floor>().Select(RevitSlabRebar.ReadFloor)
                            .Where(f => f is not null).Cast<RevitSlabRebar.Read>().ToList();

            _window.SetFloors(_floors.Select(f => new SlabRebarWindow.Picked(f.Floor.UniqueId,
                // The floor's own outline and thickness, and a label to tell floors apart.
                new SlabRebarPreview.Floor(f.Outline, f.Bays, f.Thickness, f.CoverTop, f.CoverBottom, f.Holes),
                $"พื้น {f.Floor.Id.Value} · {f.Title}")).ToList());
            _window.SetStatus(_floors.Count == 0
                ? "ยังไม่ได้เลือกพื้น — กด เลือกพื้น แล้วคลิกพื้นในวิว · ตอนนี้แสดงพื้นตัวอย่าง"
                : $"เลือก {_floors.Count} แผ่น · {_floors.Sum(f => f.Bays.Count)} ช่อง · คาน {_floors.Sum(f => f.Beams.Count)} ตัว");

            // With nothing picked, or after closing, nothing is isolated; Draw still runs so the
            // preview clears.
            if (_closed || _picks.Count == 0) { Draw(); return; }

            _isolation.Isolate(_picks, RevitSlabRebar.OwnedWithBars(_floors.Select(f => f.Floor)));
            // Clear the Revit selection so the picked floors are not highlighted over the preview.
            _ui.Selection.SetElementIds([]);
            Draw();
        }

        /// <summary>The floors drawn as live preview: every bar each one would get,
        /// from <see cref="SlabRebarPlanner"/>. Draws nothing once the window is closed.</summary>
        void Draw()
        {
            if (!_document.IsValidObject) return;
            var flat = new List<(XYZ, XYZ, XYZ, ColorWithTransparency)>();

            // Once closed, the list stays empty, so ShowFlat clears any tubes still on screen.
            if (!_closed) foreach (var f in _floors)
            {
                var plan = SlabRebarPlanner.Plan(f.Bays, _window.TypesOf(f.Floor.UniqueId), _window.Settings, f.Outline, f.Holes, f.CoverSide);
                var local = new SlabRebarPreview.Floor(f.Outline, f.Bays, f.Thickness, f.CoverTop, f.CoverBottom, f.Holes);
                // The bounding box top minus the thickness gives the slab underside in feet;
                // thickness is in millimetres, so /304.8 converts it (200 mm is about 0.656 ft).
                var bottom = f.Floor.get_BoundingBox(null).Max.Z - f.Thickness / 304.8;
                // Preview points are millimetres above the underside, converted to feet the same
                // way before mapping into the floor's world frame.
                XYZ World(FrPt p) => RevitSlabRebar.World(f, new SbPt(p.X, p.Y), bottom + p.Z / 304.8);
                var slab = SlabRebarTubes.Of(local, plan.Areas, 400, plan.Bars);
                foreach (var tube in slab)
                {
                    // Alpha 0 draws the tubes fully opaque.
                    var colour = new ColorWithTransparency(tube.Colour.R, tube.Colour.G, tube.Colour.B, 0);
                    foreach (var t in FrSolid.Tube(tube.Path, tube.D, false))
                        flat.Add((World(t.A), World(t.B), World(t.C), colour));
                }
            }
            _preview.ShowFlat(flat, null);
            _ui.RefreshActiveView();
        }

        void Apply()
        {
            var settings = _window.Settings;
            int done = 0, areas = 0;
            var failed = new List<string>();
            var notes = new List<string>();
            var made = new List<ElementId>();

            using (var t = new Transaction(_document, "Slab Rebar: เหล็กเสริมพื้น"))
            {
                t.Start();
                // Silence the harmless warnings; other warnings still reach the controller.
                var options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings(_name));
                t.SetFailureHandlingOptions(options);

                foreach (var f in _floors)
                {
                    // Floors that cannot host rebar are reported and skipped before any
                    // subtransaction is opened.
                    if (!Autodesk.Revit.DB.Structure.RebarHostData.IsValidHost(f.Floor))
                    {
                        failed.Add($"พื้น {f.Floor.Id.Value}: รับเหล็กไม่ได้ (ไม่ใช่พื้นโครงสร้าง)");
                        continue;
                    }

                    // Each floor gets its own subtransaction, so a failure rolls back only that
                    // floor's areas and settings while earlier floors stay in the outer
                    // transaction.
                    using var one = new SubTransaction(_document);
                    one.Start();
                    try
                    {
                        var plan = SlabRebarPlanner.Plan(f.Bays, _window.TypesOf(f.Floor.UniqueId), settings, f.Outline, f.Holes, f.CoverSide);
                        var (ids, floorNotes) = RevitSlabRebar.Make(f, plan, settings);
                        // This floor's settings live on the floor, so a rerun opens on them.
                        RevitRebarHosts.Write(f.Floor, HostRebarSettings.Of("slab", Kind.ToString(), settings, _window.Selected));
                        one.Commit();
                        done++; areas += ids.Count; notes.AddRange(floorNotes); made.AddRange(ids);
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                                               or InvalidOperationException or ArgumentException)
                    {
                        one.RollBack();
                        failed.Add($"พื้น {f.Floor.Id.Value}: {ex.Message}");
                        Log.Warning(ex, "Slab rebar failed in a floor");
                    }
                }

                // Regenerate before touching view settings, so the new reinforcement exists in the
                // view when it is unobscured and painted.
                if (made.Count > 0)
                {
                    _document.Regenerate();
                    RevitSlabRebar.Unobscure(_ui.ActiveView, made);
                }

                // Colour the new reinforcement in the active view with the preview's colours.
                if (_window.Override && made.Count > 0)
                    RevitSlabRebar.Paint(_ui.ActiveView, made, new[] { SlabRebarPictures.Bottom, SlabRebarPictures.BottomMinor, SlabRebarPictures.Top, SlabRebarPictures.TopMinor }.Select(c => (c.R, c.G, c.B)).ToList());

                // Commit only when at least one floor got reinforcement; if every floor failed or
                // was skipped, the whole transaction rolls back and the model stays unchanged.
                if (done > 0) t.Commit();
                else t.RollBack();
            }

            Log.Information("Slab Rebar: {Done} floors, {Areas} areas, {Failed} failed: {Notes}",
                done, areas, failed.Count, string.Join(" | ", notes.Distinct()));
            // Once bars are in the model the preview has done its job.
            if (done > 0) _preview.ShowFlat([], null);

            // Apply, then shut, so the model is what you are left with rather than the
            // dialog. Anything to report keeps it open, since the status says why.
            if (done > 0 && failed.Count == 0 && notes.Count == 0) { _window.Close(); return; }

            // Reread so the isolation and the kept settings match what the model now
            // holds, the floors the failures named included.
            Reread();

            // At most three problems fit on the status line, failures before notes.
            var problems = failed.Concat(notes.Distinct()).Take(3).ToList();
            _window.SetStatus(done > 0
                ? $"สร้างแล้ว {done} แผ่น · Area Reinforcement {areas} ชุด" + (problems.Count > 0 ? " · " + string.Join(" · ", problems) : "")
                : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (problems.Count > 0 ? " · " + string.Join(" · ", problems) : ""),
                failed.Count > 0 || done == 0);
        }
    }
}

public sealed class SlabOnBeamRebarCommand : SlabRebarCommand
{
    protected override SbKind Kind => SbKind.OnBeams;
}

public sealed class SlabOnGroundRebarCommand : SlabRebarCommand
{
    protected override SbKind Kind => SbKind.OnGround;
}

public sealed class ToppingSlabRebarCommand : SlabRebarCommand
{
    protected override SbKind Kind => SbKind.Topping;
}

public sealed class CantileverSlabRebarCommand : SlabRebarCommand
{
    protected override SbKind Kind => SbKind.Cantilever;
}
