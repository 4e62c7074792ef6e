/*
 * Outcome of one Apply run, where success means no operation recorded a failure.
 */
using System.Collections.Generic;

namespace Obtalix.Core.Changes;

/// <summary>
/// ผลของการทำชุดคำสั่ง
/// </summary>
public sealed record ChangeSetResult(int Applied, IReadOnlyList<ChangeFailure> Failures)
{
    public bool Success => Failures.Count == 0;
}
