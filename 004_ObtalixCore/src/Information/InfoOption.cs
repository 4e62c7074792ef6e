namespace Obtalix.Core.Information;

/// <summary>One pick of a picker: the value that is written, with the name shown for it.
/// Only the name is translated; the value never is.</summary>
public sealed record InfoOption(string Value, string Name);
