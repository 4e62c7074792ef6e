using System.Text.RegularExpressions;

namespace Obtalix.Core.CadSet;

/// <summary>
/// หนึ่งการติดตั้ง AutoCAD ในเครื่อง (ลงทะเบียนผ่าน ProgID).
/// <paramref name="Year"/> คือปีของรุ่น (อ่านจาก ProductName เมื่อมี).
/// </summary>
public sealed record AutoCadInstall(int Year, string ProgId, string ExePath)
{
    public int Year { get; init; } = Year;
    public string ProgId { get; init; } = ProgId;
    public string ExePath { get; init; } = ExePath;
}

/// <summary>
/// แปลงรุ่นภายใน <c>R25.1</c> เป็นปีของ AutoCAD และเลือกรุ่นที่ใช้.
///
/// <c>R24.2</c> คือ AutoCAD ปี 2023 (2024 → R24.3, 2025 → R25.0, 2026 → R25.1).
/// ProgID ได้จากสูตร <c>"AutoCAD.Application."</c> ตามด้วยเลขรุ่น.
/// </summary>
public static class AutoCadReleases
{
    /// <summary>รุ่นต่ำสุดที่รองรับ.</summary>
    public const int Minimum = 2026;

    /// <summary>ชื่อทุกรุ่นจาก 2023 ใส่ไว้ ไม่ใช่แค่ที่รองรับ:
    /// ถ้าไม่มีรายการรุ่นนอกช่วงรองรับ รุ่น <c>R24.2</c>
    /// (2023) จะแปลงไม่ได้ กลายเป็น <c>null</c>
    /// แทนการแจ้งว่ารุ่นนี้ไม่รองรับ.</summary>
    private static readonly Dictionary<string, int> Years = new(StringComparer.OrdinalIgnoreCase)
    {
        ["R24.2"] = 2023,
        ["R24.3"] = 2024,
        ["R25.0"] = 2025,
        ["R25.1"] = 2026,
    };

    /// <summary>
    /// ปีของรุ่น หรือ <c>null</c> เมื่อไม่รู้จัก — จากชื่อรุ่นเช่น <c>R25.1</c>.
    /// </summary>
    public static int? YearOf(string release)
    {
        // Release names are matched after trimming and ignoring case, so " r25.1 " maps to 2026; a
        // null release becomes an empty key and returns null.
        return Years.TryGetValue((release?.Trim() ?? string.Empty), out var year)
            ? year
            : null;
    }

    /// <summary>
    /// อ่านปีจาก <c>ProductName</c> ก่อน (ตัวเลข <c>20xx</c>) — ถ้า ProductName
    /// ไม่ระบุปี เทียบจากชื่อรุ่นแทน.
    /// </summary>
    public static int? YearOf(string release, string productName)
    {
        // Only the first standalone four-digit number from 2000 to 2099 counts, so a product name
        // with two years yields the earlier one.
        var match = Regex.Match(productName ?? string.Empty, @"\b(20\d\d)\b");
        return match.Success
            ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
            : YearOf(release);
    }

    /// <summary>ProgID ที่มาตรฐานใช้ — <c>"AutoCAD.Application." + ##.#</c> (ตัด <c>R</c> หน้าชื่อรุ่นออก).</summary>
    public static string ProgIdOf(string release)
    {
        // TrimStart removes every leading R or r, so "R25.1" gives "AutoCAD.Application.25.1"; a
        // null release throws here.
        return $"AutoCAD.Application.{release.Trim().TrimStart('R', 'r')}";
    }

    /// <summary>รุ่นใหม่สุดที่ยังรองรับ จาก <paramref name="installed"/>; <c>null</c> ถ้าไม่มีเลย.
    /// เครื่องที่ลง AutoCAD หลายรุ่น (เช่น 2023 และ 2026 คู่กัน) เอารุ่นใหม่สุดหนึ่งรุ่น.
    /// รุ่นนอกช่วงรองรับไม่นับ.</summary>
    public static AutoCadInstall? Pick(IEnumerable<AutoCadInstall> installed)
    {
        ArgumentNullException.ThrowIfNull(installed);

        // Installs below Minimum are dropped before ordering, so with 2023 and 2026 installed the
        // 2026 entry wins; when two entries share a year, the one listed first is returned.
        return installed
            .Where(install => install.Year >= Minimum)
            .OrderByDescending(install => install.Year)
            .FirstOrDefault();
    }

    /// <summary>
    /// ข้อความบอกว่ารุ่นไหนขาด เมื่อ <see cref="Pick"/> ไม่เจอเลย —
    /// ไม่มีเลย หรือมีแต่รุ่นเก่า.
    /// </summary>
    public static string Missing(IEnumerable<AutoCadInstall> installed)
    {
        ArgumentNullException.ThrowIfNull(installed);

        var required = $"AutoCAD {Minimum} ขึ้นไป";
        // Years are deduplicated and listed newest first, so two 2023 installs show once in the
        // message.
        var found = installed
            .Select(install => install.Year)
            .Distinct()
            .OrderByDescending(year => year)
            .ToList();

        // An empty list means nothing is installed at all, which gets a different message from
        // having only older releases.
        return found.Count == 0
            ? $"ไม่พบ AutoCAD ในเครื่องนี้ — Export CAD ต้องใช้ {required} ในการรวมไฟล์"
            : $"พบ AutoCAD {string.Join(", ", found)} แต่ Export CAD ตอนนี้รองรับ {required}";
    }
}
