namespace Obtalix.Core.Framing;

/// <summary>The kind of host a framing is laid in.</summary>
public enum FramingHost
{
    Wall,
    Ceiling,
    Floor,
    Roof,
}
