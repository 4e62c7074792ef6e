/*
 * Immutable records describing a titled, sized 2D sketch: X–Z polyline strokes and dots tagged by
 * bar set and direction, plus dimensions and labels.
 */
namespace Obtalix.Core.Rebar;

using Obtalix.Core.RoofStructure;

public sealed record FrStroke(
	IReadOnlyList<(double X, double Z)> Points,
	bool Closed,
	FrInk Ink,
	FrSet? Set = null,
	FrDir? Dir = null);

public sealed record FrDot(
	(double X, double Z) At,
	double Radius,
	FrSet Set,
	FrDir? Dir);

public sealed record FrSketch(
	string Title,
	double Width,
	double Height,
	IReadOnlyList<FrStroke> Strokes,
	IReadOnlyList<FrDot> Dots,
	IReadOnlyList<RsDrawDim> Dims,
	IReadOnlyList<RsDrawLabel> Labels);
