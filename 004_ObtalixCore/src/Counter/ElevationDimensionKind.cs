namespace Obtalix.Core.Counter;

/// <summary>Which string an elevation dimension of one run is.</summary>
public enum ElevationDimensionKind { Run, Base, Wall, Chain, Total }
