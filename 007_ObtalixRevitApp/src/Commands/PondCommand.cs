using System.Runtime.InteropServices;

namespace Obtalix.Revit.App.Commands;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Estimate;
using Obtalix.Core.Pond;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using Wpf = System.Windows;

/// <summary>
/// Pond — digging a pond into the existing ground, from a surveyed terrain.
///
/// Bring a terrain survey (OBJ, PLY or a .zip bundle) or pick a surface already
/// in the model, draw the pond's outline with Revit's own Toposolid tools, set
/// the tiers, and create. The existing ground and the finished ground come out
/// as separate Toposolids, with the cut and fill volumes, the levels, sections
/// and a 3D view, and optionally the earthwork lines in the BOQ.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PondCommand : CommandBase
{
    private static Session? _open;

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint window);

    protected override string CommandName => "Pond";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        if (ui!.ActiveView is not (ViewPlan or View3D or ViewSection) || ui.ActiveView.IsTemplate)
        {
            Tell("เปิดแปลน วิว 3D หรือรูปตัด แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var view = ui.ActiveView;
        // One window at a time: the same view brings it back to the front,
        // another view closes it and opens a new one.
        var open = _open;
        // A closed window leaves a stale _open; it is replaced.
        if (open is not null && open.IsOpen)
        {
            if (open.IsOn(document, view))
            {
                open.Activate();
                return Result.Succeeded;
            }
            // The old window is closed before a new one is opened, so only one Session is live.
            open.Close();
        }

        _open = new Session(this, ui, view, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    private sealed class Session
    {
        private readonly PondCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly View _view;
        private readonly nint _revit;
        private readonly PondBar _bar;
        private readonly StructurePreview _preview;
        private readonly bool _docked;
        // The survey as it is taken in, with the structures filtered out.
        private HeightGrid? _raw;

        // The ground the work is measured against: the survey, clipped to the
        // boundary when one was picked.
        private HeightGrid? _ground;
        // Whether the ground came from a file (and still has to be built).
        private bool _fromObj;
        // The photo of the scan and its size in pixels.
        private (TerrainTexture Texture, int Width, int Height)? _photo;
        private ElementId? _existingId;
        private List<PondPoint>? _boundary;
        // The outline drawn in Revit with the Toposolid tools.
        private ElementId? _outlineId;
        // The finished surface made last time, or picked to be edited.
        private ElementId? _pondId;
        // Set while Revit's own sketch command is running, so the next new
        // surface is taken as the outline.
        private bool _awaitingDraw;
        // The outline as it was actually drawn.
        private List<PondPoint> _drawn = [];

        // The design of the open pond, and what it moves.
        private PondDesign? _pond;
        private CutFillResult? _result;

        private string _groundName = "";
        private string _groundInfo = "";

        private const int OrthoSide = 4096;

        private readonly HashSet<ElementId> _ours = [];

        // The boundary corners picked in the current round.
        private List<PondPoint>? _clicks = [];

        // A request made during a pick round waits for the round to end.
        private bool _picking;
        private bool _dropRound;
        private Action? _afterPick;

        public Session(PondCommand command, UIDocument ui, View view, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _revit = revit;
            _bar = new PondBar(revit);
            _preview = StructurePreview.Start(_document);

            var workbench = _bar.Workbench;
            _docked = ObtalixPane.Dock(workbench, ui.Application, command.CommandName);
            workbench.Pick += () => Request(DrawOutline);
            // Finish keeps the points picked in the round; Cancel drops them. Both end the pick
            // round through a key sent to Revit.
            workbench.FinishPick += () =>
            {
                if (_picking)
                {
                    _dropRound = false;
                    RevitPickKeys.Cancel(_revit);
                }
            };
            workbench.CancelPick += () =>
            {
                if (_picking)
                {
                    _dropRound = true;
                    RevitPickKeys.Cancel(_revit);
                }
            };
            workbench.Create += () => Request(Create);
            workbench.ZoomSample += () => Request(Zoom);
            _bar.SettingsChanged += () => Request(() => Work());
            _bar.ImportObj += ImportObj;
            _bar.UseToposolid += () => Request(UseToposolid);
            _bar.DrawBoundary += () => Request(BoundaryLoop);
            _bar.PickOutline += () => Request(PickOutline);
            _bar.EditPond += () => Request(EditPond);

            _ui.Application.Application.DocumentChanged += Changed;
            workbench.Closed += () =>
            {
                if (_picking)
                {
                    // Closing ends a pick round that is still open.
                    _dropRound = true;
                    RevitPickKeys.Cancel(_revit);
                }
                // Unsubscribing and stopping the preview run on Revit's queue, not on the window's
                // thread.
                RevitTask.Current.Run(command.CommandName, _ =>
                {
                    _ui.Application.Application.DocumentChanged -= Changed;
                    _preview.Stop();
                    if (_document.IsValidObject)
                    {
                        _ui.RefreshActiveView();
                    }
                });
            };
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document, View view) => _document.IsValidObject
            && _document.Equals(document) && _view.Id == view.Id;

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        /// <summary>
        /// The bar comes up, beside the view's own window when it is not docked.
        /// </summary>
        public void Start()
        {
            _bar.Show();
            if (!_docked && ViewScreen.Of(_ui, _view) is { } screen)
            {
                _bar.Workbench.PlaceBeside(screen.Area);
            }

            _bar.SetStatus("เริ่มที่ป้าย ผิวดินเดิม › นำเข้า OBJ แล้วกด วาดแนวบ่อ");
        }

        /// <summary>The document's own queue: never during a pick round.</summary>
        private void Request(Action work)
        {
            // During a pick round only the latest request is kept; the round is cancelled as
            // finished (not dropped) so the queued work runs when it ends.
            if (_picking)
            {
                _afterPick = work;
                _dropRound = false;
                RevitPickKeys.Cancel(_revit);
                return;
            }

            Task(work);
        }

        private void Task(Action work)
        {
            // The bar goes busy on the UI side before the work reaches Revit's queue, and is
            // cleared in finally unless the bar has closed.
            _bar.Workbench.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may close, or the document go away, between the request and its turn
                    // in the queue.
                    if (_bar.IsClosed)
                    {
                        return;
                    }
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        return;
                    }

                    work();
                }
                catch (Exception exception) when (exception is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(exception, "Pond failed");
                    _bar.SetStatus("ทำไม่สำเร็จ: " + exception.Message, true);
                }
                finally
                {
                    if (!_bar.IsClosed)
                    {
                        _bar.Workbench.SetBusy(false);
                    }
                }
            });
        }

        private Transform ToInternal => RevitPond.ToInternal(_document, _bar.Settings.SharedCoordinates);

        private void ImportObj()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "นำเข้าผิวดิน — OBJ · PLY หรือไฟล์ .zip รวมชุด (เมตร · Z ขึ้น · Z = ระดับ)",
                Filter = "ผิวดิน (*.zip;*.obj;*.ply)|*.zip;*.obj;*.ply|ไฟล์รวมชุด (*.zip)|*.zip|"
                    + "OBJ mesh (*.obj)|*.obj|PLY mesh (*.ply)|*.ply|"
                    + "ทุกไฟล์ (*.*)|*.*",
            };
            if (dialog.ShowDialog() == true)
            {
                Import(dialog.FileName);
            }
        }

        private void Import(string path)
        {
            Request(() =>
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();

                // A whole job in one .zip: taken apart into a folder, and the
                // scan inside is read as any .obj/.ply.
                if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The folder comes from the document path, or from the given application data
                    // path.
                    var folder = TerrainPackage.Folder(_document.PathName,
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "OBTALIX", "Revit", "terrain"));
                    _bar.SetStatus("กำลังแตกไฟล์รวมชุด …");
                    var inside = TerrainPackage.Open(path, folder);
                    if (inside is null)
                    {
                        _bar.SetStatus("ในไฟล์ .zip ไม่มี .obj หรือ .ply", true);
                        return;
                    }
                    Log.Information("Pond: package {Zip} taken apart to {Obj}", path, inside);
                    path = inside;
                }

                // OBJ or PLY by the file's own extension.
                var mesh = path.EndsWith(".ply", StringComparison.OrdinalIgnoreCase)
                    ? PlyTerrain.Read(path)
                    : ObjTerrain.Read(path);
                var info = TerrainInfo.Beside(path);
                if (info is not null)
                {
                    // An offset in the info file beside the scan is added to every vertex; a zero
                    // offset leaves the mesh as read.
                    var (dx, dy, dz) = info.Offset;
                    if (dx != 0 || dy != 0 || dz != 0)
                    {
                        mesh = mesh with
                        {
                            Vertices = mesh.Vertices.Select(v =>
                                new TerrainPoint(v.X + dx, v.Y + dy, v.Z + dz)).ToList(),
                        };
                    }
                }
                if (mesh.Triangles.Count == 0)
                {
                    _bar.SetStatus("ไฟล์นี้ไม่มีพื้นผิว (ไม่มีหน้า face)", true);
                    return;
                }

                var settings = _bar.Settings;
                // Cell size never under 0.5 m.
                var raw = HeightGrid.FromMesh(mesh, Math.Max(settings.Cell, 0.5));

                // A ground-only survey is taken as is; otherwise the structures
                // standing on it are filtered out.
                if (info?.GroundOnly == true)
                {
                    _raw = raw;
                }
                else
                {
                    var s = settings;
                    // The filter removes structures up to the MaxObject setting.
                    _raw = GroundFilter.Apply(raw, new GroundFilterSettings(
                        s.MaxObject, 0.3, 0.3, 1));
                }

                _groundInfo = info?.Describe() ?? "";
                // The scan's own photo, else one baked from its texture.
                _photo = Photo(path) ?? Baked(mesh, path);
                if (_photo is not null)
                {
                    _groundInfo = _groundInfo.Length > 0 ? _groundInfo + " · ภาพถ่าย" : "ภาพถ่าย";
                }
                _fromObj = true;
                _existingId = null;
                _groundName = Path.GetFileName(path);
                _boundary = null;
                Log.Information(
                    "Pond: OBJ {Path} {Vertices} v {Faces} f, survey-ready {Ready}, grid {Nx}x{Ny} in {Ms} ms",
                    path, mesh.Vertices.Count, mesh.Triangles.Count,
                    mesh.SurveyReady, raw.Nx, raw.Ny, watch.ElapsedMilliseconds);

                Ground();

                // A file not marked as metres with Z up still computes, but keeps an error notice;
                // else a far-from-origin notice is shown, else notices are hidden.
                if (!mesh.SurveyReady)
                {
                    _bar.Workbench.ShowNotice(
                        "obj-scale:" + path,
                        "ไฟล์ผิวดินยังไม่ระบุว่าเป็นเมตร · Z ขึ้น",
                        [
                            "หัวไฟล์ไม่มี \"units: m\" และ \"up: z\" (OBJ: บรรทัด # · PLY: บรรทัด comment) — ไฟล์จาก OBTALIX_Pointcloud รุ่นก่อนเป็นสเกลสมมติ ไม่ใช่เมตรจริง",
                            "ผลยังคำนวณให้ แต่ตัวเลขจะถูกต้องเมื่อไฟล์เป็นเมตรและ Z = ระดับจริง (docs/reference/OBJ_TERRAIN_SPEC)",
                        ],
                        warning: false);
                }
                else if (!Far(path))
                {
                    _bar.Workbench.HideNotice();
                }
                Zoom();
            });
        }

        /// <summary>
        /// The photo's texture and pixel size, or none when the scan has no
        /// photo or it cannot be read.
        /// </summary>
        private static (TerrainTexture Texture, int Width, int Height)? Photo(string objPath)
        {
            var texture = TerrainTexture.Find(objPath);
            if (texture is null)
            {
                return null;
            }

            try
            {
                using var stream = File.OpenRead(texture.Image);
                var bitmap = System.Windows.Media.Imaging.BitmapFrame.Create(
                    stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                return (texture, bitmap.PixelWidth, bitmap.PixelHeight);
            }
            catch (Exception exception) when (exception is IOException or NotSupportedException
                or FileFormatException or ArgumentException)
            {
                Log.Warning(exception, "Pond: photo {Image} not read", texture.Image);
                return null;
            }
        }

        /// <summary>
        /// An ortho photo baked from the mesh's texture atlas, saved as a JPEG
        /// with its world file in the terrain folder.
        /// </summary>
        private (TerrainTexture Texture, int Width, int Height)? Baked(TerrainMesh mesh, string objPath)
        {
            if (mesh.TexTriangles is null)
            {
                return null;
            }
            var source = TerrainTexture.ImageOf(objPath);
            if (source is null)
            {
                return null;
            }

            try
            {
                _bar.SetStatus("กำลังทำภาพถ่ายผิวดินจาก Texture …");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                TerrainAtlas atlas;
                using (var jpeg = File.OpenRead(source))
                {
                    var bitmap = System.Windows.Media.Imaging.BitmapFrame.Create(
                        jpeg,
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        bitmap, System.Windows.Media.PixelFormats.Bgr24, null, 0);
                    // Bgr24 has three bytes per pixel, so the stride is width × 3.
                    var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 3];
                    converted.CopyPixels(pixels, converted.PixelWidth * 3, 0);
                    atlas = new TerrainAtlas(converted.PixelWidth, converted.PixelHeight, pixels);
                }

                var baked = TerrainOrtho.Bake(mesh, atlas, OrthoSide);
                if (baked is null)
                {
                    return null;
                }

                var folder = TerrainPackage.Folder(_document.PathName,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "OBTALIX", "Revit", "terrain"));
                Directory.CreateDirectory(folder);
                var stem = Path.GetFileNameWithoutExtension(objPath) + "_ortho";
                var jpg = Path.Combine(folder, stem + ".jpg");
                var image = System.Windows.Media.Imaging.BitmapSource.Create(
                    baked.Width, baked.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr24, null, baked.Pixels, baked.Width * 3);
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using (var output = File.Create(jpg))
                {
                    encoder.Save(output);
                }
                // The world file sits beside the JPEG with the same name and a .jgw extension.
                File.WriteAllText(
                    Path.ChangeExtension(jpg, ".jgw"), TerrainOrtho.WorldText(baked.World));

                Log.Information(
                    "Pond: atlas {Image} {Aw}x{Ah} baked to {Jpg} {W}x{H} ({Cell:0.###} m) in {Ms} ms",
                    source, atlas.Width, atlas.Height, jpg,
                    baked.Width, baked.Height, baked.World.PixelX, watch.ElapsedMilliseconds);

                return new(new TerrainTexture(jpg, baked.World), baked.Width, baked.Height);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or NotSupportedException or FileFormatException or ArgumentException or OutOfMemoryException)
            {
                Log.Warning(exception, "Pond: texture {Image} not baked", source);
                return null;
            }
        }

        private void PutPhoto(Toposolid existing, string name)
        {
            if (_photo is not (var texture, var width, var height))
            {
                return;
            }
            var (west, north, size, perPixel) = TerrainTexture.Extent(texture.World, width, height);

            // The photo's north-west corner turned to internal feet, then back to metres for
            // RevitPond.Photo.
            var corner = ToInternal.OfPoint(new XYZ(west, north, 0)) * 0.3048;
            if (!RevitPond.Photo(_document, Path.GetFileNameWithoutExtension(texture.Image),
                    texture.Image, corner.X, corner.Y, size, perPixel, existing.GetTypeId()))
            {
                Log.Warning("Pond: no Generic appearance in the file — the ground's photo left off");
            }
        }

        /// <summary>
        /// The survey is far from the project's own origin: Revit cannot draw
        /// past 30 km from it, so a notice offers to set the project location
        /// to the middle of the ground, keeping the angle to true north.
        /// </summary>
        private bool Far(string key)
        {
            if (_ground is null || !_bar.Settings.SharedCoordinates)
            {
                return false;
            }

            var grid = _ground;
            // The centre of the grid's rectangle: X0 plus half of Nx cells, Y0 plus half of Ny
            // cells.
            var centreY = grid.Y0 + grid.Ny * grid.Cell / 2;
            var centreX = grid.X0 + grid.Nx * grid.Cell / 2;
            var point = ToInternal.OfPoint(new XYZ(centreX, centreY, 0));
            // Internal units are feet: 0.3048 turns them to metres and 1000 to kilometres. The
            // notice comes from 10 km, under the 30 km limit it names.
            var kilometres = Math.Sqrt(point.X * point.X + point.Y * point.Y) * 0.3048 / 1000;
            if (kilometres < 10)
            {
                return false;
            }

            _bar.Workbench.ShowNotice(
                "far:" + key,
                $"ผิวดินอยู่ห่างจุดกำเนิดของโปรเจกต์ {kilometres:N0} กม.",
                [
                    "พิกัดใน OBJ เป็นพิกัดสำรวจ (เช่น UTM) แต่โปรเจกต์ยังไม่ได้ตั้ง Shared Coordinates — Revit วาดของที่ไกลเกิน 30 กม. ไม่ได้",
                    $"กดปุ่มด้านล่าง: ตั้งให้กลางผิวดิน (E {centreX:N0} · N {centreY:N0}) เป็นจุดกำเนิดของโปรเจกต์ — ระดับคงเดิม (±0.000 = ระดับ 0 ของ OBJ) ระดับใน Level จึงตรงกับระดับจริง · Ctrl+Z ย้อนได้",
                ],
                warning: false,
                action: "ตั้งพิกัดโครงการให้ตรง OBJ",
                act: () => Request(
                    () => SetLocation(centreX, centreY, 0)));
            return true;
        }

        /// <summary>The survey's place on the board, as ONE transaction.</summary>
        private void SetLocation(double east, double north, double elevation)
        {
            using (var transaction = new Transaction(_document, "บ่อน้ำ: ตั้งพิกัดโครงการตาม OBJ"))
            {
                transaction.Start();
                var location = _document.ActiveProjectLocation;
                // keep the rotation: only WHERE the origin is, never which way
                var angle = location.GetProjectPosition(XYZ.Zero).Angle;
                location.SetProjectPosition(
                    XYZ.Zero, new ProjectPosition(
                        east / 0.3048, north / 0.3048, elevation / 0.3048, angle));
                transaction.Commit();
            }
            Log.Information(
                "Pond: project location set to E {E:0.000} N {N:0.000} elevation {Z:0.000}",
                east, north, elevation);

            _bar.Workbench.HideNotice();
            Zoom();
            Work();
        }

        /// <summary>
        /// The ground the model ALREADY has: a Toposolid, Toposurface or Floor
        /// picked in the view is read as the existing ground.
        /// </summary>
        private void UseToposolid()
        {
            _bar.SetStatus("คลิกผิวดินเดิมในวิว — Toposolid · Toposurface · Floor (Esc / Cancel = ยกเลิก)");
            SetForegroundWindow(_revit);
            using var _ = Picking();
            try
            {
                var pick = _ui.Selection.PickObject(
                    ObjectType.Element, new Surfaces(null), "บ่อน้ำ — คลิกผิวดินเดิม (Toposolid · Toposurface · Floor)");
                var surface = _document.GetElement(pick);
                if (surface is null || !RevitPond.IsSurface(surface))
                {
                    return;
                }

                ReadGround(surface);
                _fromObj = false;
                Ground();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _bar.SetStatus("ไม่ได้เลือกผิวดิน");
            }
        }

        private void ReadGround(Element toposolid)
        {
            TerrainMesh mesh;

            using (var transaction = new Transaction(_document, "บ่อน้ำ: อ่านผิวดิน"))
            {
                transaction.Start();

                // The ponds' excavations are taken out of a working copy only,
                // so the ground reads as it was before any pond was dug.
                foreach (var floor in new FilteredElementCollector(_document)
                             .OfClass(typeof(Toposolid)).Cast<Toposolid>()
                             .Where(p => RevitPond.Record(p) is not null))
                {
                    // A pond that does not excavate this surface throws; each failure is skipped
                    // so the rest are still taken out.
                    try { (toposolid as Toposolid)?.RemoveExcavationBy(floor.Id); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                }
                // Regenerate so the top mesh is read without the removed excavations.
                _document.Regenerate();

                mesh = RevitPond.Top(toposolid, ToInternal);
                transaction.RollBack();
            }

            // The cell never goes under 0.5 m.
            _raw = HeightGrid.FromMesh(mesh, Math.Max(_bar.Settings.Cell, 0.5));
            _existingId = toposolid.Id;
            _groundInfo = "";
            _groundName = $"{toposolid.Category?.Name ?? "Toposolid"} {toposolid.Name} #{toposolid.Id.Value}";
            _boundary = null;
        }

        /// <summary>
        /// The ground the work is MEASURED against: the survey, clipped to the
        /// picked boundary when there is one.
        /// </summary>
        private void Ground()
        {
            // A boundary of fewer than three points does not clip.
            _ground = _raw is null ? null : (_boundary is { Count: >= 3 } loop ? _raw.Clip(loop) : _raw);
            if (_ground is not null)
            {
                var (low, high) = _ground.Range();
                _bar.SetGround(
                    $"{_groundName} · {_ground.Count * _ground.Cell * _ground.Cell:N0} ตร.ม. · +{low:0.00} ถึง +{high:0.00}"
                    + (_groundInfo.Length > 0 ? " · " + _groundInfo : "")
                    + (_boundary == null ? "" : " · ในขอบเขต"));
            }
            Work();
        }

        /// <summary>
        /// The outline is drawn with Revit's own Toposolid command; the model is
        /// watched, and the surface that turns up is the outline.
        /// </summary>
        private void DrawOutline()
        {
            _awaitingDraw = true;
            _ui.Application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Toposolid));
            _bar.SetStatus("วาดแนว" + (_bar.Edge == PondEdge.Rim ? "ปากบ่อ" : "ก้นบ่อ")
                + "ด้วยเครื่องมือ Boundary Line ของ Revit (Line · สี่เหลี่ยม · โค้ง · Pick Lines) แล้วกด ✓ Finish Edit Mode");
            SetForegroundWindow(_revit);
        }

        /// <summary>
        /// A new Toposolid or Floor added while the outline is awaited is the
        /// outline; a change to the outline reads it again.
        /// </summary>
        private void Changed(object? _, DocumentChangedEventArgs e)
        {
            try
            {
                if (_bar.IsClosed || !e.GetDocument().Equals(_document))
                {
                    return;
                }
                // A sketch cancelled in Revit rolls its changes back; the outline is then no
                // longer awaited. An undo or redo inside the sketch keeps it awaited.
                if (_awaitingDraw && e.Operation is UndoOperation.TransactionRolledBack or UndoOperation.TransactionGroupRolledBack)
                {
                    _awaitingDraw = false;
                }
                if (_awaitingDraw)
                {
                    // The first new element not made by this window that is a Toposolid with no
                    // host topo or a Floor is the outline; elements in _ours are the grounds made
                    // here.
                    if (e.GetAddedElementIds().FirstOrDefault(id => !_ours.Contains(id)
                        && (_document.GetElement(id) is Toposolid { HostTopoId: { Value: < 0 } }
                            || _document.GetElement(id) is Floor)) is { } drawn)
                    {
                        _awaitingDraw = false;
                        _outlineId = drawn;
                        Task(ReadOutline);
                        return;
                    }
                }
                // An edit of the outline in Revit reads it again and recomputes.
                if (_outlineId is not null && e.GetModifiedElementIds().Contains(_outlineId))
                {
                    Task(ReadOutline);
                }
            }
            catch (Exception exception) when (exception is Autodesk.Revit.Exceptions.ApplicationException
                or InvalidOperationException)
            {
                // A change that cannot be read is reported and skipped; the window stays.
                Log.Warning(exception, "Pond: change not read");
            }
        }

        private void ReadOutline()
        {
            if (_outlineId is not null && _document.GetElement(_outlineId) is { } drawn
                && RevitPond.IsSurface(drawn))
            {
                _drawn = RevitPond.Drawn(drawn, ToInternal);
                Log.Information(
                    "Pond: line drawn #{Id}, {Points} points, as {Edge}",
                    _outlineId.Value, _drawn.Count, _bar.Edge);

                Raise(drawn);
                Work();
            }
            else
            {
                _outlineId = null;
                Work();
            }
        }

        /// <summary>
        /// The drawn outline is raised to the highest tier, and at least half a
        /// metre over the ground it runs over.
        /// </summary>
        private void Raise(Element drawn)
        {
            if (drawn is not (Toposolid or Floor)
                || _document.GetElement(drawn.LevelId) is not Level level)
            {
                return;
            }

            var offset = drawn is Toposolid
                ? drawn.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM)
                : drawn.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            if (offset is null || offset.IsReadOnly)
            {
                return;
            }

            // The outline starts at the highest tier level and is raised to half a metre over the
            // highest ground found inside it.
            var target = _bar.Tiers().Max(t => t.Level);
            if (_ground is not null && _drawn.Count >= 3)
            {
                var minX = _drawn.Min(p => p.X);
                var maxX = _drawn.Max(p => p.X);
                var minY = _drawn.Min(p => p.Y);
                var maxY = _drawn.Max(p => p.Y);
                // The ground is probed on a 2 m grid over the outline's bounding box, only at
                // points inside the outline.
                for (var x = minX; x <= maxX; x += 2)
                {
                    for (var y = minY; y <= maxY; y += 2)
                    {
                        if (!HeightGrid.Inside(_drawn, x, y))
                        {
                            continue;
                        }
                        if (_ground.At(x, y) is { } height)
                        {
                            target = Math.Max(target, height + 0.5);
                        }
                    }
                }
            }

            // The target level in survey metres turned to internal Z, taken relative to the host
            // level since the parameter is a height above level.
            var head = ToInternal.OfPoint(new XYZ(0, 0, target)).Z - level.ProjectElevation;

            // No transaction when the offset is already within 0.001 ft, which also keeps
            // DocumentChanged from firing ReadOutline again.
            if (Math.Abs(offset.AsDouble() - head) < 0.001)
            {
                return;
            }

            using var edit = new Transaction(_document, "บ่อน้ำ: ยกแนวบ่อเหนือผิวดิน");
            edit.Start();
            offset.Set(head);
            edit.Commit();
        }

        /// <summary>
        /// One click on an outline the model already has — or on a pond that
        /// was already made, which is taken up again to be edited.
        /// </summary>
        private void PickOutline()
        {
            _bar.SetStatus("คลิกแนวบ่อที่วาดไว้ (Toposolid · Floor · Toposurface) หรือบ่อที่สร้างแล้ว (Esc / Cancel = ยกเลิก)");
            SetForegroundWindow(_revit);
            using var _ = Picking();
            try
            {
                var pick = _ui.Selection.PickObject(
                    ObjectType.Element, new Surfaces(_existingId), "บ่อน้ำ — คลิกแนวบ่อ (Toposolid · Floor · Toposurface) หรือบ่อที่สร้างแล้ว");
                var drawn = _document.GetElement(pick);
                if (drawn is null || !RevitPond.IsSurface(drawn))
                {
                    return;
                }
                if (RevitPond.Record(drawn) is { } kept)
                {
                    Restore(drawn, kept);
                    return;
                }

                _outlineId = drawn.Id;
                _drawn = RevitPond.Drawn(drawn, ToInternal);
                Raise(drawn);
                Work();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _bar.SetStatus("ไม่ได้เลือก Toposolid");
            }
        }

        /// <summary>
        /// A pond that was already made is picked to be EDITED.
        /// </summary>
        private void EditPond()
        {
            _bar.SetStatus("คลิกบ่อที่สร้างไว้ในวิว เพื่อแก้ (Esc / Cancel = ยกเลิก)");
            SetForegroundWindow(_revit);
            using var _ = Picking();
            try
            {
                var pick = _ui.Selection.PickObject(
                    ObjectType.Element, new Ponds(), "บ่อน้ำ — คลิกบ่อที่สร้างไว้ เพื่อแก้");
                if (_document.GetElement(pick) is { } pond && RevitPond.Record(pond) is { } kept)
                {
                    Restore(pond, kept);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _bar.SetStatus("ไม่ได้เลือกบ่อ");
            }
        }

        /// <summary>
        /// The ground a made pond digs into: the existing ground made for it,
        /// else any Toposolid marked or typed as existing ground.
        /// </summary>
        private Toposolid? GroundOf(string pond) =>
            RevitPond.Made(_document, pond, existing: true).FirstOrDefault()
            ?? new FilteredElementCollector(_document).OfClass(typeof(Toposolid))
                .Cast<Toposolid>().FirstOrDefault(
                    t => (t.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()
                            ?? "").EndsWith("ผิวดินเดิม", StringComparison.Ordinal)
                    || _document.GetElement(t.GetTypeId())?.Name == "Existing Ground(ผิวดินเดิม)");

        /// <summary>
        /// Reads a made pond into the window: its name, edge, tiers and drawn
        /// outline, and its ground when none is open yet.
        /// </summary>
        private void Restore(Element pond, PondRecord record)
        {
            _pondId = pond.Id;
            _outlineId = null;
            _drawn = [.. record.Drawn];
            _bar.Restore(record.Name, record.Tiers);
            _bar.SetEdge(record.Edge);
            Log.Information("Pond: {Name} #{Id} taken up again to edit", record.Name, pond.Id.Value);

            if (_ground is null && GroundOf(record.Name) is { } made)
            {
                ReadGround(made);
                _fromObj = false;
                Ground();
            }
            else
            {
                Work();
            }
            if (_ground is not null)
            {
                _bar.SetStatus($"แก้ {record.Name}: แก้ตารางชั้น / สวิตช์ / วาดแนวใหม่ แล้วกด สร้าง = แทนที่บ่อเดิม");
            }
        }

        /// <summary>
        /// A pick round: the bar shows it while it runs, and a request made
        /// during it runs once it ends.
        /// </summary>
        private IDisposable Picking()
        {
            _picking = true;
            // A Cancel pressed before this round began must not drop it.
            _dropRound = false;   // a Cancel earlier is not this round's order
            _bar.Workbench.SetPicking(true);
            _bar.Workbench.SetBusy(false);
            // Disposing ends the round and runs any request queued during it; if the bar has
            // closed, nothing else is done.
            return new Done(() =>
            {
                _picking = false;
                if (_bar.IsClosed)
                {
                    return;
                }
                _bar.Workbench.SetPicking(false);
                if (_afterPick is { } queued)
                {
                    _afterPick = null;
                    Task(queued);
                }
            });
        }

        /// <summary>
        /// The ground's boundary, picked corner by corner in the view. Esc or
        /// Finish keeps the round, Cancel drops it.
        /// </summary>
        private void BoundaryLoop()
        {
            if (_raw is null)
            {
                _bar.SetStatus("นำเข้าผิวดินเดิมก่อน แล้วค่อยวาดขอบเขต", true);
                return;
            }

            _clicks = [];
            _dropRound = false;   // a Cancel earlier is not this round's order
            _picking = true;
            _bar.Workbench.SetPicking(true);
            _bar.Workbench.SetBusy(false);
            var internalToPlan = ToInternal.Inverse;
            SetForegroundWindow(_revit);
            try
            {
                while (!_bar.IsClosed)
                {
                    _bar.SetStatus($"คลิกมุมขอบเขตผิวดิน จุดที่ {_clicks.Count + 1} "
                        + "· Finish / Esc = จบ · Cancel = ทิ้งรอบนี้");
                    var internalPoint = _ui.Selection.PickPoint(
                        ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections, "บ่อน้ำ — คลิกมุมขอบเขตผิวดิน (Esc = จบ)");
                    var plan = internalToPlan.OfPoint(internalPoint);
                    _clicks.Add(new PondPoint(plan.X, plan.Y));
                    // Each new click redraws the preview with the open polyline, without status
                    // text.
                    Work(_clicks);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc ends the round: the points picked so far are the boundary.
            }
            finally
            {
                _picking = false;
                if (!_bar.IsClosed)
                {
                    _bar.Workbench.SetPicking(false);
                    // Three or more points become the boundary; one or two are reported; a Cancel
                    // keeps the old boundary.
                    if (!_dropRound && _clicks.Count >= 3)
                    {
                        _boundary = _clicks;
                        Ground();
                    }
                    else if (!_dropRound && _clicks.Count > 0)
                    {
                        _bar.SetStatus("ต้องคลิกอย่างน้อย 3 จุด", true);
                    }
                    _clicks = [];
                    if (_afterPick is { } queued)
                    {
                        _afterPick = null;
                        Task(queued);
                    }
                    else
                    {
                        Work();
                    }
                }
            }
        }

        private void Work(IReadOnlyList<PondPoint>? clicking = null)
        {
            var settings = _bar.Settings;
            var tiers = _bar.Tiers();

            string? tooSmall = null;

            try
            {
                // Fewer than three drawn points means no pond; a too-small design is shown in the
                // status, not thrown.
                _pond = _drawn.Count >= 3 ? PondDrawn.Design(_drawn, tiers, _bar.Edge) : null;
            }
            catch (PondTooSmallException exception)
            {
                _pond = null;
                tooSmall = exception.Message;
            }

            _result = _pond is not null && _ground is not null
                ? CutFill.Compute(_ground, _pond, settings.Cell) : null;

            _bar.SetBottom(_pond is null ? "–" : Size(_pond.Outline));
            _bar.ShowResult(_result, _pond is not null && _ground is not null
                ? PondSurface.Section(_ground, _pond) : []);
            Preview(clicking);
            if (clicking is not null)
            {
                return;
            }

            if (tooSmall is not null)
            {
                _bar.SetStatus(tooSmall + " — แก้ตารางชั้น หรือวาดแนวใหม่ให้ใหญ่ขึ้น", true);
                return;
            }

            _bar.SetStatus(_ground is null
                    ? "เริ่มที่ป้าย ผิวดินเดิม › นำเข้า OBJ"
                : _pond is null
                    ? "กด วาดแนวบ่อ แล้ววาดด้วยคำสั่ง Toposolid ของ Revit (เลือก ก้นบ่อ | ปากบ่อ บนแถบก่อน)"
                : $"{_bar.PondName}: ขุด {_result!.Cut:N0} · ถม {_result.Fill:N0} ลบ.ม."
                    + " — แก้ตารางชั้นได้ทันที · กด สร้าง เมื่อพร้อม");
        }

        private static string Size(IReadOnlyList<PondPoint> outline)
        {
            // a rectangle reads as its two sides, anything else as corners and area
            if (outline.Count == 4)
            {
                // A four-corner outline reads as its first and second sides, taken as a rectangle.
                static double Between(IReadOnlyList<PondPoint> o, int a, int b) =>
                    Math.Sqrt(Math.Pow(o[b].X - o[a].X, 2) + Math.Pow(o[b].Y - o[a].Y, 2));
                return $"{Between(outline, 0, 1):0.00} × {Between(outline, 1, 2):0.00} ม.";
            }
            double twice = 0;
            for (var i = 0; i < outline.Count; i++)
            {
                var p = outline[i];
                var q = outline[(i + 1) % outline.Count];
                // Shoelace sum: half its absolute value is the area, so a 10 × 20 m outline gives
                // 200.
                twice += p.X * q.Y - q.X * p.Y;
            }
            return $"{outline.Count} มุม · {Math.Abs(twice) / 2:N0} ตร.ม.";
        }

        private static readonly ColorWithTransparency OutlineColour = new(31, 93, 168, 0);

        private void Preview(IReadOnlyList<PondPoint>? clicking)
        {
            var toInternal = ToInternal;
            var model = new List<(XYZ P1, XYZ P2, XYZ P3, ColorWithTransparency C)>();
            var plan = new List<(XYZ P1, XYZ P2, XYZ P3, ColorWithTransparency C)>();
            var planZ = PlanZ();

            XYZ Flat(double x, double y)
            {
                var m = toInternal.OfPoint(new XYZ(x, y, 0));
                return new XYZ(m.X, m.Y, planZ);
            }

            // the finished surface in blocks of about a metre, coloured by how
            // far it moves from the ground — cut red, fill green
            if (_result is not null && _ground is not null && _pond is not null)
            {
                var surface = _result.Surface;
                // Blocks are about a metre: a 0.25 m cell gives a step of 4 cells, and a cell of a
                // metre or more gives a step of 1.
                var step = Math.Max(1, (int)Math.Round(1 / surface.Cell));
                // Colour depth is scaled to the deepest cut or highest fill, never under 0.5 m, so
                // a shallow pond is not shown at full strength.
                var levelRange = Math.Max(0.5, Math.Max(-_result.MaxCutDepth, _result.MaxFillHeight));
                // Only whole blocks are drawn; a strip narrower than one step at the north and
                // east edges is left out.
                for (var j = 0; j + step <= surface.Ny; j += step)
                {
                    for (var i = 0; i + step <= surface.Nx; i += step)
                    {
                        var xw = surface.X0 + i * surface.Cell;
                        var ys = surface.Y0 + j * surface.Cell;
                        var xe = xw + step * surface.Cell;
                        var yn = ys + step * surface.Cell;
                        var x = (xw + xe) / 2;
                        var y = (ys + yn) / 2;
                        if (surface.At(x, y) is not { } finish || _ground.At(x, y) is not { } existing)
                        {
                            continue;
                        }
                        var moved = finish - existing;
                        if (Math.Abs(moved) < 0.05)
                        {
                            continue;   // on the level: the pond's own line is enough
                        }

                        // Each corner takes the finished height where it has one, else the block
                        // centre's height, so blocks on the surface edge still close.
                        XYZ Top(double cx, double fx) =>
                            toInternal.OfPoint(new XYZ(cx, fx, surface.At(cx, fx) ?? finish));

                        var mix = Math.Min(1.0, Math.Abs(moved) / levelRange);
                        // Negative moved is cut and shades toward red, positive is fill and shades
                        // toward green; mix 0..1 keeps every channel in byte range.
                        var fill = moved < 0
                            ? new ColorWithTransparency(
                                (uint)(250 - 30 * mix), (uint)(205 - 120 * mix), (uint)(195 - 120 * mix), 0)
                            : new ColorWithTransparency(
                                (uint)(200 - 110 * mix), (uint)(230 - 60 * mix), (uint)(185 - 110 * mix), 0);
                        // Two triangles per block, in the model at the finished height and flat on
                        // the plan at planZ.
                        model.Add((Top(xw, ys), Top(xe, ys), Top(xe, yn), fill));
                        model.Add((Top(xw, ys), Top(xe, yn), Top(xw, yn), fill));
                        plan.Add((Flat(xw, ys), Flat(xe, ys), Flat(xe, yn), fill));
                        plan.Add((Flat(xw, ys), Flat(xe, yn), Flat(xw, yn), fill));
                    }
                }
            }

            // the lines sit at the first tier, else at the ground's lowest point
            var level = _pond is not null ? _pond.Tiers[0].Level : _ground?.Range().Min ?? 0;

            if (_pond is not null)
            {
                Lines(_pond.Outline, true, level, model, plan, planZ + 0.01, toInternal);
            }

            // with no boundary picked, the survey's own rectangle
            if (_ground is not null && _boundary is null)
            {
                Lines(
                    [
                        new PondPoint(_ground.X0, _ground.Y0),
                        new PondPoint(_ground.X0 + _ground.Nx * _ground.Cell, _ground.Y0),
                        new PondPoint(_ground.X0 + _ground.Nx * _ground.Cell,
                            _ground.Y0 + _ground.Ny * _ground.Cell),
                        new PondPoint(_ground.X0, _ground.Y0 + _ground.Ny * _ground.Cell),
                    ], true, _ground.Range().Min,
                    model, plan, planZ + 0.01, toInternal);
            }

            // the picks while they run, else the picked boundary
            if (clicking is not null)
            {
                Lines(clicking, false, level, model, plan, planZ + 0.01, toInternal);
            }
            else if (_boundary is { Count: >= 3 } drawn)
            {
                Lines(drawn, true, level, model, plan, planZ + 0.01, toInternal);
            }

            _preview.ShowFlat(model, plan);
            _ui.RefreshActiveView();
        }

        /// <summary>
        /// Z the plan preview is drawn at: just under the view's cut plane, or
        /// zero in a view that is not a plan.
        /// </summary>
        private double PlanZ()
        {
            if (_view is not ViewPlan plan)
            {
                return 0;
            }
            var range = plan.GetViewRange();
            var level = _document.GetElement(range.GetLevelId(PlanViewPlane.CutPlane)) as Level
                ?? _view.GenLevel;
            // 0.2 ft under the cut plane, so the plan bands show in the view.
            return (level?.ProjectElevation ?? 0)
                + range.GetOffset(PlanViewPlane.CutPlane) - 0.2;
        }

        /// <summary>
        /// A polyline as 25 cm wide bands: in the model at the given level and
        /// flat on the plan.
        /// </summary>
        private static void Lines(
            IReadOnlyList<PondPoint> points, bool closed, double level,
            List<(XYZ P1, XYZ P2, XYZ P3, ColorWithTransparency C)> model,
            List<(XYZ P1, XYZ P2, XYZ P3, ColorWithTransparency C)> plan,
            double planZ, Transform toInternal)
        {
            // Bands sit 5 cm over the level so they are not hidden in a surface at that level.
            XYZ M(double x, double y) => toInternal.OfPoint(new XYZ(x, y, level + 0.05));
            XYZ F(double x, double y) { var f = toInternal.OfPoint(new XYZ(x, y, 0)); return new XYZ(f.X, f.Y, planZ); }
            // An open polyline skips the closing segment from last to first.
            var count = closed ? points.Count : points.Count - 1;

            for (var i = 0; i < count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                var length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (length < 1e-6)
                {
                    continue;
                }

                // 25 cm wide, along the joining segment
                var half = 0.125;
                // The segment turned by 90° and scaled to 0.125, so the band is 0.25 m wide across
                // it.
                var nx = -(b.Y - a.Y) / length * half;
                var ny = (b.X - a.X) / length * half;

                var corners = new[]
                {
                    (a.X + nx, a.Y + ny), (b.X + nx, b.Y + ny),
                    (b.X - nx, b.Y - ny), (a.X - nx, a.Y - ny),
                };

                model.Add((M(corners[0].Item1, corners[0].Item2), M(corners[1].Item1, corners[1].Item2),
                    M(corners[2].Item1, corners[2].Item2), OutlineColour));
                model.Add((M(corners[0].Item1, corners[0].Item2), M(corners[2].Item1, corners[2].Item2),
                    M(corners[3].Item1, corners[3].Item2), OutlineColour));

                plan.Add((F(corners[0].Item1, corners[0].Item2), F(corners[1].Item1, corners[1].Item2),
                    F(corners[2].Item1, corners[2].Item2), OutlineColour));
                plan.Add((F(corners[0].Item1, corners[0].Item2), F(corners[2].Item1, corners[2].Item2),
                    F(corners[3].Item1, corners[3].Item2), OutlineColour));
            }
        }

        private Level WorkLevel()
        {
            // A plan's own level; otherwise the highest level at or under the
            // ground's lowest point, else the lowest level there is.
            if (_view is ViewPlan && _view.GenLevel is { } own)
            {
                return own;
            }

            var levels = new FilteredElementCollector(_document).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            var low = _ground is null ? double.MaxValue
                : ToInternal.OfPoint(new XYZ(0, 0, _ground.Range().Min)).Z;
            // Falls back to the lowest level when no level sits at or under the ground's lowest
            // point; with no ground, low is double.MaxValue so the highest level is taken. An
            // empty level list would throw on First.
            return levels.LastOrDefault(l => l.ProjectElevation <= low + 1e-6) ?? levels.First();
        }

        /// <summary>
        /// Zooms the view onto the ground's rectangle at the working level.
        /// </summary>
        private void Zoom()
        {
            if (_ground is null)
            {
                return;
            }

            var toInternal = ToInternal;
            var first = toInternal.OfPoint(new XYZ(_ground.X0, _ground.Y0, 0));
            var second = toInternal.OfPoint(new XYZ(
                _ground.X0 + _ground.Nx * _ground.Cell, _ground.Y0 + _ground.Ny * _ground.Cell, 0));
            var z = WorkLevel().ProjectElevation;
            // Nothing is zoomed if the view is not open in the UI.
            _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view.Id)?.ZoomAndCenterRectangle(
                new XYZ(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y), z),
                new XYZ(Math.Max(first.X, second.X), Math.Max(first.Y, second.Y), z));
        }

        /// <summary>
        /// THE ONE TRANSACTION, all of it or none: this pond's own surfaces are
        /// deleted and built again, the existing ground is made (from a file) or
        /// kept, the finished ground excavates it, and the levels, sections and
        /// 3D view come with it.
        /// </summary>
        private void Create()
        {
            Work();
            if (_ground is null)
            {
                _bar.SetStatus("ยังไม่มีผิวดินเดิม — นำเข้า OBJ ก่อน", true);
                return;
            }
            if (_pond is null || _result is null)
            {
                // No pond yet: the existing ground is put into the file first.
                CreateGround();
                return;
            }

            var settings = _bar.Settings;
            var name = _bar.PondName;
            var toInternal = ToInternal;
            var level = WorkLevel();

            var watch = System.Diagnostics.Stopwatch.StartNew();
            Toposolid? existing = null;
            Toposolid finished;
            bool excavated;
            string toBoq;

            using (var transaction = new Transaction(_document, "บ่อน้ำ: " + name))
            {
                transaction.Start();

                // Revit's failures go to the preprocessor, so a failure rolls back the whole
                // transaction and Error holds the reason for the status.
                var quiet = new RevitPond.Quiet();
                var failures = transaction.GetFailureHandlingOptions();
                failures.SetFailuresPreprocessor(quiet);
                failures.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failures);
                // This pond's own surfaces, the one being edited, and the drawn outline.
                var ownMade = RevitPond.Made(_document, name, false).Select(p => p.Id).ToList();
                if (_pondId is not null && _document.GetElement(_pondId) is not null)
                {
                    ownMade.Add(_pondId);
                }
                if (_outlineId is not null && _document.GetElement(_outlineId) is not null)
                {
                    ownMade.Add(_outlineId);
                }
                // Distinct, since the edited pond may also be found by name, and deleting an
                // element twice throws.
                foreach (var id in ownMade.Distinct())
                {
                    _document.Delete(id);
                }

                // Only a ground read from a file is rebuilt; a ground picked from the model is
                // kept.
                if (_fromObj)
                {
                    foreach (var old in RevitPond.Made(_document, name, existing: true))
                    {
                        _document.Delete(old.Id);
                    }
                    existing = RevitPond.Make(_document,
                        Sample(_ground, TerrainInfo.Spacing(settings.Spacing, _ground.Count * _ground.Cell * _ground.Cell, 50000)),
                        toInternal, RevitPond.Type(_document, "Existing Ground(ผิวดินเดิม)"), level,
                        RevitPond.Mark(name, existing: true));
                    _ours.Add(existing.Id);
                    PutPhoto(existing, name);
                }
                else if (_existingId is not null)
                {
                    existing = _document.GetElement(_existingId) as Toposolid;
                }

                // Clipped to where the pond meets the ground, and sampled right up to it.
                var surface = PondSurface.Daylight(_ground, _pond, settings.Spacing, 0.25);
                // Points closer than a third of the spacing to the boundary are left out, so they
                // do not crowd the corners pinned there.
                var gap = settings.Spacing / 3;
                List<TerrainPoint> finish =
                [
                    .. PondSurface.Points(_result.Surface, _pond, settings.Spacing)
                        .Where(p => HeightGrid.Inside(surface, p.X, p.Y) && ToLoop(surface, p.X, p.Y) > gap),
                ];
                // …and the boundary's corners pinned at the surface's own height.
                finish.AddRange(surface.Select(p => _result.Surface.At(p.X, p.Y) is { } at
                    ? new TerrainPoint(p.X, p.Y, at) : default(TerrainPoint?))
                    .Where(p => p is not null).Select(p => p!.Value));
                finished = RevitPond.MakeWithin(_document, surface, finish, toInternal,
                    RevitPond.Type(_document, "Finished Ground(ผิวดินใหม่)"), level,
                    RevitPond.Mark(name, existing: false));
                _ours.Add(finished.Id);

                RevitPond.Phase(_document, existing, finished);
                RevitPond.SetVolumes(finished, _result.Cut, _result.Fill);
                RevitPond.Keep(finished, new PondRecord(
                    name, _bar.Edge, settings.SharedCoordinates, _drawn, _bar.Tiers()));
                // Both grounds first, so the finished one can excavate the existing one.
                _document.Regenerate();
                excavated = existing is not null && RevitPond.Excavate(existing, finished);

                var tiers = _bar.Tiers();
                RevitPondViews.Levels(_document, name,
                    PondViews.Levels(name, tiers), toInternal);

                var high = _ground.Range().Max;
                SitePlan(toInternal);
                // Views reach 2 m under the lowest tier and 3 m over the highest tier or ground.
                var bottom = tiers.Min(t => t.Level) - 2;
                var top = Math.Max(tiers.Max(t => t.Level), high) + 3;
                var (sectionA, sectionB) = PondViews.Sections(_pond, _result.Reach);
                RevitPondViews.Section(_document, name + " - A-A", sectionA, bottom, top, toInternal);
                RevitPondViews.Section(_document, name + " - B-B", sectionB, bottom, top, toInternal);

                // The 3D box reaches the pond's reach plus 10 m past its outline.
                var margin = _result.Reach + 10;
                RevitPondViews.Pond3D(_document, "3D - " + name,
                    (_pond.Outline.Min(p => p.X) - margin, _pond.Outline.Min(p => p.Y) - margin,
                        _pond.Outline.Max(p => p.X) + margin, _pond.Outline.Max(p => p.Y) + margin),
                    bottom, top, toInternal);

                // A commit that fails leaves the pond fields as they were, so the user can change
                // the tiers and try again.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    // Revit rejected a shape: the whole transaction rolls back.
                    _bar.SetStatus("Revit ไม่ยอมสร้าง Toposolid" + (quiet.Error is null ? "" : ": " + quiet.Error),
                        true);
                    Log.Warning("Pond {Name}: Toposolid refused: {Error}", name, quiet.Error);
                    return;
                }
            }

            _pondId = finished.Id;
            _outlineId = null;
            if (existing is not null)
            {
                _existingId = existing.Id;
            }

            // The earthwork lines into the estimate, under this pond's name.
            toBoq = "";
            if (_bar.ToBoq)
            {
                // The estimate store is found by the document's path, so an unsaved file sends
                // nothing.
                if (string.IsNullOrEmpty(_document.PathName))
                {
                    toBoq = " · ยังไม่ส่ง BOQ: บันทึกไฟล์ก่อน";
                }
                else
                {
                    using var store = EstimateStore.Open(
                        EstimateStore.PathFor(_document.PathName),
                        RevitScanReader.ProjectId(_document), DateTimeOffset.Now);

                    var surfaces = PondSurface.BoqLines(
                        "pond:" + name, name, _result.Cut, _result.Fill);
                    foreach (var line in surfaces)
                    {
                        store.SaveManualLine(line);
                    }
                    toBoq = " · ส่งเข้า BOQ แล้ว (งานดิน)";
                }
            }

            Log.Information(
                "Pond {Name}: cut {Cut:0} fill {Fill:0} m³, reach {Reach:0.0} m, existing {Existing} excavated {Cut2}, new #{New} in {Ms} ms",
                name, _result.Cut, _result.Fill, _result.Reach, existing?.Id.Value, excavated, finished.Id.Value,
                watch.ElapsedMilliseconds);

            _ui.RefreshActiveView();

            var summary = $"สร้างแล้ว {name}: ขุด {_result.Cut:N0} · ถม {_result.Fill:N0} ลบ.ม.{toBoq}"
                + $" · Level ชั้นบนสุด · วิว {name} - A-A, B-B / 3D - {name} · Ctrl+Z ย้อนได้ทั้งชุด";
            // After a pond is made the window is cleared for the next one under the next name; the
            // existing ground is kept.
            _drawn = [];
            _outlineId = null;
            _pondId = null;
            _fromObj = false;
            _bar.SetPondName(PondViews.NextName(name));
            Work();
            _bar.SetStatus($"{summary} · วาดแนวบ่อถัดไปได้เลย");
        }

        /// <summary>
        /// Nothing but the survey is in the model yet — build the existing
        /// ground with its site plan and 3D view, and stop there.
        /// </summary>
        private void CreateGround()
        {
            // Only a ground from a file is built; a ground picked from the model is already there.
            if (!_fromObj || _ground is null)
            {
                _bar.SetStatus("ผิวดินเดิมเป็น Toposolid ในไฟล์อยู่แล้ว — กด วาดแนวบ่อ เพื่อทำบ่อ", true);
                return;
            }

            var settings = _bar.Settings;
            var name = _bar.PondName;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Toposolid existing;
            ViewPlan plan;
            using (var transaction = new Transaction(_document, "บ่อน้ำ: ผิวดินเดิม"))
            {
                transaction.Start();

                var quiet = new RevitPond.Quiet();
                var failures = transaction.GetFailureHandlingOptions();
                failures.SetFailuresPreprocessor(quiet);
                failures.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failures);

                foreach (var old in RevitPond.Made(_document, name, existing: true))
                {
                    _document.Delete(old.Id);
                }
                existing = RevitPond.Make(_document,
                    Sample(_ground, TerrainInfo.Spacing(settings.Spacing, _ground.Count * _ground.Cell * _ground.Cell, 50000)),
                    ToInternal, RevitPond.Type(_document, "Existing Ground(ผิวดินเดิม)"), WorkLevel(),
                    RevitPond.Mark(name, existing: true));
                // Created in the first phase, when the project has more than one.
                if (_document.Phases.Size >= 2)
                {
                    existing.get_Parameter(BuiltInParameter.PHASE_CREATED)?.Set(_document.Phases[0].Id);
                }
                _ours.Add(existing.Id);
                PutPhoto(existing, name);

                plan = SitePlan(ToInternal);
                var (low, high) = _ground.Range();
                RevitPondViews.Ground3D(_document, "3D - ผิวดินเดิม",
                    (_ground.X0, _ground.Y0, _ground.X0 + _ground.Nx * _ground.Cell,
                        _ground.Y0 + _ground.Ny * _ground.Cell),
                    low - 2, high + 5, ToInternal);

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    _bar.SetStatus("Revit ไม่ยอมสร้าง Toposolid" + (quiet.Error is null ? "" : ": " + quiet.Error),
                        true);
                    return;
                }
            }

            _existingId = existing.Id;
            // Later creates keep this ground and do not build it again.
            _fromObj = false;   // the ground is IN the document now
            Log.Information("Pond: existing ground #{Id} made in {Ms} ms", existing.Id.Value, watch.ElapsedMilliseconds);
            _ui.RefreshActiveView();
            _ui.RequestViewChange(plan);
            _bar.SetStatus($"สร้างผิวดินเดิมแล้ว · เปิดแปลน {plan.Name} ให้เห็นทั้งพื้นที่"
                + " · กด วาดแนวบ่อ เพื่อทำบ่อต่อ · Ctrl+Z ย้อนได้");
        }

        /// <summary>
        /// The ground level and the site plan over the whole ground.
        /// </summary>
        private ViewPlan SitePlan(Transform toInternal)
        {
            var grid = _ground!;
            // The ground level is set from the highest point of the unclipped survey when there is
            // one.
            RevitPondViews.Levels(_document, "",
                [PondViews.GroundLevel(_raw?.Range().Max ?? grid.Range().Max)], toInternal);
            return RevitPondViews.SitePlan(
                _document, RevitPondViews.SitePlanName("ผิวดินเดิม"),
                WorkLevel(),
                (grid.X0, grid.Y0, grid.X0 + grid.Nx * grid.Cell,
                    grid.Y0 + grid.Ny * grid.Cell),
                grid.Range().Max, toInternal);
        }

        /// <summary>
        /// Shortest distance from a point to the polygon's own edges.
        /// </summary>
        private static double ToLoop(IReadOnlyList<PondPoint> loop, double x, double y)
        {
            var nearest = double.MaxValue;
            for (var i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                var vx = b.X - a.X;
                var vy = b.Y - a.Y;
                var length = vx * vx + vy * vy;
                // A zero-length edge (two equal corners) projects with t = 0, so the distance is
                // to that corner instead of a division by zero; t is clamped to 0..1 so the
                // nearest point stays on the segment.
                var t = length < 1e-12 ? 0 : Math.Clamp(((x - a.X) * vx + (y - a.Y) * vy) / length, 0, 1);
                var dx = a.X + vx * t - x;
                var dy = a.Y + vy * t - y;
                nearest = Math.Min(nearest, dx * dx + dy * dy);
            }
            return Math.Sqrt(nearest);
        }

        /// <summary>Ground points at the chosen spacing.</summary>
        private static IEnumerable<TerrainPoint> Sample(HeightGrid g, double spacing)
        {
            // Only whole spacing steps fit: a 100 m wide grid at 3 m spacing gives 33 columns, and
            // the last 1 m strip is not sampled.
            var nx = (int)Math.Floor(g.Nx * g.Cell / spacing);
            var ny = (int)Math.Floor(g.Ny * g.Cell / spacing);
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    // Each point sits in the middle of its spacing cell, so with spacing 2 the
                    // first point is 1 m in from X0 and Y0.
                    var x = g.X0 + (i + 0.5) * spacing;
                    var y = g.Y0 + (j + 0.5) * spacing;
                    // Cells with no height (outside a clip or a gap in the survey) give no point.
                    if (g.At(x, y) is double h)
                    {
                        yield return new TerrainPoint(x, y, h);
                    }
                }
            }
        }

        private sealed class Done(Action end) : IDisposable
        {
            public void Dispose() => end();
        }
    }

    /// <summary>
    /// A made pond, for editing: a Toposolid that carries a pond record.
    /// </summary>
    private sealed class Ponds : ISelectionFilter
    {
        /// <summary>
        /// Only Toposolids that carry a pond record can be picked.
        /// </summary>
        public bool AllowElement(Element elem) =>
            elem is Toposolid && RevitPond.Record(elem) is not null;
        /// <summary>
        /// Only whole elements are picked, never faces or edges.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Any surface, but not the existing ground already in use: when one is
    /// given, it and every surface marked as existing ground are left out.
    /// </summary>
    private sealed class Surfaces : ISelectionFilter
    {
        public Surfaces(ElementId? existing) => _existing = existing;
        private readonly ElementId? _existing;

        /// <summary>
        /// When an existing ground is in use, it and anything whose mark ends in the
        /// existing-ground word cannot be picked.
        /// </summary>
        public bool AllowElement(Element elem) =>
            RevitPond.IsSurface(elem) && (_existing is null || elem.Id != _existing)
            && (_existing is null
                || !(elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()
                        ?? "").EndsWith("ผิวดินเดิม", StringComparison.Ordinal));
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
