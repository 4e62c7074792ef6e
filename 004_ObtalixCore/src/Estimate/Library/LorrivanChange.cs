namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// <b>One edit in a LORRIVAN review</b>: what happened to a code between two editions. It was added,
/// edited, or retired. Carrying the <see cref="Detail"/> lets the reviewer see <i>what</i>
/// changed rather than only that something did.
/// </summary>
public sealed record LorrivanChange(string Code, string Name, LorrivanChangeKind Kind, string Detail);
