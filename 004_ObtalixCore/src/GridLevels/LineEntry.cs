using System.Linq;

namespace Obtalix.Core.GridLevels
{
    /// <summary>
    /// Whether one gridline or level may be added to its tab's list; null when it may.
    /// Names are checked against the tab's own lines and the other names given.
    /// </summary>
    public static class LineEntry
    {
        public static string? WhyNot(
            string? name,
            int positionMm,
            IReadOnlyList<AxisLine> sameTab,
            IEnumerable<string> otherNames,
            string placeWord)
        {
            string trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return "ใส่ชื่อก่อนกด เพิ่ม";
            }
            // Names are compared trimmed and ignoring case against the tab's lines and the other
            // names, so "a1" clashes with "A1".
            if (sameTab.Any(line => SameName(line.Name, trimmed)) || otherNames.Any(other => SameName(other, trimmed)))
            {
                return $"ชื่อ {trimmed} มีอยู่แล้ว — ใช้ชื่ออื่น";
            }
            // Positions must match to the exact millimetre; a line 1 mm away is accepted.
            AxisLine? taken = sameTab.FirstOrDefault(line => line.PositionMm == positionMm);
            return taken is null
                ? null
                : $"{placeWord} {GridLevelText.Metres(positionMm)} ม. มี {taken.Name.Trim()} อยู่แล้ว — ใส่{placeWord}อื่น";
        }

        private static bool SameName(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
