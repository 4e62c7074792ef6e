using System.Text.Json;
using System.Text.RegularExpressions;
using Obtalix.Core.Estimate.Quantity;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// The rules of UniFormat codes: their levels and parents, finding a code typed in the model in
/// the catalog (following codes that have moved), the WBS a code is linked to, and the unit and
/// quantity kind a code is counted in.
/// </summary>
public static class UniFormat
{
    private static readonly Regex Shape = new(UniFormatCode.Pattern, RegexOptions.CultureInvariant);

    /// <summary>Codes moved in this library (old → new), kept by <see cref="Remember"/>.</summary>
    private static Dictionary<string, string> _moved = new(StringComparer.Ordinal);

    /// <summary>1 for "C", 2 for "C10", 3 for "C1001", 4 for "C1001001"; 0 for anything else.</summary>
    public static int LevelOf(string code)
    {
        if (code is null || !Shape.IsMatch(code)) return 0;
        return code.Length switch { 1 => 1, 3 => 2, 5 => 3, 8 => 4, _ => 0 };
    }

    /// <summary>The code one level up; empty for a level 1 code or one that is not a code.</summary>
    public static string ParentOf(string code) => LevelOf(code) switch
    {
        2 => code[..1],
        3 => code[..3],
        4 => code[..5],
        _ => string.Empty,
    };

    /// <summary>The order codes are listed in: a parent right before its children.</summary>
    public static string SortKey(string code) => code;

    /// <summary>Codes of the old three-level catalog and the codes they became (from the seed).</summary>
    public static IReadOnlyDictionary<string, string> OldCodes => LibrarySeed.OldUniFormats();

    /// <summary>Keeps the codes this library has moved, so a code still typed the old way finds its new one.</summary>
    public static void Remember(IReadOnlyDictionary<string, string> moved) =>
        _moved = new Dictionary<string, string>(moved, StringComparer.Ordinal);

    /// <summary>
    /// The catalog's spelling of a code typed in the model — as typed, in capitals, without dots,
    /// spaces or dashes, or the code it has moved to; null when the catalog knows none of them.
    /// </summary>
    public static string? InCatalog(string code, Func<string, bool> known)
    {
        var typed = (code ?? string.Empty).Trim();
        if (typed.Length == 0) return null;
        var upper = typed.ToUpperInvariant();
        var bare = new string(upper.Where(c => c is not ('.' or ' ' or '-' or '_')).ToArray());
        foreach (var candidate in new[] { typed, upper, bare }.Distinct(StringComparer.Ordinal))
        {
            if (known(candidate)) return candidate;
            if (_moved.TryGetValue(candidate, out var moved) && known(moved)) return moved;
        }
        return null;
    }

    /// <summary>The WBS headings linked to a code: its own, else those of its nearest parent (level 2 up) that has any.</summary>
    public static IReadOnlyList<string> WbsOf(string code, IReadOnlyDictionary<string, IReadOnlyList<string>> links)
    {
        if (links.TryGetValue(code, out var own) && own.Count > 0) return own;
        for (var parent = ParentOf(code); LevelOf(parent) >= 2; parent = ParentOf(parent))
            if (links.TryGetValue(parent, out var inherited) && inherited.Count > 0) return inherited;
        return Array.Empty<string>();
    }

    /// <summary>
    /// The kind and unit a code is counted in: the kind set for the code, else the one its catalog
    /// unit names; null when neither says.
    /// </summary>
    public static (QuantityKind, string)? PrimaryOf(string code, IReadOnlyList<UniFormatCode> catalog,
        IReadOnlyDictionary<string, QuantityKind> primaries)
    {
        var unit = catalog.FirstOrDefault(c => c.Code == code)?.Unit.Trim() ?? string.Empty;
        if (primaries.TryGetValue(code, out var kind))
            return (kind, unit.Length > 0 ? unit : PrimaryUnit(kind));
        return KindFromUnit(unit) is { } fromUnit ? (fromUnit, unit) : null;
    }

