using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Obtalix.Core;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Drafting;
using Obtalix.Core.Sheets;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using System.Windows;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Turns one view into a vicinity map at 1:1000: import OpenStreetMap
/// features, trace over a reference image and draw or edit items by
/// picking points. Edits made from the map bar can be undone from its
/// own history.
/// </summary>
public sealed class VicinityMapCommand : CommandBase
{
    protected override string CommandName => "แผนที่โดยสังเขป";

    private static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (ui is null || document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        if (_open is { IsOpen: true } open)
        {
            if (open.IsIn(document)) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }

        var view = RevitVicinityMapReader.FindView(document, ui.ActiveView);
        if (view is null)
        {
            var created = ApplyChangeSet(document, MapChangeSet.CreateView(1000), progress: null, CancellationToken.None);
            if (!created.Success) { ShowFailure(CommandName, "สร้างวิวแผนที่ไม่ได้", created); return Result.Failed; }
            view = RevitVicinityMapReader.FindView(document, null);
            if (view is null) return Result.Failed;
        }
        if (ui.ActiveView.Id != view.Id) ui.ActiveView = view;

        _open = new Session(this, ui, view, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    // ---------------------------------------------------- [ Session ]

    private sealed class Session
    {
        private readonly VicinityMapCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly View _view;
        private readonly nint _revit;
        private readonly MapBar _bar;

        private MapData _map = new([], false, null, false, null);
        private readonly Stack<MapData> _history = new();
        private string? _selected;
        private string? _request;

        public Session(VicinityMapCommand command, UIDocument ui, View view, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _revit = revit;
            _bar = new MapBar(view.Name, revit) { Scale = view.Scale };
            _bar.ToolChosen += kind => Task($"tool {kind?.ToString() ?? "select"}", () => Use(kind));
            _bar.LandmarkChosen += landmark => Task($"place {landmark}", () => PlaceSymbols(MapKind.Place, landmark));
            _bar.ChangeLandmark += (id, landmark) => Task("kind", () =>
                Apply(MapEdits.SetLandmark(_map, id, landmark), $"เปลี่ยนเป็น{Landmarks.Name(landmark)}แล้ว"));
            _bar.PickAction += action =>
            {
                _request = action;
                // Ending the running point pick hands the chosen action
                // back to the drawing loop.
                PostMessage(_revit, KeyDown, Escape, default);
                PostMessage(_revit, KeyUp, Escape, default);
            };
            _bar.SelectItem += id => Task("select", () => Select(id));
            _bar.Rename += (id, name) => Task("rename", () =>
                Apply(MapEdits.Rename(_map, id, name), $"เปลี่ยนชื่อเป็น {name.Trim()} แล้ว"));
            _bar.WidthChanged += (id, width) => Task("width", () =>
                Apply(MapEdits.SetWidth(_map, id, width),
                    $"ความกว้าง {width * _view.Scale / 1000.0:0.##} ม. แล้ว"));
            _bar.MoveItem += id => Task("move", () => Move(id));
            _bar.EditPoints += id => Task("edit points", () => EditPoint(id));
            _bar.DeleteItem += id => Task("delete", () =>
            {
                var name = _map.Items.FirstOrDefault(i => i.Id == id)?.Name;
                if (_selected == id) _selected = null;
                Apply(MapEdits.Remove(_map, id), $"ลบ {name} แล้ว · ย้อนกลับได้ด้วยปุ่ม ↶");
            });
            _bar.PlaceImage += path => Task("image", () => PlaceImage(path));
            _bar.ImageTransparency += percent => Task("image see-through", () => SeeThrough(percent));
            _bar.HideImageForNow += hide => Task("image for now", () =>
            {
                RevitViewLayerReader.HideImageForNow(_view, "vicinity-map", hide);
                RefreshImage();
                _bar.SetStatus(hide
                    ? "ซ่อนภาพอ้างอิงชั่วคราวแล้ว (ไม่บันทึกลงไฟล์) · กดรูปตาอีกครั้ง = แสดงกลับ"
                    : "แสดงภาพอ้างอิงแล้ว");
            });
            _bar.Undo += () => Task("undo", Undo);
            _bar.ImportMap += () => Task("import", ImportMap);
        }

        // -------------------------------------------------- lifecycle

        public void Start()
        {
            Refresh();
            _bar.Show();
            var openView = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id);
            if (openView?.GetWindowRectangle() is { } rect)
                _bar.PlaceListAt(new System.Windows.Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top));
            _bar.SetStatus(_map.Items.Count == 0
                ? "เริ่มจากปุ่มภาพอ้างอิง (วางภาพแผนที่ไว้หลัง) แล้วเลือกเครื่องมือด้านซ้ายเพื่อวาดตาม"
                : $"แผนที่เดิม {_map.Items.Count} รายการ — เลือกเครื่องมือเพื่อวาดต่อ หรือคลิกรายการเพื่อแก้");
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsIn(Document document) => _document.IsValidObject && _document.Equals(document) && _view.IsValidObject;

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        /// <summary>
        /// Edits talk to Revit's API, so they are queued to run on Revit's
        /// own thread. The bar shows busy until the edit has run, then
        /// shows the map again.
        /// </summary>
        private void Task(string what, Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    if (_bar.IsClosed) return;
                    // Revit may have closed or deleted the file between the
                    // map click and this edit.
                    if (!_document.IsValidObject || !_view.IsValidObject)
                    {
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์หรือวิวแผนที่ถูกปิด/ลบไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    if (_ui.ActiveView.Id != _view.Id) _ui.ActiveView = _view;
                    Refresh();
                    // A map saved by a newer add-in: saving from this older
                    // one could lose what it cannot read. Say so instead, and
                    // do not edit.
                    if (_map.FromNewerVersion)
                    {
                        _bar.SetStatus("แผนที่นี้ทำจาก add-in รุ่นใหม่กว่า — อัปเดต add-in ก่อนแก้ (ไม่แก้เพื่อไม่ให้ข้อมูลหาย)", true);
                        return;
                    }
                    Log.Information("แผนที่โดยสังเขป: {What}", what);
                    work();
                }
                finally
                {
                    if (!_bar.IsClosed) { _bar.SetBusy(false); _bar.SetMap(_map, _selected); }
                }
            });
        }

