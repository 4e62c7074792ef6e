namespace Obtalix.Core.Counter;

/// <summary>The row a cabinet stands in: on the floor under the worktop, or hung on the wall.</summary>
public enum CabinetLayer { Base, Wall }
