using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Drafting;
using Obtalix.Core.SitePlan;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Microsoft.Win32;
using Serilog;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// ผังบริเวณบนแปลน Revit: import the deed picture, click the boundary pins, fit the
/// boundary to the deed area and set the paper frame.
///
/// One session at a time: running the command again on the same plan raises the open
/// bar instead of opening a second one.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SitePlanCommand : CommandBase
{
    /// <summary>
    /// Holds at most one session per process; a new run on another document or plan closes the old
    /// session before replacing this field.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "ผังบริเวณ";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (ui == null || document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        if (ui.ActiveView is not ViewPlan view || view.IsTemplate)
        {
            Tell("เปิดแปลนที่จะทำผังบริเวณก่อน (เช่น Site) แล้วกดผังบริเวณอีกครั้ง — เส้นเขต หมุด และป้ายจะวาดในแปลนนั้น", MessageKind.Info);
            return Result.Failed;
        }

        // A session whose bar was closed no longer counts, so the command starts a fresh one
        // instead of activating a dead window.
        if (_open is { IsOpen: true } running)
        {
            if (running.IsOn(document, view))
            {
                running.Activate();
                return Result.Succeeded;
            }
            // Switching to a different plan or document closes the old bar first, so two bars
            // never edit the same record at once.
            running.Close();
        }

        _open = new Session(this, ui, view, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    private sealed class Session
    {
        private const string Layer = "site-plan";
        private const uint KeyDown = 0x0100;
        private const uint KeyUp = 0x0101;
        private static readonly nint Escape = 0x1B;
        private const double PickToleranceMm = 4;

        private readonly SitePlanCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly View _view;
        private readonly nint _revit;
        private readonly SitePlanBar _bar;
        /// <summary>
        /// Each entry is the data before an Apply, plus the rescale factor and centre used; a
        /// factor of 1 means the step is undone by redrawing the earlier data.
        /// </summary>
        private readonly Stack<(SitePlanData Data, double Factor, Pt Centre)> _history = new();
        private string? _request;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

        private SitePlanData _data = new([], false, null, null, null, false, null);

        public Session(SitePlanCommand command, UIDocument ui, View view, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _revit = revit;
            _bar = new SitePlanBar(view.Name, revit);
            _bar.ImportDeed += () => Task("import deed", ImportDeed);
            _bar.DrawPins += () => Task("pins", DrawPins);
            _bar.EditPin += () => Task("edit pin", EditPin);
            _bar.PickAction += request =>
            {
                _request = request;
                // PickPoint blocks until Revit sees a key, so a bar button mid-pick posts Esc to
                // end it; DrawPins then reads _request to tell undo-point or cancel from a real
                // Esc.
                PostMessage(_revit, KeyDown, Escape, 0);
                PostMessage(_revit, KeyUp, Escape, 0);
            };
            _bar.Rename += (id, name) => Task("rename", () => Apply(SiteEdits.Rename(_data, id, name), $"เปลี่ยนชื่อหมุดเป็น {name.Trim()} แล้ว"));
            _bar.DeletePin += id => Task("delete pin", () =>
            {
                // The name is read before RemovePin, because afterwards the pin is gone from the
                // new data; if the id is unknown, the message shows no name.
                var name = _data.Pins.FirstOrDefault(p => p.Id == id)?.Name;
                Apply(SiteEdits.RemovePin(_data, id), $"ลบ {name} แล้ว · ย้อนกลับได้ด้วยปุ่ม ↶");
            });
            _bar.ToDeed += m2 => Task("to deed", () => ToDeed(m2));
            _bar.SetFrame += (paper, landscape, scale) => Task("frame", () => SetFrame(paper, landscape, scale));
            _bar.LabelsChanged += labels => Task("labels", () => Apply(_data with { Labels = labels }, "ปรับป้ายแล้ว"));
            _bar.ImageTransparency += percent => Task("image see-through", () => SeeThrough(percent));
            _bar.HideImageForNow += hide => Task("image for now", () =>
            {
                RevitViewLayerReader.HideImageForNow(_view, Layer, hide);
                RefreshImage();
                _bar.SetStatus(hide ? "ซ่อนรูปโฉนดชั่วคราวแล้ว (ไม่บันทึกลงไฟล์) · กดรูปตาอีกครั้ง = แสดงกลับ" : "แสดงรูปโฉนดแล้ว");
            });
            _bar.Undo += () => Task("undo", Undo);
        }

        public void Start()
        {
            Refresh();
            _bar.Show();
            var open = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id);
            if (open != null)
            {
                var r = open.GetWindowRectangle();
                _bar.PlaceListAt(new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
            }
            _bar.SetStatus(_data.Pins.Count == 0 ? "เริ่มจาก นำเข้า: เลือกรูปโฉนด → คลิกหมุดบนรูป · กรอกเนื้อที่ · วางกรอบกระดาษ → สร้างผังบริเวณ" : $"ผังบริเวณเดิม {_data.Pins.Count} หมุด — แก้ต่อได้เลย");
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document, View view) =>
            _document.IsValidObject && _document.Equals(document) && _view.IsValidObject && _view.Id == view.Id;

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        /// <summary>
        /// Every bar action runs through RevitTask so the work happens in a valid Revit API
        /// context; the bar stays busy until the finally block releases it.
        /// </summary>
        private void Task(string what, System.Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may close while the request is queued; nothing runs then, and the
                    // finally block skips the bar too.
                    if (_bar.IsClosed)
                        return;
                    if (!_document.IsValidObject || !_view.IsValidObject)
                    {
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์หรือแปลนถูกปิด/ลบไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    // Picks and redraws target _view, so the plan is made active again if the
                    // drafter switched views.
                    if (_ui.ActiveView.Id != _view.Id)
                        _ui.ActiveView = _view;

                    // Re-read from the view on every act; when the plan had to be
                    // detached from a removed group, the pending action is dropped.
                    if (Refresh())
                        return;
                    // Data written by a newer version is only shown, never rewritten, so fields
                    // this version cannot read are not lost.
                    if (_data.FromNewerVersion)
                    {
                        _bar.SetStatus("ผังบริเวณนี้ทำจาก add-in รุ่นใหม่กว่า — อัปเดต add-in ก่อนแก้ (ไม่แก้เพื่อไม่ให้ข้อมูลหาย)", true);
                        return;
                    }

                    Log.Information("ผังบริเวณ: {What}", what);
                    work();
                }
                finally
                {
                    // SetData pushes _data back even after a failed or cancelled action, so the
                    // bar shows the record as it now stands.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                        _bar.SetData(_data);
                    }
                }
            });
        }

        /// <summary>Re-read from the view, and let a moved view-group move the plan with it.</summary>
        private bool Refresh()
        {
            var state = RevitViewLayerReader.Read(_view, Layer);
            // Missing or unreadable JSON gives an empty plan rather than an error, so a plan never
            // edited starts clean.
            _data = SitePlanJson.TryRead(state.Json) ?? new SitePlanData([], false, null, null, null, false, null);

            // FollowGroup only runs on a record this version can write that has pins; otherwise
            // there is no group to follow.
            var moved = !_data.FromNewerVersion && _data.Pins.Count > 0 && FollowGroup();
            _bar.SetData(_data);
            _bar.SetImage(state.HasImage, state.ImageTransparency, state.ImageHiddenForNow);
            return moved;
        }

        /// <summary>
        /// ผังบริเวณ is drawn as one view group. When the group has been moved, the
        /// record moves with it; when it was ungrouped or deleted, the record is detached
        /// from the view and cleared, keeping only the labels.
        /// </summary>
        /// <remarks>True when the plan was detached and the pending action should stop.</remarks>
        private bool FollowGroup()
        {
            var (exists, overlap, dx, dy) = RevitViewLayerReader.GroupState(_view, Layer);
            if (!exists)
            {
                // If clearing the record fails, the pending action goes ahead on the old data
                // rather than being dropped.
                if (!ApplyChangeSet(_document, SitePlanDraw.Detached(_view.UniqueId, _data)).Success)
                    return false;
                // Only the labels survive, so the drafter's label settings carry over to a new
                // plan.
                _data = new SitePlanData(System.Array.Empty<SitePin>(), false, null, null, _data.Labels, false, null);
                // History entries refer to geometry that no longer exists, so undo past this point
                // is cut off.
                _history.Clear();
                _bar.SetStatus(overlap
                    ? "กลุ่มผังบริเวณถูกแยกแล้ว — เส้นและอักษรเป็นของธรรมดา (คำสั่งไม่แก้อีก) · เริ่มผังใหม่ได้ด้วย นำเข้า"
                    : "กลุ่มผังบริเวณถูกลบแล้ว · เริ่มผังใหม่ได้ด้วย นำเข้า");
                return true;
            }
            // Offsets under half a unit on both axes count as no move, so rounding noise does not
            // rewrite the record on every action.
            if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5)
                return false;

            var moved = SiteEdits.Move(_data, dx, dy);
            var draw = SitePlanDraw.Moved(_view.UniqueId, _view.Scale, moved, dx, dy);
            // Only the saved-layer operations are kept, because the drawn group is already at its
            // moved position.
            if (ApplyChangeSet(_document, draw, null, default, op => op is SaveLayerOperation).Success)
            {
                _data = moved;
                // Earlier snapshots hold pre-move coordinates; undoing to them would jump the plan
                // back, so the history is cleared.
                _history.Clear();
            }
            return false;
        }

        private void RefreshImage()
        {
            var state = RevitViewLayerReader.Read(_view, Layer);
            _bar.SetImage(state.HasImage, state.ImageTransparency, state.ImageHiddenForNow);
        }

        /// <summary>Change the picture's see-through in place. Pins and the boundary line stay.</summary>
        private void SeeThrough(int percent)
        {
            var image = RevitViewLayerReader.Read(_view, Layer).ImagePath;
            if (image == null)
                return;

            var changes = LayerPicture.SeeThrough(Layer, _view.UniqueId, image, percent);
            // A null change set means the original picture file is not on this machine, so the
            // see-through cannot be rebuilt.
            if (changes == null)
            {
                _bar.SetStatus("ไม่พบรูปต้นฉบับในเครื่องนี้ — กด รูปโฉนด แล้วเลือกรูปเดิมอีกครั้ง จึงปรับความโปร่งได้", true);
                RefreshImage();
                return;
            }
            var result = ApplyChangeSet(_document, changes);
            if (!result.Success)
                ShowFailure(_command.CommandName, "ปรับความโปร่งไม่ได้", result);
            RefreshImage();
            // The status shows the clamped value, which is the one actually applied, not the raw
            // slider number.
            _bar.SetStatus($"รูปโฉนดโปร่ง {MapImageFiles.Clamp(percent)}%");
        }

        /// <summary>Apply a new model and record it so ↶ takes it back — pins, the deed fit and the frame alike.</summary>
        private bool Apply(SitePlanData after, string done, IChangeSet? changeSet = null, double factor = 1, Pt centre = default)
        {
            // A caller's change set, such as a rescale or frame, replaces the full redraw; the
            // filter keeps the layer record saved along with it.
            var drawn = ApplyChangeSet(_document, changeSet ?? SitePlanDraw.Update(_view.UniqueId, _view.Scale, after), null, default, op => op is SaveLayerOperation);
            if (!drawn.Success)
            {
                ShowFailure(_command.CommandName, "แก้ผังบริเวณไม่ครบ", drawn);
                // On failure nothing is pushed and _data is re-read from the view, because a
                // partly applied change may have left the model out of step.
                Refresh();
                return false;
            }
            // The snapshot is pushed only after the drawing succeeds, so ↶ never restores a state
            // that was never drawn.
            _history.Push((_data, factor, centre));
            _data = after;
            _bar.SetStatus(done);
            return true;
        }

        /// <summary>Plan millimetres of a point on the view plane.</summary>
        private Pt Mm(XYZ point) => ViewPlane.ToView(_view, point);

        /// <summary>One click on the view's work-plane. Cancel (Esc) is an answer, not an error.</summary>
        private XYZ? Pick(string prompt)
        {
            try
            {
                return _ui.Selection.PickPoint(prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// A plan view without a work-plane of its own gets one on the level the plan is
        /// generated from, so picked points land on the view's plane.
        /// </summary>
        private void EnsureWorkPlane()
        {
            if (_view.SketchPlane != null)
                return;
            // A plan with no generating level is left as it is; PickPoint then falls back to
            // whatever plane Revit uses.
            if (_view is not ViewPlan plan || plan.GenLevel is not { } cut)
                return;

            using var transaction = new Transaction(_document, "ระนาบทำงานของแปลน");
            transaction.Start();
            _view.SketchPlane = SketchPlane.Create(_document, cut.Id);
            transaction.Commit();
        }

        /// <summary>
        /// Import: ask for the deed picture unless the plan remembers one, then open the
        /// import form and create the plan from its answers.
        /// </summary>
        private void ImportDeed()
        {
            // A remembered picture is reused only if the file still exists; otherwise the drafter
            // is asked again.
            var path = _data.Source?.ImagePath is { } remembered && File.Exists(remembered)
                ? remembered
                : null;
            if (path == null)
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "ภาพ (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
                    Title = "เลือกรูปโฉนดที่ดิน",
                };
                if (dialog.ShowDialog() != true)
                {
                    _bar.SetStatus("ยังไม่ได้เลือกรูปโฉนด");
                    return;
                }
                // The chosen file is copied into the plugin's own picture folder so the plan does
                // not depend on where the original lives.
                path = LayerPicture.Keep(dialog.FileName);
            }

            var result = SitePlanImport.Show(_revit, path, _data);
            if (result is not { } fields)
            {
                _bar.SetStatus("ปิดหน้าต่างนำเข้าโดยไม่สร้าง");
                return;
            }
            var (input, picturePath) = fields;

            // One undo takes the whole import back.
            using var group = new TransactionGroup(_document, "ผังบริเวณ นำเข้ารูปโฉนด");
            // All steps below (True North, drawing, the picture) fold into one Revit undo step, or
            // roll back together on any failure.
            group.Start();

            // Turn True North to the angle read from the deed's front edge before anything is drawn.
            var rotation = SiteImport.TrueNorthAngle(input.FrontPx);
            if (rotation is { } degrees)
            {
                var reset = ApplyChangeSet(_document, new ChangeSet(
                    "ทิศเหนือจริง",
                    [new SetTrueNorthOperation(_view.UniqueId, degrees)]));
                if (!reset.Success)
                {
                    group.RollBack();
                    ShowFailure(_command.CommandName, "ตั้งทิศเหนือจริงไม่ได้", reset);
                    return;
                }
            }

            var window = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id);

            // Centre: the existing pins when there are at least three and no True North
            // turn; otherwise the middle of the open view, or the origin without one.
            var center = _data.Pins.Count >= 3 && rotation == null
                ? SiteGeometry.Centre(_data.Pins)
                : window == null ? new Pt(0, 0) : Mm((window.GetZoomCorners()[0] + window.GetZoomCorners()[1]) / 2);

            var plan = SiteImport.Plan(input, center, () => Guid.NewGuid().ToString("N"));
            if (plan == null)
            {
                group.RollBack();
                _bar.SetStatus("ข้อมูลจากหน้าต่างไม่ครบ (หมุด 3 จุดขึ้นไป + เนื้อที่) — ยังไม่ได้สร้าง", true);
                return;
            }

            // The cropped part of the picture is saved as its own PNG.
            string? cutPath = null;
            if (plan.Crop is { } crop)
            {
                cutPath = Path.Combine(LayerPicture.Folder, MapImageFiles.OriginalName(Guid.NewGuid(), "cut.png"));
                using var source = File.OpenRead(picturePath);

                // Pixels of the displayed image → this picture's own UV.
                var width = input.ImageWidthPx;
                // All four edges are divided by the width, on purpose, so both axes share one
                // unit; the crop is in picture widths, not in a 0–1 square.
                ImageCrop.Save(source, crop.Left / width, crop.Top / width, crop.Right / width, crop.Bottom / width, cutPath);
            }
            var data = plan.Data with { Source = new SiteSource(picturePath, input.PinsPx, input.FrameCentrePx, input.FrontPx) };
            // SiteImport.Plan always returns data with a frame when it is not null, so the forced
            // non-null is relied on here.
            var frame = data.Frame!;

            var bearing = SiteImport.FacingBearing(input.FrontPx);
            var north = bearing == null
                ? ""
                : $" · True North: หน้าอาคารหัน{SiteImport.CompassName(bearing.Value)} ({bearing.Value:0}°)";
            var done = $"สร้างผังบริเวณแล้ว: {data.Pins.Count} หมุด · {SitePlanText.AreaOnScreen(input.DeedAreaM2)} · กรอบ {frame.Paper.Name} 1:{frame.Scale:N0}{north} · เป็นกลุ่มเดียว ย้ายได้ · แก้ต่อบนแถบนี้ได้";

            if (Apply(
                data,
                done,
                SitePlanDraw.Generate(_view.UniqueId, data, cutPath, plan.PictureCentre, plan.PictureWidthMm)))
            {
                // Merge the import into one undo step and show the result.
                group.Assimilate();
                _ui.RefreshActiveView();
                window?.ZoomToFit();
            }
            else
                group.RollBack();

            RefreshImage();
        }

        private void DrawPins()
        {
            EnsureWorkPlane();
            // The boundary is reopened while clicking so new pins add to it instead of being drawn
            // past the closing segment.
            var start = _data with { Closed = false };

            // One transaction group for the whole clicking session, so the pins come
            // back as a single undo step.
            var working = start;
            var cancelled = false; // the panel's cancel: throw the clicked pins away
            _request = null;
            _bar.SetTool(SiteTool.Pins, true);
            using var group = new TransactionGroup(_document, "ผังบริเวณ: หมุด");
            group.Start();
            // The point list mirrors the working pins for the preview line and rubber band; both
            // must shrink and grow together.
            var points = working.Pins.Select(p => p.At).ToList();
            var rubber = RubberBand(points);
            rubber?.Show();
            try
            {
                while (true)
                {
                    _bar.SetData(working);
                    _bar.SetStatus($"คลิกหมุดที่ {working.Pins.Count + 1} บนรูป · Esc หรือ ปิดกรอบ = จบ (ต่อกลับหมุดแรกให้) · ย้อนจุด = เอาหมุดล่าสุดออก");
                    var point = Pick($"ผังบริเวณ — คลิกหมุดที่ {working.Pins.Count + 1} · Esc = ปิดกรอบ");
                    if (point == null)
                    {
                        // Esc may be the panel's bridged undo-point, not a real cancel.
                        var request = _request;
                        _request = null;
                        if (request == "undo-point")
                        {
                            // Back up one point — Esc still closes, so a click is never stuck.
                            working = SiteEdits.UndoPin(working);
                            if (points.Count > 0)
                                points.RemoveAt(points.Count - 1);
                            // Each preview redraw runs inside the group, so a rollback also takes
                            // away the preview lines.
                            ApplyChangeSet(_document, ViewLayer.PreviewLine(Layer, _view.UniqueId, points, true));
                            continue;
                        }
                        // Any other Esc, whether a real key or a bar request, ends the clicking
                        // and keeps the pins; only "cancel" throws them away.
                        cancelled = request == "cancel";
                        break;
                    }
                    working = SiteEdits.AddPin(working, Mm(point), Guid.NewGuid().ToString("N"));
                    points.Add(Mm(point));
                    ApplyChangeSet(_document, ViewLayer.PreviewLine(Layer, _view.UniqueId, points, true));
                }
            }
            finally
            {
                rubber?.Close();
            }
            _bar.SetTool(SiteTool.None, false);

            // Cancelled, or nothing was clicked.
            if (cancelled || working.Pins.Select(p => p.Id).SequenceEqual(start.Pins.Select(p => p.Id)) && !_data.Closed)
            {
                group.RollBack();
                _bar.SetStatus(cancelled ? "ยกเลิกหมุดที่คลิกแล้ว" : "ไม่ได้เพิ่มหมุด");
                return;
            }

            // Close the boundary when there are enough pins; otherwise keep what was clicked.
            var plan = SiteEdits.Close(working);
            var closed = plan ?? working;
            var drew = plan != null
                ? $"ปิดกรอบ {closed.Pins.Count} หมุด · เนื้อที่ {SitePlanText.AreaOnScreen(SiteGeometry.AreaM2(closed.Pins))} · ต่อไป: กรอกเนื้อที่ตามโฉนด แล้วกด ปรับตามโฉนด"
                : $"{closed.Pins.Count} หมุด — ต้องมีอย่างน้อย 3 หมุดจึงปิดกรอบได้ (กด หมุด เพื่อคลิกต่อ)";
            if (Apply(closed, drew))
                group.Assimilate();
            else
                group.RollBack();
        }

        /// <summary>
        /// The rubber band shown while pins are clicked, anchored at the screen position
        /// of the last pin.
        /// </summary>
        private MapRubberBand? RubberBand(System.Collections.Generic.List<Pt> points)
        {
            var open = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id);
            if (open == null)
                return null;

            var rect = open.GetWindowRectangle();
            // Read once here and again on each move, in case the view is panned or zoomed.
            IList<XYZ> corners = open.GetZoomCorners();

            // Plan mm → screen pixels, through the view's two viewport corners.
            return new MapRubberBand(
                new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
                () =>
                {
                    if (points.Count == 0)
                        return null;
                    try
                    {
                        // If reading the zoom corners fails mid-move, the last good corners are
                        // used instead of stopping the band.
                        corners = open.GetZoomCorners();
                    }
                    catch (System.Exception)
                    {
                    }

                    var (o, x) = (Mm(corners[0]), Mm(corners[1]));
                    var (tx, ty) = (points[^1].X, points[^1].Y);
                    // Screen Y grows downward while plan Y grows upward, hence the subtraction
                    // from the bottom edge. Example: a point at three quarters up a 400-pixel view
                    // is drawn 300 pixels above the bottom.
                    var screenX = rect.Left + (tx - o.X) / (x.X - o.X) * (rect.Right - rect.Left);
                    var screenY = rect.Bottom - (ty - o.Y) / (x.Y - o.Y) * (rect.Bottom - rect.Top);
                    return new System.Windows.Point(screenX, screenY);
                },
                _revit);
        }

        /// <summary>Tool ปรับหมุด: click near a pin, then click its new position.</summary>
        private void EditPin()
        {
            if (_data.Pins.Count == 0)
            {
                _bar.SetStatus("ยังไม่มีหมุด — กด หมุด ก่อน");
                return;
            }

            EnsureWorkPlane();
            _bar.SetTool(SiteTool.Edit, true);
            try
            {
                _bar.SetStatus("คลิกใกล้หมุดที่จะย้าย · Esc = เลิก");
                var picked = Pick("ผังบริเวณ — คลิกใกล้หมุดที่จะย้าย · Esc = เลิก");
                if (picked == null)
                {
                    _bar.SetStatus("เลิกแก้หมุด");
                    return;
                }

                var at = Mm(picked);
                // Pins are known to be non-empty here, so MinBy always finds one.
                var near = _data.Pins.MinBy(p => SiteGeometry.Distance(p.At, at))!;

                // 4 mm on the PAPER, not however many feet that reaches by zoom level.
                var scale = _data.Frame?.Scale ?? _view.Scale;
                if (SiteGeometry.Distance(near.At, at) > ViewLayer.ToModel(PickToleranceMm, scale))
                {
                    _bar.SetStatus($"ไม่มีหมุดใกล้จุดที่คลิก (ภายใน {PickToleranceMm:0} มม. บนกระดาษ)", true);
                    return;
                }

                // Highlight the drawn pins while the new position is picked.
                _ui.Selection.SetElementIds(RevitViewLayerReader.Drawn(_view, Layer, "pins").ToList());

                _bar.SetStatus($"{near.Name} — คลิกตำแหน่งใหม่ · Esc = เลิก");
                var target = Pick($"ผังบริเวณ — {near.Name}: คลิกตำแหน่งใหม่ · Esc = เลิก");
                // The highlight is cleared before the result is checked, so Esc does not leave the
                // pins selected.
                _ui.Selection.SetElementIds([]);
                if (target == null)
                {
                    _bar.SetStatus("เลิกแก้หมุด");
                    return;
                }

                Apply(SiteEdits.MovePin(_data, near.Id, Mm(target)), $"ย้าย {near.Name} แล้ว");
            }
            finally
            {
                _bar.SetTool(SiteTool.None, false);
            }
        }

        /// <summary>
        /// "ปรับตามโฉนด": scale the closed boundary about its centre so its area matches
        /// the deed area, and record the factor and centre so ↶ can scale it back.
        /// </summary>
        private void ToDeed(double deedM2)
        {
            // Null means the boundary is not closed or has fewer than three pins, so there is no
            // area to scale.
            if (SiteEdits.ToDeed(_data, deedM2) is not (var shaped, var factor, var centre))
            {
                _bar.SetStatus("ปิดกรอบหมุดก่อน (อย่างน้อย 3 หมุด) จึงปรับตามโฉนดได้", true);
                return;
            }

            Apply(
                shaped,
                $"ปรับตามโฉนดแล้ว ×{factor:0.000} · เนื้อที่ {SitePlanText.AreaOnScreen(deedM2)} ({SitePlanText.SquareMetres(deedM2)} ตร.ม.) · ต่อไป: เลือกกระดาษ แล้วกด ตั้งกรอบ",
                SitePlanDraw.Rescale(_view.UniqueId, _view.Scale, shaped, factor, centre),
                factor,
                centre);
        }

        /// <summary>
        /// The paper (and its orientation) is the printed frame; a positive scale replaces
        /// the scale suggested for it.
        /// </summary>
        private void SetFrame(string paper, bool landscape, int scale)
        {
            var suggested = SitePlanDraw.SuggestFrame(_data.Pins, paper, landscape);
            // A zero or negative scale means "use the suggestion"; only a positive value overrides
            // it.
            if (scale > 0)
            {
                // The scale the surveyor chose wins over the suggested one.
                suggested = suggested with { Scale = scale };
            }

            var data = _data with { Frame = suggested };
            if (Apply(
                    data,
                    $"ตั้งกรอบ {paper} {(landscape ? "นอน" : "ตั้ง")} 1:{suggested.Scale:N0} แล้ว · แปลนสเกลนี้ + Crop ตามกรอบ พร้อมวางลงชีต",
                    SitePlanDraw.SetFrame(_view.UniqueId, data)))
            {
                // Fit the whole printable frame to the view so it appears at once.
                _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id)?.ZoomToFit();
            }
        }

        /// <summary>Step back one action (points, ปรับตามโฉนด, ตั้งกรอบ). A rescale is undone by the inverse factor about the same centre.</summary>
        private void Undo()
        {
            if (_history.Count == 0)
            {
                _bar.SetStatus("ไม่มีการแก้ที่ย้อนได้แล้ว (ของที่ทำก่อนเปิดแถบนี้ ใช้ Ctrl+Z ของ Revit)");
                return;
            }

            var (before, factor, centre) = _history.Pop();
            // A factor within 1e-12 of one counts as no rescale. Example: a ×1.25 fit is undone by
            // ×0.8 about the same centre.
            var changeSet = Math.Abs(factor - 1) > 1e-12
                // Scale back about the same centre.
                ? SitePlanDraw.Rescale(_view.UniqueId, _view.Scale, before, 1 / factor, centre)
                : SitePlanDraw.Update(_view.UniqueId, _view.Scale, before);
            var result = ApplyChangeSet(_document, changeSet, null, default, op => op is SaveLayerOperation);
            if (!result.Success)
            {
                ShowFailure(_command.CommandName, "ย้อนกลับไม่ครบ", result);
                Refresh();
                return;
            }
            // _data is set back only after the drawing succeeds; on failure the popped step is
            // lost and the record is re-read from the view.
            _data = before;
            _bar.SetStatus("ย้อนกลับแล้ว");
        }
    }
}
