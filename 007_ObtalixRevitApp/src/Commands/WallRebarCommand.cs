/*
 * Runs a modeless wall-rebar tool inside Revit, keeping at most one window open through a static
 * Session field. Run and Open both close a live session before creating a new one. A Session is
 * tied to one document and seeded with the walls already selected. Its window events queue work
 * through RevitTask.Current: picking more walls, redrawing a flat preview once settings stop
 * changing, and building rebar. Each pick rereads the walls, isolates them with their own bars and
 * redraws. Apply uses one transaction with a sub-transaction per wall, so a failed wall rolls back
 * alone and nothing is kept when no wall succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Obtalix.Ui.Rebar;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// เหล็กเสริมผนัง · หน้าต่างเล็ก (WallRebarWindow): เลือกผนังหลายอันก่อน แล้ว
/// "เลือกผนังเพิ่ม" หลายรอบได้
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class WallRebarCommand : CommandBase
{
    /// <summary>หน้าต่างชุดนี้ · กดปุ่มอีกที = เอาขึ้นมาบนสุด ไม่เปิดซ้อน</summary>
    private static Session? _open;

    /// <summary>
    /// Brings the Revit main window forward before picking, so clicks in the view reach the pick
    /// prompt.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    protected override string CommandName => "Wall Rebar";

    /// <summary>
    /// A missing or family document stops with a message. A live session on the same document is
    /// brought to the front rather than opening a second window. A live session on any other
    /// document is closed and replaced.
    /// </summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }
        if (_open is { IsOpen: true })
        {
            if (_open.IsOn(document)) { _open.Activate(); return Result.Succeeded; }
            _open.Close();            // คนละไฟล์
        }
        _open = new Session(CommandName, ui!, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;       // ตัวหน้าต่างเรียก Commit เอง
    }

    /// <summary>เปิดพร้อมค่าที่จำไว้กับผนัง · มีชนิดเหล็กก็โหลดเข้าหน้าต่าง</summary>
    internal static void Open(UIDocument ui, IntPtr revit, HostRebarSettings? kept)
    {
        // Unlike Run, this replaces any live session, even one on the same document.
        if (_open is { IsOpen: true }) _open.Close();
        _open = new Session("Wall Rebar", ui, revit);
        // A null kept gives null settings, so nothing is loaded. Stored settings are loaded only
        // when they hold at least one bar type.
        var settings = kept?.Read<WallRebarSettings>();
        if (settings is { Types.Count: > 0 }) _open.Load(settings, kept!.Selected);
        _open.Start();
    }

    /// <summary>หน้าต่างหนึ่งรอบ · ผูกกับไฟล์ที่เปิดตอนสร้าง</summary>
    private sealed class Session
    {
    private readonly string _name;
    private readonly UIDocument _ui;
    private readonly IntPtr _revit;
    private readonly Document _document;
    private readonly WallRebarWindow _window;
    private readonly FootingTemplateViews.Isolation _isolation;
    private readonly StructurePreview _preview;
    /// <summary>ปิดหน้าต่างแล้ว · งานที่ค้างไม่วาดและไม่เด้งหน้าต่างคืน</summary>
    private bool _closed;
    /// <summary>
    /// Ids of the picked walls in pick order. Pick skips ids already present, and Reread drops ids
    /// that no longer resolve to a wall.
    /// </summary>
    private readonly List<ElementId> _picks = [];
    /// <summary>
    /// Debounce timer: each settings change restarts it, so changes at 0, 100 and 200 ms give a
    /// single redraw at about 450 ms.
    /// </summary>
    private readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Read results for _picks. A wall whose ReadWall returns null is left out here, but its id
    /// stays in _picks.
    /// </summary>
    private List<RevitWallRebar.Read> _walls = [];

    public Session(string name, UIDocument ui, IntPtr revit)
    {
        _name = name;
        _revit = revit;
        _ui = ui;
        _document = ui.Document;
        _window = new WallRebarWindow(
            RevitFootingTemplates.Bars(_document), RevitColumnRebar.CoverTypes(_document), FootingTemplateViews.Folder, revit);
        _isolation = new FootingTemplateViews.Isolation(ui, _name);
        _preview = StructurePreview.Start(_document);
        // The tick stops the timer first, so each quiet period draws only once.
        _redraw.Tick += (_, _) => { _redraw.Stop(); Run(Draw); };
        _window.SettingsChanged += () => { _redraw.Stop(); _redraw.Start(); };
        _window.PickMore += Pick;
        _window.Apply += () => Run(Apply);
        _window.Closed += () =>
        {
            _closed = true;               // ก่อน Run · ไม่งั้นจะเด้งหน้าต่างคืน
            _redraw.Stop();
            RevitTask.Current.Run(_name, _ =>
            {
                _preview.Stop();
                // The document may have closed before this queued work runs, so the view steps
                // check it. The preview is stopped in either case.
                if (_document.IsValidObject) _isolation.Restore();
                if (_document.IsValidObject) _ui.RefreshActiveView();
            });
        };
    }

    public bool IsOpen => !_closed;
    public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
    public void Activate() => _window.Activate();
    public void Close() => _window.Close();
    public void Load(WallRebarSettings settings, string selected) => _window.Load(settings, selected);

    public void Start()
    {
        // Only walls in the current selection seed the list; other selected elements are ignored.
        // Reread runs before Show, so the window already has walls and status when it appears.
        _picks.AddRange(_ui.Selection.GetElementIds().Select(_document.GetElement).OfType<Wall>().Select(w => w.Id));
        Reread();
        _window.Show();
    }

    /// <summary>
    /// Every queued action skips a closed document. Revit, invalid-operation and argument errors
    /// are logged and shown as a red status line, and the window stays open. Other exception types
    /// are not caught here.
    /// </summary>
    private void Run(Action work) => RevitTask.Current.Run(_name, _ =>
    {
        if (!_document.IsValidObject) return;      // ไฟล์ปิดไปแล้ว · ไม่พังตอนเปิดไฟล์ใหม่
        try { work(); }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or
            InvalidOperationException or ArgumentException)
        { Log.Warning(e, "Wall Rebar failed"); _window.SetStatus($"ทำไม่สำเร็จ — {e.Message}", true); }
    });

    private void Pick()
    {
        // The window stays hidden for the whole pick and is reactivated in the finally block
        // unless it was closed meanwhile.
        _window.Hide();
        RevitTask.Current.Run(_name, _ =>
        {
            // Undoes the isolation so that every wall in the view can be clicked, not only the
            // walls already picked.
            if (_document.IsValidObject) _isolation.Restore();
            SetForegroundWindow(_revit);                            // PickObject = รอคลิกในวิว · ไม่งั้นคลิกไม่รู้
            try
            {
                foreach (var reference in PickWithBar.Many(_ui, _revit, new RevitWallRebar.WallsOnly(),
                    "WallRebar", "Wall", "คลิกผนัง (Wall) หรือลากกรอบ · ระบบอ่านช่องประตู/หน้าต่างเอง · Finish = กลับไปที่หน้าต่าง"))
                {
                    // Only walls not yet in the list are added, so picking the same wall twice
                    // keeps one entry.
                    if (((Element?)_document.GetElement(reference) is Wall wall) && !_picks.Contains(wall.Id)) _picks.Add(wall.Id);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            finally
            {
                Reread();                              // จำนวน/สถิติต้องตามของจริง · ยกเลิกก็เช่นกัน
                // Esc/Finish อาจพาหน้าต่างไปหลัง Revit · ผู้ใช้มองไม่เห็น ค้นหาไม่พบ
                if (!_closed) _window.Activate();
            }
        });
    }

    /// <summary>อ่านผนังที่เก็บไว้ใหม่จาก Revit · เผื่อผู้ใช้ลบ/แก้ระหว่างเปิดหน้าต่าง</summary>
    private void Reread()
    {
        // Drops ids whose element was deleted or is no longer a wall since the last read.
        _picks.RemoveAll(id => _document.GetElement(id) is null or not Wall);
        _walls = _picks.Select(_document.GetElement).OfType<Wall>().Select(RevitWallRebar.ReadWall).OfType<RevitWallRebar.Read>().ToList();
        _window.SetWalls([.. _walls.Select(w => new WallRebarWindow.Picked(w.Wall.UniqueId, w.Plan, $"ผนัง {w.Wall.Id.Value} · {w.Title}"))]);

        // Total openings across picked walls. For example, walls with 2 and 1 openings give 3 in
        // the status.
        var sum = _walls.Sum(w => w.Plan.Openings.Count);
        // IsValidHost = ผนัง Structural หรือไม่
        var notStructural = _walls.Any(w => !RebarHostData.IsValidHost(w.Wall));
        _window.SetStatus(_walls.Count > 0
            ? $"เลือก {_walls.Count} ผนัง · ช่องเปิด {sum}" + (notStructural ? " · ผนังที่ไม่ใช่โครงสร้างจะติ๊ก Structural ให้ตอนสร้าง" : "")
            : "ยังไม่ได้เลือกผนัง — กด เลือกผนัง แล้วคลิกผนังในวิว · ตอนนี้แสดงผนังตัวอย่าง");
        // When the window is closed or the list is empty, isolation and selection are left alone.
        // Draw then shows an empty preview because _walls is empty or _closed is set.
        if (_closed || _picks.Count == 0) { Draw(); return; }
        _isolation.Isolate(_picks, RevitWallRebar.OwnedWithBars(_walls.Select(w => w.Wall)));   // เหล็ก = เหล็กชุดนี้ · ของคนอื่นไม่เอา
        // Clears the Revit selection after isolating the picked walls.
        _ui.Selection.SetElementIds(new List<ElementId>());   // ล้างที่เลือกไว้
        Draw();
    }

    /// <summary>ตัวอย่างก่อนกดสร้าง · เป็นเรขาคณิต ไม่สร้างของจริง</summary>
    private void Draw()
    {
        if (!_document.IsValidObject) return;          // ไฟล์ปิดไปแล้ว
        var solids =
            new List<(XYZ A, XYZ B, XYZ C, ColorWithTransparency)>();
        // After close, the list stays empty, so ShowFlat clears the preview instead of drawing.
        if (!_closed)
            foreach (var wall in _walls)
            {
                // Plans each wall with the bar type and settings the window holds now, so the
                // preview matches what Apply would build.
                var plan = WallRebarPlanner.Plan(wall.Plan, _window.Selected, _window.Settings);
                foreach (var tube in WallRebarPreview.Tubes(wall.Plan, plan))
                {
                    // A transparency of 0 makes the preview tubes opaque.
                    var colour = new ColorWithTransparency((uint)tube.Colour.R, (uint)tube.Colour.G, (uint)tube.Colour.B, 0);
                    // Each bar becomes a six-sided open tube of triangles. RevitWallRebar.World
                    // maps each vertex from the wall's plan into model coordinates.
                    foreach (var tri in FrSolid.Tube(tube.Path, tube.D, false, sides: 6, caps: false))
                        solids.Add((RevitWallRebar.World(wall, tri.A), RevitWallRebar.World(wall, tri.B), RevitWallRebar.World(wall, tri.C), colour));
                }
            }
        _preview.ShowFlat(solids);
        _ui.RefreshActiveView();
    }

    /// <summary>
    /// Builds rebar for every read wall using the window's current settings and counts walls made,
    /// rebar sets, notes and errors. Notes can be marking a wall as Structural or warnings from
    /// Make.
    /// </summary>
    private void Apply()
    {
        var settings = _window.Settings;
        var made = 0;
        var sets = 0;
        var notes = new List<string>();
        var errors = new List<string>();
        var ids = new List<ElementId>();
        using (var transaction = new Transaction(_document, "Wall Rebar: เหล็กเสริมผนัง"))
        {
            transaction.Start();
            var options = transaction.GetFailureHandlingOptions();
            // Attaches the QuietWarnings preprocessor to the whole transaction, so it also applies
            // inside every per-wall sub-transaction.
            options.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings(_name));
            transaction.SetFailureHandlingOptions(options);
            // เลือกหลายอัน · อันเสียมีได้ ไปต่อที่เหลือ · ทีละอัน transaction ย่อย
            foreach (var item in _walls)
            {
                // Per-wall sub-transaction: a failing wall rolls back its own changes, including a
                // Structural flag it set, while the other walls go on.
                using var attempt = new SubTransaction(_document);
                attempt.Start();
                try
                {
                    // The Structural flag is set only when the wall is not a valid host and the
                    // parameter can be written.
                    if (!RebarHostData.IsValidHost(item.Wall) &&
                        item.Wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT) is { IsReadOnly: false } structural)
                    {
                        // ผนังไม่ติ๊ก Structural · ติ๊กให้
                        structural.Set(1);
                        // Regenerates so that the IsValidHost check below sees the changed flag.
                        _document.Regenerate();
                        notes.Add($"ผนัง {item.Wall.Id.Value}: ติ๊ก Structural ให้แล้ว");
                    }
                    if (!RebarHostData.IsValidHost(item.Wall))
                    {
                        attempt.RollBack();
                        errors.Add($"ผนัง {item.Wall.Id.Value}: รับเหล็กไม่ได้");
                        continue;
                    }
                    var plan = WallRebarPlanner.Plan(item.Plan, _window.Selected, settings);
                    var (newIds, warns) = RevitWallRebar.Make(item, plan, settings);
                    // Stores the settings used on the wall inside the same sub-transaction, so
                    // they roll back together with that wall's bars.
                    RevitRebarHosts.Write(item.Wall, HostRebarSettings.Of("wall", null, settings, _window.Selected));
                    attempt.Commit();
                    made++;
                    sets += newIds.Count;
                    notes.AddRange(warns);
                    ids.AddRange(newIds);
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or
                    InvalidOperationException or ArgumentException)
                { attempt.RollBack(); errors.Add($"ผนัง {item.Wall.Id.Value}: {e.Message}"); Log.Warning(e, "Wall rebar failed in a wall"); }
            }
            if (ids.Count > 0)
            {
                _document.Regenerate();                 // ก่อนถอด · เรขาคณิตต้องอยู่จริง
                RevitWallRebar.Unobscure(_ui.ActiveView, ids);
            }
            // Recolours the new bars in the active view only when the window's Override option is
            // on. Colours come from WallRebarPictures.
            if (_window.Override && ids.Count > 0)
                RevitWallRebar.Paint(_ui.ActiveView, ids, r =>
                {
                    var c = WallRebarPictures.Of(r);
                    return (c.R, c.G, c.B);
                });
            if (made > 0) transaction.Commit(); else transaction.RollBack();   // ไม่มีผนังสำเร็จ = ไม่เปลี่ยนโมเดล
        }
        Log.Information("Wall Rebar: {Done} walls, {Sets} made, {Failed} failed: {Notes}",
            made, sets, errors.Count, string.Join(" | ", notes.Distinct()));
        // The built rebar now shows in the model, so the preview geometry is cleared.
        if (made > 0)
            _preview.ShowFlat(Array.Empty<(XYZ A, XYZ B, XYZ C, ColorWithTransparency)>());  // ลงของจริง จอเหลือของจริง
        // The window closes only on full success: at least one wall made, and no errors or notes.
        // Otherwise it stays open to show what happened.
        if (made > 0 && errors.Count == 0 && notes.Count == 0)
        {
            _window.Close();          // เรียบร้อย · ปิดหน้าต่าง
            return;
        }
        // Rereads the walls so the list, status and preview reflect the model after the build.
        Reread();
        // Errors come first, then distinct notes, capped at three. For example, 2 errors and 4
        // notes show both errors and the first note.
        var lines = errors.Concat(notes.Distinct()).Take(3).ToList();     // ✕ ก่อน แล้วหมายเหตุ
        // The status is flagged as an error when any wall failed or no wall was made.
        _window.SetStatus(
            made > 0
                ? $"สร้างแล้ว {made} ผนัง · {sets} ชุด" + (lines.Count > 0 ? " · " + string.Join(" · ", lines) : "")
                : $"สร้างไม่สำเร็จ — ไม่มีอะไรเปลี่ยนในโมเดล" + (lines.Count > 0 ? " · " + string.Join(" · ", lines) : ""),
            errors.Count > 0 || made == 0);
    }
    }
}
