using Obtalix.Core.Families;

namespace Obtalix.Core.Legends;

/// <summary>what a legend entry renders as.</summary>
public enum OpeningKind { Door, Window }

/// <summary>a family type row plus the kind and size a legend entry renders it at.</summary>
public sealed record OpeningType(FamilyTypeRow Row, OpeningKind Kind, int WidthMm, int HeightMm, int SillMm = 0)
{
    /// <summary>
    /// Never null: a missing or blank mark reads as an empty string.
    /// </summary>
    public string TypeMark => Text("bip:ALL_MODEL_TYPE_MARK") ?? string.Empty;
    public string Description => Text("bip:ALL_MODEL_DESCRIPTION") ?? string.Empty;

    /// <summary>the type's text value for this type parameter key, null if unset or blank.</summary>
    public string? Text(string key) =>
        Row.Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value.Text) ? value.Text.Trim() : null;
}

/// <summary>a shared parameter the legend manages, keyed by its GUID.</summary>
public sealed record SharedParameterSpec(Guid Guid, string Name)
{
    /// <summary>
    /// D format gives hyphenated lowercase hex without braces, so the key has one fixed spelling
    /// per GUID.
    /// </summary>
    public string Key => $"guid:{Guid:D}";
}
