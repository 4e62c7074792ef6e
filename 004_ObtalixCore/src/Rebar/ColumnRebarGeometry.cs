using Clipper2Lib;

namespace Obtalix.Core.Rebar;

/// <summary>A 3D point.</summary>
public readonly record struct CrPt(double X, double Y, double Z);

/// <summary>One bar: an ordered 3D polyline.</summary>
public sealed record CrBar(CrSet Set, double D, IReadOnlyList<CrPt> Points, double StartHook = 0);
