using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Changes;
using Obtalix.Core.GridLevels;
using Obtalix.Ui;
using Obtalix.Revit.Adapter;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Copies grids/levels from a linked Revit model. Control bar first, then pick grids/levels in
/// the linked view as many times as you like; picking one again takes it off. <b>Finish</b>
/// copies the picked set in one group, planned by <see cref="LinkCopyPlanner"/>.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CopyGridLevelCommand : CommandBase
{
    protected override string CommandName => "Copy Grid&Level";

    /// <summary>
    /// Only one session at a time: running the command again on the same document brings that bar
    /// forward, and on another document closes it first.
    /// </summary>
    private static Session? _open;

    /// <inheritdoc />
    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var open = _open;
        if (open is { IsOpen: true })
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return Result.Succeeded;
            }

            open.Close();
        }

        var links = RevitLinkDatums.Links(document);
        if (links.Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีไฟล์ลิงก์ที่โหลดอยู่ — Insert › Link Revit ไฟล์ที่มีกริดและระดับก่อน แล้วลองใหม่",
                MessageKind.Info);
            return Result.Cancelled;
        }

        Log.Information("Copy Grid&Level: {Links} link(s)", links.Count);
        _open = new Session(this, ui!, links, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One pick-and-copy session, owned by the control bar.</summary>
    private sealed class Session
    {
        private readonly CopyGridLevelCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly nint _revit;
        private readonly IReadOnlyList<LinkChoice> _links;
        private readonly CopyGridLevelBar _bar;
        private readonly DatumHighlight _highlight;

        private LinkChoice _link;
        private bool _picking;
        private Action? _afterPick;

        /// <summary>What is picked so far, by <see cref="LinkDatum.Key"/>; re-picking one takes it off.</summary>
        private readonly Dictionary<string, (LinkDatum Datum, Reference Reference)> _picked = new();

        public Session(
            CopyGridLevelCommand command,
            UIDocument ui,
            IReadOnlyList<LinkChoice> links,
            nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = revit;
            _links = links;
            // Links.Count has been checked above zero before a session is made, so the first link
            // always exists.
            _link = links[0];

            _bar = new CopyGridLevelBar(links.Select(l => l.Name).ToList(), revit);
            _highlight = DatumHighlight.Start(_document);

            // A new link starts an empty set, because picks keyed from the old link cannot be
            // copied from the new one.
            _bar.LinkChanged += index => Request(() =>
            {
                _link = _links[index];
                _picked.Clear();
                Show($"ลิงก์ {_link.Name} · ล้างที่เลือกจากลิงก์เดิมแล้ว");
            });
            _bar.Pick += () =>
            {
                // Pressing Pick again while picking stops the pick instead of starting a second
                // loop.
                if (_picking)
                {
                    RevitPickKeys.Cancel(_revit);
                }
                else
                {
                    Task(PickLoop);
                }
            };
            _bar.Clear += () => Request(() =>
            {
                _picked.Clear();
                Show("ล้างที่เลือกแล้ว");
            });
            _bar.Finish += () => End(copy: true);
            _bar.Cancel += () => End(copy: false);
            // The highlight is stopped on Revit's thread when the bar closes by any route; views
            // are redrawn only if the document is still open.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ =>
            {
                _highlight.Stop();
                if (_document.IsValidObject)
                {
                    _ui.UpdateAllOpenViews();
                }
            });
        }

        /// <summary>Whether the bar is still up.</summary>
        public bool IsOpen => !_bar.IsClosed;

        /// <summary>Whether this session works on <paramref name="document"/>.</summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        /// <summary>Brings the bar forward.</summary>
        public void Activate() => _bar.Activate();

        /// <summary>Closes the bar without copying.</summary>
        public void Close() => _bar.Close();

        /// <summary>Shows the bar and tells the user how to begin.</summary>
        public void Start()
        {
            _bar.Show();
            _bar.SetStatus(
                "กด คลิกเลือก แล้วคลิกกริด (ในผัง) หรือระดับ (ในรูปด้าน/รูปตัด) ของลิงก์ทีละเส้น · Finish = คัดลอก",
                false);
        }

        /// <summary>
        /// Copies and closes, or just closes the bar. A pick mid-flight ends first.
        /// </summary>
        private void End(bool copy)
        {
            // Copy goes through Task so the document check and error handling apply to it; Cancel
            // closes the bar directly because it changes nothing in the model.
            Action finish = copy ? () => Task(Copy) : _bar.Close;
            if (_picking)
            {
                // PickObject blocks Revit's thread until the pick ends, so the step is parked and
                // run from the pick loop's finally block once the pick has unwound.
                _afterPick = finish;
                RevitPickKeys.Cancel(_revit);
            }
            else
            {
                finish();
            }
        }

        /// <summary>
        /// Runs <paramref name="work"/> between picks, so the picked set never changes under
        /// the plan. A running pick is asked to stop and <paramref name="work"/> waits for it.
        /// </summary>
        private void Request(Action work)
        {
            if (_picking)
            {
                // The queued step is wrapped in Task so it still gets the document check when it
                // runs after the pick.
                _afterPick = () => Task(work);
                RevitPickKeys.Cancel(_revit);
            }
            else
            {
                Task(work);
            }
        }

        /// <summary>Runs <paramref name="work"/> on Revit's thread, with the document checked first.</summary>
        private void Task(Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        Say(
                            _command.CommandName,
                            MessageKind.Info,
                            "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception exception) when (exception is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(exception, "Copy Grid&Level failed");
                    _bar.SetStatus($"ทำไม่สำเร็จ: {exception.Message}", true);
                }
                finally
                {
                    // SetBusy(false) runs only while the bar is open, since the work may have
                    // closed it.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>Picks grids/levels in the linked view until the bar ends the pick.</summary>
        private void PickLoop()
        {
            // The flag is set before the first PickObject call, so a bar event that arrives during
            // the pick knows to cancel it rather than start work.
            _picking = true;
            _bar.SetPicking(true);
            // Picking waits on the user rather than on work, so the bar is taken out of the busy
            // state while the pick runs.
            _bar.SetBusy(false);
            var pickable = new RevitLinkDatums.GridsAndLevelsIn(_document, _link.InstanceId);

            try
            {
                while (true)
                {
                    _bar.SetStatus(
                        $"คลิกกริดหรือระดับใน {_link.Name} · คลิกซ้ำ = เอาออก · Esc = หยุดเลือก · Finish = คัดลอก",
                        false);

                    // Esc / Enter / close surface as an OperationCanceledException to the loop
                    // handler, which unwinds the pick without touching anything picked.
                    var reference = _ui.Selection.PickObject(
                        ObjectType.LinkedElement, pickable, "Copy Grid&Level — คลิกกริดหรือระดับในลิงก์ (Esc = หยุด)");

                    var datum = RevitLinkDatums.Read(_document, reference);
                    // A reference that does not read back as a grid or level is ignored, and the
                    // loop asks for the next pick.
                    if (datum is null)
                    {
                        continue;
                    }

                    // Picking the same one again takes it off.
                    if (!_picked.Remove(datum.Key))
                    {
                        _picked[datum.Key] = (datum, reference);
                    }

                    Show();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            finally
            {
                // Both normal cancellation and a thrown error reach this block, so picking state
                // is always reset and the count refreshed.
                _picking = false;
                _bar.SetPicking(false);
                Show();
                // The continuation is cleared before it runs, so a step parked during the pick
                // runs once and is not replayed by a later pick.
                if (_afterPick is { } continuation)
                {
                    _afterPick = null;
                    continuation();
                }
            }
        }

        /// <summary>Plans the picked set against what is in this file now.</summary>
        private IReadOnlyList<LinkCopyRow> Plan()
        {
            // The plan is made fresh each time from the grids and levels in the file now, so edits
            // made while the bar is open are taken into account.
            var existing = new RevitGridLevelReader(_document);
            return LinkCopyPlanner.Plan(
                _picked.Values.Select(p => p.Datum), existing.Grids(), existing.Levels());
        }

        /// <summary>Plans the picked set and shows the count and the outcome in the bar.</summary>
        private void Show(string? said = null)
        {
            var rows = Plan();
            var tally = LinkCopyPlanner.Tally(rows);

            _bar.SetCount(rows.Count);
            Highlight();
            // While picking, each plain refresh leaves the status text alone so the pick
            // instructions stay visible; a message passed by the caller is always shown.
            if (!_picking || said is not null)
            {
                _bar.SetStatus(
                    said is null ? $"ที่เลือก {rows.Count} เส้น · {tally}" : $"{said} · {tally}",
                    false);
            }
        }

        /// <summary>Highlights the picked grids/levels in the model and redraws the open views.</summary>
        private void Highlight()
        {
            _highlight.Show(
                _picked.Values.Select(p => p.Datum).ToList(),
                RevitLinkDatums.ElevationBaseMm(_document));

            _ui.UpdateAllOpenViews();
        }

        /// <summary>Copies the picked set, then closes the bar.</summary>
        private void Copy()
        {
            var rows = Plan();
            var planned = LinkCopyPlanner.Build(rows);

            // When there is nothing to copy, the bar stays open so the user can pick more. An
            // empty pick is shown as an error; picks that already match the file are not.
            if (!planned.Operations.Any())
            {
                _bar.SetStatus(
                    rows.Count == 0
                        ? "ยังไม่ได้เลือก — กด คลิกเลือก แล้วคลิกกริดหรือระดับในลิงก์ หรือกด Cancel"
                        : "ไม่มีอะไรต้องคัดลอก — กริดและระดับที่เลือกตรงกับไฟล์นี้แล้ว",
                    rows.Count == 0);
                return;
            }

            // All the copies go in as one change set, so one Ctrl+Z undoes the whole batch, as the
            // report says.
            var result = ApplyChangeSet(_document, planned);
            Log.Information(
                "Copy Grid&Level from {Link}: {Tally} · failed {Failed}",
                _link.Name, LinkCopyPlanner.Tally(rows), result.Failures.Count);

            // The set is emptied and the highlight redrawn before the bar closes, so no highlight
            // of the copied picks is left in the views.
            _picked.Clear();
            Highlight();
            _bar.Close();

            var skipped = rows
                .Where(r => r.Action == GridLevelAction.Skip)
                .Select(r => $"• ข้าม {r.Source.Name}: {r.Why}")
                .ToList();

            MessageWindow.Show(
                Host.MainWindow,
                KindOf(result),
                _command.CommandName,
                ChangeSetReport.Headline($"คัดลอกจาก {_link.Name}: {LinkCopyPlanner.Tally(rows)}", result),
                null,
                ChangeSetReport.FailureLines(result),
                [.. skipped, "Ctrl+Z ย้อนได้ทั้งชุด"],
                []);
        }
    }
}
