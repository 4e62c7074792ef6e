// Stand-in for Revit (the host), which can't be had here: a raised event waits for Revit's next
// API turn to run its handler; no such turn comes here, so it stays pending.
namespace Autodesk.Revit.UI;

public partial interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

public partial class ExternalEvent
{
    private readonly IExternalEventHandler _handler;
    private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

    private bool IsPending { get; set; }

    public ExternalEventRequest Raise()
    {
        if (IsPending) return ExternalEventRequest.Pending;
        IsPending = true;
        return ExternalEventRequest.Accepted;
    }
}

public partial interface IDropHandler
{
    void Execute(UIDocument document, object data);
}
