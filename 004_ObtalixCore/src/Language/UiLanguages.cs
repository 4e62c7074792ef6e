namespace Obtalix.Core.Language;

/// <summary>The UI languages, Thai and English. Thai stays the storage key: English only
/// changes how labels are presented.</summary>
public static class UiLanguages
{
    /// <summary>The choice in force for this Revit session.</summary>
    public static UiLanguage Current { get; set; }

    /// <summary>The first-ever run mirrors the Revit interface: an English Revit starts in
    /// English, anything else starts in Thai.</summary>
    public static UiLanguage FirstRun(string? revitLanguage)
        => revitLanguage is not null
           && revitLanguage.StartsWith("English", StringComparison.OrdinalIgnoreCase)
            ? UiLanguage.English
            : UiLanguage.Thai;

    /// <summary>The stable two-character token a language is remembered under.</summary>
    public static string Code(UiLanguage language) => language == UiLanguage.English ? "en" : "th";

    /// <summary>The language a stored token names, or null for an unknown one so the caller
    /// keeps whatever it already has rather than silently guessing a default.</summary>
    public static UiLanguage? Parse(string? code) => code?.Trim().ToLowerInvariant() switch
    {
        "en" => UiLanguage.English,
        "th" => UiLanguage.Thai,
        _ => null,
    };

    /// <summary>The OTHER language. There are only two, so this is a toggle by
    /// construction.</summary>
    public static UiLanguage Other(UiLanguage language)
        => language == UiLanguage.English ? UiLanguage.Thai : UiLanguage.English;
}
