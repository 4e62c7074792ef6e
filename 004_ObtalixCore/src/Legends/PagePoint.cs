namespace Obtalix.Core.Legends;

/// <summary>A point on a legend page, in page millimetres.</summary>
public sealed record PagePoint(double X, double Y);
