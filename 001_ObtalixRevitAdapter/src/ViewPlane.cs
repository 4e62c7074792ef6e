using Autodesk.Revit.DB;
using Obtalix.Core.Wiring;
using Wiring = Obtalix.Core.Wiring;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The core's view space: millimetres measured along the view's right and up
/// directions.
/// </summary>
public static class ViewPlane
{
    /// <summary>A view point as a model point at the view's level elevation.</summary>
    public static XYZ ToModel(View view, Wiring.Pt p) => ToModel(view, p, Z(view));

    /// <summary>A view point as a model point at elevation <paramref name="z"/>.</summary>
    public static XYZ ToModel(View view, Wiring.Pt p, double z)
    {
        var (right, up) = Axes(view);
        // The millimetre offsets run along the view's axes, so a rotated view still maps X to its
        // right direction.
        var planar = right * Units.ToFeet(p.X) + up * Units.ToFeet(p.Y);
        return new XYZ(planar.X, planar.Y, z);
    }

    /// <summary>A model point in view millimetres along right and up.</summary>
    public static Wiring.Pt ToView(View view, XYZ p)
    {
        var (right, up) = Axes(view);
        // Z is zeroed first so that the elevation cannot leak into the dot products.
        var flat = new XYZ(p.X, p.Y, 0);
        return new Wiring.Pt(Units.ToMillimetres(flat.DotProduct(right)), Units.ToMillimetres(flat.DotProduct(up)));
    }

    /// <summary>An offset in view millimetres as a model vector.</summary>
    public static XYZ Vector(View view, double dxMm, double dyMm)
    {
        var (right, up) = Axes(view);
        return right * Units.ToFeet(dxMm) + up * Units.ToFeet(dyMm);
    }

    /// <summary>The angle of the model X direction in the view's axes, in degrees.</summary>
    public static double ModelXAngle(View view)
    {
        var (right, up) = Axes(view);
        // Right and up are orthonormal, so the model X axis is (right.X, up.X) in view axes. With
        // the right axis at 90° in model terms, right = (0,1) and up = (-1,0), which gives
        // atan2(-1, 0) = -90°.
        return Math.Atan2(up.X, right.X) * 180 / Math.PI;
    }

    /// <summary>The elevation of the plan's level. It is 0 for other views.</summary>
    private static double Z(View view)
    {
        // A plan with no associated level falls back to elevation 0.
        return view is ViewPlan plan && plan.GenLevel is { } level ? level.ProjectElevation : 0;
    }

    /// <summary>
    /// Both axes are flattened onto the XY plane and renormalised.
    /// </summary>
    private static (XYZ Right, XYZ Up) Axes(View view)
    {
        var right = new XYZ(view.RightDirection.X, view.RightDirection.Y, 0);
        var up = new XYZ(view.UpDirection.X, view.UpDirection.Y, 0);
        // A view whose direction lies along Z has no planar component, so it falls back to the
        // model axes.
        return right.GetLength() < 1e-9 || up.GetLength() < 1e-9
            ? (XYZ.BasisX, XYZ.BasisY)
            : (right.Normalize(), up.Normalize());
    }
}
