// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// the command line, read from the console.
namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus
{
    None,
    OK,
    Cancel,
}

public sealed class PromptStringOptions(string message)
{
    public string Message { get; } = message;
    public bool AllowSpaces { get; set; }
}

public sealed class PromptResult(PromptStatus status, string stringResult)
{
    public PromptStatus Status { get; } = status;
    public string StringResult { get; } = stringResult;
}

public sealed class Editor
{
    /// <summary>Asks on the command line; without spaces allowed, a space ends the answer as Enter does.</summary>
    public PromptResult GetString(PromptStringOptions options)
    {
        Console.Write(options.Message);
        var line = Console.In.ReadLine();
        if (line is null) return new PromptResult(PromptStatus.Cancel, string.Empty);
        return new PromptResult(PromptStatus.OK, options.AllowSpaces ? line : line.Split(' ')[0]);
    }
}
