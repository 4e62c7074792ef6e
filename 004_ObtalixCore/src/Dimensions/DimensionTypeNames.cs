/*
 * Builds dimension type names from text size, font and tick marks, and shortens arrowhead names.
 * Both methods are pure string helpers and share no state.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Dimensions;

public static partial class DimensionTypeNames
{
    public static string Of(
        double textSizeMm, string font, string tick, string interior)
    {
        // Gives at most two decimals in invariant culture. For example, Of(2.5, "F", "Dot", "")
        // gives "2.5mm.F_Dot - Dot", and 3.0 becomes "3".
        var size = textSizeMm.ToString("0.##", CultureInfo.InvariantCulture);
        var assembly = string.IsNullOrWhiteSpace(interior)
            ? tick + " - " + tick : tick + " - " + interior + " - " + tick;
        return size + "mm." + font + "_" + assembly;
    }

    public static string Short(string arrowhead)
    {
        // Keeps the text before the first digit (with its leading spaces) or the first "(", then
        // removes spaces. For example, "Closed Arrow 3mm" becomes "ClosedArrow".
        var token = Size().Split(arrowhead, 2)[0]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var joined = string.Concat(token);
        // If nothing remains before the cut, as with "3mm", the whole name is returned trimmed.
        return joined.Length > 0 ? joined : arrowhead.Trim();
    }

    [GeneratedRegex(@"\s*\d|\(")]
    private static partial Regex Size();
}
