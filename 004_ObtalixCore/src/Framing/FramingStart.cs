namespace Obtalix.Core.Framing;

/// <summary>Where a spaced run of members starts: from the first edge, from the centre, or from the far end.</summary>
public enum FramingStart
{
    Edge,
    Centre,
    End,
}
