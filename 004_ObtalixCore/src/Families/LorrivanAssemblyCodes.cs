/*
 * Resolves an assembly's family and type names to a construction classification code, and checks
 * or lists codes against the same table. For() tries the steel-section lookup first, then picks
 * which name to match and scans Families in order, so the first matching prefix wins. It then
 * refines the family's default code with a size parsed from the type name. Owns() applies the same
 * name choice to decide whether an existing code falls under this scheme, and All() lists every
 * code the table and the steel sections can produce.
 */
using System.Text.RegularExpressions;
using Obtalix.Core.Naming;

namespace Obtalix.Core.Families;

/// <summary>
/// 조립품(FamilyInstance) 계열·규격별 공사분류 코드 표. 규격별 코드가 없는 칸은 계열 기본 코드를 쓰고,
/// 스틸 형강은 <see cref="LorrivanSteelSections"/>의 코드를 먼저 쓴다.
/// </summary>
public static partial class LorrivanAssemblyCodes
{
    // 조립품 계열 머리표 → 계열 기본 코드와 규격별 코드.
    private static readonly (string Prefix, string Code, IReadOnlyDictionary<string, string> Map)[] Families =
    [
        ("Beam(", "B2001", new Dictionary<string, string>
        {
            ["150x300"] = "B2001001", ["150x400"] = "B2001002", ["200x300"] = "B2001003", ["200x400"] = "B2001004",
            ["200x450"] = "B2001005", ["200x500"] = "B2001006", ["250x400"] = "B2001007", ["250x500"] = "B2001008",
            ["250x600"] = "B2001009", ["300x500"] = "B2001010", ["300x600"] = "B2001011", ["300x700"] = "B2001012",
            ["400x800"] = "B2001013",
        }),
        ("Column(", "B1001", new Dictionary<string, string>
        {
            ["150x150"] = "B1001001", ["200x200"] = "B1001002", ["200x250"] = "B1001003", ["200x300"] = "B1001004",
            ["250x250"] = "B1001005", ["250x300"] = "B1001006", ["300x300"] = "B1001007", ["300x400"] = "B1001008",
            ["400x400"] = "B1001009", ["450x450"] = "B1001010", ["500x500"] = "B1001011", ["600x600"] = "B1001012",
        }),
        ("Footing(", "A3001", new Dictionary<string, string>
        {
            ["800x800x300"] = "A3001001", ["1000x1000x300"] = "A3001002", ["1200x1200x350"] = "A3001003",
            ["1500x1500x400"] = "A3001004", ["1800x1800x450"] = "A3001005", ["2000x2000x500"] = "A3001006",
        }),
        ("TieBeam(", "C1001010", new Dictionary<string, string>()),
        ("TieColumn(", "C1001010", new Dictionary<string, string>()),
        ("PrecastPlank(", "B3004", new Dictionary<string, string>
        {
            ["350x50"] = "B3004005", ["350x60"] = "B3004006", ["400x50"] = "B3004007", ["400x60"] = "B3004008",
        }),
        ("Topping(", "B3004", new Dictionary<string, string>
        {
            ["50"] = "B3004009", ["75"] = "B3004010", ["100"] = "B3004011",
        }),
        ("SlabEdge(", "B3004", new Dictionary<string, string>
        {
            ["50"] = "B3004009", ["75"] = "B3004010", ["100"] = "B3004011",
        }),
        ("Existing Ground(", "A1001", new Dictionary<string, string>()),
        ("Finished Ground(", "A1002", new Dictionary<string, string>()),
        ("CounterBase(", "E1001001", new Dictionary<string, string>()),
        ("CounterWall(", "E1001002", new Dictionary<string, string>()),
        ("CounterTop(", "E2001", new Dictionary<string, string>()),
        ("CounterSlab(", "E2001001", new Dictionary<string, string>()),
        ("CounterPartition(", "E2001001", new Dictionary<string, string>()),
        ("CounterFront(", "E2001001", new Dictionary<string, string>()),
        ("FloorSlab(", "B3001", new Dictionary<string, string>
        {
            ["100"] = "B3001001", ["120"] = "B3001002", ["150"] = "B3001003",
        }),
    ];

