/*
 * Converts between Revit internal feet and millimetres through UnitUtils, so 1 ft equals 304.8 mm.
 */
using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

internal static class Units
{
    public static double ToMillimetres(double feet)
    {
        return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
    }

    public static double ToFeet(double millimetres)
    {
        return UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);
    }
}
