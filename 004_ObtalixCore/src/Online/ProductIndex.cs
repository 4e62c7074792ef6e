using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online;

/// <summary>A product's local layout — which folders and files are on this machine and where.</summary>
public sealed record ProductIndex(
    int ProductId,
    int FileId,
    string Version,
    IReadOnlyList<LibraryFolder> Folders,
    IReadOnlyList<LibraryItem> Items,
    IReadOnlyList<string> TooLong)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>Serializes the index.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Parses a saved index; null when the text is not a valid index.</summary>
    public static ProductIndex? FromJson(string json)
    {
        try
        {
            // Deserialization goes through the record's constructor, with the same camelCase
            // options used for writing.
            return JsonSerializer.Deserialize<ProductIndex>(json, Options);
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; text like "null" deserializes to null without an
            // exception.
            return null;
        }
    }
}

/// <summary>Tolerant reads of the server's JSON envelopes (a missing or mistyped value yields a default).</summary>
internal static class Json
{
    /// <summary>
    /// Only a JSON string counts as text; a number or bool yields the empty string rather than its
    /// printed form.
    /// </summary>
    public static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out string? s) ? s : string.Empty;

    public static string? TextOrNull(JsonNode? node)
    {
        string text = Text(node);
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// A value that is not an int, such as 1.5 or a quoted "3", yields 0, so 0 cannot be told apart
    /// from missing.
    /// </summary>
    public static int Int(JsonNode? node) => node is JsonValue v && v.TryGetValue(out int i) ? i : 0;

    public static int? IntOrNull(JsonNode? node) => node is JsonValue v && v.TryGetValue(out int i) ? i : null;

    public static long Long(JsonNode? node) => node is JsonValue v && v.TryGetValue(out long i) ? i : 0;

    /// <summary>A single native file name (the last path part, stripped of anything Windows cannot hold).</summary>
    public static string SafeFileName(string name, string fallback)
    {
        // Only the last path part is kept, so "a/b.txt" becomes "b.txt".
        string last = name.Replace('\\', '/').Split('/').LastOrDefault() ?? string.Empty;
        string clean = new string(last.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        // A name that is empty or made only of dots after cleaning gets the fallback, so "." or
        // ".." is never used as a file name.
        return clean.Length == 0 || clean.Trim('.').Length == 0 ? fallback : clean;
    }
}
