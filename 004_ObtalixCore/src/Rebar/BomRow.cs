using Obtalix.Core.Rebar;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace Obtalix.Core.Rebar;

/// <summary>
/// One row of the bar-bending schedule: a distinct (mark × bar-type × shape)
/// group of physical rebar bars, its cut lengths, and its weight.
/// </summary>
public sealed record BomRow(
    /// <summary>Stable group key of the row.</summary>
    string Key,
    /// <summary>Printed mark of the row.</summary>
    string Code,
    /// <summary>The distinct marks in the group.</summary>
    IReadOnlyList<string> Marks,
    string BarType,
    string Grade,
    double DiameterMm,
    string ShapeName,
    /// <summary>Resolved leg/radius/angle values, mm, by letter A, B, C… .</summary>
    IReadOnlyList<double> Dims,
    int HookStart,
    int HookEnd,
    /// <summary>The dimensioned polyline in its own plane (<see cref="BendingDraft"/>).</summary>
    IReadOnlyList<BendingDraft.Pt> Legs,
    BendingDraft.Pt Normal,
    /// <summary>Physical bars in the group.</summary>
    int Quantity,
    /// <summary>The cut mm when every measured bar agrees, else null.</summary>
    double? EachMm,
    double MinMm,
    double MaxMm,
    double MeasuredM,
    /// <summary>Quantity the cut could not be measured for.</summary>
    int Unmeasured,
    double KgPerM,
    string KgSource,
    IReadOnlyList<long> ElementIds,
    IReadOnlyList<string> Hosts,
    IReadOnlyList<string> Levels,
    IReadOnlyList<string> Categories,
    /// <summary>Human-readable reasons to distrust the row — empty in the common
    /// case.</summary>
    IReadOnlyList<string> Warnings,
    /// <summary>Each physical bar's cut length, or empty when there is nothing
    /// to show.</summary>
    IReadOnlyList<BomBar> Bars)
{
    /// <summary>The cuts in the group differ by more than 1 mm.</summary>
    public bool IsVariable => MaxMm - MinMm > 1;

    /// <summary>Total metres, or null when any bar in the group was unmeasurable.</summary>
    public double? TotalM => Unmeasured > 0 ? null : MeasuredM;

    /// <summary>
    /// Null whenever TotalM is null, that is when any bar in the group was unmeasured, because
    /// lifted multiplication on a null double? yields null rather than zero. Use MeasuredKg for the
    /// partial weight. For example, 12.5 m at 0.888 kg/m gives 11.1 kg, but the same row with one
    /// unmeasured bar gives null.
    /// </summary>
    public double? Kg => TotalM * KgPerM;

    /// <summary>Kg of only the bars that could be measured.</summary>
    public double MeasuredKg => MeasuredM * KgPerM;

    /// <summary>The flat drawing footprint as (m, m), unfolded from the legs
    /// in the plane of <see cref="Normal"/>.</summary>
    public IReadOnlyList<(double X, double Y)> Outline => BendingDraft.Unfold(Legs, Normal);
}
