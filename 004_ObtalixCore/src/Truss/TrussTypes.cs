/*
 * Names the options that describe a truss: its type, shape, lacing, member roles, step, and how a
 * flat truss leans. TrussType alone has thirteen members, from Howe to Flat.
 */
namespace Obtalix.Core.Truss;

public enum FlatLean
{
    In,
    Out,
    OneWay
}

public enum TrussLacing
{
    Zigzag,
    Ladder,
    Cross
}

public enum TrussRole
{
    TopChord,
    BottomChord,
    Vertical,
    Diagonal
}

public enum TrussShape
{
    Simple,
    Triangle,
    Rectangle
}

public enum TrussStep
{
    None,
    Stepped,
    SteppedCross
}

public enum TrussType
{
    Howe,
    Pratt,
    Warren,
    Fink,
    Scissors,
    Bowstring,
    KingPost,
    Gable,
    Hip,
    Mono,
    Arch,
    Parallel,
    Flat
}
