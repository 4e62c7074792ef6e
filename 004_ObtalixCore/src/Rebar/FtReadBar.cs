namespace Obtalix.Core.Rebar;

/// <summary>
/// One bar read from the model, with what is needed to rebuild a
/// template set from it.
/// </summary>
public sealed record FtReadBar(
    string Role,
    FtBar Bar,
    string Shape,
    string HookStart,
    string HookEnd,
    bool Tie,
    FtLayout Layout,
    double BottomMm,            // height of the bar's bottom, used to find its layer
    bool LegsToTop,             // whether the bar's legs reach the top
    FtKind Kind,
    FtAlong? Along);
