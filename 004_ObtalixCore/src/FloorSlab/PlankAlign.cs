namespace Obtalix.Core.FloorSlab;

/// <summary>
/// What a plank run is aligned on: centred in the bay (the excess split at both ends), or
/// flush with the start edge.
/// </summary>
public enum PlankAlign
{
    Centre,
    Start,
}
