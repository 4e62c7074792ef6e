namespace Obtalix.Core.Rebar;

/// <summary>
/// A bottom or top mesh: its two layers, and <see cref="Direction"/>, the layer laid outermost
/// (on the cover). <c>On == false</c> leaves the mesh out.
/// </summary>
public sealed record FrMesh(bool On, FrDir Direction, FrLayer Long, FrLayer Short)
{
    /// <summary>The direction of the outer layer.</summary>
    public FrDir Outer => Direction;

    /// <summary>The layer of one direction.</summary>
    public FrLayer Of(FrDir dir) => dir == FrDir.Long ? Long : Short;
}
