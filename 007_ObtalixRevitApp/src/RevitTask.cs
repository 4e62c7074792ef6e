using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App;

/// <summary>
/// Hands work from the plug-in's windows to Revit's API context. A window's button runs outside
/// that context, so its work is queued here and run when Revit raises the external event; each
/// piece runs under the name of whoever asked, which the log and any failure window show.
/// </summary>
internal sealed class RevitTask : IExternalEventHandler
{
    private readonly ConcurrentQueue<(string Name, Action<UIApplication> Work)> _queue = new();
    private ExternalEvent? _event;

    /// <summary>The one queue of the add-in, made by <see cref="Initialize"/>.</summary>
    public static RevitTask Current { get; private set; } = new();

    /// <summary>
    /// Creates the external event. Revit allows that only inside its API context, so this runs at
    /// startup.
    /// </summary>
    public static void Initialize()
    {
        var task = new RevitTask();
        task._event = ExternalEvent.Create(task);
        Current = task;
    }

    /// <summary>Queues <paramref name="work"/> to run in Revit's API context.</summary>
    /// <param name="name">Who asked: the log and a failure window say it.</param>
    /// <param name="work">The work; it is given Revit's application.</param>
    public void Run(string name, Action<UIApplication> work)
    {
        _queue.Enqueue((name, work));
        _event?.Raise();
    }

    /// <inheritdoc />
    public void Execute(UIApplication application)
    {
        // Everything queued so far runs in this one pass; a failure costs only its own piece.
        while (_queue.TryDequeue(out var item))
        {
            try
            {
                item.Work(application);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Log.Information("{Name}: cancelled by user", item.Name);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "{Name} failed in Revit", item.Name);
                CommandBase.Say(item.Name, MessageKind.Failed, $"ทำงานไม่สำเร็จ\n\n{exception.Message}");
            }
        }
    }

    /// <inheritdoc />
    public string GetName() => "OBTALIX";
}
