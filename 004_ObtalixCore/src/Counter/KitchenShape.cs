namespace Obtalix.Core.Counter;

/// <summary>The plan shape of the counter: one run, two runs in an L, three in a U.</summary>
public enum KitchenShape { Straight, L, U }
