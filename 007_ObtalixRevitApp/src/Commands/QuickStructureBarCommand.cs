/*
 * Runs a Revit command that opens a floating Quick Structure bar, where the user picks straight
 * grid lines and sees box previews of the footings, columns and beams a plan would add. Run checks
 * the document and view, reuses or replaces the single static session, reads the model into a
 * QsInput and starts a Session. The session rebuilds the plan and the preview on every pick, hover
 * or settings change. Creating elements and loading families are queued through the picker's
 * Request. After each model change the input is read again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.QuickStructure;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Quick Structure บนแถบลอย — คลิกเส้นกริดในวิว แล้วดูตัวอย่างกล่องของฐานราก/เสา/คาน
/// ที่จะเพิ่ม ก่อนกดสร้างจริง · เปิดได้ทีละแถบต่อไฟล์
/// </summary>
public sealed class QuickStructureBarCommand : CommandBase
{
    /// <summary>
    /// One session for the whole process. A second run on the same document brings the bar forward;
    /// a run on another document closes the old bar first.
    /// </summary>
    private static Session _open;

    protected override string CommandName => "Quick Structure (แถบลอย)";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument ui = commandData.Application.ActiveUIDocument;
        Document document = ui?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        if (ui.ActiveView is not (ViewPlan or View3D))
        {
            Tell("เปิดแปลนหรือวิว 3D ที่เห็นเส้นกริดก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        Session open = _open;
        // IsOpen is checked so that a bar the user already closed is replaced rather than
        // activated.
        if (open != null && open.IsOpen)
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }
            open.Close();
        }

        // Settings are passed as null here, unlike Create, which passes the bar's current
        // settings.
        QsInput input = QuickStructureModel.Read(document, null);
        // At least two grids are needed to form an intersection, and one level to place members
        // on.
        if (input.Grids.Count < 2 || input.Levels.Count == 0)
        {
            Tell("ต้องมีกริดเส้นตรงที่ตัดกันอย่างน้อยหนึ่งคู่ และมี Level ในไฟล์นี้ — สร้างด้วย Grid&Level ก่อน", MessageKind.Info);
            return Result.Cancelled;
        }

        _open = new Session(this, ui, input, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    private sealed class Session
    {
        /// <summary>
        /// Drawn for members that appear only because of the hovered grid.
        /// </summary>
        private static readonly ColorWithTransparency Orange = new ColorWithTransparency(240u, 154u, 94u, 0u);

        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly QuickStructureBar _bar;
        private readonly BarPicker _picker;
        private readonly StructurePreview _preview;
        /// <summary>
        /// Not readonly, because Create and LoadLorrivan replace it with a fresh read after
        /// changing the model.
        /// </summary>
        private QsInput _input;

        public Session(QuickStructureBarCommand command, UIDocument ui, QsInput input, nint revit)
        {
            _ui = ui;
            _document = ui.Document;
            _input = input;
            _bar = new QuickStructureBar(input, revit);
            _preview = StructurePreview.Start(_document);
            _picker = new BarPicker(
                command.CommandName,
                ui,
                revit,
                _bar.Workbench,
                Top,
                "Quick Structure — คลิกเส้นกริด (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกกริดในกรอบ · ชี้กริด = เห็นสิ่งที่จะเพิ่ม · Finish / Esc = จบ",
                [BuiltInCategory.OST_Grids])
            {
                Where = e =>
                {
                    // Gives the picker 21 evenly spaced points along a straight grid, at
                    // normalized parameters 0, 0.05 … 1 including both ends; other elements give
                    // no points.
                    if (e is Grid grid && grid.Curve is Line line)
                        return Enumerable.Range(0, 21).Select(i => line.Evaluate(i / 20d, true));
                    return Array.Empty<XYZ>();
                }
            };

            _picker.Changed += Replan;
            // Both handlers replan first, so the preview and the summary match the new settings
            // before the picker refreshes.
            _bar.SettingsChanged += () =>
            {
                Replan();
                _picker.RefreshSoon();
            };
            _bar.LitChanged += () =>
            {
                Replan();
                _picker.RefreshSoon();
            };
            _bar.Workbench.Create += () => _picker.Request(Create, false, true);
            _bar.Workbench.ZoomSample += () => _picker.Request(
                () => _picker.ZoomTo(_picker.Hover ?? _picker.Picks.FirstOrDefault()), true, true);
            _bar.LoadLorrivan += () => _picker.Request(LoadLorrivan, true, true);
            // The cleanup is queued through RevitTask, and the document is checked because it may
            // have been closed before the bar.
            _bar.Workbench.Closed += () => RevitTask.Current.Run(command.CommandName, _ =>
            {
                _preview.Stop();
                if (_document.IsValidObject)
                    _ui.RefreshActiveView();
            });
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _picker.Start();
        }

        /// <summary>
        /// Returns the grid itself only when it is a straight, uncurved Line grid; any other
        /// element gives null.
        /// </summary>
        private static Element Top(Element e)
        {
            if (e is not Grid grid || grid.IsCurved || grid.Curve is not Line)
                return null;
            return e;
        }

        /// <summary>
        /// Converts an element id to the GlobalIds key that QsGrid.Id is compared against.
        /// </summary>
        private string Global(ElementId id) => GlobalIds.Of(_document, _document.GetElement(id));

        /// <summary>
        /// Ids whose elements no longer exist (for example after an undo) are dropped before their
        /// keys go to the bar settings.
        /// </summary>
        private QsPlan Plan(IEnumerable<ElementId> grids) =>
            QsPlanner.Plan(
                _input.Grids,
                _input.Levels,
                _bar.Settings(grids.Where(id => _document.GetElement(id) != null).Select(Global).ToList()),
                _input.Existing);

        /// <summary>
        /// Plans the picks twice: once as they are, and once with the hovered grid added if it is
        /// not already picked. For example, with grids A and B picked and C hovered, the preview
        /// draws the plan for A, B and C. The members that only C adds are drawn in orange.
        /// </summary>
        private void Replan()
        {
            List<ElementId> picks = _picker.Picks.ToList();
            QsPlan plan = Plan(picks);
            ElementId hover = _picker.Hover;
            ElementId extra = hover != null && !picks.Contains(hover) ? hover : null;
            QsPlan withHover = extra != null ? Plan([.. picks, extra]) : plan;

            HashSet<string> added = extra == null
                ? new HashSet<string>()
                : QsQuick.Added(plan, withHover).Select(m => m.Key).ToHashSet();
            _preview.ShowBoxes(Boxes(withHover, added, _bar.Lit));

            List<QsGrid> picked = _input.Grids
                .Where(g => picks
                    .Select(id => _document.GetElement(id))
                    .OfType<Element>()
                    .Any(e => GlobalIds.Of(_document, e) == g.Id))
                .ToList();
            // The summary counts only input grids whose id matches a picked element that still
            // exists.
            _bar.ShowPlan(plan, QsQuick.Summary(picked, plan), extra == null ? "" : QsQuick.Adds(plan, withHover));

            // Blocking notes count only when the plan has points; an empty plan shows no blocking
            // notice.
            List<string> blocking = plan.Points.Count > 0
                ? plan.Notes.Where(n => n.Blocking).Select(n => n.Text).ToList()
                : new List<string>();
            List<string> missing = new (string Name, IReadOnlyList<QsType> Types)[]
                {
                    ("ฐานราก", _input.Footings),
                    ("เสา", _input.Columns),
                    ("คาน", _input.Beams),
                }
                .Where(k => k.Types.Count == 0)
                .Select(k => k.Name)
                .ToList();

            // A missing family type takes priority over blocking notes. The load button is enabled
            // only when nothing else blocks.
            if (plan.Points.Count > 0 && missing.Count > 0)
            {
                _bar.Workbench.ShowNotice(
                    "types:" + string.Join(",", missing),
                    "ยังไม่มีแฟมิลี่ในไฟล์",
                    [
                        "ไม่มี Type ของ " + string.Join(" · ", missing) + " ในไฟล์นี้ (หรือไม่ได้ติ๊กในคลังหน้าตัด)",
                        "กดปุ่มด้านล่างเพื่อโหลดแฟมิลี่ Footing · Column · Beam",
                    ],
                    blocking.Count == 0,
                    "+ โหลดแฟมิลี่",
                    () => _picker.Request(LoadLorrivan, true, true),
                    false);
                return;
            }

            if (blocking.Count > 0)
            {
                _bar.Workbench.ShowNotice(
                    "blocked:" + string.Join("|", blocking),
                    "ยังสร้างไม่ได้ — แก้ค่าก่อน",
                    blocking.Take(5).ToList(),
                    false,
                    null,
                    null,
                    false);
                return;
            }

            // Reached only when there are no points, or no missing types and no blocking notes.
            _bar.Workbench.HideNotice();
        }

        private static IEnumerable<(XYZ[], ColorWithTransparency, ColorWithTransparency)> Boxes(
            QsPlan plan, HashSet<string> added, QsKind lit)
        {
            foreach (QsMember member in plan.Members)
            {
                // Lit kind members are drawn at full colour and other kinds are faded 60% toward
                // white; skipped members use the Kept colour.
                ColorWithTransparency fill = added.Contains(member.Key)
                    ? Orange
                    : member.Skipped
                        ? Fade(StructureColors.Kept, 0d)
                        : Fade(StructureColors.ColorOf(member.Kind), member.Kind == lit ? 0d : 0.6);
                IReadOnlyList<(double, double, double)> corners = QsShapes.Box(member);
                yield return (
                    corners.Select(p => new XYZ(p.Item1 / 304.8, p.Item2 / 304.8, p.Item3 / 304.8)).ToArray(),
                    fill,
                    Dark(fill));
            }

            // Blends each channel toward 255: with R = 100 and fade 0.6, 100 + 155 × 0.6 = 193.
            static ColorWithTransparency Fade(System.Windows.Media.Color c, double fade) =>
                new ColorWithTransparency(
                    (uint)(c.R + (255 - c.R) * fade),
                    (uint)(c.G + (255 - c.G) * fade),
                    (uint)(c.B + (255 - c.B) * fade),
                    0u);

            // Outline colour at 60% of the fill, so Orange's red 240 becomes 144.
            static ColorWithTransparency Dark(ColorWithTransparency c) =>
                new ColorWithTransparency(
                    (uint)(c.GetRed() * 0.6),
                    (uint)(c.GetGreen() * 0.6),
                    (uint)(c.GetBlue() * 0.6),
                    0u);
        }

        private void Create()
        {
            // Reads the model again before planning, so the plan matches elements added or removed
            // since the last read.
            _input = QuickStructureModel.Read(_document, _bar.Settings([]));
            _bar.SetInput(_input);
            QsPlan plan = Plan(_picker.Picks);
            // On a failed check, replanning brings the panel's notices up to date instead of
            // creating anything.
            if (!plan.CanCreate)
            {
                Replan();
                _bar.SetStatus("ยังสร้างไม่ได้ — ดูผลตรวจในแผง", true);
                return;
            }

            (bool ok, string message, List<(bool, string)> lines) = QuickStructureModel.Make(_ui.Application, _document, plan, _input);
            // Reads again after Make, so members just made count as existing in the next plan.
            _input = QuickStructureModel.Read(_document, _bar.Settings([]));
            _bar.SetInput(_input);
            if (ok)
                _picker.Picks = new List<ElementId>();

            Replan();
            _ui.RefreshActiveView();
            _bar.SetStatus(
                message + (ok
                    ? " · Ctrl+Z ย้อนได้ทั้งชุด · กด เลือกกริด เพื่อทำต่อ"
                    : " · " + lines.FirstOrDefault(l => !l.Item1).Item2),
                !ok);

            List<string> failures = lines.Where(l => !l.Item1).Select(l => l.Item2).ToList();
            if (failures.Count > 0)
            {
                _bar.Workbench.ShowNotice(
                    "made:" + DateTime.UtcNow.Ticks,
                    message,
                    failures.Take(6).ToList(),
                    ok,
                    null,
                    null,
                    false);
            }
        }

        private void LoadLorrivan()
        {
            IReadOnlyList<string> loaded;
            // Loading is wrapped in its own transaction and committed before the input is read
            // again, so the new types show up in the next plan.
            using (var transaction = new Transaction(_document, "โหลดแฟมิลี่ (Quick Structure)"))
            {
                transaction.Start();
                loaded = new RevitModelWriter(_document).LoadQuickStructureFamilies();
                transaction.Commit();
            }

            _input = QuickStructureModel.Read(_document, null);
            _bar.SetInput(_input);
            Replan();
            _bar.SetStatus("โหลดแล้ว " + string.Join(" · ", loaded), false);
            Log.Information("Quick Structure (bar): loaded {Families}", string.Join(", ", loaded));
        }
    }
}
