using System.Globalization;
using System.Linq;
using System.Text;

namespace Obtalix.Core.GridLevels
{
    /// <summary>
    /// Which names a gridline or level may carry and how a list continues, for
    /// the Grid &amp; Level editor.
    /// </summary>
    /// <remarks>
    /// Letters follow the architectural convention — I and O are never a gridline
    /// (they read as the numerals 1 and 0), so the sequence runs A, B, …, H, J,
    /// …, Z, then AA. A name ending in digits keeps the text before them and
    /// counts up, padded to the digits' width: X1 becomes X2 and 09 becomes 10.
    /// </remarks>
    public static class GridNaming
    {
        private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

        /// <summary>Why <paramref name="first"/> cannot be this tab's first name, or null when it can.</summary>
        public static string? WhyNot(string first)
        {
            string name = (first ?? "").Trim();
            if (name.Length == 0)
            {
                return "ต้องมีชื่อแรก";
            }
            if (IsLetters(name))
            {
                // Lowercase is allowed; "b" is checked as "B", and the sequence continues in
                // uppercase.
                return name.ToUpperInvariant().All(Letters.Contains)
                    ? null
                    : $"ชื่อ {name} มีตัว I หรือ O ซึ่งกริดไม่ใช้ เพราะอ่านสับสนกับ 1 และ 0";
            }
            // Mixed text is accepted only with trailing digits, so "X" followed by a digit passes
            // while "X-" fails.
            return TrailingDigits(name) > 0
                ? null
                : $"ชื่อ {name} ต่อลำดับไม่ได้ — ใช้ตัวเลข (1) ตัวอักษร (A) หรือข้อความที่ลงท้ายด้วยตัวเลข (X1)";
        }

        /// <summary><paramref name="count"/> names in the tab's convention, starting with <paramref name="first"/>.</summary>
        /// <exception cref="ArgumentException"><paramref name="first"/> does not fit the convention.</exception>
        public static IReadOnlyList<string> Sequence(string first, int count)
        {
            string? why = WhyNot(first);
            if (why is not null)
            {
                throw new ArgumentException(why, nameof(first));
            }

            string name = first.Trim();
            if (IsLetters(name))
            {
                // Spreadsheet-style counting over the 24 letters with no zero
                // digit: Z is followed by AA.
                long start = LettersToNumber(name.ToUpperInvariant());
                // Counting is bijective base 24: A=1, Z=24, AA=25. For example, Y then gives Z,
                // AA.
                return Enumerable.Range(0, count).Select(i => NumberToLetters(start + i)).ToList();
            }
            int digits = TrailingDigits(name);
            // The digits keep their width when padded, but may grow past it: 99 gives 100.
            string front = name[..^digits];
            // A run of digits long enough to overflow long throws here, although WhyNot accepts
            // it.
            long number = long.Parse(name[^digits..], CultureInfo.InvariantCulture);
            return Enumerable.Range(0, count)
                .Select(i => front + (number + i).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0'))
                .ToList();
        }

        /// <summary>The name after <paramref name="last"/>, "" when it cannot be continued, or <paramref name="whenNone"/> when the tab has nothing to continue from.</summary>
        public static string Next(string? last, string whenNone)
        {
            if (string.IsNullOrWhiteSpace(last))
            {
                return whenNone;
            }
            // The second entry of a two-name sequence is the successor of last.
            return WhyNot(last) is null ? Sequence(last, 2)[1] : "";
        }

        private static bool IsLetters(string name) => name.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z');

        private static int TrailingDigits(string name)
        {
            int count = 0;
            while (count < name.Length && char.IsAsciiDigit(name[^(count + 1)]))
            {
                count++;
            }
            return count;
        }

        private static long LettersToNumber(string letters)
            => letters.Aggregate(0L, (total, c) => total * Letters.Length + Letters.IndexOf(c) + 1);

        private static string NumberToLetters(long number)
        {
            var sb = new StringBuilder();
            while (number > 0)
            {
                // The decrement makes the digit range 1..24 rather than 0..23, so no letter stands
                // for zero.
                number--;
                sb.Insert(0, Letters[(int)(number % Letters.Length)]);
                number /= Letters.Length;
            }
            return sb.ToString();
        }
    }
}
