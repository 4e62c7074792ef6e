namespace Obtalix.Core.Dimensions;

/// <summary>A point (or direction) in a view's plane.</summary>
public readonly record struct Point2(double X, double Y);
