/*
 * Shows a progress window for a run of sheet writes and hooks the writer's static step callback,
 * so each step it reports updates the window. Callers call Next before each sheet, Done after it,
 * and Dispose to unhook and close. Every report checks the window's cancellation token.
 */
using System;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>Progress across a run of sheet writes — each step the writer
/// reports, joined together so the window can say where the run stands.</summary>
internal sealed class SheetRun : IDisposable
{
    private readonly ProgressWindow _window;
    private readonly int _total;
    private int _done;
    private int _steps;
    private string _sheet = "";

    public SheetRun(string heading, nint owner, int total)
    {
        _total = total;
        _window = ProgressWindow.Show(heading, owner);
        // The hook is static, so only one run reports at a time; Dispose sets it back to null.
        RevitModelWriter.Stepped = Step;
        Report($"0 / {total} แผ่น");
    }

    /// <summary>The next sheet starting.</summary>
    public void Next(string sheet)
    {
        _sheet = sheet;
        // Steps restart per sheet, so Percent weighs only the current sheet's steps on top of the
        // finished ones.
        _steps = 0;
        Report($"{sheet} · เริ่ม ({_done + 1}/{_total})");
    }

    public void Done()
    {
        _done++;
        _steps = 0;
        Report($"{_sheet} · เสร็จ ({_done}/{_total})");
    }

    public void Dispose()
    {
        RevitModelWriter.Stepped = null;
        _window.Dispose();
    }

    private void Step(string step)
    {
        _steps++;
        Report($"{_sheet} · {Obtalix.Core.Rebar.SheetProgress.StepWord(step)} ({_done + 1}/{_total})");
    }

    private void Report(string item)
    {
        _window.Report(new Obtalix.Core.Changes.ChangeProgress(
            Obtalix.Core.Rebar.SheetProgress.Percent(_done, _total, _steps), 100, item));
        // A cancel throws from whichever call reported, including the writer's step callback,
        // which stops the run mid-sheet.
        _window.CancellationToken.ThrowIfCancellationRequested();
    }
}
