/*
 * Holds a batch's findings and removed ids, and allows creation unless a finding fails.
 */
using System.Linq;

namespace Obtalix.Core.Counter;

/// <summary>The whole batch verdict.</summary>
public sealed record KitchenResult(System.Collections.Generic.IReadOnlyList<KitchenIssue> Issues,
  System.Collections.Generic.IReadOnlyList<string> Removed)
{
  /// <summary>
  /// Any Fail issue makes this false, and an empty issue list gives true.
  /// </summary>
  public bool CanCreate => Issues.All(i => i.Severity != IssueSeverity.Fail);
}
