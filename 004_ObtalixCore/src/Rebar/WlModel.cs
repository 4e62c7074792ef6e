/*
 * Immutable records describe a wall with rectangular openings, reinforcement areas that pair an
 * outline with face and direction bar specifications, and placed bar sets with a path, count and
 * step.
 */
using System.Collections.Generic;
namespace Obtalix.Core.Rebar;
public sealed record WlOpening(double U0, double V0, double U1, double V1)
{
public double W {
get {
// Nothing orders the corners, so W is negative when U1 is below U0.
return U1 - U0;
}
}
public double H {
get {
// For example, V0 = 1.0 and V1 = 2.5 give H = 1.5.
return V1 - V0;
}
}
}
public sealed record WlWall(double Length, double Height, double Thickness, double CoverExt, double CoverInt, double CoverOther, IReadOnlyList<WlOpening>Openings, bool StartFree = true, bool EndFree = true, bool TopFree = true);
public sealed record WlArea(string Mark, IReadOnlyList<SbPt>Outline, bool MajorVertical, BarSpec ExtMajor, BarSpec ExtMinor, BarSpec IntMajor, BarSpec IntMinor, bool Wire = false, double MiddleLift = 0);
public sealed record WlSet(string Mark, string Role, FtBar Bar, IReadOnlyList<FrPt>Path, int Count, FrPt Step, double HookStart = 0, double HookEnd = 0);
