namespace Obtalix.Core.Bridge;

/// <summary>
/// One chat message between the user in Revit and Claude Code: its id, when, the text, the view
/// and selection it was sent from, and for a reply the id of the message it answers.
/// </summary>
public sealed record ChatLine(string Id, DateTime At, string Text, string? View, string? Selection, string? Re);
