using System.Globalization;

namespace Obtalix.Core.Rebar;

/// <summary>One footing Type as the sheet schedule carries it.</summary>
public sealed record FdType(string Partition, string TypeName, double WidthMm, double LengthMm,
    double ThicknessMm, int Footings, int WithBars, string Sheet, double GroundMm = 0)
{
    /// <summary>The sheets that made the Type, one member per sheet. Empty by default, for Types
    /// never made.</summary>
    public IReadOnlyList<FdSheetRef> Made { get; init; } = [];
}

/// <summary>One sheet that made a Type: <c>Number</c> is the sheet's label, <c>Layout</c> its
/// layout.</summary>
public sealed record FdSheetRef(string Number, string Layout);

/// <summary>
/// The quick sheet set's pure decisions: the paper, the starting engineering scale, level marks,
/// sheet numbering, the Type cards and their order, the grid of bar shapes and the part toggles.
/// </summary>
public static class FdQuick
{
    /// <summary>The starting engineering scale (1:25).</summary>
    public const int StartScale = 25;

    /// <summary>The first paper of the fixed catalog (A3).</summary>
    public static FrPaper DefaultPaper => Paper("A3");

    /// <summary>The fixed catalog's paper of <paramref name="size"/>; an unknown name falls back to
    /// A3, so the sheets never draw sizeless.</summary>
    public static FrPaper Paper(string size) =>
        FrSheet.Papers.FirstOrDefault(p => p.Size == size) ?? FrSheet.Papers.First(p => p.Size == "A3");

    /// <summary>The given parts plus the three main views: plan, section and long section.</summary>
    public static IReadOnlySet<FrSheetPart> WithFixed(IEnumerable<FrSheetPart> parts) =>
        new HashSet<FrSheetPart>(parts) { FrSheetPart.Plan, FrSheetPart.Section, FrSheetPart.LongSection };

    /// <summary>A signed top height as a POSITIVE depth in mm: a negative <paramref name="topMm"/>
    /// is flipped, zero or a positive value gives 0.</summary>
    public static double GroundAbove(double topMm) => topMm < 0 ? -topMm : 0;

