namespace Obtalix.Core.Dimensions;

/// <summary>
/// A grid as seen in a plan view, projected into its plane; a curved grid keeps no end points
/// and is skipped by the planner.
/// </summary>
public sealed record GridLine(string GlobalId, string Name, Point2 Start, Point2 End, bool IsCurved);
