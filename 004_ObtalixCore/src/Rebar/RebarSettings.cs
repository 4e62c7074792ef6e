namespace Obtalix.Core.Rebar;

/// <summary>
/// Transverse ("tie") bars; <c>On == false</c> leaves them out.
/// </summary>
public sealed record FrTies(bool On, string Bar, FrLayout Layout, double Spacing, int Count, int StartCorner)
{
    /// <summary>The tie shape's name.</summary>
    public string Shape { get; init; } = "LORRIVAN_FT1";

    /// <summary>The tie shape's hook, 135° by default.</summary>
    public FrHook Hook { get; init; } = new(135, 0);

    /// <summary>The tie lap in millimetres; 0 unless set.</summary>
    public double LapMm { get; init; }
}

/// <summary>
/// The whole rebar SETTING of a footing: cover, the bottom and top meshes and the ties.
/// </summary>
public sealed record FrSettings(
    bool CoverFromHost,    // take clear cover from the host
    FrCover Cover,         // cover margins
    FrMesh Bottom,         // the BOTTOM mesh bars
    FrMesh Top,            // the TOP mesh bars
    FrTies Ties,           // tie array options
    bool WholeType)
{
    /// <summary>
    /// The DEFAULT: bottom mesh on, top mesh off, ties on, no whole-type shapes.
    /// </summary>
    public static readonly FrSettings Default = new(
        CoverFromHost: true,
        Cover: new FrCover(50, 75, 75),
        Bottom: new FrMesh(
            On: true,
            Direction: FrDir.Short,
            Long: new FrLayer("DB16", FrLayout.MaximumSpacing, 150, 10, FrHook.Standard90, FrHook.Standard90, Shape: "LORRIVAN_FM1"),
            Short: new FrLayer("DB16", FrLayout.MaximumSpacing, 150, 10, FrHook.Standard90, FrHook.Standard90, Shape: "LORRIVAN_FM1")),
        Top: new FrMesh(
            On: false,
            Direction: FrDir.Short,
            Long: new FrLayer("DB12", FrLayout.MaximumSpacing, 200, 10, FrHook.Standard90, FrHook.Standard90, Shape: "LORRIVAN_FM1"),
            Short: new FrLayer("DB12", FrLayout.MaximumSpacing, 200, 10, FrHook.Standard90, FrHook.Standard90, Shape: "LORRIVAN_FM1")),
        Ties: new FrTies(true, "RB9", FrLayout.FixedNumber, 150, 3, 0),
        WholeType: false);

    /// <summary>
    /// The bars of one set: <see cref="Top"/> for <c>FrSet.Top</c>, otherwise <see cref="Bottom"/>.
    /// </summary>
    public FrMesh Mesh(FrSet set) => set == FrSet.Top ? Top : Bottom;

    /// <summary>Colour the rebar sets by set; true unless set otherwise.</summary>
    public bool ColorBySet { get; init; } = true;
}
