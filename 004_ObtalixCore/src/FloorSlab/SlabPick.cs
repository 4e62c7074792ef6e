namespace Obtalix.Core.FloorSlab;

/// <summary>
/// จุดที่จิ้มเลือกช่อง (มม.)
/// </summary>
public readonly record struct SlabPick(double X, double Y);
