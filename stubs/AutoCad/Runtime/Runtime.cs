// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// command registration and AutoCAD's own exception.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>How a command runs: in the drawing's context, or in the application's (Session).</summary>
[Flags]
public enum CommandFlags
{
    Modal = 0,
    Session = 0x200000,
}

/// <summary>Marks a static method as an AutoCAD command; AutoCAD registers it by its name when the DLL is NETLOADed.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandMethodAttribute(string globalName, CommandFlags flags) : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

    public string GlobalName { get; } = globalName;
    public CommandFlags Flags { get; } = flags;
}

public enum ErrorStatus
{
    OK,
    FileNotFound,
    WasErased,
    KeyNotFound,
    DuplicateKey,
}

/// <summary>The error AutoCAD throws, with its status code.</summary>
public class Exception(ErrorStatus status) : System.Exception(status.ToString())
{
    public ErrorStatus ErrorStatus { get; } = status;
}
