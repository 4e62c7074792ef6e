namespace Obtalix.Core.Rebar;

/// <summary>
/// Every override goes through a with copy of Default, so any field a preset does not name keeps
/// Default's value.
/// </summary>
public sealed record BeamRebarSettings (
    BmMain Main, BmExtra Extra, BmEnds Ends, BmTies Ties,
    CrCover? Cover = null) {
  // Cover with nothing set falls back to an empty cover (all three values null).
  public CrCover Covers => Cover ?? new CrCover(null, null, null);

  /// <summary>
  /// Left unset, this is the default BmRoot value; no preset assigns it.
  /// </summary>
  public BmRoot Root { get; init; }

  /// <summary>
  /// Null for every kind except Cantilever, which is the only preset that sets it.
  /// </summary>
  public BmCantEnds? Cant { get; init; }

  // Shared defaults. Cover is an empty cover (all three values null).
  public static BeamRebarSettings Default { get; } = new(
      Main: new BmMain(
          Bottom: new BmLayer([new BmRow(new FtBar("DB", 16), 2)]),    // soffit mat
          Top:    new BmLayer([new BmRow(new FtBar("DB", 16), 2)])),
      Extra: new BmExtra(
          BottomOn: false,
          BottomBar:    new FtBar("DB", 16), BottomRow:   2, BottomCount:  1,
          CutFrac:      0.25,
          TopOn: false,
          TopBar:       new FtBar("DB", 16), TopRow:      1, TopCount:     2,
          InteriorFrac: 0.16666666666666666, EndFrac: 0.125, CantileverBack: 1.5),
      Ends: new BmEnds(
          LegD: 12, LapD: 40, Stock: 0, TopUnder: false, BottomOver: false,
          CrossD: 16, ColumnCage: 65,
          InsideColumnCage: true, Anchor: true, Lap: BmLapKind.Straight, Crank: 6, Stagger: true),
      Ties: new BmTies(
          Shape: "M_T1", Hook: "Stirrup/Tie Seismic - 135 deg.", Mode: BmTieMode.Zoned,
          S0:    new BmTieZone(BmTiePattern.Single, new FtBar("RB", 9), 200, null),   // start stirrup
          S1:    new BmTieZone(BmTiePattern.Single, new FtBar("RB", 9), 100, BmZoneLength.TwoH),
          S2:    new BmTieZone(BmTiePattern.Single, new FtBar("RB", 9), 100, BmZoneLength.TwoH),
          FirstOffset: 50),
      Cover: new CrCover(null, null, null));

  // Per-beam-type preset = Default with the handful of differing knobs, so the
  // single logic renders each type correctly. Cantilever differs in the END fields
  // and adds the cantilever end rule; continuous and single turn the end anchor off.
  public static BeamRebarSettings For(BmKind kind) => kind switch {
    BmKind.Single     => Default with { Ends = Default.Ends with { Anchor = false } },
    BmKind.Continuous => Default with { Ends = Default.Ends with { Anchor = false } },
    BmKind.Cantilever => Default with {
      Ends = Default.Ends with { Stock = 0, InsideColumnCage = false },
      Cant = new BmCantEnds(BmTopRoot.Bend, BmLd.D40, 600) },
    _ => Default };
}
