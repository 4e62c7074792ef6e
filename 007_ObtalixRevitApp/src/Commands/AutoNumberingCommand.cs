/*
 * Opens a modeless sheet-numbering window for the active project document and keeps at most one
 * such window alive across runs through a static field. A session reads the sheets and asks the
 * numbering core for a plan built from the window's prefix, start and suffix. It previews the
 * first and last numbers that would change, and applying writes that plan back into the document.
 * Window events are queued back into Revit through RevitTask before the document is touched.
 * Selection changes re-pick sheets while the window is open, and closing it unsubscribes that
 * handler inside a Revit task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Obtalix.Core.Sheets;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

public sealed class AutoNumberingCommand : CommandBase {
    protected override string CommandName => "Auto Numbering";

    protected override Result Run(ExternalCommandData commandData) {
        var app = commandData.Application;
        var ui = app.ActiveUIDocument;
        var document = ui?.Document;
        // Stops when no document is active or the active file is a family, since a session needs a
        // project document with sheets.
        if (document is null || document.IsFamilyDocument) {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        if (RevitSheetNumbering.Read(document).Count == 0) {
            Tell("ไฟล์นี้ยังไม่มี Sheet", MessageKind.Info);
            return Result.Cancelled;
        }

        // A live window on the same document is only brought forward; one on another document is
        // closed and replaced, so two windows never coexist.
        var open = _open;
        if (open is { IsOpen: true }) {
            if (open.IsOn(document))
                open.Activate();
            else {
                open.Close();
                _open = new Session(CommandName, app, ui!);
                _open.Start();
            }
            return Result.Succeeded;
        }

        _open = new Session(CommandName, app, ui!);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// Static so it outlives a single command run; null until the first run.
    /// </summary>
    private static Session? _open;

    private sealed class Session {
        private readonly string _name;
        private readonly UIApplication _application;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly SheetNumberingMini _mini;
        private bool _closed;
        private List<string> _picked = new();

        public Session(string name, UIApplication application, UIDocument ui) {
            _name = name;
            _application = application;
            _ui = ui;
            _document = ui.Document;

            _mini = new SheetNumberingMini(application.MainWindowHandle);
            // Each window event queues its work through RevitTask so document reads and writes
            // happen inside the Revit API context; Changed clears the status text before
            // re-previewing.
            _mini.Changed += () => RevitTask.Current.Run(_name, _ => {
                _mini.SetStatus("", false);
                Preview();
            });
            _mini.Run += () => RevitTask.Current.Run(_name, _ => Apply());
            // _closed is set at once so pending previews and selection events stop, while the
            // unsubscribe itself waits for a Revit task.
            _mini.Closed += () => {
                _closed = true;
                RevitTask.Current.Run(_name, _ => _application.SelectionChanged -= Selected);
            };
            _application.SelectionChanged += Selected;
        }

        public bool IsOpen => !_closed;

        /// <summary>
        /// A closed document fails IsValidObject, so a stale session never matches any document.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _mini.Activate();

        public void Close() => _mini.Close();

        public void Start() {
            Pick(_ui.Selection.GetElementIds());
            Rect? anchor = null;
            // The window is anchored to the active view's on-screen rectangle when that view has
            // an open UI view; otherwise the anchor stays null.
            var view = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _ui.ActiveView.Id);
            if (view is not null) {
                var box = view.GetWindowRectangle();
                anchor = new Rect(box.Left, box.Top, box.Right - box.Left, box.Bottom - box.Top);
            }
            _mini.Show(anchor, _application.MainWindowHandle);
            Preview();
        }

        private void Pick(ICollection<ElementId> ids) {
            // Elements that are not sheets are dropped, and the rest are kept as UniqueId strings,
            // the same string type used as sheet Ids when building the plan.
            _picked = ids.Select(_document.GetElement).OfType<ViewSheet>().Select(s => s.UniqueId).ToList();
        }

        private void Selected(object? sender, SelectionChangedEventArgs e) {
            // Ignores events after the window closed, after the document closed, or from any other
            // document.
            if (_closed || !_document.IsValidObject || !e.GetDocument().Equals(_document))
                return;
            Pick(e.GetSelectedElements());
            Preview();
        }

        private (IReadOnlyList<SnSheet> Sheets, (SnPlan? Plan, IReadOnlyList<string> Nearby, string? Problem)) Plan() {
            var sheets = RevitSheetNumbering.Read(_document);
            // With OnlySelected off, every sheet's Id is passed as picked, so the whole set is
            // renumbered.
            var picked = _mini.OnlySelected
                ? _picked
                : sheets.Select(s => s.Id).ToList();
            return (sheets, SheetNumbering.Run(sheets, picked, _mini.Prefix, _mini.Start, _mini.Suffix));
        }

        private void Preview() {
            if (_closed || !_document.IsValidObject)
                return;
            var (sheets, (plan, nearby, problem)) = Plan();
            _mini.SetCounts(_picked.Count, sheets.Count);
            // Without a plan the problem text replaces the example and SetBusy(true) is called,
            // the same state set when nothing would change.
            if (plan is null) {
                _mini.SetExample(problem ?? "");
                _mini.SetBusy(true);
                return;
            }
            // Only sheets whose planned number differs from the current one count; first and last
            // use ordinal order of the new numbers, so "A-10" sorts before "A-9".
            var change = sheets.Where(s => plan.Number(s.Id) != s.Number).ToList();
            var first = change.OrderBy(s => plan.Number(s.Id), StringComparer.Ordinal).FirstOrDefault();
            var last = change.OrderBy(s => plan.Number(s.Id), StringComparer.Ordinal).LastOrDefault();
            _mini.SetExample(change.Count == 0
                ? "เลขตรงอยู่แล้ว — ไม่มีอะไรเปลี่ยน"
                : $"{first!.Number} → {plan.Number(first.Id)}"
                    + (change.Count > 1 ? $" … {last!.Number} → {plan.Number(last.Id)}" : "")
                    + $" · {change.Count} แผ่น"
                    + (nearby.Count > 0 ? $" · ข้าม {string.Join(", ", nearby)} (มีแล้ว)" : ""));
            _mini.SetBusy(change.Count == 0);
        }

        private void Apply() {
            if (!_document.IsValidObject) {
                _mini.SetStatus("ไฟล์ถูกปิดไปแล้ว", true);
                return;
            }
            // The plan is rebuilt from the sheets as they are at click time instead of reusing the
            // last preview.
            var (_, (plan, _, problem)) = Plan();
            if (plan is null) {
                _mini.SetStatus(problem ?? "", true);
                return;
            }
            try {
                // The locked set comes from the stored sheet order; a problem text in the result
                // takes the place of the success message and marks the status as an error.
                var made = RevitSheetNumbering.Apply(_document, plan, new Dictionary<string, string>(),
                    SheetOrderStorage.Read(_document).Locked);
                Log.Information("Auto Numbering (mini): {Numbers} number(s), problem {Problem}", made.Numbers, made.Problem);
                _mini.SetStatus(made.Problem ?? $"เรียงเลขแล้ว {made.Numbers} แผ่น · Ctrl+Z ย้อนได้ทั้งชุด", made.Problem is not null);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex) {
                Log.Warning(ex, "Auto Numbering");
                _mini.SetStatus($"เปลี่ยนเลขแผ่นไม่ได้: {ex.Message}", true);
            }
            // The preview is refreshed after every attempt, so the example reflects the numbers
            // now in the document.
            Preview();
        }
    }
}
