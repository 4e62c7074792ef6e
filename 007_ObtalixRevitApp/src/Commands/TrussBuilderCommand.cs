using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Core.Truss;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using Autodesk.Revit.UI.Selection;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Truss Builder — a modeless window that lays out trusses between two supports, previews
/// them in the model and places their members as framing, grouped into assemblies.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class TrussBuilderCommand : CommandBase
{
    protected override string CommandName => "Truss Builder";

    private static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? ui = commandData.Application.ActiveUIDocument;
        Document? document = ui?.Document;

        // Family documents are refused along with no document, since trusses are placed in a
        // project.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("Open a model first, then try again", MessageKind.Failed);
            return Result.Failed;
        }

        // Only one window exists at a time. Starting again on the same model brings that window
        // forward. On another model, the old window is closed first.
        if (_open is { IsOpen: true } previous)
        {
            if (previous.IsOn(document))
            {
                previous.Activate();
                return Result.Succeeded;
            }

            previous.Close();
        }

        _open = new Session(CommandName, ui!, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>Brings the Revit window to the front, so that picks started from the modeless
    /// window are answered there.</summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>One session of the window, on one model: the picks, the preview and the
    /// placing run here, each as separate Revit work.</summary>
    private sealed class Session
    {
        private readonly string _name;
        private readonly UIDocument _ui;

        /// <summary>Revit's main window — owner of the picking bars.</summary>
        private readonly IntPtr _revit;

        private readonly Document _document;
        private readonly TrussWindow _window;
        private readonly StructurePreview _preview;
        private readonly System.Windows.Threading.DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private bool _closed;

        public Session(string name, UIDocument ui, IntPtr revit)
        {
            _name = name;
            _ui = ui;
            _revit = revit;
            _document = ui.Document!;

            Kept kept = Kept.Load();
            _window = new TrussWindow(kept.Spec ?? TrussSpec.Default(), kept.Standards(), RevitFraming.Customs(_document), revit);
            _preview = StructurePreview.Start(_document);
            // Each change restarts this timer, so the preview is redrawn once, 250 ms after the
            // last change in a burst. Stopping it inside Tick makes it fire only once per burst.
            _redraw.Tick += (_, _) => { _redraw.Stop(); Run(Draw); };
            _window.Changed += () =>
            {
                // The spec is written on every change, so a reopened window comes back as it was
                // left, even without Apply.
                Kept.SaveSpec(_window.Spec);
                _redraw.Stop();
                _redraw.Start();
            };
            _window.SaveStandard += standard =>
            {
                Kept.SaveStandard(standard, _window.Spec);
                _window.SetStandards(Kept.Load().Standards(), standard);
                _window.SetStatus($"Standard \"{standard}\" saved");
            };
            _window.DeleteStandard += standard =>
            {
                Kept.DeleteStandard(standard);
                _window.SetStandards(Kept.Load().Standards(), null);
                _window.SetStatus($"Standard \"{standard}\" deleted");
            };
            _window.PickMore += () => Pick();
            _window.Apply += () => Run(Apply);
            _window.Closed += () =>
            {
                _closed = true;
                _redraw.Stop();
                // Removing the preview touches the model, so it is queued as Revit work rather
                // than done in the WPF close handler. The refresh is skipped when the model has
                // already closed.
                RevitTask.Current.Run(_name, _ => { _preview.Stop(); if (_document.IsValidObject) _ui.RefreshActiveView(); });
            };
        }

        /// <summary>True while the window is up.</summary>
        public bool IsOpen => !_closed;

        /// <summary>True when this is the model the window was opened on.</summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _window.Activate();
        public void Close() => _window.Close();

        /// <summary>Opens by asking for the supports.</summary>
        public void Start() => Pick(true);

        /// <summary>One piece of Revit work, in the API context the application handed us.</summary>
        private void Run(Action work)
        {
            RevitTask.Current.Run(_name, _ =>
            {
                // Work is queued and runs later, and the model can be closed in between.
                if (!_document.IsValidObject) return;   // the model went away
                try
                {
                    work();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    Log.Warning(ex, "Truss Builder failed");
                    _window.SetStatus($"Not done — {ex.Message}", true);
                }
                catch (InvalidOperationException ex)
                {
                    Log.Warning(ex, "Truss Builder failed");
                    _window.SetStatus($"Not done — {ex.Message}", true);
                }
                catch (ArgumentException ex)
                {
                    Log.Warning(ex, "Truss Builder failed");
                    _window.SetStatus($"Not done — {ex.Message}", true);
                }
            });
        }

        /// <summary>Revit feet in, mm out.</summary>
        private static FrPt P(XYZ p) => new(p.X * 304.8, p.Y * 304.8, p.Z * 304.8);

        /// <summary>Ask for the supports on a bar over the Revit window: a line drawn in the
        /// view, two picked elements, or none. Cancelling the first ask closes the window;
        /// a later one brings it back.</summary>
        private void Pick(bool first = false)
        {
            // On the first ask the window has not been shown yet, so there is nothing to hide.
            if (!first) _window.Hide();

            PickBar? bar = null;
            bool chosen = false;
            void Choose(Action work)
            {
                // Only the first choice counts. This stops a button press and a Cancel raised
                // while the bar closes from both running.
                if (chosen) return;
                chosen = true;
                bar!.Close();
                work();
            };

            // Drawing and picking need the Revit API context, so they are queued through RevitTask
            // rather than run from the bar's click.
            Action<UIApplication> draw = _ => Done(first, Line);
            Action<UIApplication> pick = _ => Done(first, Elements);

            bar = new PickBar("TrussBuilder", _name, "Set the supports: draw a line · pick 2 columns, beams or walls · or skip", canFinish: false, owner: _revit);
            bar.Add("Draw a line", () => Choose(() => RevitTask.Current.Run(_name, draw)));
            bar.Add("Pick column · beam · wall", () => Choose(() => RevitTask.Current.Run(_name, pick)));
            // Skip leaves the supports where they were — with none, that is the sample truss.
            bar.Add("Skip", () => Choose(() => Done(first, () => ((TrussSource?)null, (string?)null))));
            // Cancelling the very first ask leaves no supports to work with, so the window closes.
            // A later cancel returns to the window unchanged.
            bar.Cancel += () => Choose(() => { if (first) _window.Close(); else Back(null, null); });
            bar.Show();
        }

        /// <summary>After a choice on the bar: bring the window back with what was picked, or
        /// ask again when the pick was cancelled.</summary>
        private void Done(bool first, Func<(TrussSource? Source, string? Gone)> way)
        {
            // Without focus on Revit, the clicks of the following pick would go to the modeless
            // window.
            SetForegroundWindow(_revit);
            try
            {
                (TrussSource? source, string? gone) = way();
                Back(source, gone);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.OperationCanceledException or Again) { Pick(first); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)   // Revit will not sketch on this view
            {
                Back(null, $"Can't pick or draw in this view — open a plan view and try again ({ex.Message})");
            }
        }

        private void Back(TrussSource? source, string? gone)
        {
            if (_closed) return;
            _window.Show();
            _window.Activate();
            if (source is not null) _window.SetSource(source);
            if (gone is not null) _window.SetStatus(gone, true);
            else if (source is null && _window.Source is null)
                _window.SetStatus("No supports picked — showing a sample truss · press Pick supports");
        }

        /// <summary>Supports from a line drawn in the view; a line under 300 mm in plan is
        /// refused.</summary>
        private (TrussSource? Source, string? Gone) Line()
        {
            (XYZ A, XYZ B)? points = DrawLine();
            // No placed line means the draw was stopped, which leads to the bar being shown again.
            if (points is not (XYZ a, XYZ b)) throw new Again();
            // Only the plan distance counts; Z is ignored. Feet times 304.8 gives mm, so the 300
            // mm limit is about 0.984 ft.
            double length = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)) * 304.8;
            return length < 300
                ? (null, "The line is too short (at least 300 mm in plan)")
                : (new TrussSource($"Line drawn · {length:#,0} mm long · top at {a.Z * 304.8:#,0}", P(a), P(b)), null);
        }

        /// <summary>Pick two supports — a column, a beam or a wall.</summary>
        private (TrussSource? Source, string? Gone) Elements()
        {
            Element One(string which) => _document.GetElement(WithBar($"Pick support {which} — a column, beam or wall",
                () => _ui.Selection.PickObject(ObjectType.Element, new Supports(),
                    $"Truss Builder — pick support {which} (column · beam · wall)")).ElementId);

            Element a = One("A");
            Element b = One("B");
            // Picking one element twice would give no span, so it is refused before any seat is
            // looked for.
            if (a.Id == b.Id) return (null, "The same element twice — supports A and B must differ");

            (XYZ A, XYZ B)? seats = RevitTruss.Bearings(a, b);
            if (seats is not (XYZ first, XYZ second)) return (null, "No seat found on both supports (two beams or walls must be parallel and overlap)");

            // Same plan-only measure as a drawn line, taken between the two seats.
            double joined = Math.Sqrt(Math.Pow(second.X - first.X, 2) + Math.Pow(second.Y - first.Y, 2)) * 304.8;
            return joined < 300
                ? (null, "The two supports are too close")
                : (new TrussSource($"{RevitTruss.Name(a)} → {RevitTruss.Name(b)} · {joined:#,0} mm apart", P(first), P(second)), null);
        }

        /// <summary>Run a Revit pick with the picking bar up over the Revit window; the bar's
        /// Cancel ends the pick as Esc would.</summary>
        private T WithBar<T>(string prompt, Func<T> pick)
        {
            PickBar bar = new("TrussBuilder", _name, prompt, canFinish: false, owner: _revit);
            // Cancel on the bar ends the running Revit pick the way Esc would, so PickObject
            // throws its cancel exception.
            bar.Cancel += () => RevitPickKeys.Cancel(_revit);
            bar.Show();
            try { return pick(); }
            finally { bar.Close(); }
        }

        /// <summary>Draw a line in the view by placing one instance of the bottom chord's
        /// family with two clicks; the line is read from the placed instance's curve and the
        /// instance is deleted again.</summary>
        private (XYZ A, XYZ B)? DrawLine()
        {
            WorkPlane();   // Revit will not place on a view without a sketch plane

            FamilySymbol? symbol;
            // Placement needs an active symbol, and activating one changes the model, so it runs
            // in its own transaction.
            using (Transaction activate = new(_document, "Truss Builder: line tool"))
            {
                activate.Start();
                symbol = RevitTruss.Symbol(_document, _window.Spec.Bottom);
                if (symbol is not null && !symbol.IsActive) symbol.Activate();
                activate.Commit();
            }
            // With no family for the bottom chord there is nothing to place, and the draw counts
            // as stopped.
            if (symbol is null) return null;

            List<ElementId> made = [];
            void Graded(object? _, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
            {
                // One line: only the first placement in this model counts.
                if (made.Count > 0 || !e.GetDocument().Equals(_document)) return;

                // Only new instances of the chosen symbol count as the drawn line; other elements
                // added in the same change are left alone.
                List<ElementId> lines = [.. e.GetAddedElementIds().Where(id => _document.GetElement(id) is FamilyInstance f && f.Symbol.Id == symbol.Id)];
                if (lines.Count == 0) return;

                made.AddRange(lines);
                // The placement prompt keeps asking for more instances until cancelled, so a
                // cancel is sent once a line exists.
                RevitPickKeys.Cancel(_revit);   // end the placement after the first line

                RevitPickKeys.Cancel(_revit);
            }

            Autodesk.Revit.ApplicationServices.Application application = _ui.Application.Application;
            application.DocumentChanged += Graded;
            try
            {
                // The prompt ends by cancel, which throws; that end is expected and is swallowed
                // below. The handler is always detached, even when placement throws something
                // else.
                WithBar("Draw a line: click support A, then B (the length shows as you go · Esc = stop)", () => { _ui.PromptForFamilyInstancePlacement(symbol); return 0; });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } finally { application.DocumentChanged -= Graded; }

            if (made.Count == 0) return null;

            // The curve is read before the helper instances are deleted.
            Curve? placed = (_document.GetElement(made[0])?.Location as LocationCurve)?.Curve;
            using (Transaction remove = new(_document, "Truss Builder: line removed"))
            {
                remove.Start();
                // Ids whose elements no longer exist are left out of the delete.
                _document.Delete([.. made.Where(id => _document.GetElement(id) is not null)]);
                remove.Commit();
            }

            return placed is not null ? (placed.GetEndPoint(0), placed.GetEndPoint(1)) : null;
        }

        /// <summary>Gives a view without a sketch plane one, on the view's level or else the
        /// level under the origin; sheets are left alone.</summary>
        private void WorkPlane()
        {
            View view = _ui.ActiveView;
            if (view.SketchPlane is not null || view is ViewSheet) return;

            // Views with no level of their own fall back to the level found at elevation 0.
            Level level = view.GenLevel ?? RevitTruss.LevelUnder(_document, 0);
            using Transaction plane = new(_document, "Truss Builder: work plane");
            plane.Start();
            view.SketchPlane = SketchPlane.Create(_document, level.Id);
            plane.Commit();
        }

        /// <summary>Show the trusses the window holds as preview solids in the model.</summary>
        private void Draw()
        {
            if (!_document.IsValidObject) return;     // the model went away

            List<(XYZ A, XYZ B, XYZ C, XYZ D, XYZ E, XYZ F, ColorWithTransparency Colour)> pieces = [];
            IReadOnlyList<TrussFrame> trusses = _window.Frames;
            // No solids are built when the window has closed, there are no frames, or the geometry
            // fails its topology check. The empty list then clears any earlier preview.
            if (!_closed && trusses.Count > 0 && TrussTopology.Check(_window.Spec.Geometry).Count is 0)
                foreach (TrussWorldPiece piece in TrussLayout.World(_window.Spec, trusses))
                {
                    TrussSection type = _window.Spec.Part(piece.Piece.Role);
                    // Flip turns the profile to face the other way, mirroring the outward
                    // direction.
                    FrPt outward = type.Flip ? new FrPt(-piece.Out.X, -piece.Out.Y, -piece.Out.Z) : piece.Out;
                    System.Windows.Media.Color pick = TrussWindow.Colour(piece.Piece.Role);
                    // Alpha 0 means the preview is drawn fully opaque in the role's window colour.
                    ColorWithTransparency colour = new((uint)pick.R, (uint)pick.G, (uint)pick.B, 0);
                    foreach ((FrPt from, FrPt to) in piece.Runs)
                        foreach ((FrPt a, FrPt b, FrPt c) in FramingProfiles.Solid(type.Section, from, to, outward,
                            piece.Path == null ? piece.Across : TrussWorldPiece.AcrossOf(from, to, piece.Out)))
                        {
                            XYZ first = X(a), second = X(b), third = X(c);
                            // Each triangle gets a flat normal from its own corners. A zero-area
                            // triangle has no direction, so it falls back to Z rather than
                            // normalising a zero vector.
                            XYZ normal = (second - first).CrossProduct(third - first);
                            normal = normal.GetLength() < 1e-12 ? XYZ.BasisZ : normal.Normalize();
                            pieces.Add((first, second, third, normal, normal, normal, colour));
                        }
                }
            _preview.ShowSolid(pieces);
            _ui.RefreshActiveView();
        }

        /// <summary>
        /// The inverse of P: mm back to Revit feet, so 304.8 mm becomes 1 ft.
        /// </summary>
        private static XYZ X(FrPt p) => new(p.X / 304.8, p.Y / 304.8, p.Z / 304.8);

        /// <summary>Place the frames the window holds now — the frame the user saw is the
        /// one built.</summary>
        private void Apply()
        {
            // Spec and frames are read once, so a window change during placement cannot mix two
            // states.
            TrussSpec spec = _window.Spec;
            IReadOnlyList<TrussFrame> trusses = _window.Frames;
            if (trusses.Count == 0)
            {
                _window.SetStatus("No supports picked — press Pick supports", true);
                return;
            }

            Stopwatch clock = Stopwatch.StartNew();
            // The mark is the local time to the second, 14 digits from year to second, and is
            // passed to every member of this run.
            string mark = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

            List<string> ran = [];
            int made;
            IReadOnlyList<(AssemblyInstance Assembly, int Pieces)> assembled;
            // The group is assimilated at the end, so building and naming undo as one step.
            using (TransactionGroup group = new(_document, "Truss Builder"))
            {
                group.Start();

                using (Transaction build = new(_document, "Truss Builder"))
                {
                    build.Start();

                    // The failures preprocessor keeps Revit's warnings from stopping the build
                    // with dialogs.
                    FailureHandlingOptions options = build.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(
                        new FootingRebarMaker.QuietWarnings(_name));
                    build.SetFailureHandlingOptions(options);

                    Dictionary<TrussRole, FamilySymbol> symbols = new();
                    // A role with no matching family is skipped and listed in the status, instead
                    // of stopping the whole build.
                    foreach (TrussRole role in Enum.GetValues<TrussRole>())
                    {
                        FamilySymbol? s = RevitTruss.Symbol(_document, spec.Part(role));
                        if (s is not null) symbols[role] = s;
                        else ran.Add($"no section for {TrussWindow.RoleName(role).En}");
                    }

                    (made, assembled) = RevitTruss.Make(_document, spec, trusses, symbols, mark);

                    build.Commit();
                }

                // Naming runs after the build has been committed, in its own transaction inside
                // the same group.
                using (Transaction naming = new(_document, "Truss Builder: assembly names"))
                {
                    naming.Start();
                    RevitTruss.NameAssemblies(_document, spec, trusses, assembled);
                    naming.Commit();
                }

                group.Assimilate();
            }

            Kept.SaveSpec(spec);
            foreach (string problem in RevitTruss.Problems) Log.Warning("Truss Builder: {Problem}", problem);
            Log.Information("Truss Builder: {Trusses} truss(es), {Members} member(s), {Assemblies} assembly(ies) in {Ms} ms",
                trusses.Count, made, assembled.Count, clock.ElapsedMilliseconds);
            // The built frames are cleared so a second Apply does not place them again, and the
            // preview of them goes too.
            _window.SetSource(null);
            _preview.ShowSolid([]);
            _ui.RefreshActiveView();
            _window.SetStatus(
                $"Created {trusses.Count} truss(es) · {made:#,0} pieces · {assembled.Count} assembly(ies)" +
                (ran.Count > 0 ? " · skipped " + string.Join(" · ", ran) : "") + " · Ctrl+Z undoes it all",
                ran.Count > 0);
        }

        /// <summary>Lets only supports be picked.</summary>
        private sealed class Supports : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitTruss.Support(element);
            /// <summary>
            /// Only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private sealed class Again : Exception;
    }

    /// <summary>The standards the office saved and the spec that was on the window when it
    /// last changed, so a reopen brings both back. A file that cannot be read gives an empty
    /// set.</summary>
    private sealed class Kept
    {
        public List<KeptStandard> Saved { get; set; } = [];
        public TrussSpec? Spec { get; set; }

        public IReadOnlyList<(string Name, TrussSpec Spec)> Standards() =>
            [.. Saved.Select(s => (s.Name, s.Spec))];

        /// <summary>
        /// The settings file lives per user under the roaming application data folder.
        /// </summary>
        private static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "truss-builder.json");

        public static Kept Load()
        {
            try
            {
                // A missing file or a null result both fall through to an empty set.
                if (System.IO.File.Exists(File) && JsonSerializer.Deserialize<Kept>(System.IO.File.ReadAllText(File)) is { } kept)
                    return kept;
            }
            catch (Exception ex) when (ex is IOException or JsonException or NotSupportedException)
            {
                Log.Warning(ex, "Truss Builder: settings not read");
            }

            return new Kept();
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this));
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Truss Builder: settings not kept");   // the window still works
            }
        }

        public static void SaveSpec(TrussSpec spec)
        {
            // Every save reloads the file first, so a spec save keeps the standards and a standard
            // save keeps the spec.
            Kept kept = Load();
            kept.Spec = spec;
            kept.Save();
        }

        public static void SaveStandard(string name, TrussSpec spec)
        {
            Kept kept = Load();
            kept.Saved.RemoveAll(s => s.Name == name);      // saving under a name twice keeps one
            kept.Saved.Add(new KeptStandard(name, spec));
            // Saving a standard also makes it the spec that a reopen restores.
            kept.Spec = spec;
            kept.Save();
        }

        public static void DeleteStandard(string name)
        {
            Kept kept = Load();
            kept.Saved.RemoveAll(s => s.Name == name);
            kept.Save();
        }
    }

    private sealed record KeptStandard(string Name, TrussSpec Spec);
}
