using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Naming;

namespace Obtalix.Core.Rebar;

/// <summary>A table of reinforcing-bar bend geometry, one row per bar, dimensions in millimetres.
/// A column left at zero means *no value*, and the rule by diameter stands in for it.</summary>
public sealed record RebarBendTable(string Source, bool Seismic, IReadOnlyList<BendRow> Rows)
{
    /// <summary>The company's ST-003 table — bends, stirrups and the seismic columns as read off the standard.</summary>
    public static readonly RebarBendTable St003 = new("ST-003 (ตามแบบบริษัท)", false,
    [
        new("RB6",  6, 0, 0,  0,   0,   0,   25, 40,  60,  50,  45,  0, 0, 0),
        new("RB9",  9, 55, 110, 73,  120, 150, 35, 60,  80,  70,  65,  0, 0, 0),
        new("DB10",10, 60, 120, 80,  120, 160, 40, 70,  90,  80,  75,  40, 120, 100),
        new("DB12",12, 75, 130, 99,  160, 200, 50, 80,  110, 100, 90,  50, 150, 120),
        new("DB16",16, 100,160, 132, 210, 260, 65, 100, 150, 130, 120, 65, 190, 160),
        new("DB20",20, 120,190, 160, 260, 320, 120,260, 320, 180, 170, 120,260, 220),
        new("DB25",25, 150,240, 200, 320, 400, 150,320, 400, 230, 210, 150,330, 280),
        new("DB28",28, 225,330, 281, 380, 480, 0, 0,   0,   0,   0,   0,  0,  0),
        new("DB32",32, 255,370, 319, 430, 550, 0, 0,   0,   0,   0,   0,  0,  0),
    ]);

    /// <summary>The name of the ST-003 table.</summary>
    public const string St003Name = "ST-003 (ตามแบบบริษัท)";

    /// <summary>The name of the minimum table, generated from the rules by diameter.</summary>
    public const string MinimumName = "ค่าขั้นต่ำ";

    /// <summary>The name older saves gave the minimum table; read back as <see cref="MinimumName"/>.</summary>
    const string OldMinimumName = "มยผ. 1103-64";

    /// <summary>
    /// The name a table takes once a row has been edited through With.
    /// </summary>
    public const string CustomName = "กำหนดเอง";

    /// <summary>The minimum, generated: the catalogue's standard bars, each row built from
    /// <see cref="RuleD"/>, <see cref="RuleTieD"/> and <see cref="RuleTail"/>, seismic columns left empty.</summary>
    public static readonly RebarBendTable Minimum = new(MinimumName, false,
        FrBars.Catalog.Where(k => k.Name is "RB6" or "RB9" or "DB10" or "DB20" or "DB40"
            or "DB12" or "DB32" or "DB16" or "DB36" or "DB25" or "DB28")
            .Select(k => RuleRow(k.Name, k.DiameterMm)).ToList());

    // The table in use; <see cref="St003"/> until told otherwise.
    public static RebarBendTable Current { get; set; } = St003;

    // One row from the rules by diameter.
    static BendRow RuleRow(string bar, double d)
    {
        // Rounded to 0.1 mm so generated rows hold no float noise when saved.
        double R(double v) => Math.Round(v, 1);
        // For d = 12 the main bend is 72 and the stirrup bend 48, so the 180° outer dimension is
        // 36 + 12 + 60 = 108.
        double main = RuleD(d), tie = RuleTieD(d);    // RuleTieD falls back to RuleD for 20 mm up
        return new(bar, d, main, R(main / 2 + d + RuleTail(d, 180, false)), R(main + 2 * d),
            R(main / 2 + d + 12 * d), R(main / 2 + d + RuleTail(d, 90, false)),
            tie, R(tie / 2 + d + 6 * d), R(tie / 2 + d + RuleTail(d, 90, true)),
            R(tie / 2 + d + 6 * d), R(tie / 2 + d + 6 * d), 0, 0, 0);
    }

    /// <summary>Bar name → its row, matched on the bare name; failing that, the row with the
    /// bar's diameter, or null.</summary>
    public BendRow Row(string bar)
    {
        // The bare name is tried first; only when no row carries it does the diameter read from
        // the name pick a row.
        var hit = Rows.FirstOrDefault(r => string.Equals(r.Bar, LorrivanNames.Bare(bar), StringComparison.OrdinalIgnoreCase));
        if (hit is not null) return hit;
        return Diameter(bar) is { } d ? Row(d) : null;
    }

    // A row by its diameter alone.
    public BendRow Row(double d) => Rows.FirstOrDefault(r => Math.Abs(r.D - d) < 0.01);

