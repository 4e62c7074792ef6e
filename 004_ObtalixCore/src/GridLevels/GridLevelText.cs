using System.Globalization;

namespace Obtalix.Core.GridLevels
{
    /// <summary>Reads and writes the metre values shown in the Grid &amp; Level editor.</summary>
    public static class GridLevelText
    {
        /// <summary>
        /// Anything beyond ±100 km is refused, which keeps metres × 1000 well inside the range of
        /// int.
        /// </summary>
        private const double LimitMetres = 100000d;

        /// <summary>Reads metres, with an optional leading ±, into whole millimetres.</summary>
        public static bool TryMetres(string? text, out int millimetres)
        {
            millimetres = 0;
            string trimmed = (text ?? "").Trim();
            // Only one leading ± is stripped, so "±0" from Elevation reads back as 0.
            if (trimmed.StartsWith('±'))
            {
                trimmed = trimmed.Substring(1);
            }
            if (!double.TryParse(trimmed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out double metres)
                || Math.Abs(metres) > LimitMetres)
            {
                return false;
            }
            // Halves round away from zero: 1.0005 m gives 1001 mm, and -1.0005 m gives -1001 mm.
            millimetres = (int)Math.Round(metres * 1000d, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>Millimetres written as metres with at least two decimals.</summary>
        public static string Metres(int millimetres)
            => (millimetres / 1000d).ToString("0.00#", CultureInfo.InvariantCulture);

        /// <summary>An elevation in metres, signed: + above zero, ± at zero.</summary>
        public static string Elevation(int millimetres)
            => millimetres > 0 ? "+" + Metres(millimetres)
                : millimetres == 0 ? "±" + Metres(0)
                : Metres(millimetres);
    }
}
