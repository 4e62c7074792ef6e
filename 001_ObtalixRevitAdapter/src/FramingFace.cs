using Autodesk.Revit.DB;
using Obtalix.Core.Framing;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// A planar host face read from a Revit element, together with the panel resolved for it:
/// its placement, in-plane axes, normal and build thickness.
/// </summary>
/// <param name="Host">The wall/floor/column host element.</param>
/// <param name="Kind">Which family the host belongs to.</param>
/// <param name="Origin">Reference point on the mid-plane of the face.</param>
/// <param name="U">Unit in-plane axis of the face.</param>
/// <param name="V">Unit in-plane axis of the face.</param>
/// <param name="N">Unit normal of the face.</param>
/// <param name="ThicknessMm">Full build-up thickness along <paramref name="N"/> in millimetres.</param>
/// <param name="Panel">The panel resolved for the host.</param>
public sealed record FramingFace(
    Element Host, FramingHost Kind, XYZ Origin, XYZ U, XYZ V, XYZ N, double ThicknessMm, FramingPanel Panel)
{
    /// <summary>
    /// Revit model lengths are in feet, so millimetre inputs are divided by 304.8 (millimetres per
    /// foot). For example, 609.6 mm becomes 2 feet. Origin lies on the mid-plane, so At subtracts
    /// half of ThicknessMm from across. With a 200 mm build-up, across 0 is 100 mm behind Origin
    /// and across 200 is 100 mm in front.
    /// </summary>
    private const double Mm = 304.8d;
    /// <summary>Model point at (<paramref name="u"/>, <paramref name="v"/>) millimetres in-plane, <paramref name="across"/> millimetres through the thickness measured from the side opposite <see cref="N"/>.</summary>
    public XYZ At(double u, double v, double across) =>
        Origin + U * (u / Mm) + V * (v / Mm) + N * ((across - ThicknessMm / 2d) / Mm);
}
