using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Online;

/// <summary>Where the lesson window was — its normal spot, its corner spot and whether it showed the
/// video only — written to and read from JSON.
/// </summary>
public sealed record LessonWindowLayout(WindowRect? Normal, WindowRect? Corner, bool VideoOnly)
{
    /// <summary>
    /// The options object is created once and reused for every serialize call.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Empty on garbage — fresh file, hand-edited nonsense, whatever.</summary>
    public static LessonWindowLayout FromJson(string? json)
    {
        // Null, empty or whitespace input returns the all-empty layout without trying to parse.
        if (string.IsNullOrWhiteSpace(json)) return new(null, null, false);
        // The JSON literal null deserializes to null, and that case falls back to the same empty
        // layout.
        try { return JsonSerializer.Deserialize<LessonWindowLayout>(json) ?? new(null, null, false); }
        catch (JsonException) { return new(null, null, false); }
    }
}