    /// <summary>The unit a kind is counted in by default.</summary>
    public static string PrimaryUnit(QuantityKind kind) => kind switch
    {
        QuantityKind.Count => "ชิ้น",
        QuantityKind.Length => "m",
        QuantityKind.Area or QuantityKind.Formwork or QuantityKind.Opening => "m²",
        QuantityKind.Volume => "m³",
        _ => string.Empty,
    };

    /// <summary>The kind a unit word names: m³ volume, m² area, m length, any other word a count; null for none or a weight.</summary>
    public static QuantityKind? KindFromUnit(string unit) => Units.Normalize(unit ?? string.Empty) switch
    {
        "" or "kg" => null,
        "m³" => QuantityKind.Volume,
        "m²" => QuantityKind.Area,
        "m" => QuantityKind.Length,
        _ => QuantityKind.Count,
    };

    /// <summary>The unit words shown for a kind: its own unit and its Thai form.</summary>
    public static IReadOnlyList<string> DisplayUnits(QuantityKind kind)
    {
        var unit = PrimaryUnit(kind);
        return unit.Length == 0 ? Array.Empty<string>() : new[] { unit, Units.Thai(unit) }.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// What to store for a code shown in <paramref name="unit"/> under <paramref name="kind"/>: the
    /// unit word (the kind's own when blank), and the kind itself only when the word alone does not name it.
    /// </summary>
    public static (string Unit, QuantityKind? Primary) UnitToSave(QuantityKind kind, string unit)
    {
        var word = (unit ?? string.Empty).Trim();
        if (word.Length == 0) word = PrimaryUnit(kind);
        return (word, KindFromUnit(word) == kind ? null : kind);
    }

    /// <summary>
    /// The first free child code under a level 1–3 parent (two digits under levels 1 and 2, three
    /// under level 3); null when the parent is not a code or every child is taken.
    /// </summary>
    public static string? NextChild(string parent, IEnumerable<string> existing)
    {
        var level = LevelOf(parent);
        if (level is < 1 or > 3) return null;
        var taken = existing.ToHashSet(StringComparer.Ordinal);
        var digits = level == 3 ? 3 : 2;
        var last = level == 3 ? 999 : 99;
        for (var n = 1; n <= last; n++)
        {
            var code = parent + n.ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture);
            if (!taken.Contains(code)) return code;
        }
        return null;
    }

    /// <summary>
    /// Puts the children of <paramref name="parent"/> in the chosen order: the children's codes,
    /// in code order, go to the children in that order (those not named keep their place after
    /// the named ones), and every code below a child moves with it. Gives old → new for the codes
    /// that change.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Reorder(IReadOnlyList<UniFormatCode> all, string parent, IReadOnlyList<string> order)
    {
        var children = all.Where(c => ParentOf(c.Code) == parent && c.Code != parent)
            .Select(c => c.Code).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var wanted = order.Where(children.Contains).Distinct(StringComparer.Ordinal)
            .Concat(children.Where(c => !order.Contains(c))).ToList();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < children.Count; i++)
        {
            var from = wanted[i];
            var to = children[i];
            if (from == to) continue;
            foreach (var c in all.Select(c => c.Code).Where(c => c.StartsWith(from, StringComparison.Ordinal)))
                map[c] = to + c[from.Length..];
        }
        return map;
    }

    /// <summary>The WBS headings a new library links codes to, from the seed (none when the seed has no links).</summary>
    public static IEnumerable<(string Code, string Wbs)> DefaultWbs
    {
        get
        {
            var resource = typeof(UniFormat).Namespace + ".Seed.uniformat_wbs.json";
            using var stream = typeof(UniFormat).Assembly.GetManifestResourceStream(resource);
            if (stream is null) return Array.Empty<(string, string)>();
            var links = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(stream) ?? new();
            return links.SelectMany(l => l.Value.Select(w => (l.Key, w))).ToList();
        }
    }
}
