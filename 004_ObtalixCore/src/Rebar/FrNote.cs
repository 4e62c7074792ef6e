namespace Obtalix.Core.Rebar;

/// <summary>A planner note, blocking or not, with the set it is about (null = the whole footing).</summary>
public sealed record FrNote(bool Blocking, string Text, FrSet? Set);
