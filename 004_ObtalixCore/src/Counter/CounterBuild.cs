namespace Obtalix.Core.Counter;

/// <summary>How the counter is built: light joinery cabinets, or a masonry slab on partitions.</summary>
public enum CounterBuild { Light, Masonry }
