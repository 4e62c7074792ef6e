using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>A standing rebar sheet, kept WITH the model so a later trip (an update later,
/// a client's ask next month) can put it back up and see what moved, not re-type it.
///
/// What goes to the cloud is JUST this plus the PDF — never the box's DSTV/3D/JSON, which hold the
/// client's breakdown. So the standing instruction is visual-only: restore the sheet, show what
/// changed; the steel count and the folder note (block 16) are the office's, not the app's. This
/// record is the WHOLE persisted set — extend it here, not in the callers (the {@link Fdg}
/// discipline). Mirrors the app's `SheetState` JSON shape.</summary>
public sealed record FdSheetState(
    string    Anchor,
    string    AnchorName,
    int       Scale,
    IReadOnlyList<FrSheetPart> Parts,
    IReadOnlyList<FdBarNote>   Bars,
    DateTime  MadeAt,
    // Where the pad was placed, as bbox-relative fractions (0,0 = column corner). Optional: null on
    // anything saved before this field, and the live screen then lays it the old way.
    string?   Layout = null)
{
    /// <summary>
    /// Wraps the lists as concrete List copies in the wire record, so the JSON carries snake_case
    /// names and enums by name whatever the runtime list type is.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(
        new Dto(Anchor, AnchorName, Scale, Parts.ToList(), Bars.ToList(), MadeAt, Layout), Options);

    /// <summary>Reads it back, or null if it is not an FL sheet. next-020 — a damaged state must not
    /// break the drawing; a null is "stand not found, draw fresh".</summary>
    public static FdSheetState? Parse(string json)
    {
        // An empty or blank file is the same as no saved sheet. The reader is not asked to throw
        // for it.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var d = JsonSerializer.Deserialize<Dto>(json, Options);
            // A sheet with no anchor or a zero or negative scale cannot be put back up, so it
            // counts as absent rather than half-restored.
            if (d is null || string.IsNullOrWhiteSpace(d.Anchor) || d.Scale <= 0) return null;
            // Missing name and lists are filled with empties, so callers never see null lists and
            // Equals stays stable.
            return new FdSheetState(d.Anchor, d.AnchorName ?? "", d.Scale,
                d.Parts ?? new(), d.Bars ?? new(), d.MadeAt, d.Layout);
        }
        // The shape can drift and a field can MOVE TYPE — the reader then throws, not just fails to
        // parse. One bad standing sheet must not stop the live drawing, so anything the reader
        // cannot make sense of is the same as no sheet.
        catch (JsonException) { return null; }
    }

    // Two states are the same when they write the same JSON — the lists compare by content, not
    // by reference.
    public bool Equals(FdSheetState? other) => other is not null && ToJson() == other.ToJson();

    /// <summary>
    /// Hashes the same JSON that Equals compares, so equal states always hash alike. Each call
    /// serializes the whole sheet.
    /// </summary>
    public override int GetHashCode() => ToJson().GetHashCode(StringComparison.Ordinal);

    /// <summary>Every enum is written by NAME, never by number — a part or bar is drawn BECAUSE it
    /// has a record, so a silently-invalid .fdg has to be a loud null, not an empty sheet.</summary>
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    // The wire shape, not the model — so a rename of a field does not silently change what the
    // cloud bank holds for last month's customer ((block 17): a standing thing that falls over).
    private sealed record Dto(
        [property: JsonPropertyName("anchor")] string Anchor,
        [property: JsonPropertyName("anchor_name")] string AnchorName,
        [property: JsonPropertyName("scale")] int Scale,
        [property: JsonPropertyName("parts")] List<FrSheetPart> Parts,
        [property: JsonPropertyName("bars")] List<FdBarNote> Bars,
        [property: JsonPropertyName("made_at")] DateTime MadeAt,
        [property: JsonPropertyName("layout")] string? Layout = null);
}
