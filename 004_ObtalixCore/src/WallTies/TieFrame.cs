namespace Obtalix.Core.WallTies;

/// <summary>
/// ตำแหน่งและมุมของผนัง (ระนาบ) — เล่าเพิ่มจาก <see cref="TieWall"/> (เฉพาะ "ผนัง"; เสา/คาน ไม่มี) เพื่อวางเอ็นได้.
/// </summary>
/// <param name="StartX">พิกัด X ปลายผนัง (global, feet).</param>
/// <param name="StartY">พิกัด Y ปลายผนัง (global, feet).</param>
/// <param name="EndX">พิกัด X ปลายผนังอีกด้าน (global, feet).</param>
/// <param name="EndY">พิกัด Y ปลายผนังอีกด้าน (global, feet).</param>
/// <param name="BaseZ">Z พื้น (base level, feet).</param>
public sealed record TieFrame(double StartX, double StartY, double EndX, double EndY, double BaseZ);
