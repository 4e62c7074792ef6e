namespace Obtalix.Core.Counter;

/// <summary>How a run is filled with cabinets: split into the allowed widths, or into equal widths.</summary>
public enum KitchenFill { Split, Equal }
