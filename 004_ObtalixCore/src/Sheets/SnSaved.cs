using System.Text.Json;

namespace Obtalix.Core.Sheets;

/// <summary>The sheet order and the locked sheets a file remembers, by sheet id.</summary>
public sealed record SnSaved(IReadOnlyList<string> Order, IReadOnlyList<string> Locked)
{
    public static SnSaved Empty { get; } = new([], []);

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>A blank, null or unreadable payload reads as <see cref="Empty"/>.</summary>
    public static SnSaved FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        try
        {
            var saved = JsonSerializer.Deserialize<SnSaved>(json);
            return saved is null ? Empty : new SnSaved(saved.Order ?? [], saved.Locked ?? []);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// The items in the remembered order: those it names first, in its order, then the rest in
    /// the order they came.
    /// </summary>
    public IReadOnlyList<T> Arrange<T>(IReadOnlyList<T> items, Func<T, string> id)
    {
        var position = Order.Select((key, i) => (key, i)).GroupBy(p => p.key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.Ordinal);
        return items.Select((item, i) => (item, i))
            .OrderBy(p => position.TryGetValue(id(p.item), out var at) ? at : int.MaxValue)
            .ThenBy(p => p.i)
            .Select(p => p.item)
            .ToList();
    }
}
