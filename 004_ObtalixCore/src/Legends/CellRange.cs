namespace Obtalix.Core.Legends;

/// <summary>ช่วงเซลล์ในตาราง</summary>
public sealed record CellRange(int Top, int Left, int Bottom, int Right);
