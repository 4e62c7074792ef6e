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
          Bottom: new BmLayer(new FtBar("DB", 16), 2),    // soffit mat
          Top:    new BmLayer(new FtBar("DB", 16), 2)),
      Extra: new BmExtra(
          Bottom: false,
          BottomSize:   new FtBar("DB", 16), BottomExtraLayers:   2, BottomBarsPerRow:  1,
          BottomDown:   0.25, BottomSpacing: 0.25, BottomNearStock: false,
          Top: false,
          TopSize:      new FtBar("DB", 16), TopExtraLayers:      1, TopBarsPerRow:     2,
          TopDown:      0.16666666666666666, TopSpacing: 0.125, TopNear: 1.5),
      Ends: new BmEnds(
          Cover: 12, Length: 40, Stock: 0, Anchor: false, EndAnchorLapStraight: false,
          ContinuousStock: 16, StockForAnchor: false, SpliceMin: 65,
          InsideColumnCage: true, LapMethod: BmLapKind.Straight, LapSplice: 6, RootAnchor: true),
      Ties: new BmTies(
          Code: "M_T1", Name: "Stirrup/Tie Seismic - 135 deg.", Mode: BmTieMode.Zoned,
          Close: new BmTieZone(BmTiePattern.Single, new FtBar("RB", 9), 200, null),   // start stirrup
          A:     new BmTieZone(BmTiePattern.Single, new FtBar("RB", 9), 100, BmZoneLength.TwoH),
          B:     new BmTieZone(BmTiePattern.Single, new FtBar("RB", 9), 100, BmZoneLength.TwoH),
          Secondary: 50),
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
