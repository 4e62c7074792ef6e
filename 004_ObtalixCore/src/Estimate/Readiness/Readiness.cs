namespace Obtalix.Core.Estimate.Readiness;

using System.Globalization;
using System.Text.RegularExpressions;

using Obtalix.Core.Estimate.Library;

/// <summary>จำนวน Type แยกตามสถานะ — Ready / NoWbs / Wrong / NoCode</summary>
public sealed record ReadinessBreakdown(int Ready, int NoWbs, int Wrong, int NoCode)
{
    public int Total => this.Ready + this.NoWbs + this.Wrong + this.NoCode;
}

/// <summary>
/// "ทั้งโมเดลพร้อมแค่ไหน" บนหน้าออกงาน ก่อนลงมือกรอก — สรุปจาก Type ในรายงานความพร้อม
/// ว่ามี Type ไหนมี Code แล้ว และหมวดไหนยังต้องแก้
/// </summary>
public static class ReadinessView
{
    private static readonly CultureInfo Th = CultureInfo.GetCultureInfo("th-TH");

    /// <summary>นับ Type ทุกหมวดตามสถานะ</summary>
    public static ReadinessBreakdown Breakdown(ReadinessReport report)
    {
        List<TypeCheck> all = report.Categories.SelectMany(c => c.Types).ToList();
        return new ReadinessBreakdown(
            Ready: all.Count(t => t.Status == TypeStatus.Ready),
            NoWbs: all.Count(t => t.Status == TypeStatus.NoWbs),
            Wrong: all.Count(t => t.Status == TypeStatus.Wrong),
            NoCode: all.Count(t => t.Status == TypeStatus.Guess));
    }

    /// <summary>ประโยคบรรทัด 2 — จำนวน Type ที่ยังไม่มี Code และจำนวนหมวดที่ต้องแก้</summary>
    public static string Headline(ReadinessReport report)
    {
        IReadOnlyList<CategoryCheck> toFix = ToFix(report);
        // A report with no categories, or with every type coded, gives the "all ready" sentence.
        return toFix.Count == 0
            ? "พร้อมครบทุก Type"
            : $"ต้องแก้ {toFix.Sum(c => c.Types.Count(t => !t.Coded)):N0} Type ใน {toFix.Count:N0} หมวด";
    }

    /// <summary>ข้อความบรรทัด 3 — Type / ชิ้นงาน / เวลา เช็ค</summary>
    public static string Detail(ReadinessReport report, DateTime checkedAt)
    {
        return $"พร้อม {report.Categories.Sum(c => c.Types.Count(t => t.Coded)):N0}"
            + $" จาก {report.TypeCount:N0} Type · {report.ElementCount:N0} ชิ้นงาน"
            + $" · ตรวจเมื่อ {checkedAt.ToString("HH:mm", Th)}";
    }

    /// <summary>หมวดที่ยังมี Type ที่ไม่มี Code</summary>
    public static IReadOnlyList<CategoryCheck> ToFix(ReadinessReport report)
        => report.Categories.Where(c => c.Types.Any(t => !t.Coded)).ToList();

    /// <summary>หมวดที่พร้อมแล้ว</summary>
    public static IReadOnlyList<CategoryCheck> Ready(ReadinessReport report)
        => report.Categories.Where(c => c.Types.All(t => t.Coded)).ToList();

    /// <summary>บรรทัดย่อใต้หัวกลุ่ม — "พร้อม X% · ต้องแก้ N Type"</summary>
    public static string GroupLine(CategoryCheck category)
        => $"{category.Category.NameTh} · พร้อม {Percent(category.Score)}"
        + $" · ต้องแก้ {category.Types.Count(t => !t.Coded):N0} Type";

    /// <summary>"N หมวด พร้อมครบแล้ว — A · B · C" บรรทัดเดียว</summary>
    public static string ReadyLine(ReadinessReport report)
    {
        IReadOnlyList<CategoryCheck> ready = Ready(report);
        string names = string.Join(" · ", ready.Take(4).Select(c => c.Category.NameTh));
        // At most four names are listed; the ellipsis marks that more ready categories exist.
        return $"หมวดที่พร้อมแล้ว {ready.Count:N0} หมวด ({names}{(ready.Count > 4 ? " · …" : string.Empty)})";
    }

    public static string? DataWarning(ReadinessReport report)
    {
        // Only issues that need fixing and name at least one element are listed; every kind other
        // than NoLevel is worded as a zero volume or area.
        List<string> parts = report.Issues
            .Where(i => i.NeedsFix && i.ElementIds.Count > 0)
            .Select(i => (i.Kind == IssueKind.NoLevel ? "ไม่มี Level" : "ปริมาตร/พื้นที่เป็น 0")
                + $" {i.ElementIds.Count:N0} ชิ้น")
            .ToList();
        return parts.Count == 0 ? null : "ข้อมูลปริมาณ: " + string.Join(" · ", parts);
    }

    // ---------- บอก AI ก่อน หรือ ตรวจก่อน ----------

