/*
 * Defines an immutable node of a bill-of-quantities summary tree and a comparer that orders
 * strings naturally, so "A2" sorts before "A10". The comparer walks both strings in step,
 * comparing digit runs by value and text runs culturally, then breaks ties by remaining length and
 * ordinal order.
 */
using System.Globalization;
namespace Obtalix.Core.Estimate;

/// <summary>One node of the bill-of-quantities summary tree.</summary>
public sealed record BoqNode(
    string Key, BoqNodeKind Kind, int Depth, string Code, string Name,
    LineMoney? Money, int Count, (decimal Qty, string Unit)? Primary,
    double Length, double Area, double Volume,
    IReadOnlyList<string> ElementIds, IReadOnlyList<BoqNode> Children,
    BoqAssembly? Assembly = null, BoqType? Type = null, string Level = "",
    BoqProductLine? Line = null);

/// <summary>Natural string order: digit runs compare by numeric value, other text by Thai culture rules ignoring case.</summary>
public sealed class NaturalOrder : IComparer<string>
{
    public static readonly NaturalOrder Instance = new();
    private static readonly CompareInfo Thai = CultureInfo.GetCultureInfo("th-TH").CompareInfo;
    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null sorts before any string.
        if (x is null || y is null) return x is null ? -1 : 1;
        int i = 0, j = 0, c;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                var (a, ai) = Number(x, i);
                var (b, bj) = Number(y, j);
                // Equal values with different zero padding, like "07" and "7", pass here and are
                // separated only by the final ordinal tie-break.
                if ((c = a.CompareTo(b)) != 0) return c;
                (i, j) = (ai, bj);
                continue;
            }
            int a0 = i; while (i < x.Length && !char.IsAsciiDigit(x[i])) i++;
            int b0 = j; while (j < y.Length && !char.IsAsciiDigit(y[j])) j++;
            // When only one side is at a digit, its text run is empty and compares against the
            // other's text.
            if ((c = Thai.Compare(x[a0..i], y[b0..j], CompareOptions.IgnoreCase)) != 0) return c;
        }
        // Less unread text sorts first, and the ordinal fallback orders distinct strings that
        // compare alike, e.g. "a07" before "a7".
        return (c = (x.Length - i).CompareTo(y.Length - j)) != 0 ? c : string.CompareOrdinal(x, y);
    }
    // Reads the digit run at the given index; runs longer than 28 significant digits count as 0
    private static (decimal Value, int End) Number(string s, int at)
    {
        int i = at; while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
        // Trimming leading zeros leaves an all-zero run empty, which also yields 0.
        var t = s[at..i].TrimStart('0');
        return ((t.Length is > 0 and <= 28) ? decimal.Parse(t, CultureInfo.InvariantCulture) : 0m, i);
    }
}