        private void Refresh()
        {
            var image = RevitVicinityMapReader.Read(_document, _view);
            _map = image.Map;
            _bar.SetMap(_map, _selected);
            _bar.SetImage(image.HasImage, image.ImageShown, image.ImageTransparency, image.ImageHiddenForNow);
        }

        /// <summary>Fade the map image in place — no erase, no re-import.</summary>
        private void SeeThrough(int percent)
        {
            var path = RevitVicinityMapReader.Read(_document, _view).ImagePath;
            if (path is null) return; // no image to fade
            var change = LayerPicture.SeeThrough("vicinity-map", _view.UniqueId, path, percent);
            if (change is null)
            {
                // The source file is not on this machine — picking the
                // image again lets its transparency be set.
                _bar.SetStatus("ไม่พบภาพต้นฉบับในเครื่องนี้ — กดปุ่มภาพแล้วเลือกภาพเดิมอีกครั้ง จึงปรับความโปร่งได้", true);
                RefreshImage();
                return;
            }
            percent = MapImageFiles.Clamp(percent);
            var result = ApplyChangeSet(_document, change, progress: null, CancellationToken.None);
            if (!result.Success) ShowFailure(_command.CommandName, "ปรับความโปร่งไม่ได้", result);
            RefreshImage();
            _bar.SetStatus($"ภาพอ้างอิงโปร่ง {percent}%");
        }

        private void RefreshImage()
        {
            var image = RevitVicinityMapReader.Read(_document, _view);
            _bar.SetImage(image.HasImage, image.ImageShown, image.ImageTransparency, image.ImageHiddenForNow);
        }

        /// <summary>Pick tolerance on paper: 3 mm ≈ 3 m on a 1:1,000 map.</summary>
        private double Tolerance => MapScale.ToModel(3, _view.Scale);

