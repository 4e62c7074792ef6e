namespace Obtalix.Revit.App.Ribbon;

/// <summary>The keyboard shortcut a command suggests in Revit, keyed by its ribbon button.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class RevitShortcutAttribute(string command, params string[] keys) : Attribute
{
    /// <summary>The command's ribbon button id.</summary>
    public string Command { get; } = command;

    /// <summary>The keys, typed one after the other.</summary>
    public IReadOnlyList<string> Keys { get; } = keys;
}

/// <summary>The ribbon button ids that shortcuts are given for.</summary>
internal static class RevitCommands
{
    public const string WallJoin = "ObtalixWallJoin";
}
