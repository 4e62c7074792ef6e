using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Obtalix.Core.Information;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Shows the compact information tag beside the element the user selects and keeps the tile's
/// values as real element fields. There is no surrounding window: the tag is the whole UI, so
/// nothing sits on top of the drawing and selection goes where it always goes. Command class
/// names map to <c>{class}.Execute</c> in the ribbon CSV — keep the name and arity.
///
/// The same command also closes the tag: running it while the tag is open just closes it,
/// which is how a toggle reads naturally and leaves no tool waiting on the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class InformationCommand : CommandBase
{
    protected override string CommandName => "ป้ายข้อมูล";

    private static Session? _open;

    protected override Result Run(ExternalCommandData commandData)
    {
        UIApplication app = commandData.Application;
        // Running the command while a tag is open only closes it, so the command toggles and never
        // opens a second tag.
        if (_open is { IsOpen: true } open)
        {
            open.RequestClose();
            return Result.Succeeded;
        }

        Document? document = app.ActiveUIDocument?.Document;
        // Family documents are rejected here and again in Follow, so the tag only ever reads
        // project elements.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่");
            return Result.Cancelled;
        }

        _open = new Session(CommandName, app);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>
    /// One open tag: how it decides what to show and when it closes itself. The decision is in
    /// <see cref="InfoSelection"/> — do not duplicate it here.
    /// </summary>
    private sealed class Session
    {
        private readonly string _name;
        private readonly UIApplication _ui;
        private readonly InformationTag _tag;
        private Document? _document;

        public Session(string name, UIApplication ui)
        {
            _name = name;
            _ui = ui;
            _tag = new InformationTag(ui.MainWindowHandle);
            _tag.Save += Save;
            // Discarding re-follows the current selection with force, so held work no longer
            // blocks the switch to what is selected now.
            _tag.Discarded += () => RevitTask.Current.Run(_name, app => Follow(app.ActiveUIDocument, true));
            _tag.Closed += Stop;
        }

        public bool IsOpen => !_tag.IsClosed;

        public void Start()
        {
            _ui.SelectionChanged += OnSelection;
            _ui.Application.DocumentChanged += OnChanged;
            _ui.Application.DocumentClosing += OnClosing;
            _tag.ShowBar();
            // Forced so the first display ignores the dirty state and shows whatever is already
            // selected when the tag opens.
            Follow(_ui.ActiveUIDocument, force: true);
            Serilog.Log.Information("Information tag started");
        }

        public void RequestClose() => _tag.Window.Close();

        private void Stop()
        {
            // Only clears the static slot if it still points at this session, so a newer session
            // is never cleared by an older one closing late.
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
            // Unsubscribing runs through RevitTask so the handlers are detached from Revit's
            // context rather than from the tag's close callback.
            RevitTask.Current.Run(_name, _ =>
            {
                _ui.SelectionChanged -= OnSelection;
                _ui.Application.DocumentChanged -= OnChanged;
                _ui.Application.DocumentClosing -= OnClosing;
                Serilog.Log.Information("Information tag closed");
            });
        }

        private void OnSelection(object? sender, SelectionChangedEventArgs e)
        {
            try { Follow(_ui.ActiveUIDocument, force: false); }
            catch (Exception ex)
            {
                // Never let a reader failure propagate into Revit's selection handling.
                Serilog.Log.Error(ex, "Information tag could not follow the selection");
            }
        }

        private void OnChanged(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                // A dirty tag is left alone so a refresh cannot overwrite values the user is still
                // editing; changes in other documents are ignored.
                if (_tag.IsClosed || _tag.IsDirty || _tag.ElementId is not { } shown || !Same(e.GetDocument(), _document))
                {
                    return;
                }
                ElementId id = new ElementId(shown);

                if (e.GetDeletedElementIds().Contains(id))
                {
                    _tag.Hide();
                }
                else if (e.GetModifiedElementIds().Contains(id) || e.GetModifiedElementIds().Contains(TypeOf(id)))
                {
                    // Re-read what Revit now says, so an edit made elsewhere (for example in the
                    // Properties palette) shows up here instead of staying stale.
                    Show(_document!, id);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Information tag could not refresh after a change");
            }
        }

        private void OnClosing(object? sender, DocumentClosingEventArgs e)
        {
            if (!_tag.IsClosed && Same(e.Document, _document))
            {
                _tag.Close();
            }
        }

        /// <summary>
        /// Two nulls count as different, so a tag with no document yet never matches an event's
        /// document.
        /// </summary>
        private static bool Same(Document? a, Document? b) => a is not null && b is not null && a.Equals(b);

        /// <summary>
        /// Returns InvalidElementId when the element or document is gone, so the Contains check
        /// above simply fails.
        /// </summary>
        private ElementId TypeOf(ElementId id) => _document?.GetElement(id)?.GetTypeId() ?? ElementId.InvalidElementId;

        /// <summary>
        /// Shows what the selection means, or why nothing is shown. Called by selection and by
        /// "กลับไปดูชิ้นที่เลือก"; the decision itself lives in <see cref="InfoSelection"/>.
        /// </summary>
        private void Follow(UIDocument? uiDocument, bool force)
        {
            // Also exits when the tag is closed, because Discarded and Save can run this after the
            // window has gone.
            if (_tag.IsClosed || uiDocument?.Document is not { IsFamilyDocument: false } document)
            {
                return;
            }

            List<ElementId> ids = uiDocument.Selection.GetElementIds().ToList();

            TagDecision decision = InfoSelection.Decide(
                dirty: force == false && _tag.IsDirty,
                current: _document is not null && !Same(document, _document) ? null : _tag.ElementId,
                selected: ids.Select(i => i.Value).ToList());

            switch (decision.Action)
            {
                case TagAction.Hide:
                    _tag.Hide();
                    break;

                case TagAction.Show:
                    Show(document, new ElementId(decision.ElementId!.Value));
                    break;

                case TagAction.Clear:
                    _document = document;
                    _tag.ShowSummary(InfoCatalog.Summary(RevitInformationReader.CategoryKeys(document, ids)));
                    PlaceBeside(uiDocument, ids);
                    break;

                case TagAction.Keep:
                    // Hold keeps the edited values and only names the new selection, for example
                    // "คุณเลือก 3 ชิ้นแล้ว" for three elements.
                    _tag.Hold(ids.Count switch
                    {
                        0 => "คุณยกเลิกการเลือกแล้ว",
                        1 => "คุณเลือก " + MarkOf(document, ids[0]) + " แล้ว",
                        _ => $"คุณเลือก {ids.Count} ชิ้นแล้ว",
                    });
                    break;
            }
        }

        private void Show(Document document, ElementId id)
        {
            InfoCard? card = RevitInformationReader.Read(document, id);
            // An element the reader cannot describe hides the tag instead of keeping an older card
            // on screen.
            if (card is null)
            {
                _tag.Hide();
                return;
            }
            _document = document;
            _tag.ShowCard(card);
            if (_ui.ActiveUIDocument is { } active && Same(active.Document, document))
            {
                // Placement only happens when the document is the active one, since screen
                // geometry comes from the active view.
                PlaceBeside(active, new[] { id });
            }
        }

        private static string MarkOf(Document document, ElementId id)
        {
            Element? element = document.GetElement(id);
            string? mark = element?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            // Falls back from the mark to the element name, then to fixed text when the element no
            // longer exists.
            return !string.IsNullOrWhiteSpace(mark)
                ? mark
                : element?.Name ?? "ชิ้นอื่น";
        }

        /// <summary>
        /// Floats the tag beside the selected elements inside the active view's window. If that
        /// window could not be found, falls back to the whole main window; the tag is then
        /// anchored at the centre of the area.
        /// </summary>
        private void PlaceBeside(UIDocument uiDocument, IReadOnlyList<ElementId> ids)
        {
            ScreenRect? editor = null;
            ScreenRect? box = null;
            try
            {
                View view = uiDocument.ActiveView;
                // Only an open UIView of the active view can give a window rectangle; without one
                // the main window is used.
                UIView? open = uiDocument.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
                if (open is not null)
                {
                    Rectangle viewport = open.GetWindowRectangle();
                    editor = new ScreenRect(viewport.Left, viewport.Top, viewport.Right, viewport.Bottom);
                    box = Box(uiDocument.Document, view, open, viewport, ids);
                }
            }
            catch (Exception ex)
            {
                // Fall back to the main window below.
                Serilog.Log.Warning(ex, "Information tag could not find the element on screen");
            }

            editor ??= Main();
            if (editor is not { } paint)
            {
                return;
            }
            // With no element box, the target is a 2-pixel square at the centre of the area, for
            // example (499,299)-(501,301) for a 0-1000 by 0-600 area.
            ScreenRect target = box ?? new ScreenRect(
                (paint.Left + paint.Right) / 2 - 1, (paint.Top + paint.Bottom) / 2 - 1,
                (paint.Left + paint.Right) / 2 + 1, (paint.Top + paint.Bottom) / 2 + 1);
            Serilog.Log.Information(
                "Information tag placed beside {Element} in {Area} (found: {Found})", target, paint, box is not null);
            _tag.Place(target, paint);
        }

        private ScreenRect? Main()
        {
            Rectangle window = _ui.MainWindowExtents;
            return window.Right > window.Left
                ? new ScreenRect(window.Left, window.Top, window.Right, window.Bottom)
                : null;
        }

        /// <summary>
        /// Where the selected elements actually sit on screen. The UIView tells us the zoom
        /// corners and the viewport rectangle; the view tells us which way is right and which
        /// way is up. When the zoom corners give no extent, or no element has a box in the view,
        /// there is no box and the caller falls back to the centre.
        /// </summary>
        private static ScreenRect? Box(
            Document document, View view, UIView open, Rectangle rect, IReadOnlyList<ElementId> ids)
        {
            IList<XYZ> zoom = open.GetZoomCorners();
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            double U(XYZ p) => p.DotProduct(right);
            double V(XYZ p) => p.DotProduct(up);

            double u0 = U(zoom[0]), u1 = U(zoom[1]), v0 = V(zoom[0]), v1 = V(zoom[1]);
            // Zoom corners with no extent on either axis would divide by zero in the mapping
            // below.
            if (Math.Abs(u1 - u0) < 1e-9 || Math.Abs(v1 - v0) < 1e-9)
            {
                return null;
            }

            // Every selected element gets a box, not only the anchored one: the area has to keep
            // off the whole selection.
            double left = double.MaxValue, top = double.MaxValue, eRight = double.MinValue, bottom = double.MinValue;
            foreach (ElementId id in ids)
            {
                BoundingBoxXYZ? box = document.GetElement(id)?.get_BoundingBox(view);
                if (box is null)
                {
                    continue;
                }
                foreach (XYZ p in Corners(box))
                {
                    // Maps the view's U linearly across the viewport: a point halfway between u0
                    // and u1 lands halfway between Left and Right.
                    double x = rect.Left + (U(p) - u0) / (u1 - u0) * (rect.Right - rect.Left);
                    // Screen Y grows downward while the view's up grows upward, so V is measured
                    // up from Bottom.
                    double y = rect.Bottom - (V(p) - v0) / (v1 - v0) * (rect.Bottom - rect.Top);
                    left = Math.Min(left, x);
                    eRight = Math.Max(eRight, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
            // MaxValue still in left means no selected element had a box in this view; the result
            // is clamped so the keep-out area stays inside the viewport.
            return left == double.MaxValue ? null : new ScreenRect(
                Math.Clamp(left, rect.Left, rect.Right), Math.Clamp(top, rect.Top, rect.Bottom),
                Math.Clamp(eRight, rect.Left, rect.Right), Math.Clamp(bottom, rect.Top, rect.Bottom));
        }

        /// <summary>
        /// The eight corners of a bounding box, transformed to model coordinates — enough
        /// for a keep-out area without transforming every vertex of the element.
        /// </summary>
        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ box)
        {
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        // The box's Transform takes the corners from the box's own coordinates
                        // into model space before they are projected.
                        yield return box.Transform.OfPoint(new XYZ(x, y, z));
                    }
                }
            }
        }

        /// <summary>
        /// Commits the edit: one named transaction, and a rollback if the write is refused so a
        /// half-changed element is never left.
        /// </summary>
        private void Save(InfoSaveRequest request)
        {
            RevitTask.Current.Run(_name, app =>
            {
                // The tag may close between the click and this queued run; nothing is saved then.
                if (_tag.IsClosed)
                {
                    return;
                }
                // The document may have been closed since the card was read, so it is checked
                // inside Revit's context before writing.
                if (_document is not { IsValidObject: true } document)
                {
                    _tag.SaveFailed("ไฟล์นี้ปิดไปแล้ว — บันทึกไม่ได้");
                    return;
                }

                string? name = document.GetElement(new ElementId(request.ElementId))?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                using Transaction transaction = new Transaction(document, $"ป้ายข้อมูล: บันทึก {name}".Trim());

                // Absorb warnings, but collect them, so a refused save can say why.
                FailureCollector collected = new FailureCollector();
                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(collected);
                // Failure messages are cleared after a rollback so Revit does not show them again
                // over the tag's own message.
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);

                TransactionStatus status;
                try
                {
                    transaction.Start();
                    RevitInformationWriter.Apply(document, request);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // The rollback is guarded because Start itself may throw, leaving nothing to
                    // roll back.
                    if (transaction.HasStarted()) { transaction.RollBack(); }
                    _tag.SaveFailed(ex.Message);
                    return;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                {
                    // Revit validated the value itself and refused it (read-only, wrong type).
                    if (transaction.HasStarted()) { transaction.RollBack(); }
                    Serilog.Log.Warning(ex, "Information save refused by Revit");
                    _tag.SaveFailed("Revit ไม่รับค่านี้ — ไม่ได้บันทึกอะไร (ค่าที่แก้ยังอยู่)");
                    return;
                }

                status = transaction.Commit();
                // A commit can still come back rolled back when the preprocessor finds an error;
                // the edit stays in the tag for another try.
                if (status != TransactionStatus.Committed)
                {
                    Serilog.Log.Warning(
                        "Information save not committed: {Status}; failures: {Failures}", status, collected.Seen);
                    _tag.SaveFailed((collected.Reason ?? "Revit ไม่รับค่านี้") + " — ย้อนกลับแล้ว ไม่ได้บันทึกอะไร (ค่าที่แก้ยังอยู่)");
                    return;
                }

                Serilog.Log.Information("Information saved {Count} value(s)", request.Changes.Count);
                // Re-reads the saved element, then re-follows with force so a selection change
                // made while dirty is applied now.
                Show(document, new ElementId(request.ElementId));
                Follow(_ui.ActiveUIDocument, force: true);
            });
        }
    }

    /// <summary>
    /// Collects what Revit is complaining about during the transaction so a refused save can be
    /// explained in one sentence; warnings are deleted, an error rolls the transaction back.
    /// </summary>
    private sealed class FailureCollector : IFailuresPreprocessor
    {
        public List<string> Seen { get; } = new List<string>();

        public string? Reason { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> messages = accessor.GetFailureMessages();
            // Every message is recorded, warnings included, for the log line written when a commit
            // fails.
            Seen.AddRange(messages.Select(f => $"{f.GetSeverity()}: {f.GetDescriptionText()}"));

            foreach (FailureMessageAccessor warning in messages.Where(f => f.GetSeverity() == FailureSeverity.Warning))
            {
                // A warning that cannot be deleted is noted and left, without stopping processing
                // of the rest.
                try { accessor.DeleteWarning(warning); }
                catch (Exception ex) { Seen.Add("kept warning: " + ex.Message); }
            }
            // Only the first non-warning message becomes the reason, so the user sees a single
            // sentence.
            FailureMessageAccessor? error = messages.FirstOrDefault(f => f.GetSeverity() != FailureSeverity.Warning);
            if (error is null)
            {
                return FailureProcessingResult.Continue;
            }
            Reason = error.GetDescriptionText();
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
