/*
 * Runs a modeless column-reinforcement tool inside Revit, with at most one session alive at a
 * time, held in a static field. A session collects picked columns and footings, reads each
 * column's shape into a dictionary, and redraws a preview whenever the window's settings change.
 * Every model access is queued through RevitTask so it runs inside Revit's API context. The
 * window's events feed the session: settings changes trigger a debounced redraw, picking hides the
 * window, and applying builds the bars. Apply builds all bars in one transaction with a
 * sub-transaction per column, then couples stacked columns and clears the preview.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using AdWindows = Autodesk.Windows;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Manual transaction mode because Apply and LoadCoupler open their own Transaction objects.
/// </summary>
[Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
public sealed class ColumnRebarCommand : CommandBase
{
    protected override string CommandName => "Column Rebar";

    /// <summary>
    /// The single live session. It is reused while its window is open and replaced otherwise.
    /// </summary>
    private static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        // ActiveUIDocument is null when no project is open, so the check below also covers that
        // case before `ui!` is dereferenced.
        UIDocument? ui = commandData.Application.ActiveUIDocument;
        Document? document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // A second launch on the same document only brings the existing window forward. On a
        // different document the old session is closed first, so two sessions never run side by
        // side.
        if (_open is { IsOpen: true } session)
        {
            if (session.IsOn(document))
            {
                session.Activate();
                return Result.Succeeded;
            }

            session.Close();
        }

        _open = new Session(CommandName, ui!, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// Entry point for callers holding previously stored host settings: it always replaces any open
    /// session and preloads the saved ColumnRebarSettings before Start reads the selection.
    /// </summary>
    internal static void Open(UIDocument ui, nint revit, HostRebarSettings? kept)
    {
        if (_open is { IsOpen: true } old)
        {
            old.Close();
        }

        _open = new Session("Column Rebar", ui, revit);
        // Settings are loaded into the window before Start, so the first Reread and Draw already
        // use them. When nothing was stored, the window keeps its own defaults.
        if (kept?.Read<ColumnRebarSettings>() is { } saved)
        {
            _open.Load(saved);
        }

        _open.Start();
    }

    /// <summary>
    /// Owns one tool window against one document. Its state is only touched inside RevitTask
    /// callbacks or the window's own events, and _closed stops late callbacks from redrawing after
    /// the window is gone.
    /// </summary>
    private sealed class Session
    {
        private readonly string _name;
        private readonly UIDocument _ui;
        private readonly nint _revit;
        private readonly Document _document;
        private readonly ColumnRebarWindow _window;
        private readonly StructurePreview _preview;
        private readonly FootingTemplateViews.Isolation _isolation;
        private readonly string _folder = FootingTemplateViews.Folder;
        private readonly IReadOnlyList<(string Name, double Mm)> _coverTypes;
        /// <summary>
        /// Ids of columns to reinforce, in pick order and without duplicates. Reread drops any that
        /// no longer resolve to a readable column.
        /// </summary>
        private readonly List<ElementId> _picks = [];
        /// <summary>
        /// Footing ids used only to find dowel depth for the bottom column of a stack.
        /// </summary>
        private readonly List<ElementId> _footings = [];
        /// <summary>
        /// Cache of column reads keyed by id, rebuilt from scratch by Reread. Stack and Place only
        /// see columns present here.
        /// </summary>
        private readonly Dictionary<ElementId, RevitColumnRebar.Read> _reads = [];
        /// <summary>
        /// Debounce timer: each settings change restarts the 250 ms interval, so a burst of edits
        /// produces a single Draw after the last one.
        /// </summary>
        private readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private bool _closed;

        public Session(string name, UIDocument ui, nint revit)
        {
            _name = name;
            _revit = revit;
            _ui = ui;
            _document = ui.Document;
            // Hook type names sorted alphabetically for the window's drop-downs.
            List<string> hooks = [.. new FilteredElementCollector(_document).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().Select(h => h.Name).OrderBy(n => n)];
            // Kept as a field because CoverOf resolves the window's cover names against this same
            // list when drawing.
            _coverTypes = RevitColumnRebar.CoverTypes(_document);
            _window = new ColumnRebarWindow(RevitFootingTemplates.Bars(_document), hooks, _coverTypes, RevitColumnRebar.CouplerTypes(_document), _folder, revit);
            _window.LoadCoupler += LoadCoupler;
            // The preview is started once per session and stopped only in the Closed handler.
            _preview = StructurePreview.Start(_document);
            _isolation = new FootingTemplateViews.Isolation(ui, _name);
            _redraw.Tick += (_, _) =>
            {
                // Stopping first makes the timer one-shot. Without it, Draw would repeat every 250
                // ms.
                _redraw.Stop();
                Run(Draw);
            };
            _window.SettingsChanged += () =>
            {
                _redraw.Stop();
                _redraw.Start();
            };
            _window.PickMore += () => Pick();
            _window.Apply += () => Run(Apply);
            // Marks the session closed synchronously, then queues cleanup for Revit. Draw, Pick
            // and Reread check _closed, so work already queued after this point does nothing
            // visible.
            _window.Closed += () =>
            {
                _closed = true;
                _redraw.Stop();
                // Preview, isolation and view refresh need the API context, hence the queued call.
                // Isolation restore and refresh are skipped if the document has been closed
                // meanwhile.
                RevitTask.Current.Run(_name, _ =>
                {
                    _preview.Stop();
                    if (_document.IsValidObject)
                    {
                        _isolation.Restore();
                    }

                    if (_document.IsValidObject)
                    {
                        _ui.RefreshActiveView();
                    }
                });
            };
        }

        public bool IsOpen => !_closed;
        /// <summary>
        /// A closed or invalid document never matches, so Run will start a fresh session instead of
        /// activating a stale one.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _window.Activate();
        public void Close() => _window.Close();
        public void Load(ColumnRebarSettings settings) => _window.Load(settings);

        /// <summary>
        /// Seeds the picks from the user's current Revit selection, so preselected columns and
        /// footings are used without entering pick mode.
        /// </summary>
        public void Start()
        {
            RevitColumnRebar.ColumnsOnly filter = new();
            // Nested family instances are lifted to their host instance via Top before filtering.
            // Null elements fall out at each OfType step.
            List<Element> chosen = [.. _ui.Selection.GetElementIds().Select(_document.GetElement).OfType<Element>().Select(Top).OfType<Element>()];
            _picks.AddRange(chosen.Where(filter.AllowElement).Select(e => e.Id).Distinct());
            // An element passing both tests would land in both lists. The two lists are kept
            // separately and deduplicated here.
            _footings.AddRange(chosen.Where(RevitColumnRebar.IsFooting).Select(e => e.Id).Distinct());
            Reread();
            _window.Show();
        }

        /// <summary>
        /// Wraps work as an external-event callback. Only Revit application, invalid-operation and
        /// argument exceptions are caught, logged and shown in the status line. Any other exception
        /// propagates out of the callback.
        /// </summary>
        private void Run(Action work) => RevitTask.Current.Run(_name, _ =>
        {
            if (!_document.IsValidObject)
            {
                return;
            }

            try
            {
                work();
            }
            catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
            {
                Serilog.Log.Warning(error, "Column Rebar failed");
                _window.SetStatus("ทำไม่สำเร็จ — " + error.Message, true);
            }
        });

        // Hide the window FIRST and pick inside this external event, so the cancel key
        // ends the pick command cleanly, then re-read the columns.
        private void Pick(bool first = false)
        {
            // The window is hidden on the UI thread before the pick is queued, so it does not
            // cover the view while the user picks.
            _window.Hide();
            RevitTask.Current.Run(_name, _ =>
            {
                // The isolation is removed before picking so elements outside the current picks
                // are visible and selectable.
                if (_document.IsValidObject)
                {
                    _isolation.Restore();
                }

                try
                {
                    // PickWithBar.Many returns references for all clicked or boxed elements. The
                    // Picking filter limits them to columns and footings.
                    foreach (Reference reference in PickWithBar.Many(_ui, _revit, new Picking(this), "ColumnRebar", "Column Rebar", "เหล็กเสริมเสา — คลิกเสาทีละต้น หรือลากกรอบ · คลิกฐานรากใต้เสาด้วย = เหล็กเดือยลงถึงตะแกรงล่างของฐานจริง (เปลี่ยนวิว/ชั้นแล้วกด เลือกเสา อีกครั้งเพื่อเพิ่ม) · Finish = กลับไปที่หน้าต่าง"))
                    {
                        Element? picked = _document.GetElement(reference);
                        if (picked is null)
                        {
                            continue;
                        }

                        // Filter and stored ids both use the host instance, so a nested
                        // sub-component never enters the lists on its own.
                        Element? element = Top(picked);
                        if (element is null)
                        {
                            continue;
                        }

                        // Footings and columns go to separate lists, and repeated picks of the
                        // same element are ignored.
                        if (RevitColumnRebar.IsFooting(element))
                        {
                            if (!_footings.Contains(element.Id))
                            {
                                _footings.Add(element.Id);
                            }
                        }
                        else if (!_picks.Contains(element.Id))
                        {
                            _picks.Add(element.Id);
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                }
                finally
                {
                    // Runs after cancel and after failures alike, so whatever was picked before
                    // Esc is kept, isolated and previewed.
                    Reread();
                    if (!_closed)
                    {
                        _window.Activate();
                    }

                    // The hint is shown only when `first` is set and nothing at all was picked.
                    if (first && _picks.Count == 0)
                    {
                        _window.SetStatus("ยังไม่ได้เลือกเสา — กด เลือกเสา แล้วคลิกเสาในวิว", false);
                    }
                }
            });
        }

        /// <summary>Flat preview of the bars the planner would build for the picked columns,
        /// drawn as centerline tubes coloured by bar set.</summary>
        private void Draw()
        {
            // A queued redraw can arrive after the window closed; drawing then would re-show the
            // preview that Closed just stopped.
            if (_closed)
            {
                return;
            }

            ColumnRebarSettings command = _window.Settings;
            List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Color)> flat = [];
            foreach (ElementId id in _picks)
            {
                if (!_reads.TryGetValue(id, out RevitColumnRebar.Read read))
                {
                    continue;
                }

                // Cover names chosen in the window override the column's own covers. A null or
                // unknown name gives null from CoverOf, and the column's read value is kept.
                CrColumn shape = read.Shape with { CoverSide = CoverOf(command.Covers.Side) ?? read.Shape.CoverSide, CoverTop = CoverOf(command.Covers.Top) ?? read.Shape.CoverTop, CoverBottom = CoverOf(command.Covers.Bottom) ?? read.Shape.CoverBottom };
                // Place supplies stacking, total height and footing depth, so the preview matches
                // what Apply would build.
                CrPlan plan = ColumnRebarPlanner.Plan(shape, command, Place(id, command));
                foreach (CrBar bar in plan.Mains)
                {
                    Tube(flat, read, bar.Points, bar.D, false, ColumnRebarPictures.Main);
                }

                foreach (CrBar dowel in plan.Dowels)
                {
                    Tube(flat, read, dowel.Points, dowel.D, false, ColumnRebarPictures.Dowel);
                }

                foreach (CrTieRun run in plan.Ties)
                {
                    for (int i = 0; i < run.Count; i++)
                    {
                        // Each tie in a run is the same loop lifted to its own level, for example
                        // Z0 = 50, Spacing = 150 gives levels 50, 200, 350 for Count = 3.
                        double z = run.Z0 + (i * run.Spacing);
                        Tube(flat, read, [.. run.Loop.Select(p => p with { Z = z })], run.D, run.Closed, run.Set == CrSet.Cross ? ColumnRebarPictures.Cross : ColumnRebarPictures.Tie);
                    }
                }
            }

            // Replaces the whole previous preview. An empty list clears it, which Reread relies on
            // when no columns remain.
            _preview.ShowFlat(flat, null);
            _ui.RefreshActiveView();
        }

        /// <summary>Sweep one centerline as a tube in this column's placement frame.</summary>
        private static void Tube(List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Color)> into, RevitColumnRebar.Read read, IReadOnlyList<CrPt> points, double d, bool closed, System.Windows.Media.Color c)
        {
            // Transparency is 0, so the preview tubes are drawn opaque in the window's set
            // colours.
            ColorWithTransparency color = new((uint)c.R, (uint)c.G, (uint)c.B, 0U);
            // Builds the tube in the column's local coordinates. The World helper then maps each
            // vertex to model space through this column's read frame.
            foreach (FrTri triangle in FrSolid.Tube([.. points.Select(p => new FrPt(p.X, p.Y, p.Z))], d, closed, 6, false))
            {
                into.Add((World(triangle.A), World(triangle.B), World(triangle.C), color));
            }

            XYZ World(FrPt p) => RevitColumnRebar.World(read, new CrPt(p.X, p.Y, p.Z));
        }

        /// <summary>The read columns standing at this column's plan position, bottom → top.</summary>
        private List<KeyValuePair<ElementId, RevitColumnRebar.Read>> Stack(ElementId id)
        {
            // Throws if id is not in _reads; both callers only pass ids whose read is present.
            XYZ at = _reads[id].Frame.Origin;
            // Two columns count as stacked when their origins are within 20 mm in X and Y. 20 /
            // 304.8 converts millimetres to Revit's internal feet. The column itself is included,
            // and the result is sorted from lowest origin upward.
            return [.. _reads
                .Where(r => Math.Abs(r.Value.Frame.Origin.X - at.X) < 20 / 304.8 && Math.Abs(r.Value.Frame.Origin.Y - at.Y) < 20 / 304.8)
                .OrderBy(r => r.Value.Frame.Origin.Z)];
        }

        /// <summary>
        /// Builds the placement context the planner needs. An unread id gets a default: not
        /// stacked, no column above, zero height, no footing.
        /// </summary>
        private CrPlace Place(ElementId id, ColumnRebarSettings s)
        {
            if (!_reads.TryGetValue(id, out RevitColumnRebar.Read read))
            {
                return new CrPlace(false, null, 0, null);
            }

            List<KeyValuePair<ElementId, RevitColumnRebar.Read>> stack = Stack(id);
            int index = stack.FindIndex(r => r.Key == id);
            // Only the lowest column of a stack is treated as unstacked; every higher one has a
            // column below it.
            bool stacked = index > 0;
            // Height of the next column up, or null for the top of the stack.
            double? taller = index + 1 < stack.Count ? stack[index + 1].Value.Shape.Height : null;

            RevitColumnRebar.Read top = stack[^1].Value;
            // Height runs from this column's origin to the top of the highest stacked column. For
            // example, if the top column's origin is 1000 mm higher (Z difference × 304.8) and its
            // shape height is 3000, the result is 4000 mm.
            double height = ((top.Frame.Origin.Z - read.Frame.Origin.Z) * 304.8) + top.Shape.Height;
            double? footing = null;
            // Only the bottom column looks for a footing. The first footing for which FootingDepth
            // returns a value wins, so footing order matters when several qualify.
            if (!stacked)
            {
                foreach (ElementId fid in _footings)
                {
                    if (_document.GetElement(fid) is { } f && RevitColumnRebar.FootingDepth(read, f, s.DowelBar.D) is { } depth)
                    {
                        footing = depth;
                        break;
                    }
                }
            }

            return new CrPlace(stacked, taller, height, footing);
        }

        /// <summary>
        /// The file dialog runs on the UI thread before queuing. Only the family load and list
        /// refresh go through Run.
        /// </summary>
        private void LoadCoupler()
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = "Revit Family (*.rfa)|*.rfa",
                Title = "เลือก Family Coupler (Structural Rebar Couplers)",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string path = dialog.FileName;
            Run(() =>
            {
                // Coupler type names are taken before and after loading. Their difference
                // identifies what the chosen file added.
                HashSet<string> before = [.. RevitColumnRebar.CouplerTypes(_document)];
                using (Transaction transaction = new(_document, "Column Rebar: โหลด Coupler"))
                {
                    transaction.Start();
                    _document.LoadFamily(path, out Family _);
                    transaction.Commit();
                }

                IReadOnlyList<string> couplers = RevitColumnRebar.CouplerTypes(_document);
                // Only the first new name is reported. If the family was already loaded or has no
                // coupler types, added is null and the status is flagged as an error.
                string? added = couplers.FirstOrDefault(n => !before.Contains(n));
                _window.SetCouplers(couplers, added);
                _window.SetStatus(added is null ? "ไม่มี Coupler ใหม่ในไฟล์ที่เลือก (Family ต้องเป็นหมวด Structural Rebar Couplers)" : "โหลด " + added + " แล้ว", added is null);
            });
        }

        /// <summary>
        /// Shared nested family instances report their parent through SuperComponent; this maps
        /// them to the parent and leaves every other element unchanged.
        /// </summary>
        private static Element? Top(Element? element)
            => element is FamilyInstance { SuperComponent: FamilyInstance parent } ? parent : element;

        /// <summary>Read the reinforceable columns, keep the valid selection, recompute each front.</summary>
        private void Reread()
        {
            // Reads are rebuilt from scratch, so edits made in the model since the last read are
            // picked up.
            _reads.Clear();
            List<ColumnRebarWindow.Picked> list = [];
            // Iterates over a copy because ids are removed from _picks inside the loop.
            foreach (ElementId id in _picks.ToList())
            {
                // Ids that were deleted, are not family instances, or cannot be read as a column
                // are dropped from the picks permanently.
                if (_document.GetElement(id) is not FamilyInstance fi || RevitColumnRebar.Of(fi) is not { } read)
                {
                    _picks.Remove(id);
                    continue;
                }

                _reads[id] = read;
                string? mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                string? level = _document.GetElement(fi.LevelId)?.Name;
                // The label uses the Mark parameter when it is set, otherwise the type name,
                // followed by the read title and the level name if there is one.
                string name = string.IsNullOrWhiteSpace(mark) ? fi.Symbol.Name : mark;
                list.Add(new ColumnRebarWindow.Picked(
                    id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    read.Shape,
                    name + " · " + read.Title + (level is null ? "" : " · " + level),
                    null));
            }

            // Deleted footings are dropped so Place never asks for depth from a missing element.
            _footings.RemoveAll(f => _document.GetElement(f) is null);

            // Each column's sidebar shows its place in the stack and the footing under it.
            ColumnRebarSettings command = _window.Settings;
            // Placement needs every read present, since Stack looks across all columns, so it is
            // filled in this second pass. The id is round-tripped through its invariant string
            // form.
            list = [.. list.Select(p => p with { Place = Place(new ElementId(long.Parse(p.Id, System.Globalization.CultureInfo.InvariantCulture)), command) })];

            _window.SetColumns(list, _footings.Count);
            _window.SetStatus(
                list.Count == 0
                    ? "ยังไม่ได้เลือกเสา — กด เลือกเสา แล้วคลิกเสา (และฐานรากใต้เสา) ในวิว · ตอนนี้แสดงเสาตัวอย่าง"
                    : $"เลือก {list.Count} เสา{(_footings.Count > 0 ? $" · ฐานราก {_footings.Count}" : "")} · ในวิว: เสาที่เลือกโปร่งแสง เห็นเหล็กที่จะสร้าง · Cover อ่านจากเสาแต่ละต้น",
                false);
            // The sidebar and status still update after close, but no isolation or drawing is
            // done.
            if (_closed)
            {
                return;
            }

            if (_picks.Count == 0)
            {
                // No columns left: only redraw, which clears the preview.
                Draw();
                return;
            }

            // Isolates both the columns and their footings so the preview is visible against them.
            _isolation.Isolate([.. _picks, .. _footings], null);
            // Clears Revit's selection so the picked elements are not shown as selected.
            _ui.Selection.SetElementIds([]);
            if (_picks.Count > 0)
            {
                // Zooms only the open view that matches the active view. Nothing happens if no
                // matching open view is found.
                _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _ui.ActiveView.Id)?.ZoomToFit();
            }

            Draw();
        }

        private void Apply()
        {
            ColumnRebarSettings s = _window.Settings;
            int done = 0, bars = 0;
            List<string> notes = [], skipped = [];
            // Placement is computed up front from the current reads, before covers are changed
            // below, and reused for every column in the batch.
            Dictionary<ElementId, CrPlace> place = _picks.ToDictionary(id => id, id => Place(id, s));

            // One transaction for the whole batch: Ctrl+Z takes it all back at once.
            Dictionary<ElementId, IReadOnlyList<Rebar>> mains = [];
            List<(ElementId Id, CrSet Set)> drawn = [];
            // A column that fails is rolled back alone through its sub-transaction, while the
            // outer transaction keeps the others.
            using (Transaction transaction = new(_document, "Column Rebar: เหล็กเสริมเสา"))
            {
                transaction.Start();
                foreach (ElementId id in _picks)
                {
                    if (_document.GetElement(id) is not FamilyInstance column)
                    {
                        skipped.Add($"ID {id.Value}: อ่านเสาไม่ได้");
                        continue;
                    }

                    // Columns that cannot host rebar are listed as skipped without opening a
                    // sub-transaction.
                    if (!RebarHostData.IsValidHost(column))
                    {
                        skipped.Add($"ID {id.Value}: เสานี้รับเหล็กไม่ได้ (ไม่ใช่ Structural Column คอนกรีต)");
                        continue;
                    }

                    using SubTransaction attempt = new(_document);
                    attempt.Start();
                    try
                    {
                        // Covers are written to the column first and the document regenerated, so
                        // the following read sees the new cover values the bars must respect.
                        RevitColumnRebar.SetCovers(column, s.Covers);
                        _document.Regenerate();
                        if (RevitColumnRebar.Of(column) is not { } read)
                        {
                            attempt.RollBack();
                            skipped.Add($"ID {id.Value}: อ่านเสาไม่ได้");
                            continue;
                        }

                        // Plans from the freshly read shape but with the placement taken before
                        // the cover change. The settings are then stored on the column through
                        // RevitRebarHosts.Write.
                        RevitColumnRebar.Made made = RevitColumnRebar.Make(read, ColumnRebarPlanner.Plan(read.Shape, s, place[id]), s);
                        RevitRebarHosts.Write(column, HostRebarSettings.Of("column", null, s));
                        attempt.Commit();

                        mains[id] = made.Mains;
                        drawn.AddRange(made.All);
                        done++;
                        bars += made.Bars;
                        notes.AddRange(made.Notes);
                    }
                    catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
                    {
                        attempt.RollBack();
                        skipped.Add($"ID {id.Value}: {error.Message}");
                        Serilog.Log.Warning(error, "Column rebar failed in {Column}", id.Value);
                    }
                }

                // Then couple each column's main bars to those of the column above it.
                if (s.Lap.Kind == CrLapKind.Coupler && s.Lap.Mode != CrSpliceMode.Continuous)
                {
                    // Coupling runs only for coupler laps that are not continuous. A regenerate
                    // makes the newly created bars usable before they are joined.
                    _document.Regenerate();
                    foreach (ElementId id in mains.Keys.ToList())
                    {
                        List<KeyValuePair<ElementId, RevitColumnRebar.Read>> stack = Stack(id);
                        int index = stack.FindIndex(r => r.Key == id);
                        // Pairs only columns that both succeeded in this batch: a column whose
                        // upper neighbour was skipped or not picked gets no couplers.
                        if (index + 1 < stack.Count && mains.TryGetValue(stack[index + 1].Key, out IReadOnlyList<Rebar>? upper))
                        {
                            RevitColumnRebar.Couple(_document, mains[id], upper, s.Lap.Coupler, s.Main.Bar, notes);
                        }
                    }
                }

                // Set colours are applied in the active view only when the window's override
                // option is on and at least one bar set was created.
                if (_window.Override && drawn.Count > 0)
                {
                    // Colour the new bars by their set in the active view.
                    RevitColumnRebar.Paint(_ui.ActiveView, drawn, set => set switch
                    {
                        CrSet.Main => (ColumnRebarPictures.Main.R, ColumnRebarPictures.Main.G, ColumnRebarPictures.Main.B),
                        CrSet.Cross => (ColumnRebarPictures.Cross.R, ColumnRebarPictures.Cross.G, ColumnRebarPictures.Cross.B),
                        CrSet.Dowels => (ColumnRebarPictures.Dowel.R, ColumnRebarPictures.Dowel.G, ColumnRebarPictures.Dowel.B),
                        _ => (ColumnRebarPictures.Tie.R, ColumnRebarPictures.Tie.G, ColumnRebarPictures.Tie.B),
                    });
                }

                // When no column succeeded, the whole transaction is rolled back so the model is
                // left unchanged.
                if (done > 0)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.RollBack();
                }
            }

            Serilog.Log.Information("Column Rebar: {Done} columns, {Bars} bars, {Failed} failed", done, bars, skipped.Count);
            // Rereads so labels and placement reflect the modified columns. This also redraws the
            // preview before it is cleared below.
            Reread();
            // Refreshes the coupler list from the document after the build.
            _window.SetCouplers(RevitColumnRebar.CouplerTypes(_document), null);
            // After a successful build the real bars replace the preview, so the preview is
            // emptied.
            if (done > 0)
            {
                _preview.ShowFlat([], null);
            }

            _ui.RefreshActiveView();

            // The status shows at most three messages, skipped columns first, then distinct
            // planner notes.
            List<string> issues = [.. skipped.Concat(notes.Distinct()).Take(3)];
            // Full success with no skips and no notes closes the window, which triggers the Closed
            // cleanup of preview and isolation.
            if (done > 0 && skipped.Count == 0 && notes.Count == 0)
            {
                // Full success -> back to the model. Leave the window up only when
                // something needs attention (skipped columns / notes).
                _window.Close();
                return;
            }

            // The status is marked as an error when nothing was built or when any column was
            // skipped.
            _window.SetStatus(
                done > 0
                    ? $"สร้างเหล็กแล้ว {done} เสา · {bars} เส้น{(skipped.Count > 0 ? $" · ไม่สำเร็จ {skipped.Count}" : "")} · Ctrl+Z ย้อนได้ทั้งชุด" + (issues.Count > 0 ? " · " + string.Join(" · ", issues) : "")
                    : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (issues.Count > 0 ? " · " + string.Join(" · ", issues) : ""),
                done == 0 || skipped.Count > 0);
        }

        /// <summary>
        /// Looks up a cover type's millimetre value by exact name. A null name or no match gives
        /// null, and Draw falls back to the column's own cover.
        /// </summary>
        private double? CoverOf(string? name)
            => name is null ? null : _coverTypes.Where(t => t.Name == name).Select(t => (double?)t.Mm).FirstOrDefault();

        /// <summary>
        /// Selection filter for picking: a column or footing is accepted after mapping nested
        /// instances to their host, and sub-element references are refused.
        /// </summary>
        private sealed class Picking : ISelectionFilter
        {
            private readonly RevitColumnRebar.ColumnsOnly _columns = new();
            /// <summary>
            /// The session argument is accepted and ignored.
            /// </summary>
            public Picking(Session _)
            {
            }

            // A column or a footing; references are never picked.
            public bool AllowElement(Element e)
                => Top(e) is { } element && (_columns.AllowElement(element) || RevitColumnRebar.IsFooting(element));

            /// <summary>
            /// Returning false refuses sub-element references such as faces or edges, so selection
            /// happens only at element level through AllowElement.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
