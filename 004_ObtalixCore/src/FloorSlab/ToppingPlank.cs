namespace Obtalix.Core.FloorSlab;

/// <summary>A precast plank laid under the topping: its plan footprint, its top and its thickness (mm).</summary>
public sealed record ToppingPlank(IReadOnlyList<SlabPoint> Footprint, double TopMm, double ThicknessMm);
