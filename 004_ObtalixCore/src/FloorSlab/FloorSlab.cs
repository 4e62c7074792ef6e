/*
 * Records hold a piece's loops, depths, bay count and edges, deriving its net area, plus a totals
 * record.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.FloorSlab;

/// <summary>
/// Loops needs at least one loop because AreaM2 reads Loops[0] as the outer loop; a 6,000,000 mm²
/// outline with a 1,000,000 mm² hole gives 5 m².
/// </summary>
public sealed record ToppingPiece(
    IReadOnlyList<IReadOnlyList<SlabPoint>> Loops,
    double BottomMm,
    double PlankMm,
    int Bays,
    IReadOnlyList<(SlabPoint A, SlabPoint B)> Edges)
{
    /// <summary>Net area in m²: the outer loop less the holes.</summary>
    public double AreaM2 => (SlabFinder.Area(Loops[0]) - Loops.Skip(1).Sum(SlabFinder.Area)) / 1_000_000;
}

public sealed record ToppingSum(int Bays, double AreaM2, double EdgeM, double ConcreteM3);
