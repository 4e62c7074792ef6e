/*
 * Describes a beam line by its section size, its covers and its ordered supports, with the spans
 * taken as the gaps between neighbouring supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Rebar;

public sealed record BmLine(
    double B, double H,
    IReadOnlyList<BmSupport> Supports,
    double CoverSide, double CoverTop, double CoverBottom)
{
    /// <summary>
    /// Span i runs from support i's To to support i+1's From, so n supports give n−1 spans; zero
    /// supports make Range throw.
    /// </summary>
    public IReadOnlyList<(double From, double To)> Spans =>
        Enumerable.Range(0, Supports.Count - 1)
            .Select(i => (Supports[i].To, Supports[i + 1].From))
            .ToList();

    /// <summary>
    /// Start and End need at least one support.
    /// </summary>
    public double Start => Supports[0].From;
    public double End => Supports[^1].To;
}