        private bool Apply(
            MapData after, string done, IChangeSet? changeSet = null, bool progress = false)
        {
            // Pre-built sets are applied as-is.
            var change = changeSet ?? MapChangeSet.Update(_view.UniqueId, _view.Scale, _map, after);
            // A big import shows progress while it works.
            bool Unsaved(ChangeOperation op) => op is SaveLayerOperation;
            var result = progress
                ? ApplyChangeSetWithProgress(_ui.Application, _document, change, Unsaved)
                : ApplyChangeSet(_document, change, progress: null, CancellationToken.None, Unsaved);
            if (!result.Success) { ShowFailure(_command.CommandName, "แก้แผนที่ไม่ครบ", result); Refresh(); return false; }
            _history.Push(_map);
            _map = after;
            _bar.SetStatus(done);
            return true;
        }

        // ------------------------------------------------------- actions

        private void Use(MapKind? kind)
        {
            switch (kind)
            {
                case null: PickToSelect(); break;
                case MapKind.Temple or MapKind.Place or MapKind.Project:
                    PlaceSymbols(kind.Value, _bar.CurrentLandmark); break;
                default: DrawLine(kind.Value); break;
            }
        }

        /// <summary>One pointing session's pick; null when the user pressed Esc.</summary>
        private XYZ? Pick(string prompt)
        {
            try
            {
                return _ui.Selection.PickPoint(prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc/Enter/right-click all end the pick — a normal ending,
                // not an error.
                return null;
            }
        }

        private static Pt Mm(XYZ point) => new(UnitsMm(point.X), UnitsMm(point.Y));

        private static double UnitsMm(double feet)
            => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        private void PickToSelect()
        {
            _bar.SetTool(null, false);
            _bar.SetStatus("คลิกรายการในแผนที่ที่จะแก้ (ใกล้เส้นกลางถนน/แม่น้ำ หรือสัญลักษณ์) · Esc = เลิก");
            var point = Pick("แผนที่ — คลิกรายการที่จะแก้ · Esc = เลิก");
            if (point is null) { _bar.SetStatus("เลือกจากรายการด้านขวาก็ได้"); return; }
            // Nearest line centre or symbol.
            if (MapPick.Nearest(_map, Mm(point), Tolerance) is { } id) Select(id);
            else _bar.SetStatus("ไม่มีรายการใกล้จุดที่คลิก (ภายใน 3 มม. บนกระดาษ)", true);
        }

        /// <summary>
        /// Make an item the selected one and highlight its own elements
        /// in the view.
        /// </summary>
        private void Select(string id)
        {
            _selected = id;
            var item = _map.Items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            _bar.SetTool(null, false);
            var ids = new FilteredElementCollector(_document).OwnedByView(_view.Id).WhereElementIsNotElementType()
                .Where(e => ManagedElementStorage.Read(e) is { Purpose: "vicinity-map", Source: var source } && source == id)
                .Select(e => e.Id).ToList();
            _ui.Selection.SetElementIds(ids);
            _bar.SetStatus($"เลือก {item.Name} — แก้ชื่อ / ย้าย / ลบ บนแถบ");
        }

        private void DrawLine(MapKind kind)
        {
            // Keep adding points until the user presses Esc; a bridge takes
            // exactly two.
            var points = new List<Pt>();
            var baseName = MapDefaults.BaseName(kind);
            var maxPoints = kind == MapKind.Bridge ? 2 : int.MaxValue;
            var cancelled = false;
            _bar.SetTool(kind, true);
            // Forget a request left over from an earlier line, so it cannot
            // end this one.
            _request = null;
            using var everything = new TransactionGroup(_document, $"แผนที่: {baseName}");
            everything.Start();
            var water = kind != MapKind.Bridge;
            var band = RubberBand(points);
            band?.Show();
            try
            {
                while (points.Count < maxPoints)
                {
                    _bar.SetStatus(kind == MapKind.Bridge
                        ? $"สะพาน — คลิก{(points.Count == 0 ? "หัว" : "ท้าย")}สะพาน · Esc = ยกเลิก"
                        : $"{baseName} — คลิกจุดที่ {points.Count + 1} ของแนว · Esc หรือ จบแนว = จบ · ย้อนจุด = เอาจุดล่าสุดออก");
                    var point = Pick($"แผนที่ {baseName} — คลิกจุดที่ {points.Count + 1} · Esc = จบแนว");
                    if (point is null) // right-click / Esc → end the line
                    {
                        var request = _request;
                        _request = null;
                        // Point-level undo: drop the last picked point and
                        // show the line as it now stands.
                        if (request == "undo-point")
                        {
                            if (points.Count > 0) points.RemoveAt(points.Count - 1);
                            ApplyChangeSet(_document, MapChangeSet.Preview(_view.UniqueId, PreviewOf(points, water)), progress: null, CancellationToken.None);
                            continue;
                        }
                        cancelled = request == "cancel" || (kind == MapKind.Bridge && points.Count < 2);
                        break;
                    }

                    points.Add(Mm(point));
                    ApplyChangeSet(_document, MapChangeSet.Preview(_view.UniqueId, PreviewOf(points, water)), progress: null, CancellationToken.None);
                }
            }
            finally
            {
                band?.Close();
            }
            // The width chosen on the bar while drawing applies to the new line.
            var chosen = _bar.NewWidth;
            _bar.SetTool(null, false);
            if (cancelled || points.Count < 2)
            {
                // Rolling back discards the previews drawn while picking.
                everything.RollBack();
                _bar.SetStatus(points.Count < 2 && !cancelled ? $"{baseName} ต้องมีอย่างน้อย 2 จุด — ยังไม่ได้สร้าง" : $"ยกเลิก{baseName}แล้ว");
                return;
            }
            var id = Guid.NewGuid().ToString("N");
            var after = MapEdits.Add(_map, kind, _bar.NewName, points, id);
            if (chosen is { } width && kind != MapKind.Bridge) after = MapEdits.SetWidth(after, id, width);
            var item = after.Items.First(i => i.Id == id);
            if (Apply(after, $"สร้าง {item.Name} ({points.Count} จุด) แล้ว · เลือกเครื่องมือต่อได้เลย", MapChangeSet.UpdateAfterPreview(_view.UniqueId, _view.Scale, _map, after)))
                everything.Assimilate();
            else
                everything.RollBack();
        }

        /// <summary>
        /// Lines other than bridges are previewed smoothed, as the finished
        /// map draws them; otherwise the points are shown as picked.
        /// </summary>
        private IReadOnlyList<Pt> PreviewOf(IReadOnlyList<Pt> points, bool smooth)
            => smooth ? MapChangeSet.SmoothLine(points, _view.Scale) : points;

        private MapRubberBand? RubberBand(List<Pt> points)
        {
            var open = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id);
            if (open is null) return null;
            var rect = open.GetWindowRectangle();
            var corners = open.GetZoomCorners();
            return new MapRubberBand(
                new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
                () =>
                {
                    if (points.Count == 0) return null;
                    try { corners = open.GetZoomCorners(); } catch { /* keep last good corners */ }
                    var (lowerLeft, upperRight) = (corners[0], corners[1]);
                    var last = points[^1];
                    var x = UnitUtils.ConvertToInternalUnits(last.X, UnitTypeId.Millimeters);
                    var y = UnitUtils.ConvertToInternalUnits(last.Y, UnitTypeId.Millimeters);
                    // GetZoomCorners of an unrotated view are axis-aligned.
                    var screenX = rect.Left + (x - lowerLeft.X) / (upperRight.X - lowerLeft.X) * (rect.Right - rect.Left);
                    var screenY = rect.Bottom - (y - lowerLeft.Y) / (upperRight.Y - lowerLeft.Y) * (rect.Bottom - rect.Top);
                    return new System.Windows.Point(screenX, screenY);
                },
                _revit);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
        private static readonly nint Escape = 27;
        private const uint KeyDown = 0x0100, KeyUp = 0x0101;

        private void PlaceSymbols(MapKind kind, Landmark landmark)
        {
            // The project site takes one click; landmarks are placed one
            // after another until Esc.
            var defaultName = kind == MapKind.Project ? MapDefaults.BaseName(kind) : Landmarks.Name(landmark);
            _bar.SetTool(kind, true);
            MapData after;
            do
            {
                _bar.SetStatus(kind == MapKind.Project
                    ? "คลิกตำแหน่งที่ตั้งโครงการ (มีหมุดเดียว วางซ้ำ = ย้าย) · Esc = เลิก"
                    : $"คลิกตำแหน่ง{defaultName} — วางได้หลายจุด · Esc = เลิก");
                var point = Pick($"แผนที่ — คลิกตำแหน่ง{defaultName} · Esc = เลิก");
                if (point is null) break; // Esc / Enter / right-click

                after = MapEdits.Add(_map, kind, _bar.NewName, new[] { Mm(point) }, Guid.NewGuid().ToString("N"), kind == MapKind.Project ? null : landmark);
            } while (Apply(after, $"วาง{defaultName}แล้ว") && kind != MapKind.Project);
            _bar.SetTool(null, false);
        }

        private void Move(string id)
        {
            var item = _map.Items.FirstOrDefault(i => i.Id == id);
            if (item is null || item.Points.Count == 0) return;
            // Pick where the first point goes; the whole item moves by the
            // same offset.
            _bar.SetStatus($"ย้าย {item.Name} — คลิกตำแหน่งใหม่ของจุดแรก · Esc = ยกเลิก");
            var target = Pick($"แผนที่ — ย้าย {item.Name}: คลิกตำแหน่งใหม่ของจุดแรก · Esc = ยกเลิก");
            if (target is null) { _bar.SetStatus("ยกเลิกการย้าย"); return; }
            var to = Mm(target);
            Apply(MapEdits.Move(_map, id, to.X - item.Points[0].X, to.Y - item.Points[0].Y), $"ย้าย {item.Name} แล้ว");
        }

        private void EditPoint(string id)
        {
            var item = _map.Items.FirstOrDefault(i => i.Id == id);
            if (item is null || item.Points.Count < 2) return;
            _bar.SetStatus($"แก้จุดแนว {item.Name} — คลิกใกล้จุดที่จะย้าย · Esc = ยกเลิก");
            // Pick near the vertex to move.
            var nearPick = Pick($"แผนที่ — คลิกใกล้จุดที่จะย้าย · Esc = ยกเลิก");
            if (nearPick is null) { _bar.SetStatus("ยกเลิกการแก้จุด"); return; }
            var near = Mm(nearPick);
            var index = MapPick.NearestPoint(item, near);
            _bar.SetStatus($"จุดที่ {index + 1} — คลิกตำแหน่งใหม่ · Esc = ยกเลิก");
            var targetPick = Pick($"แผนที่ — จุดที่ {index + 1}: คลิกตำแหน่งใหม่ · Esc = ยกเลิก");
            if (targetPick is null) { _bar.SetStatus("ยกเลิกการแก้จุด"); return; }
            Apply(MapEdits.SetPoint(_map, id, index, Mm(targetPick)), $"แก้จุดที่ {index + 1} ของ {item.Name} แล้ว");
        }

        private void PlaceImage(string path)
        {
            // Keep the add-in's own copy of the picked image.
            path = LayerPicture.Keep(path);
            var open = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id);
            var at = open is null ? new Pt(0, 0) : Middle(open.GetZoomCorners());
            // An image already on the view is replaced; otherwise a new one
            // is placed in the middle of what the view shows.
            var hadImage = RevitViewLayerReader.Images(_view, "vicinity-map").Count > 0;
            var imported = hadImage
                ? MapChangeSet.ReplaceImage(_view.UniqueId, _view.Scale, path, at)
                : MapChangeSet.PlaceImage(_view.UniqueId, _view.Scale, path, at);
            var change = ApplyChangeSet(_document, imported, progress: null, CancellationToken.None);
            if (!change.Success) { ShowFailure(_command.CommandName, "วางภาพไม่ได้", change); return; }
            // Only a fresh placement needs the zoom-to-fit; a replacement
            // keeps the user's zoom.
            if (!hadImage) open?.ZoomToFit();
            RefreshImage();
            _bar.SetStatus(hadImage
                ? "เปลี่ยนภาพอ้างอิงแล้ว"
                : "วางภาพอ้างอิงแล้ว (อยู่หลังแผนที่) · ย้าย/ย่อขยายภาพด้วย Revit ได้ก่อนเริ่มวาด · ปรับความโปร่ง / รูปตา = ซ่อนชั่วคราว");
        }

