/*
 * Footing bar lookups: a cut-list row record, a catalogue of standard bar sizes, and helpers
 * matching bar names against the bar types a file holds. Find matches a name exactly first, then
 * by bare name; ToAdd uses it to pick catalogue entries for names the file lacks, and Used
 * supplies those names from the settings. Bend diameters and hook tails come from the current bend
 * table, not from the catalogue.
 */
namespace Obtalix.Core.Rebar;

public sealed record FrCutRow(int Mark, FrSet Set, FrDir? Dir, string Bar, double DiameterMm,
                              string Shape, int HookStart, int HookEnd, IReadOnlyList<double> Segments,
                              double LengthMm, int PerFooting, int Footings, double TotalM, double Kg)
{
    /// <summary>
    /// Defaults to an empty outline, so readers need no null check; init lets a row be built with
    /// one.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> Outline { get; init; } = Array.Empty<(double X, double Y)>();

    public bool Closed { get; init; }
}

public static class FrBars
{
    // KG/M = D^2 x 0.006165. BEND = main bend diameter; TIEBEND = ties+spirals.
    private static Lorrivan K(string size, double d, double area, double kg, double? bend, double? tie) =>
        new(size, d, area, kg, size.StartsWith("RB", StringComparison.Ordinal), bend, tie);

    /// <summary>
    /// K sets Round for names starting "RB". Weights follow the rule above, e.g. 6² × 0.006165 =
    /// 0.222 kg/m for a 6 mm bar; DB40 carries no bend diameters.
    /// </summary>
    public static readonly IReadOnlyList<Lorrivan> Catalog =
    [
        K("RB6", 6, 28.3, 0.222, 36, 24), K("RB8", 8, 50.3, 0.395, 48, 32),
        K("RB9", 9, 63.6, 0.499, 54, 36), K("RB10", 10, 78.5, 0.616, 60, 40),
        K("RB12", 12, 113.1, 0.888, 72, 48), K("RB15", 15, 176.7, 1.387, 90, 60),
        K("RB19", 19, 283.5, 2.226, 114, 114), K("RB22", 22, 380.1, 2.984, 132, 132),
        K("RB25", 25, 490.9, 3.853, 150, 150), K("RB28", 28, 615.8, 4.834, 224, 224),
        K("RB34", 34, 907.9, 7.127, 272, 272),
        K("DB6", 6, 28.3, 0.222, 36, 24), K("DB8", 8, 50.3, 0.395, 48, 32),
        K("DB10", 10, 78.5, 0.616, 60, 40), K("DB12", 12, 113.1, 0.888, 72, 48),
        K("DB16", 16, 201.1, 1.578, 96, 64), K("DB20", 20, 314.2, 2.466, 120, 120),
        K("DB22", 22, 380.1, 2.984, 132, 132), K("DB25", 25, 490.9, 3.853, 150, 150),
        K("DB28", 28, 615.8, 4.834, 224, 224), K("DB32", 32, 804.2, 6.313, 256, 256),
        K("DB36", 36, 1017.9, 7.99, 288, 288), K("DB40", 40, 1256.6, 9.865, null, null),
    ];

    public record Lorrivan(string Name, double DiameterMm, double AreaMm2,
                      double KgPerM, bool Round,
                      double? BendMm, double? TieBendMm);

    /// <summary>Bend diameters and hook tails from the current bend table.</summary>
    public static double BendDiameter(double d) => RebarBendTable.Current.MainD(d);
    public static double TieBendDiameter(double d) => RebarBendTable.Current.TieD(d);
    public static double HookTail(double d, double angle, bool tie) =>
        RebarBendTable.Current.Tail(d, angle, tie);

    static string Bare(string name) => Naming.LorrivanNames.Bare(name);
    public static FrBar? Find(string name, IEnumerable<FrBar> bars)
    {
        // Materialised once because the bars are searched up to twice.
        var list = bars as IReadOnlyList<FrBar> ?? bars.ToList();
        // The exact name is tried first, so when two bars share a bare name the one named exactly
        // wins; null when neither pass matches.
        return list.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? list.FirstOrDefault(b => string.Equals(Bare(b.Name), Bare(name), StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Catalog entries for names absent from the bars table.</summary>
    public static IReadOnlyList<Lorrivan> ToAdd(IEnumerable<string> names, IEnumerable<FrBar> bars) =>
        names.Distinct().Where(n => Find(n, bars) == null)
             .Select(n => Catalog.FirstOrDefault(k => string.Equals(Bare(k.Name), Bare(n), StringComparison.OrdinalIgnoreCase)))
             .OfType<Lorrivan>().ToList();

    /// <summary>Every bar the settings use.</summary>
    public static IEnumerable<string> Used(FrSettings s)
    {
        // Only meshes switched on count, bottom before top, each giving its short then long bar; a
        // name can repeat, and ToAdd drops exact repeats.
        foreach (var m in new[] { s.Bottom, s.Top }.Where(m => m.On))
        {
            yield return m.Short.Bar;
            yield return m.Long.Bar;
        }
        if (s.Ties.On) yield return s.Ties.Bar;
    }
}
