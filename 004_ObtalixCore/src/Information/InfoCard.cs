using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Information;

/// <summary>One information record — an (element, type) pair — flattened for the palette.</summary>
public sealed record InfoCard(
    long ElementId, string CategoryKey, string FamilyName, string TypeName,
    long TypeId, int TypeCount, string? ReadOnlyReason, IReadOnlyList<InfoField> Fields)
{
    /// <summary>Slot 1 ("หัวข้อ") — the heaviest line: the type mark when set, else the type's name.</summary>
    public string Heading => Value("TypeMark") ?? TypeName;

    /// <summary>Slot 2 ("รายละเอียด") — one sentence about what this object is: its Description.</summary>
    public string? Description => Value("Description");

    /// <summary>The card's one-line summary: the type mark (if set) and the description joined by a bar.</summary>
    public string Title
    {
        // Reads the type mark through Value, so blank or whitespace-only marks count as unset and
        // the card falls back to TypeName.
        get
        {
            // OfType<string> drops the nulls Value returns, so a card with only a description
            // shows just that text, with no leading bar.
            var parts = new[] { Value("TypeMark"), Description }.OfType<string>().ToList();
            // For example, mark "D1" and description "Steel door" give "D1 | Steel door". With
            // neither set, the title is the type name.
            return parts.Count > 0 ? string.Join(" | ", parts) : TypeName;
        }
    }

    /// <summary>
    /// Uses the first field with this key. Blank or whitespace-only values read as null so callers
    /// can fall back with ??.
    /// </summary>
    private string? Value(string key)
    {
        // EditValue is used rather than Display, so the headings reflect what the user would edit,
        // not the formatted text.
        var raw = Fields.FirstOrDefault(f => f.Key == key)?.EditValue;
        return raw is null || string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>The element Mark, shown plainly (— when unset).</summary>
    public string Mark { get { var v = Fields.FirstOrDefault(f => f.Key == "Mark")?.Display; return v is { Length: > 0 } and not "—" ? v : "—"; } }
    /// <summary>
    /// NameOf returns the raw key for a category not in the catalog, so this is never empty for a
    /// non-empty key.
    /// </summary>
    public string CategoryName => InfoCatalog.NameOf(CategoryKey);   // Thai
    public string CategoryEnglish => InfoCatalog.EnglishOf(CategoryKey);
    /// <summary>
    /// Editing needs both no read-only reason and at least one editable field. A card with no
    /// fields is never editable.
    /// </summary>
    public bool CanEdit => ReadOnlyReason is null && Fields.Any(f => f.Editable);
}
