namespace Obtalix.Core.WallTies;

/// <summary>
/// The wall tie's names (material, texture and type), written once.
/// </summary>
public static class TieNames
{
    /// <summary>The texture file name a wall tie's material uses, without extension.</summary>
    public const string MaterialTexture = "Concrete.Cast-In-Place.Flat.Broom.Grey";

    /// <summary>The <b>category</b> of the material.</summary>
    public const string MaterialCategory = "Concrete";

    /// <summary>
    /// Only the last path segment is compared, case aside, after both kinds of separator are
    /// normalised. A name with no extension, or one starting with a dot, never matches, since dot
    /// must be above zero.
    /// </summary>
    public static bool IsMaterialTexture(string path)
    {
        var parts = path.Replace('\\', '/').Split('/');
        var file = parts[^1];
        var dot = file.LastIndexOf('.');
        return dot > 0 && string.Equals(file[..dot], MaterialTexture, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The best concrete appearance among the titles, or <c>null</c>. Cast in
    /// place, grey and flat each score higher. Ties go to the shorter title,
    /// then to the ordinal first.
    /// </summary>
    public static string? MaterialLook(IEnumerable<string> titles) => titles
        .Select(t => new { t, s = LookScore(t) })
        .Where(t => t.s > 0)
        .OrderByDescending(t => t.s)
        .ThenBy(t => t.t.Length)
        .ThenBy(t => t.t, StringComparer.Ordinal)
        .Select(t => t.t)
        .FirstOrDefault();

    /// <summary>
    /// Words are rejoined with single spaces and padded at both ends, so " grey " matches whole
    /// words only. "Cast-In-Place" splits into "cast in place". Example: "Concrete, Cast-in-Place
    /// Grey" scores 1+4+2 = 7. A title without the word concrete scores 0 and is left out by
    /// MaterialLook.
    /// </summary>
    private static int LookScore(string title)
    {
        var words = title.ToLowerInvariant()
            .Split([' ', '-', ',', '.', '_', '/'], StringSplitOptions.RemoveEmptyEntries);
        var s = " " + string.Join(' ', words) + " ";
        if (!s.Contains(" concrete ")) return 0;
        var n = 1;
        if (s.Contains(" cast in place ")) n += 4;
        if (s.Contains(" grey ") || s.Contains(" gray ")) n += 2;
        if (s.Contains(" flat ")) n += 1;
        return n;
    }

    /// <summary>
    /// The type name for a tie of this size: <see cref="OldType"/>'s spelling
    /// followed by "mm".
    /// </summary>
    public static string Type(double widthMm, double depthMm)
        => OldType(widthMm, depthMm) + "mm";

    /// <summary>
    /// Example: family "Tie", width 200, depth 150.5 gives "Tie_200x150.5mm".
    /// </summary>
    public static string Description(string family, double widthMm, double depthMm)
        => family + "_" + Type(widthMm, depthMm);

    /// <summary>
    /// The size as width x depth, in invariant culture, with at most one
    /// decimal.
    /// </summary>
    public static string OldType(double widthMm, double depthMm)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                         $"{widthMm:0.#}x{depthMm:0.#}");
    /// <summary>
    /// This is set in the static initializer, so it runs the first time TieNames is used.
    /// </summary>
    public static readonly string Material = Naming.LorrivanNames.Material("Concrete", "Cast-in-Place gray");
}
