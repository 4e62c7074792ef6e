/*
 * Groups a kitchen placement as a corner point, two vectors and a level.
 */
using Autodesk.Revit.DB;

namespace Obtalix.Revit.App.Commands;

internal sealed record KitchenPlace(XYZ Corner, XYZ AlongA, XYZ IntoRoom, Level Level);
