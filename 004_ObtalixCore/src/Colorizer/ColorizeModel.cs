namespace Obtalix.Core.Colorizer;

/// <summary>
/// One visible counted element, with the class fields read from it.
///
/// <para>This is the whole of what the grade needs to know about an element: which
/// element, which class it counts as, what it is called, whether it is selected, and
/// the field values the designer grades on.</para>
/// </summary>
public sealed record ColorizeItem(
    string ElementGlobalId,
    string CategoryKey,
    string CategoryName,
    IReadOnlyDictionary<string, string> Values,
    bool Selected)
{
    /// <summary>A field's value, trimmed. Absent and blank are kept apart on purpose:
    /// null means the element does not carry the field at all, "" means it carries it
    /// empty.</summary>
    public string? Value(string field)
        => Values.TryGetValue(field, out string? value) ? (value ?? string.Empty).Trim() : null;
}

/// <summary>A field a designer can grade on, and how many elements carry it.</summary>
public sealed record ColorizeField(string Key, string Name, bool Basic, int Count);
