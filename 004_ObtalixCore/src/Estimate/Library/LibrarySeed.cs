/*
 * Loads the starter price library from JSON files embedded in the assembly and maps each row shape
 * onto the library's domain records. Each public pair works the same way: the parameterless
 * overload reads the named resource through Text, and the string overload parses it with the
 * shared options and maps the rows, so callers can also pass their own JSON. Recipe and
 * UniFormat-primary data are optional and fall back to null or an empty map, while every other
 * file must be present.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Estimate.Quantity;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// ข้อมูลตั้งต้นของคลังราคา (WBS / รายการราคา / MasterFormat / ยี่ห้อ / UniFormat / สูตร)
/// อ่านจาก JSON ที่ฝังเป็น resource ในแอสเซมบลี แล้ว deserialize ตรง ๆ
/// </summary>
public static class LibrarySeed
{
    /// <summary>
    /// Stamped as the source of every cost item that Costs builds.
    /// </summary>
    public const string Source = "prisavan";

    /// <summary>
    /// Every Parse call uses these options: property names match regardless of case, and enum
    /// values such as QuantityKind are read from their names as strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static readonly DateOnly DraftPriceDate = new(2026, 10, 3);

    public static IReadOnlyList<WbsCode> Wbs() => Wbs(Text("wbs.json"));
    /// <summary>
    /// Every WBS code from the seed is created with its boolean argument fixed to true.
    /// </summary>
    public static IReadOnlyList<WbsCode> Wbs(string json) =>
        Parse<List<WbsRow>>(json).Select(w => new WbsCode(w.Code, w.Name, w.Unit, w.Color, true)).ToList();

    public static IReadOnlyList<CostItem> Costs() => Costs(Text("cost.json"));
    /// <summary>
    /// A date not written exactly as yyyy-MM-dd, such as a slash-separated one, becomes null
    /// instead of failing the load, and a missing barcode or description becomes an empty string.
    /// </summary>
    public static IReadOnlyList<CostItem> Costs(string json) =>
        Parse<List<CostRow>>(json).Select(c => new CostItem(
            c.Code, c.Name, c.Unit, c.Mat, c.Lab,
            DateOnly.TryParseExact(c.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : null,
            c.Shop, c.Brand, c.Remark,
            c.Wbs, Source, true, c.Barcode ?? "", c.Description ?? "")).ToList();

    public static IReadOnlyList<MasterFormatCode> MasterFormats() => MasterFormats(Text("masterformat.json"));
    public static IReadOnlyList<MasterFormatCode> MasterFormats(string json) =>
        Parse<List<CodeRow>>(json).Select(m => new MasterFormatCode(m.Code, m.Name)).ToList();

    public static IReadOnlyList<Brand> Brands() => Brands(Text("brand.json"));
    public static IReadOnlyList<Brand> Brands(string json) =>
        Parse<List<CodeRow>>(json).Select(b => new Brand(b.Code, b.Name)).ToList();

    public static IReadOnlyList<UniFormatCode> UniFormats() => UniFormats(Text("uniformat.json"));
    public static IReadOnlyList<UniFormatCode> UniFormats(string json) =>
        Parse<List<UniFormatRow>>(json)
            .Select(u => new UniFormatCode(u.Code, u.Parent, u.Level, u.NameTh, u.NameEn,
                u.Unit, true, u.Group ?? "", u.Spec ?? "", u.Kg)).ToList();

    /// <summary>
    /// Returns null when the recipe resource is not embedded, so callers can tell "no recipes"
    /// apart from an empty set.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>>? RecipesOrNull()
    {
        string? json = Text("recipe.json");
        return json is null ? null : RecipesFrom(json);
    }

    /// <summary>
    /// Keys are compared ordinally, so recipe lookups are case-sensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> RecipesFrom(string json) =>
        Parse<Dictionary<string, List<RecipeItem>>>(json)
            .ToDictionary(p => p.Key, p => (IReadOnlyList<RecipeItem>)p.Value, StringComparer.Ordinal);

    /// <summary>
    /// Unlike RecipesOrNull, a missing resource gives an empty map here instead of null.
    /// </summary>
    public static IReadOnlyDictionary<string, QuantityKind> UniFormatPrimaries()
    {
        string? json = Text("uniformat_primary.json");
        return json is null
            ? new Dictionary<string, QuantityKind>(StringComparer.Ordinal)
            : UniFormatPrimaries(json);
    }

    public static IReadOnlyDictionary<string, QuantityKind> UniFormatPrimaries(string json) =>
        new Dictionary<string, QuantityKind>(Parse<Dictionary<string, QuantityKind>>(json), StringComparer.Ordinal);

    /// <summary>
    /// Text throws if this resource is absent, so Parse never receives null here.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CodeMoves() =>
        Parse<Dictionary<string, string>>(Text("code_moves.json"));

    public static IReadOnlyDictionary<string, string> OldUniFormats() =>
        Parse<Dictionary<string, string>>(Text("uniformat_old.json"));

    /// <summary>
    /// JSON that deserializes to null, such as the literal null, throws instead of producing an
    /// empty result.
    /// </summary>
    private static T Parse<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidOperationException("อ่านข้อมูลตั้งต้นไม่ได้");

    /// <summary>
    /// These row records mirror the JSON shape, and the public methods map them onto domain types.
    /// </summary>
    internal sealed record WbsRow(string Code, string Name, string Unit, string Color);

    internal sealed record CostRow(
        string Code, string Name, string Unit, decimal Mat, decimal Lab,
        string Date, string Shop, string Brand, string Remark,
        string Barcode, string? Description, List<string> Wbs);

    internal sealed record CodeRow(string Code, string Name);

    internal sealed record UniFormatRow(
        string Code, string Parent, int Level, string NameTh, string NameEn, string Unit,
        string? Group, string? Spec, decimal? Kg);

    /// <summary>
    /// The resource name is the namespace plus .Seed. plus the file name, so wbs.json is looked up
    /// as Obtalix.Core.Estimate.Library.Seed.wbs.json.
    /// </summary>
    private static string? Text(string name)
    {
        // recipe.json / uniformat_primary.json เป็นชุดที่ไม่บังคับ → คืน null; ชุดอื่นต้องมี
        string resource = typeof(LibrarySeed).Namespace + ".Seed." + name;
        using Stream? stream = typeof(LibrarySeed).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            if (name is "recipe.json" or "uniformat_primary.json") return null;
            throw new InvalidOperationException("ไม่พบข้อมูลตั้งต้น " + resource);
        }
        // The whole resource is read into one string before parsing, and the using declarations
        // dispose the reader and stream on return.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
