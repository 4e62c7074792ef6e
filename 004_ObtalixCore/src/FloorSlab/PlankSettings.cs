namespace Obtalix.Core.FloorSlab;

/// <summary>
/// The settings a floor-slab plank run is drawn from. Lengths are in
/// millimetres.
/// </summary>
/// <param name="WidthMm">The plank width.</param>
/// <param name="ThicknessMm">The plank thickness.</param>
/// <param name="BearingStartMm">The bearing length at a plank's start end.</param>
/// <param name="BearingEndMm">The same, at a plank's end.</param>
/// <param name="GapMm">The open gap left between consecutive planks.</param>
/// <param name="Align">What the run is aligned on.</param>
/// <param name="OffsetMm">Shifts the first plank.</param>
/// <param name="FromLevel">Whether the plank is offset from a level.</param>
/// <param name="LevelOffsetMm">The offset applied when <paramref name="FromLevel"/> is on.</param>
public sealed record PlankSettings(
    double WidthMm,
    double ThicknessMm,
    double BearingStartMm = 50.0,
    double BearingEndMm = 50.0,
    double GapMm = 0.0,
    PlankAlign Align = PlankAlign.Centre,
    double OffsetMm = 0.0,
    bool FromLevel = false,
    double LevelOffsetMm = 0.0);
