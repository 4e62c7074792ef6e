namespace Obtalix.Core.Counter;

/// <summary>What a part of the built kitchen is.</summary>
public enum PartRole { Carcass, Plinth, Front, Filler, Top, SinkCut, Handle, Slab, WallCarcass, WallFront, Partition, Recess, Shelf }
