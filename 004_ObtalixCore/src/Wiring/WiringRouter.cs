/*
 * Point and piece types for wiring routes; every WiringPiece has Start and End, and WiringHop adds
 * a Mid point.
 */
namespace Obtalix.Core.Wiring;

public readonly record struct Pt(double X, double Y)
{
    public override string ToString() => $"({X:0.#},{Y:0.#})";
}

/// <summary>ช่วงเส้นตรง</summary>
public sealed record WiringSegment(Pt A, Pt B);

public abstract record WiringPiece
{
    public abstract Pt Start { get; init; }
    public abstract Pt End { get; init; }
}

/// <summary>ช่วงเส้นตรง</summary>
public sealed record WiringLine(Pt A, Pt B) : WiringPiece
{
    /// <summary>
    /// Start and End alias A and B, so a with-expression that sets Start rewrites A.
    /// </summary>
    public override Pt Start { get => A; init => A = value; }
    public override Pt End { get => B; init => B = value; }
}

public sealed record WiringHop(Pt Start, Pt End, Pt Mid) : WiringPiece;
