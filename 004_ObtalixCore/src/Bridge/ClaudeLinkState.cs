namespace Obtalix.Core.Bridge;

/// <summary>Where the link to Claude Code stands, as the chat tab tells it.</summary>
public enum ClaudeLinkState
{
    /// <summary>No Claude Code session has connected to this Revit.</summary>
    NotStarted,

    /// <summary>One connected, but has not been heard from for too long.</summary>
    Stale,

    /// <summary>Connected and answering.</summary>
    Live,
}
