using Obtalix.Core.Rebar;

namespace Obtalix.Core.Framing;

/// <summary>
/// One face of a framing view. Carries the plane geometry is placed on:
/// an origin point and in-plane U and V axes, a normal, and the panel
/// thickness.
/// </summary>
/// <param name="Origin">World position of the (u, v) = (0, 0) corner.</param>
/// <param name="U">Along-length axis.</param>
/// <param name="V">Second in-plane axis.</param>
/// <param name="N">Face normal.</param>
/// <param name="ThicknessMm">Panel thickness in millimetres. <see cref="At"/> offsets along <see cref="N"/> by minus half this.</param>
/// <param name="Panel">The panel that produced this face.</param>
public sealed record FramingFaceView(
    FrPt Origin,
    FrPt U,
    FrPt V,
    FrPt N,
    double ThicknessMm,
    FramingPanel Panel)
{
    /// <summary>
    /// Maps a face-local (u, v) position, plus <paramref name="across"/>
    /// along the normal, to a world point. The normal offset is measured
    /// from half the thickness back from the origin plane.
    /// </summary>
    /// <param name="u">Position along <see cref="U"/>.</param>
    /// <param name="v">Position along <see cref="V"/>.</param>
    /// <param name="across">Offset along <see cref="N"/>.</param>
    public FrPt At(double u, double v, double across)
    {
        // across is measured from the mid-thickness plane, so 0 lands half the thickness behind
        // the origin plane and ThicknessMm lands half in front. With ThicknessMm 100 and across
        // 30, the offset is -20 along N.
        double offset = across - ThicknessMm / 2.0;
        // U, V and N are used as given with no normalising, so u, v and the offset are in world
        // units only when those axes have unit length. Longer axes scale the result.
        return new(
            Origin.X + U.X * u + V.X * v + N.X * offset,
            Origin.Y + U.Y * u + V.Y * v + N.Y * offset,
            Origin.Z + U.Z * u + V.Z * v + N.Z * offset);
    }
}

/// <summary>
/// A complete framing view in one orientation, holding its faces.
/// </summary>
/// <param name="Key">Stable key of the view.</param>
/// <param name="Name">Display name.</param>
/// <param name="Kind">Which framing host this view is for.</param>
/// <param name="Faces">The faces of this view.</param>
public sealed record FramingView(
    string Key,
    string Name,
    FramingHost Kind,
    IReadOnlyList<FramingFaceView> Faces);
