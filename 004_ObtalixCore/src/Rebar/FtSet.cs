namespace Obtalix.Core.Rebar;

/// <summary>
/// One set of bars in a footing template: role, kind, size, layout, shape
/// and hooks, with its layer, direction, legs and span.
/// </summary>
public sealed record FtSet(
    string Role,
    FtKind Kind,
    FtBar Bar,
    FtLayout Layout,
    string Shape,
    string? HookStart = null,
    string? HookEnd = null,
    int Layer = 0,
    FtAlong? Along = null,
    FtLegs Legs = FtLegs.None,
    FtSpan Span = FtSpan.CoverToCover);
