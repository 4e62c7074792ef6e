// Stand-in for Revit (the host), which can't be had here: Revit runs a raised event's handler at its
// next idle, in its API context, with the running session; the stand-in has no idle of its own, so
// the handler runs at once (raised again from inside the handler, it runs again after it).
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
    private bool _running;

    public ExternalEventRequest Raise()
    {
        if (IsPending) return ExternalEventRequest.Pending;
        IsPending = true;
        if (_running) return ExternalEventRequest.Accepted;
        _running = true;
        try
        {
            while (IsPending)
            {
                IsPending = false;
                _handler.Execute(UIApplication.Session);
            }
        }
        finally { _running = false; }
        return ExternalEventRequest.Accepted;
    }
}

public partial interface IDropHandler
{
    void Execute(UIDocument document, object data);
}