        private static Pt Middle(IList<XYZ> corners) => Mm((corners[0] + corners[1]) / 2);

        // ----------------------------------------------- OSM import

        private void ImportMap()
        {
            var result = VicinityMapImport.Show(_revit, _map, ProjectPlace());
            if (result is null) return;
            var merged = OsmImport.AddTo(
                _map with { Frame = result.Frame, FromOsm = _map.FromOsm || result.Features.Count > 0, GeoOrigin = result.Origin },
                result.Features, _ => Guid.NewGuid().ToString("N"));
            // Switch the view to the scale of the chosen paper frame.
            if (_view.Scale != result.Frame.Scale)
            {
                var rescaled = new ChangeSet("สเกลวิวแผนที่", new ChangeOperation[]
                {
                    new SetViewScaleOperation(GlobalIds.Of(_document, _view), _view.Name, result.Frame.Scale)
                });
                ApplyChangeSet(_document, rescaled, progress: null, CancellationToken.None);
            }
            _bar.Scale = result.Frame.Scale;
            var count = merged.Items.Count - _map.Items.Count;
            if (Apply(merged, count > 0 ? $"นำเข้า {count} รายการ + กรอบ {result.Frame.Paper.Name} 1:{result.Frame.Scale:N0} แล้ว · แก้/ลบ/วาดเพิ่มได้ตามปกติ" : $"ตั้งกรอบ {result.Frame.Paper.Name} 1:{result.Frame.Scale:N0} แล้ว", progress: true))
            {
                if (result.PicturePath is { } picture)
                {
                    // Keep a copy of the fetched picture and place it as the
                    // map image, on the frame.
                    Directory.CreateDirectory(LayerPicture.Folder);
                    var saved = Path.Combine(LayerPicture.Folder, MapImageFiles.OriginalName(Guid.NewGuid(), picture));
                    File.Move(picture, saved);
                    var change = ApplyChangeSet(_document, MapChangeSet.PlaceImageOnFrame(_view.UniqueId, saved, result.Frame), progress: null, CancellationToken.None);
                    if (!change.Success) ShowFailure(_command.CommandName, "วางภาพแผนที่ไม่ได้", change);
                    RefreshImage();
                }
                _ui.RefreshActiveView();
                // Fit the whole imported map into the window.
                _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id)?.ZoomToFit();
            }
        }

        /// <summary>
        /// Where the project sits, from the model's site location; null
        /// when there is no real location yet.
        /// </summary>
        private LatLon? ProjectPlace()
        {
            var site = _document.SiteLocation;
            // A new model still carries Revit's default place, which is no
            // real project location.
            if (site is null || (site.PlaceName?.Contains("Boston", StringComparison.OrdinalIgnoreCase) ?? false)) return null;
            var lat = site.Latitude * 180 / Math.PI;
            var lon = site.Longitude * 180 / Math.PI;
            return Math.Abs(lat) < 1e-6 && Math.Abs(lon) < 1e-6 ? null : new LatLon(lat, lon);
        }

        // ------------------------------------------------ undo map

        /// <summary>
        /// Undo the last map edit made from this bar by re-applying the map
        /// as it was before it. Edits made before the bar opened are left
        /// to Revit's own undo.
        /// </summary>
        private void Undo()
        {
            if (_history.Count == 0) { _bar.SetStatus("ไม่มีการแก้ที่ย้อนได้แล้ว (ของที่ทำก่อนเปิดแถบนี้ ใช้ Ctrl+Z ของ Revit)"); return; }
            var previous = _history.Pop();
            var restore = ApplyChangeSet(_document, MapChangeSet.Update(_view.UniqueId, _view.Scale, _map, previous), progress: null, CancellationToken.None,
                op => op is SaveLayerOperation);
            if (!restore.Success) { ShowFailure(_command.CommandName, "ย้อนกลับไม่ครบ", restore); Refresh(); return; }
            _map = previous;
            _selected = null;
            _bar.SetStatus("ย้อนกลับแล้ว");
        }
    }
}
