using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Views;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Colours the active plan with a theme of the plan legend and places 2D trees on it.
/// <para>A modeless bar stays open on the plan. Every change it asks for runs on the
/// Revit thread through the host's task queue. Each apply is one Undo step
/// (Ctrl+Z).</para>
/// <para>There is only one bar at a time. Opening the command on the plan the bar is
/// already on brings the bar forward. Opening it on another plan moves the bar to that
/// plan.</para>
/// </summary>
public sealed class PlanLegendCommand : CommandBase
{
    private static PlanLegendCommand.Session? _open;

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// The user's own themes. They are user data, not project data, so they are kept
    /// in the per-user application data folder.
    /// </summary>
    private static string ThemesFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "plan-legend-themes.json");

    protected override string CommandName => "PlanLegend";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        // Only a plan can take the colours. A template owns no elements, so it cannot
        // carry a colour either.
        if (ui!.ActiveView is not ViewPlan plan || plan.IsTemplate)
        {
            Tell("เปิดแปลน (Floor Plan · Site Plan) ที่จะใส่สีก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Failed;
        }

        // One bar at a time: on the same plan the open bar is brought forward.
        if (_open is { IsOpen: true } open)
        {
            // The same document and the same plan means the open bar already serves this request.
            if (open.IsOn(ui.Document, plan))
            {
                open.Activate();
                return Result.Succeeded;
            }

            // Open on another plan: take it over rather than stacking a second window
            // that would paint whichever plan it last read.
            open.Close();
        }

        // The main window handle is used to bring Revit forward for picks, and to send the keys
        // that cancel a pick when the bar closes.
        _open = new Session(this, ui, plan, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// The user's saved themes. There are none when the file is missing or cannot be
    /// read, because a bad file must not break the bar.
    /// </summary>
    static IReadOnlyList<PlanTheme> LoadOwn()
    {
        try
        {
            // Only I/O and access errors give an empty list. Any error thrown while parsing the
            // JSON is not caught here.
            return File.Exists(ThemesFile) ? PlanThemes.FromJson(File.ReadAllText(ThemesFile)) : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    static void SaveOwn(IReadOnlyList<PlanTheme> own)
    {
        // CreateDirectory does nothing when the folder exists, so the first save on a machine
        // creates the folders.
        Directory.CreateDirectory(Path.GetDirectoryName(ThemesFile)!);
        File.WriteAllText(ThemesFile, PlanThemes.ToJson(own));
    }

    /// <summary>
    /// What the bar had ticked last time. These fields are static, so they outlive the
    /// command instance and last for the Revit session. They are written back when the
    /// bar closes.
    /// </summary>
    static IReadOnlySet<LegendPart> _parts = Enum.GetValues<LegendPart>().ToHashSet();

    /// <summary>
    /// These start values are used only until the bar first closes. Every tree style is ticked and
    /// the size is 3 m.
    /// </summary>
    static IReadOnlyList<int> _treeStyles = TreeShapes.All;
    static double _treeSize = 3.0;

    /// <summary>
    /// The one bar on the screen. The bar is modeless, so every change it asks for runs
    /// through the host's task queue (<see cref="RevitTask"/>).
    /// </summary>
    sealed class Session
    {
        readonly PlanLegendCommand _command;
        readonly UIDocument _ui;
        readonly Document _document;
        readonly ViewPlan _plan;
        readonly IntPtr _revit;
        readonly PlanLegendBar _bar;

        /// <summary>
        /// The user's own themes. They are read from the file once, at open
        /// (<see cref="LoadOwn"/>), and written back on every change.
        /// </summary>
        IReadOnlyList<PlanTheme> _own;

        // Set while a pick is running, so closing the bar can cancel it. PickPoint
        // blocks until Revit answers it.
        bool _picking;

        public Session(PlanLegendCommand command, UIDocument ui, ViewPlan plan, IntPtr revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _plan = plan;
            _revit = revit;
            _own = LoadOwn();

            // The theme that shows ticked is the one this plan is already painted with.
            _bar = new PlanLegendBar(
                _own,
                PlanLegendPainter.Applied(_document, plan, _own)?.Name,
                _parts, _treeStyles, _treeSize, revit);
            _bar.Pick += theme => Task(() => Apply(theme));

            // An option changed while a theme is painted: repaint with the theme that
            // is on the plan.
            _bar.OptionsChanged += () =>
            {
                // With no theme painted there is nothing to repaint, so the change is only kept on
                // the bar.
                if (_bar.Applied is { } name)
                {
                    Task(() => Apply(PlanTheme.Find(name, _own)));
                }
            };

            // Opens the theme editor.
            _bar.EditTheme += Edit;
            // The ✕ on a row of the user's own themes.
            _bar.RemoveTheme += Remove;

            _bar.PlaceTrees += () => Task(PlaceTrees);

            _bar.Clear += () => Task(Clear);

            // A Revit pick runs on the UI thread and only ends when Revit answers it,
            // so a running pick is cancelled when the bar closes.
            _bar.Closed += () =>
            {
                if (_picking)
                {
                    RevitPickKeys.Cancel(_revit);
                }

                // Keep what was ticked for the next open (static field — see _parts).
                _parts = _bar.Parts;
                _treeStyles = _bar.TreeStyles;
                _treeSize = _bar.TreeSize;
            };
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// A document that was closed fails IsValidObject. It is checked before Equals so that a
        /// dead document never counts as the same one.
        /// </summary>
        public bool IsOn(Document document, View view) =>
            _document.IsValidObject && _document.Equals(document) && view.Id == _plan.Id;

        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _bar.SetStatus(_bar.Applied is { } applied
                ? $"แปลนนี้ใส่สี {applied} อยู่ — เลือกเฉดอื่นเพื่อเปลี่ยน"
                : "เลือกเฉดสี = ใส่สีในแปลนนี้ทันที");
        }

        /// <summary>
        /// Runs the work on the Revit thread through the host's task queue. The work is
        /// skipped when the bar has closed. The bar closes when the document or the
        /// plan is gone.
        /// </summary>
        void Task(Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar can close after the work was queued. In that case the work must not
                    // touch the plan.
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    // The document was closed or the plan deleted while the bar waited.
                    if (!_document.IsValidObject || !_plan.IsValidObject)
                    {
                        // Closing the bar also runs Closed, which keeps the ticks. It does not
                        // touch the document, which is no longer valid.
                        _bar.Close();
                        return;
                    }

                    work();
                }
                catch (Exception exception) when (exception is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Report it, never swallow it.
                    Log.Error(exception, "Plan Legend failed");
                    _bar.SetStatus($"ทำไม่สำเร็จ: {exception.Message}", true);
                }
                finally
                {
                    // After a close the bar is not touched again, apart from the close itself.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        void Apply(PlanTheme theme)
        {
            // The colours land in this plan, so make it the active view first.
            if (_ui.ActiveView.Id != _plan.Id)
            {
                _ui.ActiveView = _plan;
            }

            var stopwatch = Stopwatch.StartNew();

            // One Undo step per apply.
            using var group = new TransactionGroup(_document, $"Plan Legend: {theme.Name}");
            group.Start();

            // The ticked styles are read once here, so every tree in this apply is matched against
            // the same set even if the bar changes while the work runs.
            var styles = _bar.TreeStyles;

            var placed = PlanLegendPainter.Placed(_document, _plan).ToList();
            var jobs = new List<TreeJob>();
            foreach (var tree in PlanLegendPainter.Standing(_document, _plan))
            {
                // The style comes from the tree's X and Y, so the same tree should keep the same
                // style from one apply to the next while the ticked styles stay the same.
                var style = TreeShapes.Mix(styles, tree.Centre.X, tree.Centre.Y);
                // 150 / 304.8 is 150 mm in feet (about 0.49 ft), Revit's internal unit. A placed
                // symbol whose centre is within that distance of a standing tree counts as drawn
                // for it. Both centres are flattened first, so a difference in height never stops
                // a match.
                var drawn = placed.FirstOrDefault(p => Flat(p.Centre).DistanceTo(Flat(tree.Centre)) < 150 / 304.8);

                if (drawn is not null)
                {
                    // Taking the match out of the list stops one placed symbol from serving two
                    // standing trees. It also keeps it out of the leftovers added after the loop,
                    // where it would be sent to the painter a second time.
                    placed.Remove(drawn);
                }

                // A symbol already placed near a standing tree is reused rather than
                // placed beside it.
                jobs.Add(new TreeJob(drawn?.Centre ?? tree.Centre, style, tree.DiameterM, drawn?.Existing));
            }

            // Placed symbols that matched no standing tree go along too.
            jobs.AddRange(placed);

            // With no trees there is no need to ask for families, and an empty map is passed to
            // the painter.
            var symbols = jobs.Count == 0
                ? new Dictionary<(int Style, double Size), FamilySymbol>()
                : PlanLegendPainter.Families(_document, jobs.Select(j => (j.Style, j.SizeM)), theme);

            int trees;
            {
                using var transaction = new Transaction(_document, $"Plan Legend: {theme.Name}");
                transaction.Start();
                trees = PlanLegendPainter.Apply(_document, _plan, theme, _bar.Parts, jobs, symbols);
                transaction.Commit();
            }

            // Assimilate merges the group's transactions into one Undo entry named after the
            // theme, so Ctrl+Z undoes the whole apply in one step.
            group.Assimilate();

            _bar.SetApplied(theme.Name);
            Log.Information(
                "Plan Legend: {Theme} on {Plan}, {Trees} trees (B{Styles}), {Ms} ms",
                theme.Name, _plan.Name, trees, string.Join("·", _bar.TreeStyles), stopwatch.ElapsedMilliseconds);
            _bar.SetStatus($"{theme.Name}{(trees > 0 ? $" · ต้นไม้ 2D {trees} ต้น" : "")} · Ctrl+Z ย้อนได้");
        }

        /// <summary>
        /// Takes the whole legend off the plan.
        /// </summary>
        void Clear()
        {
            int trees;
            using (var transaction = new Transaction(_document, "Plan Legend: ล้างสี"))
            {
                transaction.Start();
                trees = PlanLegendPainter.Clear(_document, _plan);
                transaction.Commit();
            }

            _bar.SetApplied(null);
            _bar.SetStatus($"ล้างสีแล้ว — แปลนกลับเป็นเดิม{(trees > 0 ? $" (ลบต้นไม้ 2D {trees} ต้น)" : "")}");
        }

        /// <summary>
        /// Edits the theme the bar passes, or the first shipped theme when the bar
        /// passes none.
        /// </summary>
        void Edit(PlanTheme? shown)
        {
            var theme = shown ?? PlanTheme.Presets[0];
            // Only a theme that is already one of the user's own is passed as the one being
            // replaced. Editing a shipped theme saves a new own theme and leaves the shipped one
            // as it is.
            var replaced = shown is not null && _own.Any(t => t.Name == shown.Name) ? shown.Name : null;

            var dialog = new PlanThemeEditor(theme, _own, replaced, _revit);
            dialog.Saved += (saved, old) =>
            {
                // The old name is passed along, so a rename replaces the entry instead of adding a
                // second one.
                _own = PlanThemes.Save(_own, saved, old);
                SaveOwn(_own);
                _bar.SetThemes(_own, saved.Name);
                Log.Information("Plan Legend: own theme {Theme} saved ({Count} own)", saved.Name, _own.Count);

                // Apply the saved theme so the plan shows what was saved.
                Task(() => Apply(saved));
            };

            // Removed from inside the editor.
            dialog.Removed += name =>
            {
                _own = PlanThemes.Remove(_own, name);
                SaveOwn(_own);
                _bar.SetThemes(_own, _bar.Applied);
                _bar.SetStatus($"ลบเฉด {name} แล้ว");
            };

            dialog.Show();
        }

        /// <summary>
        /// Removes one of the user's own themes. If the plan's theme is the one removed,
        /// it is no longer ticked.
        /// </summary>
        void Remove(string name)
        {
            _own = PlanThemes.Remove(_own, name);
            SaveOwn(_own);
            // The name match ignores case. If the removed theme is the painted one, no row stays
            // ticked. The colours stay on the plan until it is cleared or repainted.
            _bar.SetThemes(_own, string.Equals(_bar.Applied, name, StringComparison.OrdinalIgnoreCase) ? null : _bar.Applied);
            _bar.SetStatus($"ลบเฉด {name} แล้ว");

            Log.Information("Plan Legend: own theme {Theme} removed ({Count} own)", name, _own.Count);
        }

        static XYZ Flat(XYZ point) => new(point.X, point.Y, 0);

        /// <summary>
        /// Asks where to place a tree. It keeps asking until Revit stops offering
        /// points, so a row of trees can be planted in one go.
        /// </summary>
        void PlaceTrees()
        {
            // A painted theme wins over the selected row, so new trees match the colours already
            // on the plan.
            var theme = _bar.Applied is { } applied ? PlanTheme.Find(applied, _own) : PlanTheme.Find(_bar.Selected?.Name, _own);

            if (_ui.ActiveView.Id != _plan.Id)
            {
                _ui.ActiveView = _plan;
            }

            // PickPoint needs Revit in the foreground, so raise Revit first.
            PlanLegendCommand.SetForegroundWindow(_revit);

            int placed = 0;
            _picking = true;
            using var group = new TransactionGroup(_document, "Plan Legend: ต้นไม้ 2D");
            group.Start();
            try
            {
                for (;;)
                {
                    _bar.SetStatus($"คลิกวางต้นไม้ 2D {_bar.TreeSize:0.#} ม. · วางแล้ว {placed} · Esc = จบ");

                    // The style is drawn at random from the ticked ones on every pick.
                    var point = _ui.Selection.PickPoint(ObjectSnapTypes.None, "Plan Legend — คลิกวางต้นไม้ 2D · ขนาดตามแถบ · Esc = จบ");
                    var styles = _bar.TreeStyles;
                    var size = _bar.TreeSize;
                    // Random.Shared picks an index from 0 to Count − 1. An empty style list would
                    // make Next(0) return 0, and indexing the list would then throw.
                    var style = styles[Random.Shared.Next(styles.Count)];
                    // Only one (style, size) pair is asked for, so First is its family.
                    var family = PlanLegendPainter.Families(_document, new[] { (style, size) }, theme).Values.First();

                    // Each tree gets its own transaction. The group folds them into
                    // one Undo step.
                    using (var transaction = new Transaction(_document, "Plan Legend: ต้นไม้ 2D"))
                    {
                        transaction.Start();
                        PlanLegendPainter.Place(_document, _plan, family, point);
                        transaction.Commit();
                    }

                    // Refreshing after every commit lets each tree show up before the next pick.
                    _ui.RefreshActiveView();
                    placed++;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc ends the placing.
            }
            finally
            {
                _picking = false;
                // Assimilate runs in finally, so the trees placed before Esc, or before a failure,
                // stay as one Undo step. With none placed, the group has nothing to merge.
                group.Assimilate();
                // The pick may have ended because the bar closed and cancelled it. A closed bar
                // takes no status.
                if (!_bar.IsClosed)
                {
                    _bar.SetStatus($"วางต้นไม้ 2D {placed} ต้น · Ctrl+Z ย้อนทั้งรอบ");
                }
            }
        }
    }
}
