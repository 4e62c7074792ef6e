using System.Globalization;

namespace Obtalix.Core.Export;

/// <summary>
/// File-name rules shared by every kind of output — DWG, PDF, XLSX, and
/// whatever comes later. Pure and framework-free on purpose, so the rule is
/// decided in one place and tested once.
/// </summary>
public static class ExportNaming
{
    /// <summary>
    /// The stem for a brand-new output list: document name + a timestamp, so
    /// re-running an export never collides with what the last run produced.
    /// </summary>
    /// <remarks>
    /// The document's name wins when it has one; the project name is only the
    /// fallback for a document that was never saved. Which one a drawer names
    /// the file after matters more than which is "right" — they do not always
    /// agree. The timestamp is part of the default only, so when the drawer
    /// types their own name it is taken as-is and nothing is appended.
    /// </remarks>
    public static string DefaultBaseName(string? projectName, string? documentTitle, DateTime at)
    {
        // Only a title ending in .rvt loses it; the cleaned title must still hold a character, or
        // the project name takes over, then the fallback.
        string name = Sanitize(WithoutRvt(documentTitle));
        if (name.Length == 0) name = Sanitize(projectName);
        if (name.Length == 0) name = Fallback;
        // An example: "Tower A.rvt" at 14:05:09 on 3 March 2025 gives "Tower A_250303140509".
        return name + "_" + Stamp(at);
    }

    /// <summary>
    /// The timestamp form. One definition for both the manual list and the
    /// suite list, so the two never land in the same folder in different
    /// shapes.
    /// </summary>
    public static string Stamp(DateTime at) => at.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);

    // A document title often carries the file name with .rvt on it. A .rvt
    // inside an exported .pdf name means nothing to anyone.
    private static string? WithoutRvt(string? title)
        => title is not null && title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)
            ? title[..^4]
            : title;

    /// <summary>
    /// Makes a drawer's typed name safe to use as a file name, rather than
    /// letting <c>Path.Combine</c> get to it and reject the job outright.
    /// Every character a file name cannot hold is replaced with <c>_</c>, and
    /// the trailing dots and spaces Windows silently drops are trimmed so the
    /// name on disk is the name that was asked for.
    /// </summary>
    public static string Sanitize(string? name)
    {
        // Null, empty and all-whitespace names come back empty, which IsUsable and the planner
        // read as "no name".
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // Each invalid character becomes one underscore, so the name keeps its length before
        // trimming; "A/B" becomes "A_B".
        string cleaned = new string(name.Select(c => Invalid.Contains(c) ? '_' : c).ToArray());
        // Trim runs first so a name like "plan. " loses the space and then the dot; a name of only
        // dots ends up empty.
        return cleaned.Trim().TrimEnd('.', ' ');
    }

    /// <summary>Whether <paramref name="name"/> would end up naming a real file.</summary>
    public static bool IsUsable(string? name) => Sanitize(name).Length > 0;

    /// <summary>
    /// The first name not already claimed, checked the way Windows checks. The
    /// <c>_2</c>, <c>_3</c> rule lives in one place so every kind of output
    /// numbers its files the same way.
    /// </summary>
    public static string Free(string stem, string extension, IEnumerable<string> existingFileNames)
        => Claim(stem, extension, new HashSet<string>(existingFileNames, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The set is mutated: every returned name is added, so later calls sharing the set never get
    /// it back. Comparison follows whatever comparer the set was built with.
    /// </summary>
    internal static string Claim(string stem, string extension, HashSet<string> taken)
    {
        string candidate = stem + extension;
        // Add fails on a taken name, so "Plan.pdf" taken gives "Plan_2.pdf", then "Plan_3.pdf";
        // numbering starts at 2, never 1.
        for (int suffix = 2; !taken.Add(candidate); suffix++)
            candidate = $"{stem}_{suffix}{extension}";
        return candidate;
    }

    /// <summary>Used when the drawer gave nothing usable to name the file after.</summary>
    public const string Fallback = "OBTALIX";

    /// <summary>
    /// The platform's list is used as is, so the characters replaced differ between Windows and
    /// other systems.
    /// </summary>
    private static readonly HashSet<char> Invalid =
        new(Path.GetInvalidFileNameChars());
}
