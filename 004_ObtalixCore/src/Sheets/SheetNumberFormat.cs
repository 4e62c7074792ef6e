using System.Globalization;

namespace Obtalix.Core.Sheets;

/// <summary>How sheet numbers are written: prefix, separator, then the counter padded to <paramref name="Digits"/>, counting from <paramref name="Start"/>.</summary>
public sealed record SheetNumberFormat(string Prefix, int Start, int Digits, string Separator)
{
    /// <summary>For example prefix "A", separator "-", 2 digits: 7 gives "A-07".</summary>
    public string Format(int value) =>
        Prefix + Separator + value.ToString(new string('0', Math.Max(1, Digits)), CultureInfo.InvariantCulture);
}
