/*
 * Runs a Revit command that keeps a single framing window per session, collects walls, floors,
 * ceilings or roofs as hosts, previews the planned framing members as coloured solids and, on
 * Apply, places them in one transaction. Hosts come from the starting selection, from picking
 * mode, or from selections made in Revit while the window stays open. Each change to the hosts
 * rereads their faces and redraws the preview. Window edits are saved to a per-user JSON file and
 * redrawn after a 250 ms pause. Model work is handed to RevitTask.Current.Run, and closing the
 * window unhooks the selection event and stops the preview.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace Obtalix.Revit.App.Commands;

/// <summary>วางโครงจากหน้า/ผิว</summary>
public sealed class FramingStructureCommand : CommandBase
{
    /// <summary>หน้าต่างนี้เปิดอยู่ไหม · ใบที่เปิดให้ไปโฟกัส แทนเปิดใหม่</summary>
    private static Session? _open;

    /// <summary>ดึงหน้าต่าง Revit ขึ้นมาทับ Obtalix ก่อนเลือกชิ้น</summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// This name also labels the session's RevitTask calls, the picking bar and log lines.
    /// </summary>
    protected override string CommandName => "Framing Structure";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        // Family documents are refused as well as a missing active document, so the window only
        // ever opens on a project model.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }
        // A live session on the same model is brought forward instead of reopened. A live session
        // on another model is closed first, so picks from one file never reach another. A closed
        // or absent session falls through to a new one.
        if (_open is { IsOpen: true } live)
            if (live.IsOn(document))
            {
                live.Activate();
                return Result.Succeeded;
            }
            else
            {
                live.Close();
            }
        // The static reference is replaced by the new session. Start then reads the current
        // selection and shows the window.
        _open = new Session(CommandName, commandData.Application, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    private sealed class Session
    {
        /// <summary>
        /// Converts between Revit's internal feet and the millimetre points used by the framing
        /// core, so 1 ft equals 304.8 mm.
        /// </summary>
        private const double MillimetresPerFoot = 304.8;

        private readonly string _name;
        private readonly UIDocument _ui;
        private readonly IntPtr _revit;               // หน้าต่าง Revit — ดึงขึ้นทับ Obtalix ตอนเลือกชิ้น
        private readonly Document _document;
        private readonly FramingWindow _window;
        private readonly StructurePreview _preview;
        private readonly UIApplication _application;
        /// <summary>ไอดีชิ้นที่คลิก เพื่อไม่เด้งเข้าใหม่ พร้อม "โชว์ในแบบ" ตอนเปิดบน selection เดิม</summary>
        private ElementId? _marked;
        /// <summary>
        /// Set by the window's Closed handler and checked by Pick, Selected and Draw, so late
        /// callbacks neither reshow the window nor draw members.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Holds element ids in pick order with no duplicates. Reread prunes it and rebuilds _hosts
        /// from it.
        /// </summary>
        private readonly List<ElementId> _picks = [];
        private List<(Element Element, IReadOnlyList<FramingFace> Faces)> _hosts = [];
        /// <summary>ไม่ยิงทุก event — รีเฟรชแค่เสี้ยววินาทีหลังหยุดขยับ (หน่วง .25 วิ · รอค่าที่เพิ่งเปลี่ยนนิ่ง)</summary>
        private readonly System.Windows.Threading.DispatcherTimer _redraw = new()
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };

        public Session(string name, UIApplication application, UIDocument ui, IntPtr revit)
        {
            _name = name;
            _application = application;
            _ui = ui;
            _revit = revit;
            _document = ui.Document;
            // The window starts with no hosts, the saved per-kind settings, the document's custom
            // sections and the Revit handle.
            _window = new FramingWindow([], FramingStructureCommand.Kept.Load(), RevitFraming.Customs(_document), revit);
            // Marking goes through Run, so changing the Revit selection happens in an API context.
            _window.ShownChanged += key => Run(() => Mark(key));
            // คลิก/ลากในโมเดลจริง —เพิ่มชิ้นเข้ารายการแม้หน้าต่างนี้เปิดค้าง (เลือกคั่น Ctrl/Shift เข้าได้.เช่นตบชิ้นย่อย)
            _application.SelectionChanged += Selected;
            _preview = StructurePreview.Start(_document);
            _redraw.Tick += (_, _) =>
            {
                // Stopping first makes each burst of edits fire one redraw, not a repeating tick.
                _redraw.Stop();
                Run(Draw);
            };
            // Each edit saves settings and restarts the timer. Three edits 100 ms apart give a
            // single redraw 250 ms after the last one.
            _window.Changed += () =>
            {
                FramingStructureCommand.Kept.Save(_window.Settings);
                _redraw.Stop();
                _redraw.Start();   // ไม่สร้างจริง · Revit เรียกได้ตอนเปิดหน้าต่าง
            };
            _window.SaveStandard += () =>
            {
                FramingStructureCommand.Kept.Save(_window.Settings);
                _window.SetStatus($"บันทึกค่าของ{RevitFraming.Thai(_window.Kind.GetValueOrDefault())}เป็นค่าเริ่มต้นแล้ว (ทุกชนิดจำแยกกัน)", false);
            };
            _window.PickMore += Pick;
            _window.Apply += () => Run(Apply);
            _window.Closed += () =>
            {
                // Set before the queued cleanup runs, so any Draw still pending renders an empty
                // preview.
                _closed = true;
                _redraw.Stop();
                // Unsubscribing, stopping the preview and refreshing the view are queued like
                // other model work.
                RevitTask.Current.Run(_name, _ =>
                {
                    _application.SelectionChanged -= Selected;
                    _preview.Stop();
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                });
            };
        }

        /// <summary>ยังเปิดให้ใช้ไหม</summary>
        public bool IsOpen => !_closed;

        /// <summary>โมเดลนี้ใช่ไหม · กันจำ selection ข้ามไฟล์</summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        /// <summary>โฟกัสขึ้นหน้าปัจจุบัน</summary>
        public void Activate() => _window.Activate();

        /// <summary>ปิด — ไว้เปิดของใหม่</summary>
        public void Close() => _window.Close();

        /// <summary>เอาที่เลือกมาแสดง · เลือกอะไรใส่ไม่ได้ ถามว่าให้เลือกใหม่เอาไหม</summary>
        public void Start()
        {
            // Only elements that Offered accepts are taken from the selection already made in
            // Revit.
            _picks.AddRange(_ui.Selection.GetElementIds().Where(id => _document.GetElement(id) is { } e && RevitFraming.Offered(e)));
            Reread();
            _window.Show();
            // With nothing usable selected, picking starts right after the window appears.
            if (_picks.Count == 0) Pick();
        }

        /// <summary>ทำในสภาวะ Revit ได้เท่านั้น ทำไม่สำเร็จแจ้งในหน้าต่างแทนเงียบ</summary>
        private void Run(Action work)
            => RevitTask.Current.Run(_name, _ =>
            {
                // When the model has been closed, the work is dropped without a message.
                if (!_document.IsValidObject) return;   // เปิดทิ้งไว้แล้วปิดไฟล์ ปุ่มค้าง event ยังเข้า
                try { work(); }
                catch (Exception ex) when (ex is ApplicationException or System.InvalidOperationException or System.ArgumentException)
                {
                    Serilog.Log.Warning(ex, "Framing Structure failed");
                    _window.SetStatus("ทำไม่สำเร็จ — " + ex.Message, true);
                }
            });

        /// <summary>เก็บชิ้น "ทุกรายการที่เลือก" แล้วย้อนกลับหน้าต่าง ให้เติมอีกได้เรื่อยๆ</summary>
        private void Pick()
        {
            // The window is hidden and Revit brought forward so the model view can be clicked
            // during picking.
            _window.Hide();
            RevitTask.Current.Run(_name, _ =>
            {
                SetForegroundWindow(_revit);
                try
                {
                    // An element picked again keeps its single existing entry.
                    foreach (var reference in PickWithBar.Many(_ui, _revit, new Hosts(), "FramingStructure", _name,
                        "คลิกผนัง · พื้น · ฝ้า · หลังคา หรือลากกรอบ (หลายชิ้น) · Finish = กลับไปที่หน้าต่าง"))
                        if (!_picks.Contains(reference.ElementId)) _picks.Add(reference.ElementId);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                }
                finally
                {
                    // Runs after both Finish and a cancelled pick, so the list is refreshed either
                    // way. The window reappears only if it was not closed meanwhile.
                    Reread();
                    if (!_closed)
                    {
                        _window.Show();
                        _window.Activate();
                    }
                }
            });
        }

        private void Selected(object? sender, SelectionChangedEventArgs e)
        {
            // Ignores events after closing, from other documents, or after the model is gone.
            if (_closed || !_document.IsValidObject || !e.GetDocument().Equals(_document)) return;
            var selected = e.GetSelectedElements().Where(id => _document.GetElement(id) is { } element && RevitFraming.Offered(element)).ToList();
            // Mark's own SetElementIds raises this event again with the marked element alone, and
            // this check stops that echo from re-entering.
            if (selected.Count == 0 || (selected.Count == 1 && selected[0] == _marked)) return;   // คลิกกลางอากาศ · คลิกสังเคราะห์คืนๆ (ไฮไลต์/เลเยอร์)
            var added = false;
            foreach (var id in selected)
                if (!_picks.Contains(id))
                {
                    _picks.Add(id);
                    added = true;
                }
            // The last selected element becomes the marked one. Its id, written as an invariant
            // string to match FramingView keys, tells the window which row to show.
            _marked = selected[^1];
            Reread(selected[^1].Value.ToString(CultureInfo.InvariantCulture));
            // Reselecting elements already listed still moves the shown row but leaves the status
            // untouched.
            if (added) _window.SetStatus($"เพิ่มชิ้นที่เลือกใน Revit แล้ว · {selected.Count} ชิ้น", false);
        }

        /// <summary>ไฮไลต์/โชว์ชิ้นที่รายการนี้ชี้ ให้ไล่เห็นว่าเพดาน/หลังคาชิ้นไหนเป็นชิ้นไหน</summary>
        private void Mark(string key)
        {
            // The key is the invariant id string built in Reread. Null or unparsable keys are
            // ignored.
            if (!_document.IsValidObject || key is null || !long.TryParse(key, out var id)) return;
            _marked = new ElementId(id);
            _ui.Selection.SetElementIds([_marked]);
        }

        /// <summary>อ่านชิ้นที่เก็บไว้ใหม่หาแผ่นหน้าของแต่ละชิ้น</summary>
        private void Reread(string? show = null)
        {
            // Drops ids whose elements were deleted or are no longer offered, so later GetElement
            // calls return usable elements.
            _picks.RemoveAll(id => _document.GetElement(id) is not { } element || !RevitFraming.Offered(element));
            // Hosts yielding no faces are left out of the list but their ids stay in _picks.
            _hosts = _picks.Select(_document.GetElement)
                .Select(e => (Element: e, Faces: RevitFraming.Faces(e)))
                .Where(h => h.Faces.Count > 0).ToList();
            // Origins are scaled to millimetres by Point, while U, V and N stay unit vectors via
            // Dir.
            _window.SetHosts(_hosts.Select(h => new FramingView(h.Element.Id.Value.ToString(CultureInfo.InvariantCulture),
                    RevitFraming.Name(h.Element), RevitFraming.Kind(h.Element),
                    h.Faces.Select(f => new FramingFaceView(Point(f.Origin), Dir(f.U), Dir(f.V), Dir(f.N), f.ThicknessMm, f.Panel)).ToList()))
                .ToList(), show);
            // Every reread also redraws the preview.
            Draw();
        }

        /// <summary>เส้นตาม"หน้าตัด" — พื้นทึบหนาเท่าท่อน × ยาวเท่าช่วงโล่ง · แบบเดียวกับที่สร้างจริง (เลื่อนครึ่ง + ระยะชน)</summary>
        private void Draw()
        {
            if (!_document.IsValidObject) return;
            var prisms = new List<(XYZ A, XYZ B, XYZ C, XYZ N0, XYZ N1, XYZ N2, ColorWithTransparency Colour)>();
            // After closing, the loop is skipped and ShowSolid receives an empty list, clearing
            // the preview.
            if (!_closed) foreach (var host in _hosts)
            {
                // Settings are chosen by host kind, so a wall and a roof in the same run can frame
                // differently.
                var settings = _window.Settings[RevitFraming.Kind(host.Element)];
                foreach (var face in host.Faces)
                    foreach (var member in FramingPlanner.Plan(face.Panel, settings))
                    {
                        var part = settings.Part(member.Role);
                        // The offset passed to face.At is half the host thickness plus the part's
                        // shift. A 200 mm face with a 10 mm shift gives 110.
                        var surface = face.ThicknessMm / 2 + part.Shift;
                        // The member's opening direction on the face is reversed when the part is
                        // flipped.
                        var heading = (face.U * member.Open.U + face.V * member.Open.V) * (part.Flip ? -1 : 1);
                        var colour = FramingWindow.Colour(member.Role);
                        // A transparency of 0 draws the member opaque in its role colour.
                        var paint = new ColorWithTransparency((uint)colour.R, colour.G, colour.B, 0);
                        var close = Point(face.At(member.A.U, member.A.V, surface));
                        var far = Point(face.At(member.B.U, member.B.V, surface));
                        // รูป = รูปเดียวกับชิ้นที่จะสร้าง (พื้นทึบ "หรือ" เปิด) สีต่อส่วน
                        foreach (var side in FramingProfiles.Solid(part.Section, close, far, Dir(heading), Dir(face.N)))
                        {
                            var a = Xyz(side.A);
                            var b = Xyz(side.B);
                            var c = Xyz(side.C);
                            // Each triangle's normal comes from the cross product of two edges.
                            var pn = (b - a).CrossProduct(c - a);
                            // Degenerate triangles take the face normal, so Normalize is never
                            // called on a near-zero vector.
                            pn = pn.GetLength() < 1e-12 ? face.N : pn.Normalize();
                            // All three vertices share one normal, giving flat shading per
                            // triangle.
                            prisms.Add((a, b, c, pn, pn, pn, paint));
                        }
                    }
            }
            _preview.ShowSolid(prisms);
            _ui.RefreshActiveView();
        }

        /// <summary>
        /// Divides millimetres by 304.8, so 3048 mm becomes 10 ft.
        /// </summary>
        private static XYZ Xyz(FrPt p) => new(p.X / MillimetresPerFoot, p.Y / MillimetresPerFoot, p.Z / MillimetresPerFoot);

        private static FrPt Point(XYZ p) => new(p.X * MillimetresPerFoot, p.Y * MillimetresPerFoot, p.Z * MillimetresPerFoot);

        /// <summary>ทิศเป็นเวกเตอร์หน่วย ไม่แปลงเป็นมิลลิ</summary>
        private static FrPt Dir(XYZ d) => new(d.X, d.Y, d.Z);

        /// <summary>สร้างจริง · ทั้งชุดในทรานแซกชันเดียว · Ctrl+Z ย้อนได้ทั้งชุด</summary>
        private void Apply()
        {
            // Rereads first, so deleted elements are dropped and faces match the current model.
            Reread();
            if (_hosts.Count == 0)
            {
                _window.SetStatus("ยังไม่ได้เลือกชิ้น", true);
                return;
            }
            var made = 0;
            var skipped = new List<string>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            using (var transaction = new Transaction(_document, "Framing Structure: โครง"))
            {
                transaction.Start();
                var options = transaction.GetFailureHandlingOptions();
                // Warnings raised during creation go to the quiet-warnings preprocessor instead of
                // the usual handling.
                options.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings(_name));
                transaction.SetFailureHandlingOptions(options);

                foreach (var host in _hosts)
                {
                    var settings = _window.Settings[RevitFraming.Kind(host.Element)];
                    var sections = new Dictionary<FramingRole, FamilySymbol>();
                    // Each enabled role gets a family symbol. A role without a section is recorded
                    // as skipped and left out of the dictionary passed to Make.
                    foreach (var role in Enum.GetValues<FramingRole>())
                        if (settings.Part(role).On)
                        {
                            var section = RevitFraming.Section(_document, settings.Part(role));
                            if (section is not null) sections[role] = section;
                            else skipped.Add(RevitFraming.Name(host.Element) + ": ไม่พบหน้าตัด" + FramingWindow.Word(role));
                        }
                    // The member count comes from Make's return value, summed over hosts.
                    made += RevitFraming.Make(_document, host.Element, host.Faces, settings, sections);
                }
                transaction.Commit();
            }
            // After committing, settings are saved and the preview cleared, since the real members
            // now show.
            FramingStructureCommand.Kept.Save(_window.Settings);
            _preview.ShowSolid([]);
            _ui.RefreshActiveView();
            Serilog.Log.Information("Framing Structure: {Hosts} element(s), {Made} member(s) in {Ms} ms", _hosts.Count, made, clock.ElapsedMilliseconds);
            // The status is flagged when anything was skipped. The count uses group separators, so
            // 1234 shows as 1,234.
            _window.SetStatus($"สร้างโครงแล้ว {made:#,0} ท่อน บน {_hosts.Count} ชิ้น"
                + (skipped.Count > 0 ? " · ข้าม " + string.Join(" · ", skipped) : "") + " · Ctrl+Z ย้อนได้ทั้งชุด",
                skipped.Count > 0);
        }

        /// <summary>เลือกได้เฉพาะชิ้นที่ใส่โครงได้</summary>
        private sealed class Hosts : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitFraming.Offered(element);
            /// <summary>
            /// Returning false limits picking to whole elements, not faces or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }

    /// <summary>รายการโครงที่ใช้ล่าสุด — ไฟล์เดียวของผู้ใช้ ไม่ผูกกับไฟล์โมเดล</summary>
    private static class Kept
    {
        /// <summary>
        /// The file sits in the user's roaming application data, shared by every model.
        /// </summary>
        private static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "framing-profiles.json");

        public static Dictionary<FramingHost, FramingSettings> Load()
        {
            // Read and format errors are logged and yield empty settings. Other exceptions
            // propagate.
            try
            {
                if (System.IO.File.Exists(File))
                {
                    var kept = JsonSerializer.Deserialize<Dictionary<FramingHost, FramingSettings>>(System.IO.File.ReadAllText(File));
                    // A file holding JSON null deserializes to null and falls through to empty
                    // settings.
                    if (kept is not null) return kept;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or JsonException or NotSupportedException)
            {
                Serilog.Log.Warning(ex, "Framing Structure: settings not read");
            }
            return [];
        }

        public static void Save(IReadOnlyDictionary<FramingHost, FramingSettings> settings)
        {
            try
            {
                // The folder is created on each save. IOException failures are logged, and the
                // window keeps its settings regardless.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(settings));
            }
            catch (System.IO.IOException ex)
            {
                Serilog.Log.Warning(ex, "Framing Structure: settings not kept");
            }
        }
    }
}