    /// <summary>An ELEVATION mark in signed metres to 3 dp — whole-mm rounding, half-even,
    /// then divided, so 1200 → "+1.200" and -50 → "-0.050"; a value that rounds to zero mm →
    /// "±0.000".</summary>
    public static string LevelText(double mm)
    {
        // Math.Round defaults to half-even, so 0.5 mm rounds to 0 and 1.5 mm to 2 before the
        // divide.
        double m = Math.Round(mm) / 1000;
        // Anything under half a millimetre after rounding reads as zero, so -0.4 mm never prints
        // as "-0.000".
        if (Math.Abs(m) < 0.0005) return "±0.000";
        return (m > 0 ? "+" : "-") + Math.Abs(m).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>The FIRST number at/after <paramref name="start"/> not already taken (case-insensitive):
    /// <paramref name="prefix"/> plus a two-digit counter, continuing past anything taken.</summary>
    public static string NextNumber(string prefix, int start, IEnumerable<string> taken)
    {
        // The taken numbers are read once into a case-insensitive set, so "f01" blocks "F01" as
        // well.
        var taken2 = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A negative start is lifted to 0. Past 99 the "00" format grows to three digits, so 99 is
        // followed by 100.
        for (int n = Math.Max(0, start); ; n++)
        {
            string m = prefix + n.ToString("00", CultureInfo.InvariantCulture);
            if (!taken2.Contains(m)) return m;
        }
    }

    /// <summary>A Type is drawable only when it carries steel ("ไม่มีเหล็ก" otherwise).</summary>
    public static bool CanMake(FdType type) => type.WithBars > 0;

    /// <summary>How many of <paramref name="types"/> carry steel to draw.</summary>
    public static int Ready(IEnumerable<FdType> types) => types.Count(CanMake);

    /// <summary>One line over the selection: picked bases, Types, and how many Types are ready to
    /// draw; a fixed line when nothing is picked.</summary>
    public static string Summary(IReadOnlyList<FdType> types)
    {
        if (types.Count == 0) return "ยังไม่ได้เลือกฐาน";
        // Footings are summed across Types, so the base count can exceed the Type count.
        string txt = $"เลือก {types.Sum(t => t.Footings)} ฐาน · {types.Count} Type";
        // Only Types with bars count, so a pick of Types all without steel falls to the "no steel
        // yet" text.
        int ready = Ready(types);
        return ready <= 0 ? $"{txt} · ยังไม่มีเหล็ก — สร้างเหล็กด้วย ฐานราก(Footing) ก่อน"
                          : $"{txt} · ทำได้ {ready} แผ่น";
    }

    /// <summary>One Type's caption on a panel card: 600×600×700 · 16 ฐาน.</summary>
    public static string Card(FdType type) =>
        $"{type.WidthMm:0}×{type.LengthMm:0}×{type.ThicknessMm:0} · {type.Footings} ฐาน";

    /// <summary>The card's sheet hint: the remembered sheet, "แผ่นใหม่" when there is none yet, or
    /// "ไม่มีเหล็ก" for a Type without steel.</summary>
    public static string SheetTag(FdType type) => CanMake(type) ? type.Sheet ?? "แผ่นใหม่" : "ไม่มีเหล็ก";

    /// <summary>The cards sorted by partition in natural order.</summary>
    public static IReadOnlyList<FdType> Sorted(IEnumerable<FdType> types) =>
        types.OrderBy(t => t.Partition, NaturalOrder.Instance).ToList();

    /// <summary>Partitions ascending but NUMERICALLY inside a digit run — "A10" after "A9";
    /// letters compare case-insensitively.</summary>
    private sealed class NaturalOrder : IComparer<string>
    {
        public static readonly NaturalOrder Instance = new();
        public int Compare(string? a, string? b)
        {
            // A null partition compares as empty and sorts before every non-empty one.
            a ??= ""; b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int i0 = i;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    int j0 = j;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // A digit run is compared by value, so "A007" and "A7" tie here and the scan
                    // goes on after both runs; decimal holds about 28 digits, and a longer run
                    // throws on parse.
                    int cmp = decimal.Parse(a[i0..i], CultureInfo.InvariantCulture)
                        .CompareTo(decimal.Parse(b[j0..j], CultureInfo.InvariantCulture));
                    if (cmp != 0) return cmp;
                    continue;
                }
                // Non-digit characters compare by their invariant upper case, one by one, so "a1"
                // and "A1" tie.
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
            // Equal up to the shorter string: the one with fewer characters left sorts first, so
            // "A" comes before "A1".
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    /// <summary>A run with its count set to <paramref name="count"/> and its spacing rounded to whole
    /// mm.</summary>
    public static FrRun AsMade(FrRun run, int count, double spacingMm) => run with { Count = count, Spacing = Math.Round(spacingMm) };

    /// <summary>The bottom, top and tie sets switched on only where one of <paramref name="sides"/>
    /// carries them; an absent set is hidden wholly.</summary>
    public static FrSettings AsMadeSets(FrSettings settings, IEnumerable<string> sides)
    {
        var made = sides.ToList();
        // Matching is by ordinal prefix, so "Bottom2" or "TieA" switch on their set, while
        // "bottom" in lower case does not.
        bool has(string set) => made.Any(side => side.StartsWith(set, StringComparison.Ordinal));
        return settings with
        {
            Bottom = settings.Bottom with { On = has("Bottom") },
            Top = settings.Top with { On = has("Top") },
            Ties = settings.Ties with { On = has("Tie") },
        };
    }

    /// <summary>The smallest engineering scale at/above <paramref name="fromScale"/> at which
    /// <paramref name="count"/> carriers of <paramref name="stepMm"/> mm step each fit the given slot
    /// size, with the grid shape (max per row × rows). Never under-scaled: if even the largest
    /// standard scale cannot hold them, that scale is returned regardless, with all in one row.</summary>
    public static (int Cols, int Rows, int Scale) ShapeGrid(int count, double stepMm, double slotWmm, double slotHmm, int fromScale)
    {
        // A zero or negative count still reserves one carrier, so the grid is never empty.
        count = Math.Max(1, count);
        int[] ladder = [20, StartScale, 40, 50, 75, 100, 150, 200, 250, 300];
        // Only scales at or above fromScale are tried; a fromScale above 300 skips the whole
        // ladder and falls to the last return.
        foreach (int scale in ladder.Where(s => s >= fromScale))
            for (int cols = count; cols >= 1; cols--)
            {
                // Ceiling division: 7 carriers in 3 columns need 3 rows.
                int rows = (count + cols - 1) / cols;
                // Each carrier takes stepMm of paper divided by the scale; at 1:50 a 1000 mm step
                // needs 20 mm of slot. Columns count down from all in one row, so the widest grid
                // that fits wins, and the fewest rows.
                if (cols * stepMm / scale <= slotWmm && rows * stepMm / scale <= slotHmm) return (cols, rows, scale);
            }
        // No scale holds the grid: the largest scale is returned with every carrier in a single
        // row.
        return (count, 1, ladder[^1]);
    }

    /// <summary>Toggles <paramref name="part"/> in a copy of <paramref name="parts"/>; the main views
    /// (plan, section, long section) are never switched off.</summary>
    public static IReadOnlySet<FrSheetPart> Toggle(IReadOnlySet<FrSheetPart> parts, FrSheetPart part)
    {
        var next = new HashSet<FrSheetPart>(parts);
        bool main(FrSheetPart x) => x is FrSheetPart.Plan or FrSheetPart.LongSection or FrSheetPart.Section;
        // A main view is added even when it is absent, so a toggle on it can switch it on but
        // never off.
        if (main(part)) { next.Add(part); return next; }          // the main views stay on
        // Remove fails only when the part is absent, and then it is added: a plain flip.
        if (!next.Remove(part)) next.Add(part);
        return next;
    }

    /// <summary>All six parts — the default set of the Type sheets.</summary>
    public static readonly IReadOnlySet<FrSheetPart> AllParts =
        new HashSet<FrSheetPart> { FrSheetPart.Plan, FrSheetPart.LongSection, FrSheetPart.Section, FrSheetPart.Shape, FrSheetPart.Iso, FrSheetPart.CutList };
}