    /// <summary>조립품 계열·규격으로 공사분류 코드를 돌려준다. 스틸 형강이면 형강 코드를, 맞는 계열이 없으면 null을 돌려준다.</summary>
    public static string? For(string family, string type)
    {
        // A steel result returns at once, so steel families never reach the table scan below.
        if (LorrivanSteelSections.CodeOf(family, type) is { } steelCode)
        {
            return steelCode;
        }

        // If the family name starts with no known prefix, the type name is matched instead; the
        // size below is always read from the type name.
        var name = Ours(family) ? family : type;
        foreach (var (prefix, defaultCode, map) in Families)
        {
            if (!LorrivanNames.StartsWith(name, prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var size = Size(type);
            // Example: family "Beam(RC)" with type "RC 200x400mm" gives size "200x400", which
            // yields B2001004. A type of "180x360mm", or one with no "mm" size, falls back to
            // B2001.
            return size is not null && map.TryGetValue(size, out var code) ? code : defaultCode;
        }

        // Reached when neither the steel lookup nor any prefix matches.
        return null;
    }

    /// <summary>기존 코드가 이 분류 체계가 만든 것인지 가린다. 스틸 계열은 그룹 코드 앞 3자리, 그 밖의 계열은 계열 코드 앞 5자리로 대조한다.</summary>
    public static bool Owns(string family, string type, string code)
    {
        if (LorrivanSteelSections.Group(family) is { } group)
        {
            // For steel families only the first three characters of the group are compared,
            // whatever the type is.
            return code.StartsWith(group[..3], StringComparison.Ordinal);
        }

        var name = Ours(family) ? family : type;
        // An empty code never counts as owned. Codes are matched by the family code's first five
        // characters, so for TieBeam the prefix is "C1001", and any code starting "B2001" is owned
        // by a Beam family even if it is not in its map.
        return code.Length > 0 && Families.Any(f =>
            LorrivanNames.StartsWith(name, f.Prefix, StringComparison.OrdinalIgnoreCase)
            && code.StartsWith(f.Code[..Math.Min(f.Code.Length, 5)], StringComparison.Ordinal));
    }

    /// <summary>계열 이름이 이 표의 계열 머리표로 시작하는지 가린다.</summary>
    private static bool Ours(string family)
        => Families.Any(f => LorrivanNames.StartsWith(family, f.Prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>표와 스틸 형강 표가 주는 공사분류 코드 전체(중복 제외).</summary>
    public static IEnumerable<string> All()
        => Families.SelectMany(f => f.Map.Values.Append(f.Code)).Concat(LorrivanSteelSections.All.Select(s => s.Code)).Distinct();

    private static string? Size(string type)
    {
        // Only the first match is used, and the dimensions must be followed by "mm".
        var m = SizePattern().Match(type);
        if (!m.Success)
        {
            return null;
        }

        // 치수("400×800×100mm")를 대조표 키 형식("400x800x100")으로 맞춘다.
        var parts = m.Groups[1].Value.Split(['x', 'X', '×'], StringSplitOptions.RemoveEmptyEntries)
            .Select(n => double.Parse(n, System.Globalization.CultureInfo.InvariantCulture).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        // Example: "H 400 × 800 × 100mm" captures "400 × 800 × 100" and becomes "400x800x100".
        // Decimals are rounded to whole numbers, so "250.4x500mm" becomes "250x500".
        return string.Join("x", parts);
    }

    /// <summary>
    /// Group 1 captures one or more numbers, each with optional decimals, joined by x, X or × with
    /// optional spaces around them.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+)?(?:\s*[xX×]\s*\d+(?:\.\d+)?)*)\s*mm", RegexOptions.CultureInvariant)]
    private static partial Regex SizePattern();
}
