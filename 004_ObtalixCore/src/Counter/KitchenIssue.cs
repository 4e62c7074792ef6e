namespace Obtalix.Core.Counter;

/// <summary>A design-to-format feasibility finding.</summary>
public sealed record KitchenIssue(string Code, IssueSeverity Severity, string Message,
  System.Collections.Generic.IReadOnlyList<string> Ids, string? Run = null,
  string? Field = null, double Gap = 0);
