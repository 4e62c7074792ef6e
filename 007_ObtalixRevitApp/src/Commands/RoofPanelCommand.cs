/*
 * Runs a modeless bar that lays adaptive curtain panels on picked roof, floor and wall faces. Run
 * checks the document and the loaded panel types, then brings forward, or replaces, the single
 * static Session. Session routes bar events through Request, which holds work back while a face
 * pick is waiting, and through Task, which runs it via RevitTask with busy state and error
 * reporting. Pick fills the face list, Show recomputes the per-kind tally, and Create calls Make
 * once per host element inside one transaction group. Settings keeps each kind's family and
 * spacing in a tab-separated file between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Changes;
using Obtalix.Core.RoofCovering;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Roof Panel — ดู <see cref="RoofPanelBar"/>
///
/// <para>เลือกผิวหลังคา / พื้น / ผนัง แล้ววางแผ่น Curtain Panel แบบ Pattern ลงบนผิว แต่ละชิ้นสร้างเป็น
/// Mass แยกของตัว ชุดที่ยังไม่เลือกแผ่นข้าม ค่าแผ่นและระยะของแต่ละชุดจำไว้ใช้รอบหน้า</para>
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RoofPanelCommand : CommandBase
{
    protected override string CommandName => "Roof Panel";

    /// <summary>
    /// Static, so one bar at most exists across command invocations.
    /// </summary>
    private static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? ui = commandData.Application.ActiveUIDocument;
        Document? document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        // Checked up front so the bar never opens with an empty family list.
        if (RevitRoofPanel.PanelTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีแผ่น Curtain Panel แบบ Pattern (Adaptive) — โหลดแฟมิลี่แผ่น (เช่นกระเบื้อง) ก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Failed;
        }

        // เปิดอยู่กับไฟล์เดียวกัน → เรียกขึ้นมา ไม่งั้นปิดของเดิมก่อน
        if (_open?.IsOpen == true)
        {
            // Same document brings the open bar forward; a different document closes it so the new
            // session replaces it.
            if (_open.IsOn(document)) { _open.Activate(); return Result.Succeeded; }
            _open.Close();
        }
        // ui is non-null here because document came from it.
        _open = new Session(this, commandData.Application, ui!);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One open bar. All state of a run lives here.</summary>
    private sealed class Session
    {
        private readonly RoofPanelCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        /// <summary>
        /// Main window handle, used to parent the bar and progress window and to send keys that
        /// finish or cancel a pick.
        /// </summary>
        private readonly nint _revit;
        private readonly RoofPanelBar _bar;
        /// <summary>
        /// Keyed by panel name; the GroupBy below keeps the first symbol when two types share a
        /// name.
        /// </summary>
        private readonly Dictionary<string, FamilySymbol> _types;

        /// <summary>Docked in the pane when it takes the side; otherwise the side stays in the bar.</summary>
        private readonly bool _docked;

        /// <summary>
        /// True while PickObjects blocks inside a Revit task; FinishPick, CancelPick and Request
        /// all depend on it.
        /// </summary>
        private bool _picking;
        private (string What, Action Work)? _pending;   // asked while a pick waits — run right after
        /// <summary>
        /// Kept across picks and passed back as preselection, so a new pick starts from the faces
        /// already chosen.
        /// </summary>
        private readonly List<Reference> _faces = [];

        public Session(RoofPanelCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;
            _types = RevitRoofPanel.PanelTypes(_document).GroupBy(RevitRoofPanel.Name).ToDictionary(g => g.Key, g => g.First());

            Dictionary<PanelHost, (string? Family, double U, double V)> kept = Settings.Load();
            List<string> names = [.. _types.Keys];
            // A kind with no saved entry gets 340 by 300 spacing, and only Roof gets a default
            // family (the first name); Floor and Wall start unset.
            Dictionary<PanelHost, (string? Family, double U, double V)> start = Kinds.ToDictionary(
                k => k,
                k => kept.TryGetValue(k, out var saved)
                    ? saved
                    : (k == PanelHost.Roof ? names.FirstOrDefault() : null, 340d, 300d));

            _bar = new RoofPanelBar(names, start, _revit);
            // Put returns whether the pane took the side content; if not, the bar shows it itself.
            _docked = ObtalixPane.Put(application, _bar.Side);
            if (!_docked)
                _bar.KeepSideInBar();

            _bar.Pick += () => Request("pick", Pick);
            // Keys are sent only while a pick waits; otherwise these clicks do nothing.
            _bar.FinishPick += () =>
            {
                if (_picking)
                    RevitPickKeys.Finish(_revit);
            };
            _bar.CancelPick += () =>
            {
                if (_picking)
                    RevitPickKeys.Cancel(_revit);
            };
            // Settings are saved before the tally is refreshed, so a later failure still keeps the
            // edit.
            _bar.Changed += () =>
            {
                Keep();
                Request("settings", () => Show(null));
            };
            _bar.Create += () => Request("create", Create);
            // Clears the pane only if it still shows this bar's side, leaving another bar's
            // content in place.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, a =>
            {
                if (_docked && ReferenceEquals(ObtalixPane.Content, _bar.Side))
                    ObtalixPane.Put(a, null);
            });
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// IsValidObject is tested first because a closed document can no longer be compared.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start() => _bar.Show();

        /// <summary>
        /// Item1 and Item2 of Spacing are stored as U and V, matching along and across in Show and
        /// Create.
        /// </summary>
        private void Keep() =>
            Settings.Save(Kinds.ToDictionary(k => k, k => (_bar.Family(k), _bar.Spacing(k).Item1, _bar.Spacing(k).Item2)));

        /// <summary>
        /// Example: a pick waits and Create is clicked; Create is stored, cancel keys go to Revit,
        /// PickObjects throws, and Pick's finally then runs Create through Task. A second request
        /// before that replaces the first.
        /// </summary>
        private void Request(string what, Action work)
        {
            if (_picking)   // a pick is waiting — cancel it, THEN this
            {
                _pending = (what, work);
                RevitPickKeys.Cancel(_revit);
                return;
            }
            Task(what, work);
        }

        /// <summary>
        /// Checks run inside the Revit task, because the bar or document may have closed while the
        /// work was queued.
        /// </summary>
        private void Task(string what, Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    if (_bar.IsClosed)
                        return;
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        CommandBase.Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    work();
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Revit's cancel exception is let through; any other failure is logged and
                    // shown as an error status.
                    Log.Error(ex, "Roof Panel: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true, false);
                }
                finally
                {
                    // A closed bar is not touched again.
                    if (!_bar.IsClosed)
                        _bar.SetBusy(false);
                }
            });
        }

        private void Pick()
        {
            _picking = true;
            _bar.SetPicking(true);
            // Busy is cleared so Finish and Cancel stay clickable while PickObjects blocks.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("คลิกผิวหลังคา / พื้น / ผนัง ด้านที่จะวางแผ่น: Ctrl+คลิก = เพิ่ม · ✓ Finish = จบ", false, true);
                IList<Reference> picked = _ui.Selection.PickObjects(
                    ObjectType.Face,
                    new FlatFaces(_document),
                    "Roof Panel — คลิกผิวที่จะวางแผ่น แล้วกด Finish",
                    _faces.ToList());
                // PickObjects returns the full set, preselection included, so the list is replaced
                // rather than appended.
                _faces.Clear();
                _faces.AddRange(picked);
                Show(null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled pick keeps the previous faces and only refreshes the status.
                Show(null);
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false);
                // Flags are cleared first so the pending work runs directly instead of being
                // deferred again.
                if (_pending is { } next)
                {
                    _pending = null;
                    Task(next.What, next.Work);
                }
            }
        }

        /// <summary>
        /// Every reference is re-read on each call; ones that Read returns null for are dropped.
        /// </summary>
        private List<PanelFace> Faces() =>
            [.. _faces.Select(r => RevitRoofPanel.Read(_document, r)).OfType<PanelFace>()];

        /// <summary>
        /// With made, the tally shows the counts actually created; without it, an estimate from
        /// area and spacing.
        /// </summary>
        private void Show(string? said, IReadOnlyDictionary<PanelHost, int>? made = null)
        {
            List<PanelFace> faces = Faces();
            var tally = new Dictionary<PanelHost, (int Faces, double AreaMm2, int Panels, bool Made)>();
            foreach (PanelHost kind in Kinds)
            {
                List<PanelFace> mine = faces.Where(f => f.Kind == kind).ToList();
                (double along, double across) = _bar.Spacing(kind);
                double area = mine.Sum(f => f.AreaMm2);
                // Example: two roof faces with no family chosen give (2, their summed area, 0,
                // false).
                tally[kind] = made is not null && made.TryGetValue(kind, out int count)
                    ? (mine.Count, area, count, true)
                    : (mine.Count, area, _bar.Family(kind) is null ? 0 : RoofPanelPlanner.Estimate(area, along, across), false);
            }
            _bar.SetTally(tally);
            _bar.SetFound(faces.Count, tally.Values.Sum(t => t.Panels));

            // Kinds that have faces but no family; Create skips them, and the status says so.
            List<string> unset = Kinds
                .Where(k => faces.Any(f => f.Kind == k) && _bar.Family(k) is null)
                .Select(Thai)
                .ToList();
            // Faces and distinct hosts are counted separately, so three faces on two roofs read as
            // 3 faces on 2 elements.
            string found = faces.Count != 0
                ? $"{faces.Count} ผิว · {faces.Select(f => f.Host.Id).Distinct().Count()} ชิ้น"
                    + (unset.Count > 0 ? " · " + string.Join("/", unset) + " ยังไม่ได้เลือกแผ่น (ข้าม)" : "")
                : "ยังไม่ได้เลือกผิว";
            _bar.SetStatus(said is null ? found : said + " · " + found, false, said is not null);
        }

        /// <summary>
        /// Any kind other than Floor and Wall is named as roof.
        /// </summary>
        private static string Thai(PanelHost kind) => kind switch
        {
            PanelHost.Floor => "พื้น",
            PanelHost.Wall => "ผนัง",
            _ => "หลังคา",
        };

        private void Create()
        {
            List<PanelFace> faces = Faces();
            if (faces.Count == 0)
            {
                _bar.SetStatus("ยังไม่ได้เลือกผิว", true, false);
                return;
            }

            var made = new Dictionary<PanelHost, int>();
            int masses = 0;
            Stopwatch clock = Stopwatch.StartNew();
            // The family comes from the kind of each host's first face; hosts whose kind has no
            // family, or whose type is no longer valid, are left out.
            List<IGrouping<ElementId, PanelFace>> hosts = faces
                .GroupBy(f => f.Host.Id)
                .Where(h => _bar.Family(h.First().Kind) is { } family
                    && _types.TryGetValue(family, out FamilySymbol? type)
                    && type.IsValidObject)
                .ToList();
            // Each host counts its faces plus 3 steps, so a host with 4 faces adds 7; Math.Min
            // below keeps the reported count from passing the total.
            int steps = hosts.Sum(h => h.Count() + 3);
            int done = 0;

            using (ProgressWindow progress = ProgressWindow.Show("Roof Panel — สร้างแผ่น", _revit, false))
            using (var group = new TransactionGroup(_document, "Roof Panel"))
            {
                // Assimilate merges every host's transactions into one undo step; any exception
                // before it rolls back all hosts together.
                group.Start();
                bool kept = false;
                try
                {
                    foreach (IGrouping<ElementId, PanelFace> host in hosts)
                    {
                        PanelFace first = host.First();
                        FamilySymbol type = _types[_bar.Family(first.Kind)!];
                        (double along, double across) = _bar.Spacing(first.Kind);
                        string mass = RevitRoofPanel.MassName(first.Host);
                        int count = RevitRoofPanel.Make(_document, first.Host, host.Select(f => f.Reference), type, along, across, step =>
                        {
                            progress.CancellationToken.ThrowIfCancellationRequested();
                            progress.Report(new ChangeProgress(Math.Min(++done, steps), steps, mass + " · " + step));
                        });
                        made[first.Kind] = made.GetValueOrDefault(first.Kind) + count;
                        masses++;
                    }
                    group.Assimilate();
                    kept = true;
                }
                finally
                {
                    if (!kept && group.HasStarted())
                        group.RollBack();
                }
            }

            int panels = made.Values.Sum();
            Log.Information("Roof Panel: {Faces} face(s), {Masses} mass(es), {Panels} panel(s) in {Ms} ms",
                faces.Count, masses, panels, clock.ElapsedMilliseconds);
            // Cleared after success so the next pick starts empty, while made lets the tally show
            // real counts.
            _faces.Clear();
            Show($"สร้างแผ่นแล้ว {panels:#,0} แผ่น ใน Mass {masses} ตัว (ชื่อ Roof Panel - …) · Ctrl+Z ย้อนได้ทั้งชุด", made);
        }

        /// <summary>
        /// Fixed order used for the tally, the unset list and the saved settings.
        /// </summary>
        private static readonly PanelHost[] Kinds = [PanelHost.Roof, PanelHost.Floor, PanelHost.Wall];

        /// <summary>
        /// Elements are screened by Offered, then each face must give a PanelFace from Read.
        /// </summary>
        private sealed class FlatFaces(Document document) : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitRoofPanel.Offered(element);

            public bool AllowReference(Reference reference, XYZ position) => RevitRoofPanel.Read(document, reference) is not null;
        }
    }

    private static class Settings
    {
        /// <summary>
        /// Under the user's roaming application data folder.
        /// </summary>
        private static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "roofpanel-uv.txt");

        /// <summary>
        /// Each line needs exactly four tab-separated fields with invariant-culture numbers; other
        /// lines are skipped, an empty family means none, and IO errors give whatever was read so
        /// far.
        /// </summary>
        public static Dictionary<PanelHost, (string? Family, double U, double V)> Load()
        {
            var kept = new Dictionary<PanelHost, (string? Family, double U, double V)>();
            try
            {
                if (!System.IO.File.Exists(File))
                    return kept;
                foreach (string line in System.IO.File.ReadAllLines(File))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length == 4
                        && Enum.TryParse(parts[0], out PanelHost kind)
                        && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double u)
                        && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        kept[kind] = (parts[1].Length == 0 ? null : parts[1], u, v);
                }
            }
            catch (IOException)
            {
            }
            return kept;
        }

        /// <summary>
        /// Rewrites the whole file, one line per kind, such as Roof, family, 340, 300 joined by
        /// tabs; an IO failure is only logged.
        /// </summary>
        public static void Save(Dictionary<PanelHost, (string? Family, double U, double V)> kept)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllLines(File, kept.Select(k => string.Join('\t',
                    k.Key,
                    k.Value.Family ?? "",
                    k.Value.U.ToString(CultureInfo.InvariantCulture),
                    k.Value.V.ToString(CultureInfo.InvariantCulture))));
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Roof Panel: could not keep the settings");
            }
        }
    }
}
