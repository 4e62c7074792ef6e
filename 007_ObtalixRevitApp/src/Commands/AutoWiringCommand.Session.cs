/*
 * Keeps the picks and routes for one bar on one document and plan view, and turns the bar's events
 * into work run in the Revit context through Task. Picking sources or a destination, changing
 * settings and choosing a route all end in Plan or Preview. Plan drops deleted picks, refreshes
 * the bar, asks WiringPlanner for routes and previews one of them. Create plans again and compares
 * the result with the previewed route before it draws anything, then clears the picks so the next
 * set can start. Closing the bar removes any preview lines that are still drawn.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

public sealed partial class AutoWiringCommand
{
    /// <summary>
    /// One open bar, bound to a single document and plan view. It holds the picked
    /// sources, the picked destination and the routes planned between them.
    /// </summary>
    private sealed class Session
    {
        private readonly AutoWiringCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly ViewPlan _view;
        /// <summary>
        /// Worked out once here and passed to every preview, create and clear change set, so each
        /// of them targets the same view.
        /// </summary>
        private readonly string _viewId;
        private readonly WiringBar _bar;
        /// <summary>
        /// Null until a destination pick succeeds. It goes back to null after a successful Create,
        /// or when Plan finds that its element has been deleted.
        /// </summary>
        private ElementId? _destination;
        /// <summary>
        /// Index into _routes of the previewed route. Task pushes it back to the bar after each
        /// piece of work.
        /// </summary>
        private int _shown;
        /// <summary>
        /// True only while PickObjects or PickObject is running, so the bar's Finish and Cancel
        /// buttons act only during a pick.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// Always replaced by a new list and never changed in place, so a Filter holding the old
        /// list does not see it change.
        /// </summary>
        private List<ElementId> _sources = new();
        private IReadOnlyList<WiringRoute> _routes = Array.Empty<WiringRoute>();

        public Session(AutoWiringCommand command, UIDocument ui, ViewPlan view, nint owner)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _viewId = GlobalIds.Of(_document, view);
            _bar = new WiringBar(view.Name, RevitWiringReader.LineStyles(_document), WiringSettings.Load(), owner);

            // Unlike the handlers below, Finish and Cancel call RevitPickKeys directly instead of
            // going through Task. They do nothing unless a pick is in progress.
            _bar.FinishPick += () =>
            {
                if (_picking) RevitPickKeys.Finish(owner);
            };
            _bar.CancelPick += () =>
            {
                if (_picking) RevitPickKeys.Cancel(owner);
            };
            _bar.PickSources += () => Task("pick sources", PickSources);
            _bar.PickDestination += () => Task("pick destination", PickDestination);
            _bar.ShowRoute += index => Task("show route", () => Preview(index));
            _bar.Create += index => Task("create", () => Create(index));
            // The settings are saved first, then routes are planned again with keepShown true, so
            // the same route index stays shown while it is still in range.
            _bar.SettingsChanged += settings =>
            {
                settings.Save();
                Task("settings", () => Plan(true));
            };
            // This bypasses Task, which returns early on a closed bar. ClearPreview checks for
            // itself that the document and view are still valid.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ => ClearPreview());
        }

        public void Start()
        {
            _bar.Show();
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// Validity is checked first, so a bar whose document or view has been closed is never
        /// reported as being on the current view.
        /// </summary>
        public bool IsOn(Document document, ElementId viewId)
        {
            return _document.IsValidObject
                && _document.Equals(document)
                && _view.IsValidObject
                && _view.Id == viewId;
        }

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        /// <summary>
        /// Runs the work in the Revit context through the shared queue. The bar stays
        /// busy until the work ends. If the document or the view behind the bar has
        /// been closed, the bar is closed and the user is told.
        /// </summary>
        private void Task(string what, Action work)
        {
            // The bar turns busy as soon as the work is queued, not when it starts.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // Work queued before the bar closed is dropped.
                    if (_bar.IsClosed)
                    {
                        return;
                    }
                    if (!_document.IsValidObject || !_view.IsValidObject)
                    {
                        _bar.Close();
                        CommandBase.Say(_command.CommandName, MessageKind.Info, "ไฟล์หรือแปลนที่เปิดแถบนี้ไว้ถูกปิดไปแล้ว — เปิดแล้วสั่งใหม่");
                        return;
                    }
                    Log.Information("Auto Wiring 2D: {What}", what);
                    work();
                }
                finally
                {
                    // This also runs after an early return or an exception. Once the bar is closed
                    // it is left alone.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                        _bar.SetRoutes(_routes, _shown);
                    }
                }
            });
        }

        private void PickSources()
        {
            _picking = true;
            _bar.SetPicking(true, true);
            try
            {
                // The current sources start out selected, so the pick adds to or trims the set.
                var preselected = _sources
                    .Select(id => _document.GetElement(id))
                    .Where(e => e != null)
                    .Select(e => new Reference(e))
                    .ToList();
                // The current destination is given to the filter along with the preselected
                // sources.
                var references = _ui.Selection.PickObjects(
                    ObjectType.Element,
                    new RevitWiringReader.DeviceFilter(_destination),
                    "Auto Wiring 2D ① — คลิกอุปกรณ์ต้นทาง (โคม ปลั๊ก ฯลฯ) แล้วกด Finish · Esc = ยกเลิก",
                    preselected);
                // Distinct removes duplicate picks. The result replaces the whole set, while a
                // cancelled pick leaves the old set in place.
                _sources = references.Select(r => r.ElementId).Distinct().ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _bar.SetStatus("ยกเลิกการเลือก — ต้นทางยังเป็นชุดเดิม", false);
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false, true);
            }
            // Plan runs whether the pick succeeded or was cancelled, and it shows the first route
            // again.
            Plan(false);
        }

        private void PickDestination()
        {
            _picking = true;
            _bar.SetPicking(true, false);
            try
            {
                var reference = _ui.Selection.PickObject(
                    ObjectType.Element,
                    new Filter(_sources),
                    "Auto Wiring 2D ② — คลิกอุปกรณ์ปลายทาง (สวิตช์ ตู้ไฟ กล่องพักสาย ฯลฯ) · Esc = ยกเลิก");
                _destination = reference.ElementId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _bar.SetStatus("ยกเลิกการเลือก — ปลายทางยังเป็นตัวเดิม", false);
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false, true);
            }
            Plan(false);
        }

        /// <summary>
        /// Drops picks whose elements are gone, shows the picks in the bar and plans
        /// the routes once both ends are known.
        /// </summary>
        private void Plan(bool keepShown)
        {
            // GetElement returns null for an id whose element has been deleted, so these picks
            // fall out here.
            _sources = _sources.Where(id => _document.GetElement(id) != null).ToList();
            if (_destination is not null && _document.GetElement(_destination) is null)
            {
                _destination = null;
            }

            var sources = _sources.Select(id => RevitWiringReader.Device(_document.GetElement(id))).ToList();
            var destination = _destination is null ? null : RevitWiringReader.Device(_document.GetElement(_destination));
            _bar.SetSources(sources.Select(s => s.Label).ToList());
            _bar.SetDestination(destination?.Label);

            // With either end missing, any earlier routes and their preview are dropped, and the
            // status tells the user which pick comes next.
            if (sources.Count == 0 || destination is null)
            {
                _routes = Array.Empty<WiringRoute>();
                _bar.SetRoutes(Array.Empty<WiringRoute>(), 0);
                ClearPreview();
                _bar.SetStatus(sources.Count == 0
                    ? "กด ① แล้วคลิกอุปกรณ์ต้นทางบนแบบ (เลือกได้หลายตัว) แล้วกด Finish"
                    : "กด ② แล้วคลิกอุปกรณ์ปลายทางบนแบบ", false);
                return;
            }

            _routes = Routes(sources, destination);
            // With keepShown, a shown index of 3 and 2 new routes gives Math.Min(3, 1) = 1. With
            // no routes it gives -1, which Preview ignores.
            _shown = keepShown ? Math.Min(_shown, _routes.Count - 1) : 0;
            Preview(_shown);
        }

        private IReadOnlyList<WiringRoute> Routes(IReadOnlyList<WiringDevice> sources, WiringDevice destination)
        {
            var settings = _bar.Settings;
            // Existing segments in the chosen line style are read only when CheckExisting is on.
            // Otherwise the planner gets none to hop over.
            IReadOnlyList<WiringSegment> existing = settings.CheckExisting
                ? RevitWiringReader.Existing(_document, _view, settings.LineStyle)
                : Array.Empty<WiringSegment>();
            // The hop radius is worked out from the size in millimetres and the scale of the view.
            var options = new WiringOptions(
                WiringOptions.HopRadius(settings.HopSizeMm, _view.Scale),
                existing,
                RevitWiringReader.DevicePoints(_document, _view),
                200d,
                settings.Shape,
                settings.ArcDegrees);
            return WiringPlanner.Routes(sources.Select(s => s.At).ToList(), destination.At, options);
        }

        private void Preview(int index)
        {
            // An out-of-range index, including -1 from Plan, changes nothing.
            if (index < 0 || index >= _routes.Count)
            {
                return;
            }
            _shown = index;
            CommandBase.ApplyChangeSet(_document, WiringChangeSet.Preview(_viewId, _routes[index]), null, default, null);
            _bar.SetRoutes(_routes, index);
            var route = _routes[index];
            _bar.SetStatus(
                $"เส้นสีส้มในแปลนคือตัวอย่างเส้นทาง {route.Number} (ยังไม่ถาวร) · {(_bar.Settings.CheckExisting ? "คร่อมเส้น " + _bar.Settings.LineStyle + " เดิมให้" : "ไม่ได้ดูเส้นเดิม")}",
                false);
        }

        /// <summary>
        /// Draws the shown route for good, but only after planning it again shows
        /// that the model has not changed since the preview.
        /// </summary>
        private void Create(int index)
        {
            // ElementAtOrDefault gives null for an index outside the list, so a stale index from
            // the bar ends here without doing anything.
            var shown = _routes.ElementAtOrDefault(index);
            if (shown is null || _destination is null)
            {
                return;
            }

            var elements = _sources.Select(id => _document.GetElement(id)).ToList();
            // If any pick has been deleted, the routes are planned again from what is left, and
            // nothing is drawn.
            if (elements.Any(e => e is null) || _document.GetElement(_destination) is null)
            {
                Plan(false);
                _bar.SetStatus("อุปกรณ์บางตัวถูกลบไปแล้ว — จำลองใหม่แล้ว ตรวจแล้วกดสร้างอีกครั้ง", true);
                return;
            }

            var routes = Routes(
                elements.Select(e => RevitWiringReader.Device(e)).ToList(),
                RevitWiringReader.Device(_document.GetElement(_destination)));
            // The route is matched by Name and compared piece by piece. Any difference means the
            // devices or existing lines changed after the preview.
            var route = routes.FirstOrDefault(r => r.Name == shown.Name);
            if (route is null || !route.Pieces.SequenceEqual(shown.Pieces))
            {
                _routes = routes;
                // FindIndex gives -1 when the name no longer exists. Math.Max turns that into 0,
                // so the first new route is previewed.
                Preview(Math.Max(0, routes.ToList().FindIndex(r => r.Name == shown.Name)));
                _bar.SetStatus("อุปกรณ์หรือเส้นเดิมเปลี่ยนไปหลังดูตัวอย่าง — จำลองใหม่แล้ว ตรวจแล้วกดสร้างอีกครั้ง", true);
                return;
            }

            // The route is drawn in the line style chosen in the settings, using the same
            // change-set path as the preview.
            var result = CommandBase.ApplyChangeSet(_document, WiringChangeSet.Create(_viewId, route, _bar.Settings.LineStyle), null, default, null);
            Log.Information(
                "Auto Wiring 2D created route {Route}: {Pieces} piece(s), {Hops} hop(s), {Failures} failure(s)",
                route.Number, route.Pieces.Count, route.Hops, result.Failures.Count);
            // On failure the picks and routes are kept, so the user can try again.
            if (!result.Success)
            {
                CommandBase.ShowFailure(_command.CommandName, "สร้างเส้นทางไม่ครบ", result);
                return;
            }

            // After a successful create, the picks and routes are reset both here and in the bar,
            // ready for the next set.
            _sources = new List<ElementId>();
            _destination = null;
            _routes = Array.Empty<WiringRoute>();
            _bar.SetSources(Array.Empty<string>());
            _bar.SetDestination(null);
            _bar.SetRoutes(Array.Empty<WiringRoute>(), 0);
            _bar.SetStatus($"สร้างเส้นทาง {route.Number} แล้ว ({route.Pieces.Count} ช่วง · คร่อม {route.Hops}) · Ctrl+Z ย้อนได้ · เลือกชุดถัดไปได้เลย", false);
        }

        private void ClearPreview()
        {
            // A change set is applied only when the document and view are still valid and preview
            // lines exist.
            if (_document.IsValidObject && _view.IsValidObject && RevitWiringReader.PreviewLines(_document) > 0)
            {
                CommandBase.ApplyChangeSet(_document, WiringChangeSet.Clear(_viewId), null, default, null);
            }
        }

        /// <summary>
        /// Lets the destination pick take any wiring device that is not already a source.
        /// </summary>
        private sealed class Filter : ISelectionFilter
        {
            private readonly IReadOnlyList<ElementId> _sources;

            public Filter(IReadOnlyList<ElementId> sources)
            {
                _sources = sources;
            }

            /// <summary>
            /// Only wiring devices are allowed, and any element in the source list is refused.
            /// </summary>
            public bool AllowElement(Element element)
                => RevitWiringReader.IsDevice(element) && !_sources.Contains(element.Id);

            /// <summary>
            /// Returning false refuses every sub-element reference, so only whole elements can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
