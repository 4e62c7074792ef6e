using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Obtalix.Core.Views;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Starts or brings forward the Cut Fill bar for the active 3D view. Only one bar exists at a time,
/// held in a static field across runs of the command.
/// </summary>
public sealed class CutFillCommand : CommandBase
{
    protected override string CommandName => "CutFill";

    private static Session? _open;

    private static string ThemesFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "cut-fill-themes.json");

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        // Templates are excluded because a template view cannot be the view the fills are painted
        // on.
        if (ui!.ActiveView is not Autodesk.Revit.DB.View3D { IsTemplate: false } view)
        {
            Tell("เปิดวิว 3D ที่จะถมสีหน้าตัดก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var open = _open;
        if (open != null && open.IsOpen)
        {
            // Same document and same view: the existing bar is brought forward instead of a second
            // one being started. Any other view closes the old bar first.
            if (open.IsOn(ui.Document, view)) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }

        _open = new Session(this, ui, view, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    private static IReadOnlyList<CutTheme> LoadOwn()
    {
        // A missing or unreadable themes file gives an empty list, so the bar still opens with
        // presets only. A malformed file is not caught here.
        try { return File.Exists(ThemesFile) ? CutThemes.FromJson(File.ReadAllText(ThemesFile)) : []; }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private static void SaveOwn(IReadOnlyList<CutTheme> own)
    {
        // The folder under ApplicationData may not exist on first save; CreateDirectory is a no-op
        // when it does.
        Directory.CreateDirectory(Path.GetDirectoryName(ThemesFile)!);
        File.WriteAllText(ThemesFile, CutThemes.ToJson(own));
    }

    /// <summary>
    /// One open bar on one view. A second click of the command must not start a second bar —
    /// two of them would write the same view from two places at different times.
    /// </summary>
    private sealed class Session
    {
        private readonly CutFillCommand _command;
        private readonly UIDocument _ui;
        private readonly Autodesk.Revit.DB.Document _document;
        private readonly Autodesk.Revit.DB.View3D _view;
        private readonly nint _revit;
        private readonly CutFillBar _bar;
        private IReadOnlyList<CutTheme> _own;

        public Session(CutFillCommand command, UIDocument ui, Autodesk.Revit.DB.View3D view, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _revit = revit;
            _own = LoadOwn();
            // The selected label comes from what the view already carries, not from memory, so
            // reopening on a painted view shows its theme.
            _bar = new CutFillBar(_own, CutFillPainter.Applied(_document, view, _own)?.Name, revit);
            _bar.Pick += theme => Task(() => Apply(theme));
            _bar.EditTheme += Edit;
            _bar.RemoveTheme += Remove;
            _bar.SectionBox += () => Task(TurnOnBox);
            _bar.Clear += () => Task(Clear);
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// A document closed since the bar opened fails IsValidObject, so it never matches even if
        /// the ids agree.
        /// </summary>
        public bool IsOn(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view) =>
            _document.IsValidObject && _document.Equals(document) && view.Id == _view.Id;

        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();

        /// <summary>
        /// Opens the bar. A view template that controls V/G is a fact about the model, so
        /// it is stated here, before the first Apply.
        /// </summary>
        public void Start()
        {
            _bar.Show();
            Tell();
        }

        /// <summary>
        /// One line on the bar, in this order: a template the view is bound to; what is
        /// already applied; what would happen. A view you have just picked a theme for has
        /// both a template and a fill, so the template comes first — the fill under it is
        /// dead while the template is on, and the click that set it produced nothing.
        /// </summary>
        private void Tell(int categories = 0)
        {
            // The section box state is refreshed on every status, since it can change outside the
            // bar.
            _bar.SetBox(_view.IsSectionBoxActive);
            if (CutFillPainter.Template(_document, _view) is { } template)
            {
                _bar.SetStatus(
                    $"วิวนี้ใช้ View Template \"{template.Name}\" คุม V/G — ปลด V/G Overrides Model ใน Template ก่อน", true);
            }
            else
            {
                // A count of zero means the caller did not count, so it is read back from the view
                // when a theme is applied.
                if (_bar.Applied != null && categories == 0)
                    categories = CutFillPainter.Filled(_document, _view, _own);

                _bar.SetStatus(CutFill.Status(_bar.Applied, categories, _view.IsSectionBoxActive));
            }
        }

        /// <summary>
        /// Every model change goes through RevitTask so it runs in a Revit API context; the bar
        /// stays busy until the work ends.
        /// </summary>
        private void Task(System.Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // Work queued before the bar was closed is dropped; once the document
                    // or the view is gone, the bar is closed instead.
                    if (_bar.IsClosed) return;
                    if (!_document.IsValidObject || !_view.IsValidObject)
                    {
                        _bar.Close();
                        return;
                    }
                    work();
                }
                catch (System.Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(ex, "Cut Fill failed");
                    // Any failure is shown on the bar and logged rather than thrown back into
                    // Revit; a Revit cancel passes through.
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true);
                }
                finally
                {
                    // The bar may have been closed above.
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            });
        }

        private void Apply(CutTheme theme)
        {
            // A template that controls the V/G rides back in attached to the next stored
            // change and undoes these fills. Repeated clicks answer with what has already
            // been said instead of attaching them again.
            if (CutFillPainter.Template(_document, _view) != null) { Tell(); return; }

            // Switching the active view must happen before the transaction, outside it.
            if (_ui.ActiveView.Id != _view.Id) _ui.ActiveView = _view;  // so the repaint shows at once
            int categories;
            using (var t = new Autodesk.Revit.DB.Transaction(_document, "Cut Fill: " + theme.Name))
            {
                t.Start();
                categories = CutFillPainter.Apply(_document, _view, theme);
                t.Commit();
            }
            // The label is set from the click even when zero categories took the fill; the status
            // line then reports the count.
            _bar.SetApplied(theme.Name);
            Log.Information("Cut Fill: {Theme} on {View}, {Count} categories, section box {Box}",
                theme.Name, _view.Name, categories, _view.IsSectionBoxActive);
            Tell(categories);
        }

        private void TurnOnBox()
        {
            using (var t = new Autodesk.Revit.DB.Transaction(_document, "Cut Fill: เปิด Section Box"))
            {
                t.Start();
                _view.IsSectionBoxActive = true;
                t.Commit();
            }
            Tell();
        }

        /// <summary>
        /// Leaves the view the way it was, which no second click of any theme can do: every
        /// palette entry carries a real fill and differs from a plain override only in the
        /// colours, so "plain" is no value a theme can take.
        /// </summary>
        private void Clear()
        {
            // The template rule of Apply holds here too.
            if (CutFillPainter.Template(_document, _view) != null) { Tell(); return; }

            int categories;
            using (var t = new Autodesk.Revit.DB.Transaction(_document, "Cut Fill: ล้างสี"))
            {
                t.Start();
                categories = CutFillPainter.Clear(_document, _view);
                t.Commit();
            }
            _bar.SetApplied(null);
            Log.Information("Cut Fill: cleared {Count} categories on {View}", categories, _view.Name);
            _bar.SetBox(_view.IsSectionBoxActive);
            _bar.SetStatus(categories > 0
                ? $"ล้างสีแล้ว {categories} หมวด — วิวกลับเป็นเดิม"
                : "วิวนี้ไม่มีสีหน้าตัดของ Cut Fill");
        }

        private void Edit(CutTheme? shown)
        {
            var seed = shown ?? CutTheme.Presets[0];
            // Only a name already among the user's themes is passed as the one to replace; editing
            // a preset makes a new theme.
            var replaced = shown != null && _own.Any(t => t.Name == shown.Name) ? shown.Name : null;
            var editor = new CutThemeEditor(seed, _own, replaced, _revit);
            editor.Saved += (theme, previous) =>
            {
                _own = CutThemes.Save(_own, theme, previous);
                SaveOwn(_own);
                _bar.SetThemes(_own, theme.Name);
                Log.Information("Cut Fill: own theme {Theme} saved ({Count} own)", theme.Name, _own.Count);
                // The point of editing a theme is to look at it — paint it on the view,
                // which for a palette entry is exactly what picking it does.
                Task(() => Apply(theme));
            };
            editor.Removed += Remove;
            editor.Show();
        }

        private void Remove(string name)
        {
            _own = CutThemes.Remove(_own, name);
            SaveOwn(_own);
            // If the removed theme was the applied one, the selection is cleared. The fills stay
            // in the view until Clear.
            _bar.SetThemes(_own, string.Equals(_bar.Applied, name, System.StringComparison.OrdinalIgnoreCase) ? null : _bar.Applied);
            _bar.SetStatus("ลบเฉด " + name + " แล้ว");
            Log.Information("Cut Fill: own theme {Theme} removed ({Count} own)", name, _own.Count);
        }
    }
}
