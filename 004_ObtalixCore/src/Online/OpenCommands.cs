namespace Obtalix.Core.Online;

/// <summary>
/// Which console commands a deployment opens.
/// </summary>
public sealed class OpenCommands
{
    /// <summary>The command that reaches the online consoles; always open.</summary>
    public const string Online = "Online";

    /// <summary>
    /// Buttons whose names start with this prefix are tied to the command named by the rest, so
    /// "ObtalixNotes" follows the "Notes" command.
    /// </summary>
    const string ButtonPrefix = "Obtalix";

    readonly HashSet<string> _keys;

    /// <summary>
    /// Only Parse builds instances, so the set always uses the case-insensitive comparer.
    /// </summary>
    OpenCommands(bool all, HashSet<string> keys)
    {
        OpensAll = all;
        _keys = keys;
    }

    /// <summary>Whether every command is open, from a "*" entry.</summary>
    public bool OpensAll { get; }

    /// <summary>Reads the OpenCommands setting.</summary>
    /// <param name="setting">The semicolon list; empty opens only the online commands.</param>
    /// <returns>The open commands.</returns>
    public static OpenCommands Parse(string? setting)
    {
        // Null and blank settings give an empty set; entries are trimmed and matched
        // case-insensitively, so " online ;Notes" holds "online" and "Notes".
        var keys = (setting ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A "*" anywhere in the list opens every command, whatever else is listed.
        return new OpenCommands(keys.Contains("*"), keys);
    }

    /// <summary>Whether a command key opens.</summary>
    /// <param name="key">The command's key.</param>
    /// <returns>True when opened.</returns>
    public bool IsOpen(string key) =>
        OpensAll || string.Equals(key, Online, StringComparison.OrdinalIgnoreCase) || _keys.Contains(key);

    /// <summary>Whether a console button opens; buttons not named after a command always do.</summary>
    /// <param name="buttonName">The button's name.</param>
    /// <returns>True when opened.</returns>
    public bool IsButtonOpen(string buttonName) =>
        !buttonName.StartsWith(ButtonPrefix, StringComparison.Ordinal) || IsOpen(buttonName[ButtonPrefix.Length..]);
}