    /// <summary>ให้ AI ตรวจก่อนไหม — AI พร้อม มีข้อที่ยังไม่ตอบ และยังไม่มี Type ใดที่ AI จัดให้แล้ว</summary>
    public static bool AiFirst(
        ReadinessReport report,
        IReadOnlyDictionary<string, AiCode> ai,
        int unanswered,
        bool aiAvailable)
    {
        // Without AI, or with nothing left unanswered, the flow skips the AI step.
        if (!aiAvailable || unanswered <= 0)
        {
            return false;
        }

        // AI goes first only while no type in the report has been classified by AI yet.
        return !report.Categories
            .SelectMany(c => c.Types)
            .Any(t => AiClassify.IsAi(t, ai));
    }

    /// <summary>ขั้นที่กำลังทำ — 1 ถ้าให้ AI ก่อน ไม่งั้น 2 หรือ 3 เมื่อเลือกไว้แล้ว</summary>
    public static int Step(bool aiFirst, int ticked) => !aiFirst
        ? ticked > 0 ? 3 : 2
        : 1;

    /// <summary>
    /// A score of 0.456 gives "46%"; the invariant culture keeps digits and rounding the same on
    /// every machine.
    /// </summary>
    private static string Percent(double share) => (share * 100d).ToString("0", CultureInfo.InvariantCulture) + "%";
}

/// <summary>วิเคราะห์ QTO — เดาแนะนำ ปล่อย Code สำเร็จรูป</summary>
public static partial class Suggest
{
    /// <summary>
    /// The lookbehind skips digits that follow a letter, digit, dot or comma, so "A53" gives no
    /// number, except an x between two digits, so "1200x600" gives both sizes; thousands groups
    /// like "1,200" and decimals like "1.5" are matched as one number.
    /// </summary>
    [GeneratedRegex(@"(?:(?<![A-Za-z\d.,])|(?<=\d[xX]))(\d{1,3}(,\d{3})+|\d+)(\.\d+)?")]
    private static partial Regex Number();

    /// <summary>
    /// เดา Code ของ Type นี้ — หมวดกำหนดกลุ่ม ขนาดในชื่อ Type และ Family ช่วยเลือกรายการระดับ 4
    /// ถ้าไม่มีรายการไหนขนาดตรง ใช้กลุ่มแรกของหมวด
    /// </summary>
    public static UniFormatCode? For(string category, string familyName, string typeName, IReadOnlyList<UniFormatCode> catalog)
    {
        Estimable? estimable = Estimables.For(category);
        if (estimable is null)
        {
            return null;
        }

        // Type name and family name are searched together; a type name with no digits can still
        // get sizes from its family.
        List<int> sizes = Sizes(typeName + " " + familyName, metresWhenSmall: true);
        UniFormatCode? best = null;
        int bestScore = 0;
        if (sizes.Count > 0)
        {
            foreach (string group in estimable.Groups)
            {
                foreach (UniFormatCode leaf in catalog.Where(c => c.Level == 4 && c.Code.StartsWith(group, StringComparison.Ordinal)))
                {
                    // ชื่อที่ระบุหน่วย มม. อยู่แล้ว ไม่ต้องแปลงค่าเล็กเป็นเมตร
                    List<int> found = Sizes(leaf.NameTh, metresWhenSmall: !leaf.NameTh.Contains("มม.", StringComparison.Ordinal));
                    // Only a strictly larger match count replaces the current best, so on a tie
                    // the first leaf in group order, then catalog order, is kept.
                    if (found.Count > bestScore && Contains(sizes, found))
                    {
                        best = leaf;
                        bestScore = found.Count;
                    }
                }
            }
        }

        // With no size in the names, or no leaf whose sizes all appear, this falls back to the
        // first group's own code; it is null if that code is not in the catalog.
        return best ?? catalog.FirstOrDefault(c => c.Code == estimable.Groups[0]);
    }

    /// <summary>ขนาดทั้งหมดจากข้อความ — ไม่เอาตัวเลขที่ต่อท้ายตัวอักษร เช่น A53</summary>
    private static List<int> Sizes(string text, bool metresWhenSmall)
    {
        List<int> result = new List<int>();
        foreach (System.Text.RegularExpressions.Match match in Number().Matches(text))
        {
            // Commas are stripped before parsing, so "1,200" reads as 1200; the invariant culture
            // keeps '.' as the decimal point on any machine.
            double value = double.Parse(match.Value.Replace(",", string.Empty, StringComparison.Ordinal), CultureInfo.InvariantCulture);
            // Values under 20 are taken as metres and scaled to millimetres, so "1.2" becomes 1200
            // and matches a name that says 1200; a value of exactly 20 stays as it is.
            if (metresWhenSmall && value < 20)
            {
                value *= 1000;
            }

            result.Add((int)Math.Round(value));
        }

        return result;
    }

    /// <summary>เช็คว่ามีทุกขนาดที่ต้องการ ขนาดซ้ำต้องมีซ้ำด้วย เช่น 1200x1200 ต้องมี 1200 สองครั้ง</summary>
    private static bool Contains(List<int> have, List<int> wanted)
    {
        // Counts each size the type has, so a wanted size that appears twice uses up two copies;
        // an empty wanted list always passes.
        Dictionary<int, int> remaining = have.GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count());
        foreach (int value in wanted)
        {
            if (!remaining.TryGetValue(value, out int left) || left == 0)
            {
                return false;
            }

            remaining[value] = left - 1;
        }

        return true;
    }
}
