using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Obtalix.Revit.Loader;

/// <summary>Base for manifest-registered commands. `CommandTypeName` names
/// the `IExternalCommand` that does the real work. The real type crosses the
/// boundary as a STRING and is activated through the isolated-load context
/// this command lives in. Declared as a real `IExternalCommand` so the
/// manifest can register it.</summary>
public abstract class ProxyCommand : IExternalCommand
{
    /// <summary>
    /// Must be the full namespace-qualified name of the real command. It is a plain string, so a
    /// rename of the target class compiles here but fails only when the command runs.
    /// </summary>
    protected abstract string CommandTypeName { get; }

    public Result Execute(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        // The cast requires the created object to implement IExternalCommand. A type that does not
        // implement it throws InvalidCastException here, before any work starts.
        var impl = (IExternalCommand)IsolatedContext.CreateInstance(CommandTypeName);
        // Passing message by ref and returning the real Result unchanged lets the real command's
        // failure text and outcome reach the host.
        return impl.Execute(commandData, ref message, elements);
    }
}
