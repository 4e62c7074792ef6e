namespace Obtalix.Core.FloorSlab;

/// <summary>
/// Which way the planks span: chosen from the bay (Auto), along plan X or Y, or along a line
/// picked with two points.
/// </summary>
public enum PlankSpan
{
    Auto,
    X,
    Y,
    TwoPoints,
}
