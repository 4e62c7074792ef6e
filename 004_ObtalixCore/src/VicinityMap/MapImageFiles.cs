namespace Obtalix.Core.VicinityMap;

/// <summary>
/// Map-background image naming: the original picked file keeps its own extension; the shown image's
/// fade percentage is baked into a companion PNG named after the element id plus its percentage.
/// </summary>
public static class MapImageFiles
{
    /// <summary>The stored original: <paramref name="id"/> + the chosen file's own (lower-cased) extension.</summary>
    public static string OriginalName(Guid id, string chosenPath) =>
        id.ToString("N") + Path.GetExtension(chosenPath).ToLowerInvariant();

    /// <summary>The baked shown-image filename: <c>{id}-t{percent}.png</c> — deterministic, so the same
    /// percentage always yields the same path.</summary>
    public static string FadedName(string shownPath, int percent) => $"{IdOf(shownPath)}-t{Clamp(percent)}.png";

    /// <summary>The element id in a shown-image name: the file name without a trailing <c>-t{n}</c> suffix.</summary>
    public static string IdOf(string shownPath)
    {
        string name = Path.GetFileNameWithoutExtension(shownPath);
        int baked = name.LastIndexOf("-t", StringComparison.Ordinal);
        // The suffix is stripped only when digits follow "-t" and it is not at the very start, so
        // a hyphenated id without a number stays whole.
        if (baked > 0 && int.TryParse(name[(baked + 2)..], out _)) return name[..baked];
        return name;
    }

    /// <summary>The saved percentage out of a shown-image path: the baked <c>-t{n}</c> suffix, or 0 when
    /// there is none or no image — seeds the panel's slider.</summary>
    public static int PercentOf(string? shownPath)
    {
        if (string.IsNullOrEmpty(shownPath)) return 0;
        string name = Path.GetFileNameWithoutExtension(shownPath);
        int baked = name.LastIndexOf("-t", StringComparison.Ordinal);
        // Out-of-range saved values are brought back into the 0–90 slider range.
        if (baked > 0 && int.TryParse(name[(baked + 2)..], out int percent)) return Clamp(percent);
        return 0;
    }

    /// <summary>
    /// Capped at 90% so the background is never faded out completely.
    /// </summary>
    public static int Clamp(int percent) => Math.Clamp(percent, 0, 90);
}
