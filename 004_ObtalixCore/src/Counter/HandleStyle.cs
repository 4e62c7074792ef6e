namespace Obtalix.Core.Counter;

/// <summary>The handle on the fronts.</summary>
public enum HandleStyle { Bar, Knob, Gola }
