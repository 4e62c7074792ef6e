namespace Obtalix.Core.Legends;

/// <summary>Where a new legend goes: new pages, in place of the last set's pages, or after them.</summary>
public enum LegendPlacement { NewPage, ThisSet, ThisSetNewSheet }
