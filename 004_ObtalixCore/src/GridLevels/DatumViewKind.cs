namespace Obtalix.Core.GridLevels;

/// <summary>A view datums show in: a plan, or a cut view (elevation, section).</summary>
public enum DatumViewKind { Plan, Cut }
