namespace Obtalix.Core.WallTies;

public sealed record TieOpening(string Id, OpeningKind Kind, double LeftMm, double RightMm,
    double BottomMm, double TopMm);

public sealed record TieWall(string Id, string TypeKey, string TypeName, double LengthMm,
    double HeightMm, double CoreWidthMm, IReadOnlyList<TieOpening> Openings)
{
    public TieFrame Frame { get; init; }

    /// <summary>
    /// Defaults to empty rather than null when no level is set.
    /// </summary>
    public string Level { get; init; } = "";
}

public sealed record TieMember(string Key, TieKind Kind, double StartMm, double EndMm,
    double BottomMm, double TopMm)
{
    /// <summary>
    /// For Column members the length is vertical (Top minus Bottom), so Start/End are ignored; e.g.
    /// Bottom 0, Top 2800 gives 2800.
    /// </summary>
    public double LengthMm => Kind == TieKind.Column ? TopMm - BottomMm : EndMm - StartMm;
}

public sealed record TieNote(string WallId, string Text, bool IsProblem);

public sealed record TiePlan(IReadOnlyList<TieMember> Members, IReadOnlyList<TieNote> Notes);