    /// <summary>The "12" out of "DB12", "DB12 (RB12)" or a hand-typed "12"; null when there is no number.</summary>
    static double? Diameter(string bar)
    {
        // Everything before the first digit is skipped, so "DB12" gives 12; a trailing dot is
        // dropped so "12." still parses.
        var digits = new string(LorrivanNames.Bare(bar).SkipWhile(c => !char.IsDigit(c))
            .TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
        // Invariant culture keeps "12.5" readable whatever the user's decimal separator.
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>ดด — the table's main bend diameter, else the rule: 6d up to 25 mm, 8d up to 36 mm, 10d above.</summary>
    public double MainD(double d) => Row(d) is { MainD: > 0 } r ? r.MainD : RuleD(d);

    /// <summary>มด — the seismic column when the table is seismic and has one, else the table's
    /// stirrup bend diameter, else <see cref="RuleTieD"/>.</summary>
    public double TieD(double d) => Row(d) is not { } r ? RuleTieD(d)
        : Seismic && r.SeisD > 0 ? r.SeisD : r.TieD > 0 ? r.TieD : RuleTieD(d);

    /// <summary>The bend-off: half the bend diameter plus d, times tan(angle/2) when the angle is
    /// shallower than 90°.</summary>
    public static double BendOffset(double bendD, double d, double angle) =>
        (bendD / 2 + d) * (angle >= 89.9 ? 1 : Math.Tan(angle * Math.PI / 360));

    // Deformed bars are named DB, plain round bars RB.
    public static bool Deformed(string bar) => LorrivanNames.Bare(bar).TrimStart().StartsWith("DB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a new table with the row added or replaced by bar name; the source is always renamed
    /// to the custom name, since the table no longer matches a named one.
    /// </summary>
    public RebarBendTable With(BendRow row)
    {
        var rows = Rows.ToList();
        int i = rows.FindIndex(r => string.Equals(r.Bar, row.Bar, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) rows[i] = row; else rows.Add(row);
        // Rows are kept sorted by diameter and then name, so rows from different edits come out in
        // one order.
        return this with { Source = CustomName, Rows = rows.OrderBy(r => r.D).ThenBy(r => r.Bar).ToList() };
    }

    // ----- persistence ----

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Null for garbage or an empty file — the caller falls back to <see cref="St003"/>.</summary>
    public static RebarBendTable Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var table = JsonSerializer.Deserialize<RebarBendTable>(json);
            // Saves missing rows or a source are treated as garbage; the old minimum name is
            // mapped to the current one so older files still read as the minimum.
            return table is { Rows: not null, Source: not null }
                ? table is { Source: OldMinimumName } ? table with { Source = MinimumName } : table
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One file for every host, so they all read the same bends.</summary>
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "rebar-bends.json");

    public static RebarBendTable Load(string file)
    {
        // A missing or unreadable file gives null, like a bad file, and the caller falls back.
        try { return File.Exists(file) ? Parse(File.ReadAllText(file)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public bool Save(string file)
    {
        // The folder is created first so the first save on a machine does not fail; only I/O and
        // access errors are caught and reported as false.
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, ToJson()); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // ----- the rules by diameter -----

    public static double RuleD(double d) => (d <= 25 ? 6 : d <= 36 ? 8 : 10) * d;    // ดด — the main bar

    /// <summary>
    /// d = 16 gives 64; d = 20 gives 120, the main bar's 6d.
    /// </summary>
    public static double RuleTieD(double d) => d <= 16 ? 4 * d : RuleD(d);           // มด — 4d up to 16 mm, else the main bar's rule

    /// <summary>หาง — the hook tail. Main bars: at 179° and up the larger of 4d and 60 mm, near 90°
    /// (134°–179° or up to 46°) 6d, else 12d. Stirrups: near 90° 6d (10d seismic), else 6d up to
    /// 16 mm and 12d above.</summary>
    public static double RuleTail(double d, double angle, bool tie, bool seismic = false)
    {
        // The 90° band covers 134° up to 179° and anything up to 46°, so 135° hooks and shallow
        // bends share the 6d tail.
        bool deg90 = angle is (>= 134 and < 179) or <= 46, deg180 = angle >= 179;
        if (!tie) return deg180 ? Math.Max(4 * d, 60) : deg90 ? 6 * d : 12 * d;
        return deg90 ? seismic ? 10 * d : 6 * d : d <= 16 ? 6 * d : 12 * d;
    }

    /// <summary>A bar's tail at this angle: derived from the table's outer dimension (90° or 180°
    /// for main bars, 90° for stirrups) less half the bend diameter and d; when that gives nothing,
    /// <see cref="RuleTail"/>.</summary>
    public double Tail(double d, double angle, bool tie)
    {
        // The tail is the outer dimension less half the bend diameter and d; a missing column, or
        // a result of zero or less, gives 0 so the caller falls back to the rule.
        double From(double outer, double bendD) => outer > 0 && bendD > 0 && outer - bendD / 2 - d > 0
            ? outer - bendD / 2 - d : 0;
        var row = Row(d);
        // Only 90° (within one degree) and 179° and up read the table; any other angle, and a
        // stirrup at 180°, goes to the rule.
        bool at90 = Math.Abs(angle - 90) < 1, atSpan = angle >= 179;
        double off =
            row is null ? 0 :
            !tie && at90 ? From(row.Main90J, row.MainD) :
            !tie && atSpan ? From(row.Main180G, row.MainD) :
            tie && at90 ? From(row.Tie90J, row.TieD) : 0;
        // A zero from the table means no usable dimension, so the rule by diameter, with this
        // table's seismic flag, supplies the tail instead.
        return off > 0 ? off : RuleTail(d, angle, tie, Seismic);
    }

    /// <summary>The length a bend takes: the tail plus the bend-off at that angle.</summary>
    public double TangentLength(double d, double angle, bool tie) => Tail(d, angle, tie) + BendOffset(tie ? TieD(d) : MainD(d), d, angle);
}
