using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

public sealed partial class FootingRebarBarCommand : CommandBase
    {
        protected override string CommandName => "Footing Rebar";

        /// <summary>
        /// The open window, if any. One window per Revit process, so `static` is enough, and the
        /// keyboard entry uses the same single instance the ribbon button does.
        /// </summary>
        private static TemplateSession? _open;

        protected override Result Run(ExternalCommandData commandData)
        {
            var ui = commandData.Application.ActiveUIDocument;
            var document = ui?.Document;
            if (document == null || document.IsFamilyDocument)
            {
                Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
                return Result.Failed;
            }

            // A fresh model gets the three built-in sets on first use; an existing document's library
            // is left as it was, so a foreman's renamed or recomposed set is the one that gets drawn.
            RebarBendSets.Use(document);

            if (ui.ActiveView is not (ViewPlan or View3D or ViewSection))
            {
                Tell("เปิดแปลน วิว 3D หรือรูปตัดที่เห็นฐานรากก่อน แล้วสั่งใหม่", MessageKind.Failed);
                return Result.Failed;
            }

            // A second click while it is open brings it forward rather than opening a second window
            // that picks at the same time — unless it is open on a different document, in which case
            // the old one is closed first (its isolation restored).
            if (_open is { IsOpen: true })
            {
                // The same document only brings the window forward. For a different document the
                // old session is closed first so its isolation is restored in its own model.
                if (_open.IsOn(document)) { _open.Activate(); return Result.Succeeded; }
                _open.Close();
            }

            _open = new TemplateSession(this, ui, commandData.Application.MainWindowHandle);
            _open.Start();
            return Result.Succeeded;
        }

        /// <summary>
        /// The same entry as the ribbon button, for the keyboard shortcut: open the single window,
        /// closing one that is already open. Returns false and says why when the active view can't be
        /// picked in.
        /// </summary>
        internal bool Open(UIDocument ui, nint revit, out string? why)
        {
            why = null;
            RebarBendSets.Use(ui.Document);
            if (ui.ActiveView is not (ViewPlan or View3D or ViewSection))
            {
                why = "เปิดแปลน วิว 3D หรือรูปตัดที่เห็นฐานรากก่อน แล้วสั่งใหม่";
                return false;
            }

            // The keyboard entry always closes an open window and opens a new one, even on the
            // same document, unlike the ribbon path, which brings it forward.
            if (_open is { IsOpen: true }) _open.Close();
            _open = new TemplateSession(this, ui, revit);
            _open.Start();
            return true;
        }

        private sealed class Session
        {
            private readonly UIDocument _ui;
            private readonly Document _document;
            private readonly nint _revit;
            private readonly FootingRebarBar _bar;
            private readonly BarPicker _picker;
            private readonly StructurePreview _preview;

            private IReadOnlyList<FrBar> _bars;

            /// <summary>The footing the living sample is drawn from — kept when a drag ends somewhere
            /// nothing is pickable, so the preview doesn't blink and the remembered one still follows.</summary>
            private FrFooting? _lastSeen;

            /// <summary>The footing the sample zoom goes to: the hovered one, else the first picked.</summary>
            private ElementId? _sampleId;

            /// <summary>Which view the picked footings are isolated in, until the window closes. Null
            /// when nothing is isolated.</summary>
            private View? _isolatedIn;
            private readonly Dictionary<ElementId, (FrFooting Footing, Transform Transform)?> _read = new();

            public Session(FootingRebarBarCommand command, UIDocument ui, nint revit)
            {
                _ui = ui;
                _document = ui.Document;
                _revit = revit;
                _bars = RevitFootingRebarReader.Bars(_document);
                _bar = new FootingRebarBar(FrMemory.Load()?.Last ?? FrSettings.Default, _bars, revit);
                _preview = StructurePreview.Start(_document);
                _picker = new BarPicker(
                    command.CommandName, ui, revit, _bar.Workbench,
                    Top,
                    "Footing Rebar — คลิกฐานรากทีละฐาน (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกฐานในกรอบ · ชี้ฐาน = เห็นเหล็กชั่วคราว · Finish / Esc = จบ",
                    [BuiltInCategory.OST_StructuralFoundation]);
                _picker.Changed += Replan;
                _picker.Finished += () => Isolate(_picker.Picks);
                _picker.Started += Unisolate;
                _picker.Dragged += added => _bar.SetStatus(
                    $"ลากคลุมได้ {added} ฐาน · {FrQuick.Picked(_picker.Picks.Select(Read).Where(r => r.HasValue).Select(r => r!.Value.Item1.Type))}",
                    false);
                _bar.SettingsChanged += () => { Replan(); _picker.RefreshSoon(); };
                _bar.LitChanged += () => { Replan(); _picker.RefreshSoon(); };
                _bar.Create += () => _picker.Request(Create, resume: true);
                _bar.ZoomSample += () => _picker.Request(() => _picker.ZoomTo(_sampleId!), resume: true);
                _bar.AddBars += bars => _picker.Request(() => AddBars(bars), resume: true);
                _bar.Closed += () =>
                {
                    FrMemory.SaveLast(_bar.Settings);
                    // Teardown runs through RevitTask, which is presumably where the model can be
                    // touched. Each step rechecks the document, because it may already be closed
                    // when the window shuts.
                    RevitTask.Current.Run(command.CommandName, _ =>
                    {
                        _preview.Stop();
                        if (_document.IsValidObject) Unisolate();
                        if (_document.IsValidObject) _ui.RefreshActiveView();
                    });
                };
            }

            /// <summary>True while the window is open.</summary>
            public bool IsOpen => !_bar.IsClosed;

            /// <summary>True when this window is open on that document — it is single-document by Revit's
            /// rules anyway, but the check stops a stored document being used after Revit lets it go.</summary>
            public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

            /// <summary>Bring the open window forward; a click while it is open must not open a second.</summary>
            public void Activate() => _bar.Activate();

            /// <summary>Close it now (switching documents), restoring the isolation.</summary>
            public void Close() => _bar.Close();

            public void Start()
            {
                _bar.Show();
                // Opens straight into picking.
                _picker.Start();
            }

            /// <summary>A footing nested in another resolves to the one it sits in — the outer footing
            /// is where the rebar belongs.</summary>
            private Element? Top(Element e)
            {
                // A nested instance resolves to its parent only when the parent passes the footing
                // filter. A top-level instance must pass the filter itself, and anything else
                // returns null, which makes it unpickable.
                if (e is FamilyInstance inner && inner.SuperComponent is FamilyInstance outer
                    && _footings.AllowElement(outer)) return outer;
                return e is FamilyInstance { SuperComponent: null } f && _footings.AllowElement(f) ? f : null;
            }

            /// <summary>
            /// The footing filter, one for the whole session: it is stateless, so there is no need to
            /// build one per check.
            /// </summary>
            private readonly RevitFootingRebarReader.FootingsOnly _footings = new();

            private (FrFooting Footing, Transform Transform)? Read(ElementId id)
            {
                // Results are cached per id, including null for unreadable footings, so repeated
                // replans skip re-reading. Create clears this cache because the geometry or picks
                // may have changed.
                if (_read.TryGetValue(id, out var r)) return r;
                r = _document.GetElement(id) is FamilyInstance fi
                    ? RevitFootingRebarReader.Read(fi)
                    : null;
                _read[id] = r;
                return r;
            }

            /// <summary>
            /// Recomposes the preview, the sample, the count and the notices from the picks and the
            /// settings. Called whenever a pick or a value changes — cheap, because the reads are cached.
            /// </summary>
            private void Replan()
            {
                var s = _bar.Settings;
                var picks = _picker.Picks;
                var hover = _picker.Hover;

                // The hovered footing's bars are preview-only: "see where the rebar is, without
                // committing", so they are not saved and do not count — the picked list stays the truth.
                var all = picks.Concat(hover != null && !picks.Contains(hover) ? new[] { hover } : System.Array.Empty<ElementId>()).ToList();

                var plans = new List<(ElementId Id, FrPlan Plan, Transform T)>();
                foreach (var id in all)
                {
                    var read = Read(id);
                    if (read is { } r)
                        plans.Add((id, FrPlanner.Plan(r.Footing, s, _bars), r.Transform));
                }

                var (set, dir) = _bar.Lit;
                static bool Used(FrRun r, FrSet set, FrDir? dir) =>
                    r.Set == set && r.Dir == dir;
                // Bars of the highlighted set and direction are drawn at full strength (factor 0);
                // every other run is faded by 0.6.
                double Factor(FrRun r) => Used(r, set, dir) ? 0.0 : 0.6;

                // There are two passes over the same plans, with 6 and then 5.0 as the extra
                // arguments. The first list goes to ShowFlat as the plain shapes and the second as
                // the mixed ones, so both must be rebuilt together or the two layers drift apart.
                var shapes = plans
                    .SelectMany(p => FootingRebarMaker.Solids(p.Plan, p.T, r => Used(r, set, dir), 6, null, Factor))
                    .Select(t => (t.P1, t.P2, t.P3, t.Colour)).ToList();
                var mixed = plans
                    .SelectMany(p => FootingRebarMaker.Solids(p.Plan, p.T, r => Used(r, set, dir), 6, 5.0, Factor))
                    .Select(t => (t.P1, t.P2, t.P3, t.Colour)).ToList();

                _preview.ShowFlat(shapes, mixed);

                // The sample is taken from the hovered footing, then from the first plan. When
                // nothing readable is under the pointer or picked, the last footing seen is
                // re-planned with the current settings so the sample still follows value changes.
                var footing = plans.FirstOrDefault(p => Equals(p.Id, hover)).Plan
                              ?? plans.FirstOrDefault().Plan;
                if (footing != null) _lastSeen = footing.Footing; else if (_lastSeen != null) footing = FrPlanner.Plan(_lastSeen, s, _bars);
                _bar.SetSample(footing);
                _bar.SetSampleName(footing is { } fm ? $"{fm.Footing.Type} · {fm.Footing.WidthMm:0}×{fm.Footing.LengthMm:0}×{fm.Footing.ThicknessMm:0}" : "");
                // Zoom targets the footing being pointed at first, then the first picked.
                _sampleId = plans.FirstOrDefault(p => Equals(p.Id, hover)).Id
                            ?? plans.FirstOrDefault().Id
                            ?? _sampleId;

                var picked = plans.Where(p => picks.Contains(p.Id)).ToList();
                var checkable = picked.Count(p => p.Plan.CanCreate);
                var missing = FrBars.ToAdd(FrBars.Used(s), _bars);
                // Any missing bar type forces the count to 0, even when some footings could be
                // laid, because Create cannot place bars whose type is absent from the file.
                _bar.SetCount(missing.Count > 0 ? 0 : checkable);

                // A quantity that can't be laid says so with a reason, right above the numbers it
                // explains — never a silent zero. Missing bar types outrank it: they have their
                // own fix in the same breath.
                var blocked = picked.Select(p => p.Plan.Notes.FirstOrDefault(n => n.Blocking)).FirstOrDefault(n => n != null);
                var tag = FrQuick.Picked(picked.Select(p => p.Plan.Footing.Type));
                // Picks whose geometry could not be read are still counted in picks. For example,
                // 5 picks with 4 read add "unreadable 1" to the tag.
                if (picks.Count > picked.Count) tag += $" · อ่านไม่ได้ {picks.Count - picked.Count}";

                var workbench = _bar.Workbench;
                if (picked.Count > 0 && missing.Count > 0)
                    workbench.ShowNotice($"bars:{string.Join(",", missing.Select(m => m.Name))}",
                        "ยังสร้างไม่ได้ — ไม่มีชนิดเหล็กในไฟล์",
                        ["ไม่มี " + string.Join(" · ", missing.Select(m => FrQuick.Short(m.Name))) + " ในไฟล์นี้",
                         "กดปุ่มด้านล่างเพื่อเพิ่มชุดเหล็ก มอก. (มอก.) แล้วสร้างต่อได้ทันที"],
                        false, "+ เพิ่มชุดเหล็ก มอก.", () => _picker.Request(() => AddBars(missing), resume: true));
                else if (picked.Count > 0 && blocked != null)
                    workbench.ShowNotice($"blocked:{blocked.Text}", "ยังสร้างไม่ได้ — แก้ค่าก่อน", [blocked.Text,
                        $"ฐานที่สร้างได้ตอนนี้ {checkable} จาก {picked.Count}"], true);
                else workbench.HideNotice();

                if (missing.Count > 0)
                    _bar.SetStatus(tag + $" · ไม่มี {string.Join(" ", missing.Select(m => FrQuick.Short(m.Name)))} ในไฟล์ — กด ⚙ › + เพิ่มชุดเหล็ก มอก.",
                        true);
                else if (blocked != null)
                    _bar.SetStatus(tag + $" · สร้างได้ {checkable} · {blocked.Text}", true);
                else _bar.SetStatus(picks.Count == 0
                    ? (_picker.Picking ? "คลิกฐานรากทีละฐาน · ลากกรอบ = ทุกฐานในกรอบ · คลิกซ้ำ = เอาออก · ชี้ฐาน = เห็นเหล็กชั่วคราว" : "กด เลือกฐาน แล้วคลิกฐานรากในวิว")
                    : tag);
            }

            /// <summary>
            /// Shows only the picked footings, with their sub-components and the rebar they host, the
            /// footings themselves at 75% transparency so the bars inside them read clearly. It is
            /// temporary (view scope only): Unisolate puts the view and the overrides back.
            /// </summary>
            private void Isolate(IReadOnlyList<ElementId> footings)
            {
                var view = _ui.ActiveView;
                // Any earlier isolation is undone first, so _before holds only one generation of
                // original overrides and the restore never brings back this session's 75%
                // override.
                if (_isolatedIn != null) Unisolate();

                // Ids whose element is gone are dropped. If none remain, or the view is no longer
                // valid, nothing is isolated and _isolatedIn stays null.
                var shown = footings.Where(id => _document.GetElement(id) != null).ToList();
                if (shown.Count == 0 || view == null || !view.IsValidObject) return;

                // Sub-components and hosted rebar are kept as well, because otherwise isolating
                // the footing alone would hide the bars this window exists to show.
                var keep = new List<ElementId>(shown);
                foreach (var id in shown)
                    if (_document.GetElement(id) is FamilyInstance fi)
                    {
                        keep.AddRange(fi.GetSubComponentIds());
                        if (RebarHostData.GetRebarHostData(fi) is { } hd)
                            keep.AddRange(hd.GetRebarsInHost().Select(r => r.Id));
                    }

                using (var t = new Transaction(_document, "Footing Rebar: แสดงเฉพาะฐานที่เลือก โปร่งแสง (ชั่วคราว)"))
                {
                    t.Start();
                    // An existing temporary hide/isolate is cleared before the new one is applied,
                    // so the isolation always reflects the current picks.
                    if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    view.IsolateElementsTemporary(keep);

                    // Each footing 75% see-through, its own overrides kept to put back.
                    foreach (var id in shown)
                    {
                        // The override is copied from the element's current settings and only
                        // transparency is changed, so existing colours and patterns survive and
                        // the original can be put back.
                        var before = view.GetElementOverrides(id);
                        _before[id] = before;
                        var ogs = new OverrideGraphicSettings(before);
                        ogs.SetSurfaceTransparency(75);
                        view.SetElementOverrides(id, ogs);
                    }
                    t.Commit();
                }
                _isolatedIn = view;
                _bar.SetStatus(FrQuick.Picked(shown.Select(Read).Where(r => r.HasValue).Select(r => r!.Value.Item1.Type))
                    + " · แสดงเฉพาะฐานที่เลือก โปร่งแสง 75% (ชั่วคราว) · กด เลือกฐาน = กลับปกติ");
            }

            private readonly Dictionary<ElementId, OverrideGraphicSettings> _before = new();

            /// <summary>
            /// Puts every overridden element back and drops the isolation. Safe to call twice — and it
            /// must not touch the view if Revit already deleted it, or the very end of a session would
            /// throw inside the dispatcher and mask the real error.
            /// </summary>
            private void Unisolate()
            {
                if (_isolatedIn is not { } view) return;
                // The field is cleared before any work, so a second call, or a call after an
                // exception later in this method, returns at once.
                _isolatedIn = null;
                // When the view has been deleted, the saved overrides have nowhere to go, so they
                // are discarded without opening a transaction.
                if (!view.IsValidObject) { _before.Clear(); return; }
                using var t = new Transaction(_document, "Footing Rebar: แสดงทั้งหมด");
                t.Start();
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                foreach (var (id, og) in _before)
                    if (_document.GetElement(id) != null) view.SetElementOverrides(id, og);
                _before.Clear();
                t.Commit();
            }

            /// <summary>
            /// Puts the missing bar types into the file, then replans, so the bar enables and a quantity
            /// that was blocked counts itself with no further click.
            /// </summary>
            private void AddBars(IReadOnlyList<FrBars.Lorrivan> bars)
            {
                if (bars.Count == 0)
                {
                    _bar.SetStatus("ชนิดเหล็กที่ใช้มีครบในไฟล์แล้ว");
                    return;
                }
                IReadOnlyList<string> added;
                using (var t = new Transaction(_document, "Footing Rebar: เพิ่มชุดเหล็ก มอก."))
                {
                    t.Start();
                    added = new RevitModelWriter(_document).AddLorrivanBars(bars);
                    t.Commit();
                }
                // Bar types are re-read after writing, so the replan sees the new types and the
                // missing list becomes empty.
                _bars = RevitFootingRebarReader.Bars(_document);
                _bar.SetBars(_bars);
                Replan();
                _bar.SetStatus("เพิ่มชนิดเหล็กแล้ว: " + string.Join(" · ", added));
                Serilog.Log.Information("Footing Rebar: bar types added {Bars}", string.Join(", ", added));
            }

            private void Create()
            {
                var settings = _bar.Settings;
                FrMemory.SaveLast(settings);
                // The cache is dropped before creating, because a pick's geometry may have changed
                // since it was read.
                _read.Clear(); // picks may be new or swapped since the last cut
                _bars = RevitFootingRebarReader.Bars(_document);
                var footings = _picker.Picks.Select(id => _document.GetElement(id))
                    .OfType<FamilyInstance>().ToList();
                if (footings.Count == 0) { _bar.SetStatus("ยังไม่ได้เลือกฐาน — กด เลือกฐาน แล้วคลิกฐานรากในวิว", true); return; }

                // The maker works on the whole pick set in one call. The message below states that
                // nothing changed when it is not Ok and that a single Ctrl+Z undoes the batch when
                // it is.
                var outcome = FootingRebarMaker.Make(_document, footings, settings, _revit, [_ui.ActiveView], "Footing Rebar");

                if (outcome.Ok)
                {
                    // Only the footings that failed stay picked — and re-read, so the count and quantity stay honest.
                    _picker.Picks = outcome.Failed.Select(f => f.Footing.Id).ToList();
                    _read.Clear();
                }

                // Isolate again, so the new bars hosted in the footings show as well.
                if (_isolatedIn != null) Isolate(footings.Select(f => f.Id).ToList());

                Replan();
                _ui.RefreshActiveView();

                var message = !outcome.Ok
                    ? "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (outcome.Failed.Count > 0 ? ": " + outcome.Failed[0].Why : "")
                    : $"สร้างเหล็กแล้ว {outcome.Done.Count} ฐาน{(outcome.Replaced > 0 ? $" (แทนที่ชุดเดิม {outcome.Replaced})" : "")}"
                      + (outcome.Failed.Count > 0 ? $" · ไม่สำเร็จ {outcome.Failed.Count}: {outcome.Failed[0].Why} (ยังเลือกค้างไว้)" : "")
                      + " · Ctrl+Z ย้อนได้ทั้งชุด · กด เลือกฐาน เพื่อทำต่อ";
                _bar.SetStatus(message, !outcome.Ok || outcome.Failed.Count > 0);

                // Capped and itemized — never a silent skip.
                if (outcome.Failed.Count > 0)
                    _bar.Workbench.ShowNotice($"made:{DateTime.UtcNow.Ticks}",
                        outcome.Ok ? $"สร้างแล้ว {outcome.Done.Count} ฐาน · ไม่สำเร็จ {outcome.Failed.Count}"
                                   : "สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล",
                        [.. outcome.Failed.Take(5).Select(f => $"{f.Footing.Symbol.Name} · ID {f.Footing.Id.Value}: {f.Why}")],
                        outcome.Ok);
            }
        }

        /// <summary>
        /// The template-first session: the picks are grouped by the template each resolves to,
        /// previewed and counted, then created. A separate flow from the in-model bar above; the two
        /// share the rebar engine, never a bar.
        /// </summary>
        private sealed partial class TemplateSession
        {
            private readonly UIDocument _ui;
            private readonly Document _document;
            private readonly FootingTemplateBar _bar;
            private readonly BarPicker _picker;
            private readonly StructurePreview _preview;
            private readonly FootingTemplateViews.Isolation _isolation;

            /// <summary>One sketch per footing, template and sets, so a redraw doesn't re-read the
            /// geometry.</summary>
            private readonly Dictionary<string, List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Colour)>[]> _sketches = new();
            /// <summary>
            /// Unreadable footings are cached as null too. SaveOffice removes one entry to force a
            /// fresh read.
            /// </summary>
            private readonly Dictionary<ElementId, RevitFootingTemplates.Cap?> _caps = new();
            private readonly IReadOnlyList<FtTemplate> _shipped = FootingTemplates.Shipped();
            private IReadOnlyList<FtTemplate> _office = System.Array.Empty<FtTemplate>();
            private IReadOnlyList<FtTemplate> _templates = System.Array.Empty<FtTemplate>();

            public TemplateSession(FootingRebarBarCommand command, UIDocument ui, nint revit)
            {
                _ui = ui;
                _document = ui.Document;
                LoadTemplates();
                _bar = new FootingTemplateBar(
                    RevitFootingTemplates.Bars(_document), revit);
                _preview = StructurePreview.Start(_document);
                _isolation = new FootingTemplateViews.Isolation(ui, "Footing Rebar");
                _picker = new BarPicker(
                    command.CommandName, ui, revit, _bar.Workbench,
                    FootingTemplateViews.Top,
                    "Footing Rebar — คลิกฐานรากทีละฐาน (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกฐานในกรอบ · Finish / Esc = จบ",
                    [BuiltInCategory.OST_StructuralFoundation]);

                _picker.Changed += Regroup;
                _picker.Finished += () => _isolation.Isolate(_picker.Picks);
                _picker.Started += _isolation.Restore;
                _picker.Dragged += added => _bar.SetStatus($"ลากคลุมได้ {added} ฐาน", false);

                _bar.ChoicesChanged += () => { Regroup(); _picker.RefreshSoon(); };
                _bar.OverrideChanged += () => _picker.Request(() => Colour(_picker.Picks), resume: true);
                _bar.Create += () => _picker.Request(Create, resume: true);
                _bar.SaveOffice += g => _picker.Request(() => SaveOffice(g), resume: true);
                _bar.ResetOffice += id => _picker.Request(() => ResetOffice(id), resume: true);
                // The preview is stopped before restoring, and every step that touches the model
                // is skipped once the document has been released.
                _bar.Closed += () => RevitTask.Current.Run(command.CommandName, _ =>
                {
                    // The shared preview follows whichever session is open; this one is leaving.
                    _preview.Stop();
                    if (_document.IsValidObject) _isolation.Restore();
                    // The picked footings / rebar go back to Revit's full draw.
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                });
            }

            /// <summary>True while its window is open.</summary>
            public bool IsOpen => !_bar.IsClosed;

            /// <summary>True when this session is the one open on that document.</summary>
            public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

            /// <summary>Bring the open window forward instead of opening a second one over it.</summary>
            public void Activate() => _bar.Activate();

            /// <summary>Close it now (switching documents), restoring the isolation.</summary>
            public void Close() => _bar.Close();

            /// <summary>Opens its window and starts a fresh, isolated awaiting-pick session.</summary>
            public void Start()
            {
                _bar.Show();
                _picker.Start();
                Regroup();
            }

            /// <summary>The bundled library plus the foreman's saved ones — both on the quantity path.</summary>
            private void LoadTemplates()
            {
                (_templates, _office) = FootingTemplateViews.Templates();
            }

            private RevitFootingTemplates.Cap? Cap(ElementId id)
            {
                if (_caps.TryGetValue(id, out var c)) return c;
                c = _document.GetElement(id) is FamilyInstance fi ? RevitFootingTemplates.Read(fi) : null;
                _caps[id] = c;
                return c;
            }

            private IReadOnlyList<FtGroup> Groups(out int unmatched, out int unread)
            {
                var caps = _picker.Picks.Select(Cap).Where(c => c != null).Cast<RevitFootingTemplates.Cap>().ToList();
                var footings = caps.Select(c => c.Info).ToList();
                // Unread is the number of picks that yielded no cap. Unmatched is counted
                // separately against the templates, so both can appear in the tag.
                unread = _picker.Picks.Count - caps.Count; // picked but not readable
                unmatched = FootingTemplateGroups.Unmatched(footings, _templates).Count;
                return FootingTemplateGroups.Build(footings, _templates, _bar.Choices);
            }

            private void Regroup()
            {
                var groups = Groups(out var unmatched, out var unread);
                _bar.SetGroups(groups, unmatched, _office.Select(t => t.Id).ToList());
                Draw(groups);
                var footings = groups.Sum(g => g.FootingIds.Count);
                _bar.SetCount(footings);

                // Every bar the quantity path needs has to resolve in this model — a set whose bar
                // is missing is skipped.
                var missing = groups.SelectMany(g => g.Sets).Select(s => s.Bar).Distinct()
                    .Where(b => RevitFootingTemplates.BarType(_document, b) == null).ToList();
                var tag = footings == 0
                    ? (_picker.Picking ? "คลิกฐานรากทีละฐาน · ลากกรอบ = ทุกฐานในกรอบ (ลากทั้งชั้นได้) · คลิกซ้ำ = เอาออก"
                        : "กด เลือกฐาน แล้วคลิกฐานรากในวิว")
                    : string.Join(" · ", groups.Select(g => $"{g.Template.Id} {g.FootingIds.Count} ฐาน"));
                if (unmatched > 0) tag += $" · ไม่มีเทมเพลต {unmatched}";
                if (unread > 0) tag += $" · อ่านไม่ได้ {unread}";
                if (missing.Count > 0) tag += $" · ไม่มี {string.Join(" ", missing)} ในไฟล์ (ชุดนั้นจะถูกข้าม)";
                _bar.SetStatus(tag, missing.Count > 0 || unread > 0);
            }

            /// <summary>The preview: every picked footing sketched with the sets its group would use —
            /// the hovered footing's sketch included, so rebar shows before anything is committed. The
            /// pick set stays the count/Create truth.</summary>
            private void Draw(IReadOnlyList<FtGroup> groups)
            {
                var hover = _picker.Hover;
                var universe = new List<(ElementId Id, FtGroup Group)>();
                foreach (var group in groups)
                    foreach (var id in group.FootingIds)
                        universe.Add((FootingTemplateViews.IdOf(id), group));
                // A hovered footing that is not picked is grouped on its own with the current
                // choices. It is drawn but never added to the groups that feed the count or
                // Create.
                if (hover != null && !_picker.Picks.Contains(hover)
                    && Cap(hover) is { } hoverCap
                    && FootingTemplateGroups.Build([hoverCap.Info], _templates, _bar.Choices).FirstOrDefault()
                        is { } hoverGroup)
                    universe.Add((hover, hoverGroup));

                var shapes = new List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Colour)>();
                var mixed = new List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Colour)>();
                foreach (var (id, group) in universe)
                {
                    if (Cap(id) is not { } cap) continue;
                    var key = $"{id.Value}|{group.Template.Id}|{string.Join(";",
                        group.Sets.Select(s => $"{s.Role}:{s.Bar}:{s.Layout}"))}";
                    if (!_sketches.TryGetValue(key, out var parts))
                        _sketches[key] = parts = FootingTemplateViews.Sketch(cap, group.Template, group.Sets);
                    shapes.AddRange(parts[0]);
                    mixed.AddRange(parts[1]);
                }
                _preview.ShowFlat(shapes, mixed);
            }

            /// <summary>
            /// Turns the per-set rebar colour override on or off for the picked footings in the active
            /// view — recolour only, never a second rebar. Runs inside a Revit post.
            /// </summary>
            private void Colour(IReadOnlyList<ElementId> footings)
            {
                var view = _ui.ActiveView;
                if (view == null || !view.IsValidObject) return;
                // Groups are rebuilt here instead of cached, so the recolour uses the choices in
                // effect when the request runs.
                var groups = Groups(out _, out _);
                var coloured = FootingTemplateViews.Colour(
                    _document, view, footings, _templates, _bar.Override,
                    // The group's sets where it has them, else the template's own.
                    t => groups.FirstOrDefault(x => x.Template.Id == t.Id)?.Sets ?? t.Sets);
                _bar.SetStatus(_bar.Override
                    ? $"Override สีเหล็กตามชุดแล้ว {coloured} ชุด (วิวนี้)"
                    : $"เหล็ก {coloured} ชุดกลับเป็นสีปกติ", false);
            }

            /// <summary>
            /// Save the group's first footing's drawn bars as the office's own standard — an explicit
            /// store action, never a silent re-basing behind the foreman: read the footing's bars
            /// straight off the model and write them to the office library. The saved basis takes the
            /// group's place for the repick; the bundled basis stays underneath and comes back with ↺.
            /// </summary>
            private void SaveOffice(FtGroup group)
            {
                // Only the first choice and the first footing of the group are used. The saved
                // standard is captured from that one footing's bars.
                var chosen = group.Choices[0].Id;
                var view = group.FootingIds[0];
                // The cached cap is removed so the bars are read from the model as it is now, not
                // as it was when the pick was made.
                _caps.Remove(FootingTemplateViews.IdOf(view)); // always a fresh read

                // group.Sets is post-override, so the file's own basis is read fresh off the footing.
                if (Cap(FootingTemplateViews.IdOf(view)) is not { } cap)
                {
                    _bar.SetStatus("อ่านรูปฐาน ID " + view + " ไม่ได้", true);
                    return;
                }
                FtTemplate captured;
                try
                {
                    captured = FootingTemplateCapture.FromBars(
                        group.Template.Id, group.Template.Name,
                        cap.Triangular ? FtPlan.Triangle : FtPlan.Rectangle, cap.Piles.Count,
                        RevitFootingTemplates.ReadBars(cap)) with
                    {
                        Note = $"มาตรฐานออฟฟิศ — บันทึกจากฐาน ID {view} ({DateTime.Now:d MMM yyyy})",
                        HookLengthD = group.Template.HookLengthD
                    };
                }
                catch (ArgumentException ex)
                {
                    _bar.SetStatus(ex.Message, true);
                    return;
                }

                ReinforcementLibrary.Save(FootingTemplateViews.Folder, captured);
                // Templates are reloaded before the choice is forgotten and the picks regrouped,
                // so the new office version takes the group's place at once.
                LoadTemplates();
                _bar.Forget(chosen);
                Regroup();
                _bar.SetStatus($"บันทึก {captured.Id} เป็นมาตรฐานออฟฟิศแล้ว ({captured.Sets.Count} ชุด "
                               + $"จากฐาน ID {view}) · ใช้แทนค่าเริ่มต้นตั้งแต่นี้ไป");
                Serilog.Log.Information("Footing template {Template} saved as the office's from footing {Footing}",
                    captured.Id, view);
            }

            /// <summary>↺ — remove the office's saved version so the bundled basis serves again, and drop
            /// any in-session choice for it.</summary>
            private void ResetOffice(string id)
            {
                ReinforcementLibrary.Delete(FootingTemplateViews.Folder, id);
                LoadTemplates();
                _bar.Forget(id);
                Regroup();
                // The wording depends on whether a bundled template with that id exists. When one
                // does, deleting the office copy reverts to it; otherwise the template is gone
                // entirely.
                _bar.SetStatus(_shipped.Any(t => t.Id == id)
                    ? id + " กลับไปใช้แบบที่มากับโปรแกรมแล้ว"
                    : "ลบเทมเพลต " + id + " ของออฟฟิศแล้ว");
            }
        }
    }
