using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// A named, reusable rebar layout. <c>Piles</c> lists the pile counts the
/// layout fits and <c>Plan</c> the pile grid it was made for.
/// <c>HookLengthD</c> is optional and is left out of the file when absent.
public sealed record FtTemplate(
    string Id,
    string Name,
    string Note,
    int[] Piles,
    FtPlan Plan,
    IReadOnlyList<FtSet> Sets,
    double? HookLengthD = null);

/// The shipped catalogue plus the interchange format.
///
/// File format (UTF-8 JSON, camelCase names, enums as strings):
///
///   { "version": 1,
///     "templates": [
///       { "id": "pile5-classic", "name": "…", "note": "…",
///         "piles": [5],            // pile counts it fits
///         "plan": "Triangle",      // an FtPlan name
///         "sets": [ … ] } ] }
///
/// Unreadable input parses to an empty catalogue rather than throwing.
public static class FootingTemplates
{
    /// <summary>
    /// This must match the seed file's manifest resource name, which is built from the default
    /// namespace and its folder path.
    /// </summary>
    const string Resource = "Obtalix.Core.Rebar.Seed.footing-templates.json";

    /// <summary>
    /// The same options are used to read and to write, so an exported file always parses back.
    /// Reading then expects camelCase names and enum names as strings.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Keep Thai readable when an exported file is opened.
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The file's wrapper. Parse does not check Version; Serialize always writes 1.
    /// </summary>
    sealed record File(int Version, IReadOnlyList<FtTemplate> Templates);

    /// The templates compiled into the assembly. A project that has never
    /// had its catalogue saved uses these.
    public static IReadOnlyList<FtTemplate> Shipped()
    {
        using var resource = typeof(FootingTemplates).Assembly.GetManifestResourceStream(Resource);
        // A missing resource gives an empty catalogue, as unreadable input does, rather than
        // throwing.
        if (resource is null)
            return [];
        using var reader = new StreamReader(resource);
        return Parse(reader.ReadToEnd());
    }

    /// Parses a catalogue file. Unreadable input yields an empty list —
    /// the host gets nothing back rather than a crash at the boundary.
    public static IReadOnlyList<FtTemplate> Parse(string json)
    {
        try
        {
            // A null string is read as empty, which throws JsonException and so ends up as an
            // empty list. A literal "null" document gives a null File, which also becomes an empty
            // list.
            return JsonSerializer.Deserialize<File>(json ?? string.Empty, Options)?.Templates ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// The catalogue as the interchange format.
    public static string Serialize(IReadOnlyList<FtTemplate> templates) =>
        JsonSerializer.Serialize(new File(1, templates), Options);

    /// The templates that fit a pile count, in the order given.
    public static IReadOnlyList<FtTemplate> For(
        IReadOnlyList<FtTemplate> templates, int piles, bool triangular) =>
        templates.Where(t => t.Piles.Contains(piles) && (t.Plan == FtPlan.Triangle) == triangular).ToList();

    /// The first template that fits, or null when the catalogue has nothing
    /// for this count and grid.
    public static FtTemplate? Pick(
        IReadOnlyList<FtTemplate> templates, int piles, bool triangular) =>
        For(templates, piles, triangular).FirstOrDefault();
}
