/*
 * Names custom families by one shared prefix, and compares or tests names with that prefix
 * stripped, so prefixed and bare forms of a name match. Bare drops the prefix without regard to
 * case, and Is, StartsWith and IsAddins compare what remains. NaturalOrder is a separate string
 * comparer that orders runs of digits by their numeric value.
 */
using Obtalix.Core.Families;

namespace Obtalix.Core.Naming;

/// <summary>
/// ชื่อคัสตอมแฟมิลี่ฝั่งโค้ด - รวมคำนำหน้าไว้ที่เดียว
/// พอคำนำเปลี่ยนก็แก้ครั้งเดียว
/// </summary>
public static class LorrivanNames
{
    /// <summary>คำนำหน้าปัจจุบัน</summary>
    public const string Prefix = "LORRIVAN_";

    /// <summary>
    /// คำนำหน้ารุ่นเก่า - คำค้น/กรองอ้างเหมือนกันสองรุ่น
    /// </summary>
    public const string Legacy = "LORRIVAN_";

    /// <summary>ชื่อวัสดุ: คำนำ + หมวด + "_" + ชื่อ</summary>
    public static string Material(string category, string name) => Legacy + category + "_" + name;

    /// <summary>ชื่อที่ตัดคำนำออก (ไม่สนตัวพิมพ์)</summary>
    public static string Bare(string name) =>
        name.StartsWith(Legacy, StringComparison.OrdinalIgnoreCase) ? name.Substring(Legacy.Length) : name;

    /// <summary>ชื่อแบบมีคำนำรุ่นเก่า</summary>
    public static string Old(string name) => Legacy + Bare(name);

    /// <summary>ชื่อตรงกันโดยไม่นับคำนำ</summary>
    public static bool Is(string actual, string name) =>
        actual != null && string.Equals(Bare(actual), Bare(name), StringComparison.Ordinal);

    /// <summary>ขึ้นต้นด้วย start โดยไม่นับคำนำ</summary>
    public static bool StartsWith(string actual, string start, StringComparison comparison = StringComparison.Ordinal) =>
        actual != null && Bare(actual).StartsWith(Bare(start), comparison);

    /// <summary>เป็นแฟมิลี่ของชุดนี้ - มีคำนำ ขึ้นต้นด้วยชื่อที่รู้จัก หรือเป็นหน้าตัดเหล็ก</summary>
    public static bool IsAddins(string name) => name != null
        && (IsOld(name) || Starts.Any(s => Bare(name).StartsWith(s, StringComparison.Ordinal))
            || LorrivanSteelSections.Families.Contains(Bare(name), StringComparer.Ordinal));

    /// <summary>มีคำนำรุ่นเก่า</summary>
    public static bool IsOld(string actual) => actual != null && actual.StartsWith(Legacy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are matched ordinally against the bare name, so "Beam(300x600)" and
    /// "LORRIVAN_Beam(300x600)" both count as family names, but "beam(300)" does not.
    /// </summary>
    private static readonly string[] Starts =
    {
        "Footing(", "Column(", "Beam(", "TieBeam(", "TieColumn(", "PrecastPlank(", "SlabEdge(",
        "FloorSlab(", "Topping(", "ColumnPlate(", "ValleyGutter(", "Gutter(", "Batten(", "SitePin", "NorthArrow",
    };
}

/// <summary>
/// เทียบชื่อแบบ natural - ตัวเลขเทียบตามค่า Sch-20 มาก่อน Sch-100
/// String.CompareOrdinal ธรรมดาจะเรียง "Sch-100" &lt; "Sch-20"
/// </summary>
public sealed class NaturalOrder : System.Collections.Generic.IComparer<string>
{
    /// <summary>
    /// The comparer holds no state, so one shared instance serves every sort.
    /// </summary>
    public static NaturalOrder Instance { get; } = new NaturalOrder();

    public int Compare(string? x, string? y)
    {
        // Null is treated as the empty string, so null and "" compare equal.
        string a = x ?? string.Empty, b = y ?? string.Empty;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Digit runs are compared only when both strings have a digit at the current position.
            // Otherwise the two characters are compared as plain chars.
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int s1 = i, s2 = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped, so "007" and "7" compare equal and the scan moves on
                // past both runs.
                string d1 = a.Substring(s1, i - s1).TrimStart('0'), d2 = b.Substring(s2, j - s2).TrimStart('0');
                // Without leading zeros, a longer run is a larger number. For "Sch-20" against
                // "Sch-100", the runs are "20" and "100", lengths 2 and 3, so the result is -1.
                // This also works for runs too long for an int.
                int c1 = d1.Length.CompareTo(d2.Length);
                if (c1 != 0) return c1;
                // When the runs have equal length, ordinal order of the digits matches numeric
                // order.
                int c2 = string.CompareOrdinal(d1, d2);
                if (c2 != 0) return c2;
            }
            else
            {
                int c = a[i].CompareTo(b[j]);
                if (c != 0) return c;
                i++;
                j++;
            }
        }

        // When one string runs out first, the one with more left sorts after. So "Sch" sorts
        // before "Sch-20", and "a007" against "a7" gives 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
