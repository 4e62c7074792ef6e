namespace Obtalix.Core.Online;

/// <summary>One outline section, as the window shows it: its name and its lessons. Pure view-model —
/// no UI types.</summary>
public sealed record OutlineSection(string Title, IReadOnlyList<OutlineLesson> Lessons);
