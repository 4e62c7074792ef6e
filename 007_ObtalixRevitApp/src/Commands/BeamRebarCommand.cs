using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using Color = System.Windows.Media.Color;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// เหล็กเสริมคาน — one command per kind: the kind comes from the class.
/// The dialog is modeless; picking, previewing and Apply happen while it
/// stays open.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public abstract class BeamRebarCommand : CommandBase
{
    protected override string CommandName => "Beam Rebar";

    protected abstract BmKind Kind { get; }

    /// <summary>
    /// Static, so one dialog is shared by all three commands and by Open.
    /// </summary>
    static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? ui = commandData.Application.ActiveUIDocument;
        Document? document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        if (_open is { IsOpen: true })
        {
            // Reuse the open dialog only for the same document and the same kind.
            if (_open.IsOn(document) && _open.Kind == Kind)
            {
                _open.Activate();
                return Result.Succeeded;
            }
            _open.Close();  // another document or another kind
        }
        _open = new Session(CommandName, Kind, ui!, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// Opens the dialog for one kind, with the settings kept on a line.
    /// </summary>
    internal static void Open(UIDocument ui, nint revit, BmKind kind, HostRebarSettings? kept)
    {
        // Open always replaces any open dialog, whatever its document or kind.
        if (_open is { IsOpen: true }) _open.Close();
        _open = new Session("Beam Rebar", kind, ui, revit);
        // The kept settings fill the dialog instead of the defaults.
        if (kept?.Read<BeamRebarSettings>() is { } settings) _open.Load(settings);
        _open.Start();
    }

    /// <summary>One open dialog, one picked list, one live preview.</summary>
    sealed class Session
    {
        /// <summary>
        /// The delay between the last change and the redraw.
        /// </summary>
        const double Debounce = 0.25;   // sec — the dial does not redraw per tick

        readonly string _name;
        readonly UIDocument _ui;
        readonly nint _revit;
        readonly Document _document;
        readonly BeamRebarWindow _window;
        readonly List<ElementId> _picks = [];
        readonly BmBends _bends;
        readonly StructurePreview _preview;
        readonly FootingTemplateViews.Isolation _isolation;
        readonly IReadOnlyList<(string Name, double Thickness)> _coverTypes;

        List<RevitBeamRebar.Read> _lines = [];
        IReadOnlyList<FamilyInstance>? _crossing;
        BmRoot _root;
        bool _closed;

        public BmKind Kind { get; }

        /// <summary>Delays the redraw until the settings stop changing.</summary>
        readonly System.Windows.Threading.DispatcherTimer _redraw = new()
        {
            Interval = TimeSpan.FromMilliseconds(Debounce * 1000),
        };

        public Session(string name, BmKind kind, UIDocument ui, nint revit)
        {
            Kind = kind;
            _name = name;
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            _coverTypes = RevitColumnRebar.CoverTypes(_document);
            _bends = RevitBeamRebar.Bends(_document,
                BeamRebarSettings.Default.Ties.Hook);

            _window = new BeamRebarWindow(kind, RevitFootingTemplates.Bars(_document),
                _coverTypes, FootingTemplateViews.Folder, revit, _bends);
            _preview = StructurePreview.Start(_document);
            _isolation = new FootingTemplateViews.Isolation(ui, _name);

            // Stopping makes the timer fire once per burst. The drawing is handed to Revit's
            // context because the timer ticks on the dialog's thread.
            _redraw.Tick += (_, _) => { _redraw.Stop(); Run(Draw); };
            // A root change rereads at once, without the delay.
            _window.SettingsChanged += () =>
            {
                // A changed root changes the lines themselves — read them
                // again; any other change only redraws.
                if (_window.Settings.Root != _root)
                {
                    _root = _window.Settings.Root;
                    Run(Reread);
                    return;
                }
                // Stop then Start restarts the full interval. Ten changes 0.1 s apart give one
                // redraw, 0.25 s after the last change.
                _redraw.Stop();
                _redraw.Start();
            };
            _window.PickMore += Pick;
            _window.Apply += () => Run(Apply);
            // Close: stop the preview and put the view back.
            _window.Closed += () =>
            {
                _closed = true;
                _redraw.Stop();
                // Cleanup goes through Revit's context. The preview is stopped even when the
                // document is gone; only the view calls need it.
                RevitTask.Current.Run(_name, _ =>
                {
                    _preview.Stop();
                    // The document may already be closed.
                    if (_document.IsValidObject) _isolation.Restore();
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                });
            };
        }

        public bool IsOpen => !_closed;

        public bool IsOn(Document document) =>
            _document.IsValidObject && _document.Equals(document);

        public void Activate() => _window.Activate();

        public void Close() => _window.Close();

        /// <summary>Fills the dialog with kept settings.</summary>
        public void Load(BeamRebarSettings settings) => _window.Load(settings);

        public void Start()
        {
            // Beams already selected in the view count as picked.
            RevitBeamRebar.BeamsOnly filter = new();
            // Only beams the filter accepts are taken from the selection, each once.
            _picks.AddRange(_ui.Selection.GetElementIds()
                .Select(_document.GetElement)
                .OfType<Element>()
                .Where(filter.AllowElement)
                .Select(e => e.Id)
                .Distinct());
            Reread();
            _window.Show();
        }

        /// <summary>
        /// Runs the work in Revit's context; a failure shows in the
        /// dialog's status.
        /// </summary>
        void Run(Action work) => RevitTask.Current.Run(_name, _ =>
        {
            // Close arrived while this request was queued — the document
            // may have left with it.
            if (!_document.IsValidObject) return;
            try { work(); }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or
                InvalidOperationException or ArgumentException)
            {
                Log.Warning(ex, "Beam Rebar failed");
                _window.SetStatus("ทำไม่สำเร็จ — " + ex.Message, true);
            }
        });

        /// <summary>Hides the dialog while beams are picked in the view.</summary>
        void Pick()
        {
            // The modeless dialog is hidden so it does not cover the view while picking.
            _window.Hide();
            RevitTask.Current.Run(_name, _ =>
            {
                // Put the view back before picking, so beams outside the last isolation can be
                // clicked.
                if (_document.IsValidObject) _isolation.Restore();
                try
                {
                    foreach (Reference r in PickWithBar.Many(_ui, _revit,
                        new RevitBeamRebar.BeamsOnly(),
                        Kind switch { BmKind.Cantilever => "BeamCantilever",
                            BmKind.Continuous => "BeamContinuous", _ => "BeamSingle" },
                        "Beam Rebar", Kind == BmKind.Cantilever
                            ? "คานยื่น — คลิกคานยื่น (ปลายเปิดตรวจเองจากโมเดล) · " +
                                "Finish = กลับไปที่หน้าต่าง"
                            : "เหล็กเสริมคาน — คลิกคานทีละช่วง หรือลากกรอบ " +
                                "(ช่วงที่ต่อกันในแนวเดียว = คานต่อเนื่อง · หลายแนวได้) · " +
                                "Finish = กลับไปที่หน้าต่าง"))
                    {
                        Element? e = _document.GetElement(r);
                        // A beam picked twice is kept once.
                        if (e is not null && !_picks.Contains(e.Id)) _picks.Add(e.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                finally
                {
                    // This runs even when picking is cancelled, so the beams picked before Esc are
                    // kept and shown.
                    Reread();
                    // The dialog may have been closed meanwhile.
                    if (!_closed) _window.Activate();
                }
            });
        }

        /// <summary>Drops picks that are gone, then reads the lines again.</summary>
        void Reread()
        {
            // Picks whose element was deleted or is no longer a FamilyInstance are dropped first,
            // so the line count and the span count in the status agree.
            _picks.RemoveAll(id => _document.GetElement(id) is not FamilyInstance);
            List<FamilyInstance> beams = [.. _picks
                .Select(_document.GetElement).OfType<FamilyInstance>()];
            // A cantilever's free end is found from the beams it crosses.
            _crossing = Kind == BmKind.Cantilever &&
                _window.Settings.Root != BmRoot.Midspan
                    ? RevitBeamRebar.Crossing(beams) : null;
            _lines = [.. RevitBeamRebar.Lines(beams,
                // Only a continuous command chains beams — a single one
                // stays single even when it happens to share the line.
                Kind == BmKind.Continuous, _crossing)];

            // The index is the key of each line, so a line's key stays the same only while the
            // pick order does.
            _window.SetLines([.. _lines.Select((l, i) => new BeamRebarWindow.Picked(
                i.ToString(CultureInfo.InvariantCulture), l.Line,
                $"แนว {i + 1} · {l.Title}"))]);
            // The false flag marks this status as ordinary.
            _window.SetStatus(_lines.Count == 0
                ? "ยังไม่ได้เลือกคาน — กด เลือกคาน แล้วคลิกคานในวิว · ตอนนี้แสดงคานตัวอย่าง"
                : $"เลือก {_lines.Count} แนว · {_lines.Sum(l => l.Beams.Count)} ช่วง " +
                    "· ในวิว: คานที่เลือกโปร่งแสง เห็นเหล็กที่จะสร้าง",
                false);
            if (_closed) return;
            // With nothing picked there is nothing to isolate or zoom to.
            if (_picks.Count == 0) Draw();
            else
            {
                _isolation.Isolate(_picks, null);
                // Clear the selection and fit the active view to the picks.
                _ui.Selection.SetElementIds(new List<ElementId>());
                _ui.GetOpenUIViews().FirstOrDefault(v =>
                    v.ViewId == _ui.ActiveView.Id)?.ZoomToFit();
                Draw();
            }
        }

        void Draw()
        {
            if (_closed) return;
            BeamRebarSettings s = _window.Settings;
            List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Color)> triangles =
                [];
            foreach (RevitBeamRebar.Read read in _lines)
            {
                BmLine covered = Covered(read.Line, s);
                BmPlan plan = BeamRebarPlanner.Plan(covered, s);
                // The plan's points are relative to the middle of the line at half height. A line
                // from 0 to 6 with H 0.5 gives origin (3, 0, 0.25).
                BmPt origin = new((plan.Line.Start + plan.Line.End) / 2,
                    0, plan.Line.H / 2);

                foreach (BmBar bar in plan.Bars)
                    Tube(triangles, read, BmHooks.Shape(bar, origin, _bends), bar.D,
                        false, Colour(bar.Set));

                foreach (BmTieRun run in plan.Ties)
                {
                    for (int i = 0; i < run.Count; i++)
                    {
                        // Each tie is the same loop moved along X. With X0 0.05 and Spacing 0.15,
                        // tie i = 2 sits at 0.35.
                        double x = run.X0 + i * run.Spacing;
                        Tube(triangles, read, [.. run.Loop.Select(p => p with
                        {
                            X = x
                        })], run.D, run.Closed, Colour(run.Set));
                        // Closed ties get their hooks drawn too.
                        if (run.Closed)
                            foreach (IReadOnlyList<BmPt> hook
                                in BmHooks.TieHooks(run.Loop, run.D, _bends))
                                Tube(triangles, read,
                                    [.. hook.Select(p => p with { X = x })], run.D,
                                    false, Colour(run.Set));
                    }
                }
            }
            _preview.ShowFlat(triangles);
            _ui.RefreshActiveView();
        }

        /// <summary>The picture's colour for each bar set.</summary>
        static Color Colour(BmSet set) => set switch
        {
            BmSet.Top or BmSet.Bottom => BeamRebarPictures.Main,
            BmSet.TopExtra or BmSet.BottomExtra => BeamRebarPictures.Extra,
            BmSet.SpecialTies => BeamRebarPictures.Special,
            _ => BeamRebarPictures.Tie,
        };

        /// <summary>Chosen cover types override the line's own covers.</summary>
        BmLine Covered(BmLine l, BeamRebarSettings s) => l with
        {
            CoverSide = CoverOf(s.Covers.Side) ?? l.CoverSide,
            CoverTop = CoverOf(s.Covers.Top) ?? l.CoverTop,
            CoverBottom = CoverOf(s.Covers.Bottom) ?? l.CoverBottom,
        };

        /// <summary>The thickness of the named cover type, none when unnamed or unknown.</summary>
        double? CoverOf(string? name) => name is null
            ? null
            : _coverTypes.Where(t => t.Name == name)
                .Select(t => (double?)t.Thickness).FirstOrDefault();

        /// <summary>One tube along the points, as triangles in model coordinates.</summary>
        static void Tube(List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Color)> into,
            RevitBeamRebar.Read read, IReadOnlyList<BmPt> points, double d, bool closed,
            Color c)
        {
            // Transparency 0 draws the tubes opaque.
            ColorWithTransparency color = new((byte)c.R, (byte)c.G, (byte)c.B, 0);
            // Each tube has six sides, which keeps the triangle count low for the live preview.
            foreach (FrTri t in FrSolid.Tube([.. points.Select(
                p => new FrPt(p.X, p.Y, p.Z))], d, closed, 6, false))
                into.Add((W(t.A), W(t.B), W(t.C), color));

            XYZ W(FrPt p) => RevitBeamRebar.World(read,
                new BmPt(p.X, p.Y, p.Z));
        }

        void Apply()
        {
            BeamRebarSettings s = _window.Settings;
            int done = 0, bars = 0;
            List<string> notes = [], failed = [];
            List<(ElementId Id, BmSet Set)> colored = [];
            using (Transaction t = new(_document, "Beam Rebar: เหล็กเสริมคาน"))
            {
                t.Start();
                foreach (RevitBeamRebar.Read item in _lines)
                {
                    // Beams that cannot host rebar are reported, not tried.
                    if (item.Beams.Any(b => !RebarHostData.IsValidHost(b)))
                    {
                        failed.Add($"{item.Title}: คานรับเหล็กไม่ได้ (ไม่ใช่คานคอนกรีต)");
                        continue;
                    }
                    using SubTransaction line = new(_document);
                    // Each line has its own subtransaction, so one failing line does not undo the
                    // others.
                    line.Start();
                    try
                    {
                        // Covers BEFORE the section is read: rebar cover is
                        // measured from the concrete.
                        RevitBeamRebar.SetCovers(item, s.Covers);
                        // Regeneration is manual, so without this the re-read below would still
                        // see the old covers.
                        _document.Regenerate();
                        // Re-read the line after the covers changed, so the plan uses the new
                        // section. This chains beams for every kind except Single, so a cantilever
                        // chains here even though Reread chains only Continuous. If nothing comes
                        // back, the line read before is used.
                        RevitBeamRebar.Read measured = RevitBeamRebar
                            .Lines(item.Beams, Kind != BmKind.Single, _crossing)
                            .FirstOrDefault() ?? item;
                        RevitBeamRebar.Made made = RevitBeamRebar.Make(measured,
                            BeamRebarPlanner.Plan(measured.Line, s), s);
                        // The settings go on EVERY beam of the line.
                        HostRebarSettings kept = HostRebarSettings.Of(
                            "beam", Kind.ToString(), s, null,
                            [.. measured.Beams.Select(b => b.UniqueId)]);
                        foreach (FamilyInstance beam in measured.Beams)
                            RevitRebarHosts.Write(beam, kept);
                        line.Commit();
                        done++;
                        bars += made.Bars;
                        notes.AddRange(made.Notes);
                        colored.AddRange(made.All);
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                        or InvalidOperationException or ArgumentException)
                    {
                        // Only this line's subtransaction is undone; lines that already went in
                        // stay.
                        line.RollBack();
                        // The reason reaches the status message, not only the log.
                        failed.Add($"{item.Title}: {ex.Message}");
                        Log.Warning(ex, "Beam rebar failed in a line");
                    }
                }
                // Colour the new bars in the active view when asked.
                if (_window.Override && colored.Count > 0)
                    RevitBeamRebar.Paint(_ui.ActiveView, colored, set =>
                    {
                        Color c = Colour(set);
                        return (c.R, c.G, c.B);
                    });
                // Failed lines were already rolled back one by one. The whole transaction,
                // including the colour overrides, is kept only when at least one line went in.
                if (done > 0) t.Commit();
                else t.RollBack();
            }

            Log.Information("Beam Rebar: {Done} lines, {Bars} bars, {Failed} failed",
                done, bars, failed.Count);
            // Close only when every line went in; otherwise the dialog stays
            // open with the reasons.
            if (done > 0 && failed.Count == 0) { _window.Close(); return; }
            Reread();
            // The placed bars are in the model now — clear their preview.
            if (done > 0) _preview.ShowFlat([]);
            _ui.RefreshActiveView();
            // Show at most three reasons, failures before notes, with repeated notes shown once.
            List<string> why = [.. failed.Concat(notes.Distinct()).Take(3)];
            _window.SetStatus(done > 0
                ? $"สร้างเหล็กแล้ว {done} แนว · {bars} เส้น · ไม่สำเร็จ {failed.Count}" +
                    (why.Count > 0 ? " · " + string.Join(" · ", why) : "")
                : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" +
                    (why.Count > 0 ? " · " + string.Join(" · ", why) : ""),
                true);
        }
    }
}

/// <summary>The three commands — one per beam kind.</summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class BeamSingleRebarCommand : BeamRebarCommand
{
    protected override BmKind Kind => BmKind.Single;

    public BeamSingleRebarCommand() { }
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class BeamContinuousRebarCommand : BeamRebarCommand
{
    protected override BmKind Kind => BmKind.Continuous;

    public BeamContinuousRebarCommand() { }
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class BeamCantileverRebarCommand : BeamRebarCommand
{
    protected override BmKind Kind => BmKind.Cantilever;

    public BeamCantileverRebarCommand() { }
}
