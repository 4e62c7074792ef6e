using System.Collections.Generic;

namespace Obtalix.Core.Views;

public readonly record struct TreePoint(double X, double Y);

/// <summary>
/// Record equality compares Points through the list's own Equals, not point by point.
/// </summary>
public sealed record TreeFill(IReadOnlyList<TreePoint> Points, bool Dark, bool Edge);

/// <summary>
/// Each entry in Lines is its own point sequence.
/// </summary>
public sealed record TreeDrawing(
    IReadOnlyList<TreeFill> Fills,
    IReadOnlyList<IReadOnlyList<TreePoint>> Lines,
    double Dot);
