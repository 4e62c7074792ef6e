using System.Text.RegularExpressions;

namespace Obtalix.Core.Online;

/// <summary>The icon of a category in the library tree, resolved in the plugin.</summary>
public static partial class LibraryIcon
{
    /// <summary>The accepted keys, in no particular order: one icon artwork is
    /// expected per key and a key names the artwork of either theme.</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "general", "site", "concrete", "masonry", "metal", "wood", "thermal",
        "door", "window", "finish", "specialties", "equipment", "furniture",
        "special", "conveying", "mechanical", "electric", "lighting",
        "plumbing", "landscape", "structure", "stair", "railing", "wall",
        "floor", "roof", "ceiling", "annotation", "layers", "generic"
    ];

    /// <summary>The division at the front of a category name, which the site
    /// strips for display but which is the strongest signal left in the plugin.</summary>
    private static readonly Dictionary<string, string> Divisions = new()
    {
        ["01"] = "general", ["02"] = "site", ["03"] = "concrete",
        ["04"] = "masonry", ["05"] = "metal", ["06"] = "wood",
        ["07"] = "thermal", ["08"] = "door", ["09"] = "finish",
        ["10"] = "specialties", ["11"] = "equipment", ["12"] = "furniture",
        ["13"] = "special", ["14"] = "conveying", ["15"] = "mechanical",
        ["16"] = "electric",
    };

    /// <summary>Keyword to key, for the old names that carry no division at all.
    /// Thai and English, in that order, matched as plain substrings.</summary>
    private static readonly (string Key, string[] Words)[] Words =
    [
        ("door", ["ประตู", "door"]),
        ("window", ["หน้าต่าง", "window"]),
        ("railing", ["ราวกันตก", "ราวบันได", "railing"]),
        ("stair", ["บันได", "stair"]),
        ("wall", ["ผนัง", "wall"]),
        ("ceiling", ["ฝ้า", "ceiling"]),
        ("roof", ["หลังคา", "roof"]),
        ("floor", ["พื้น", "floor", "slab"]),
        ("structure", ["โครงสร้าง", "เสา", "คาน", "ฐานราก", "structur", "column", "beam", "foundation"]),
        ("plumbing", ["สุขภัณฑ์", "ห้องน้ำ", "ประปา", "plumb", "sanitary", "toilet"]),
        ("electric", ["ไฟฟ้า", "ปลั๊ก", "สวิตช์", "electric", "outlet", "switch"]),
        ("lighting", ["โคม", "แสงสว่าง", "ไฟ", "light", "lamp"]),
        ("mechanical", ["แอร์", "ปรับอากาศ", "เครื่องกล", "hvac", "mechanical"]),
        ("landscape", ["ภูมิทัศน์", "ต้นไม้", "สวน", "พืช", "landscape", "plant", "tree"]),
        ("furniture", ["เฟอร์นิเจอร์", "โต๊ะ", "เก้าอี้", "โซฟา", "ตู้", "เตียง", "ครัว", "furniture", "casework", "table", "chair"]),
        ("annotation", ["สัญลักษณ์", "แท็ก", "ป้าย", "annotation", "symbol", "tag"]),
        // A whole system/workset catalogue rather than any one discipline,
        // on the outside because the name is the only thing it shares with these.
        ("layers", ["system family", "ชุด type"]),
    ];

    /// <summary>The key for a category, by the explicit icon attribute first,
    /// else by the division prefix, else by a keyword, else <c>generic</c>.</summary>
    public static string For(FamilyCategory category)
    {
        // An explicit icon wins only when it names a known key; an unknown one falls through
        // rather than pointing at artwork that does not exist.
        if (category.Icon is { } icon && Keys.Contains(icon))
            return icon;

        // The prefix must be two digits, three more digits, then a space, underscore or hyphen, so
        // "05120 Steel" gives division "05" and "metal"; a division outside the table falls
        // through to the keywords.
        if (Division().Match(category.Name) is { Success: true } match
            && Divisions.TryGetValue(match.Groups[1].Value, out var byDivision))
            return byDivision;

        // The list is scanned in order and the first hit wins, so "railing" sits ahead of "stair"
        // because "ราวบันได" contains "บันได", and "electric" ahead of "lighting" because "ไฟฟ้า"
        // contains "ไฟ". Moving an entry can change the key of existing names.
        foreach (var (key, words) in Words)
        {
            // Plain substring matching means a short word can hit inside a longer one, such as
            // "tag" inside "cottage" or "tree" inside "street".
            if (words.Any(w => category.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                return key;
        }
        // An empty name, or one with no division and no keyword, always lands here.
        return "generic";
    }

    /// <summary>The classification number the old names carry at their front.</summary>
    [GeneratedRegex(@"^\s*(\d{2})\d{3}\s*[_\- ]")]
    private static partial Regex Division();
}
