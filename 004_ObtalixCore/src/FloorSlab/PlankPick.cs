namespace Obtalix.Core.FloorSlab;

/// <summary>
/// จุดที่จิ้มเลือกช่อง + สลับแนวพาด
/// </summary>
public readonly record struct PlankPick(double X, double Y, bool Turned = false);
