using System.Text.Json;

namespace Obtalix.Core.Colorizer;

/// <summary>
/// What the colorizer did to one view — each element it coloured, the override it had before and
/// the colour it got — kept on the view as JSON so the colours can be restored.
/// </summary>
public sealed record ColorizeRecord(IReadOnlyList<ColorizeEntry> Entries)
{
    /// <summary>A view the colorizer never coloured.</summary>
    public static ColorizeRecord Empty { get; } = new(Array.Empty<ColorizeEntry>());

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>A blank or null payload reads as <see cref="Empty"/>.</summary>
    public static ColorizeRecord Parse(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? Empty
            : JsonSerializer.Deserialize<ColorizeRecord>(json) is { Entries: not null } record ? record : Empty;
}
