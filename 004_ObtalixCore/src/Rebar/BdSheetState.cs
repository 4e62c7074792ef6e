using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>What a Bending Detail sheet was made FROM — the chosen
/// beams and the page layout — so the work list's 🔄 knows whether
/// the sheet is stale without re-reading other sheets' counts.
/// Two states are equal when their embedded forms are.</summary>
public sealed record BdSheetState(IReadOnlyList<string> Beams,
    string Title,
    IReadOnlyList<FdBarNote> Bars,
    string Layout,
    DateTime MadeAt)
{
    /// <summary>The embedded form.</summary>
    public string ToJson()
        => JsonSerializer.Serialize(new Dto(Beams.ToList(), Title,
            Bars.ToList(), Layout, MadeAt), Options);

    /// <summary>Null when the text is not one (an older change marker,
    /// or a backup that never meant anything).</summary>
    public static BdSheetState? Parse(string json)
    {
        // Blank or whitespace text is treated as no state rather than handed to the parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var d = JsonSerializer.Deserialize<Dto>(json, Options);
            // A state must name at least one beam; text that parses but carries no beams reads as
            // not a state.
            if (d?.Beams is not { Count: > 0 }) return null;
            // A missing title becomes empty and missing bars an empty list, so the record's
            // non-null fields hold after a round trip.
            return new(d.Beams, d.Title ?? "", d.Bars ?? [], d.Layout, d.MadeAt);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Equality goes by the serialized text, so list contents count rather than list references,
    /// and the order of beams and bars matters.
    /// </summary>
    public bool Equals(BdSheetState? other)
        => other is not null && ToJson() == other.ToJson();

    /// <summary>
    /// Hashed from the same text as Equals, so equal states always hash alike.
    /// </summary>
    public override int GetHashCode()
        => ToJson().GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// Enums are written by name, so a stored state still reads back if enum members are reordered.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The property names fix the embedded form; renaming one makes earlier saved states fail to
    /// match or parse.
    /// </summary>
    sealed record Dto(
        [property: JsonPropertyName("beams")] List<string> Beams,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("bars")] List<FdBarNote> Bars,
        [property: JsonPropertyName("layout")] string Layout,
        [property: JsonPropertyName("made_at")] DateTime MadeAt);
}
