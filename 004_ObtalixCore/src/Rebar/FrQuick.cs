/*
 * Builds short Thai display strings for rebar settings: which inputs a layout needs, summaries of
 * mesh layers and ties, a tally of picked footing types, and labels for bars actually placed by an
 * FrPlan. The private Values formatter is shared by both Chip overloads. Toggle returns a new list
 * and leaves its input unchanged.
 */
namespace Obtalix.Core.Rebar;

/// <summary>
/// ค่าลัดของตัวจัดเหล็ก — ช่องที่ต้องกรอกและข้อความสรุปสั้น ๆ
/// </summary>
public static class FrQuick
{
    /// <summary>
    /// โครงของช่อง: จะกรอก <b>จำนวน</b> กับ/หรือ <b>ระยะ</b> ตามรูปแบบการเรียง
    /// </summary>
    public static (bool Count, bool Spacing) Inputs(FrLayout layout) => layout switch
    {
        FrLayout.Single => (false, false), // ไม่มีใส่อะไรเพิ่ม
        FrLayout.FixedNumber => (true, false), // เรียงคงที่ = ใส่จำนวน
        FrLayout.NumberWithSpacing => (true, true), // ใส่ทั้งสองได้
        _ => (false, true), // ระยะตายตัว = ใส่ระยะ
    };

    /// <summary>ตัด <c>LORRIVAN_</c> ข้างหน้าออก ถ้ามี</summary>
    public static string Short(string bar) =>
        bar.StartsWith("LORRIVAN_", StringComparison.OrdinalIgnoreCase) ? bar[4..] : bar;

    /// <summary>
    /// Output depends on layout. For example, bar "P22" with NumberWithSpacing, count 5 and spacing
    /// 200 gives "P22 5@200". Spacing is printed without decimals, and the default layout ignores
    /// count.
    /// </summary>
    private static string Values(string bar, FrLayout layout, double spacing, int count) =>
        layout switch
        {
            FrLayout.Single => Short(bar) + "×1",
            FrLayout.FixedNumber => $"{Short(bar)}×{count}",
            FrLayout.NumberWithSpacing => $"{Short(bar)} {count}@{spacing:0}",
            _ => $"{Short(bar)}@{spacing:0}",
        };

    private static string Values(FrLayer l) => Values(l.Bar, l.Layout, l.Spacing, l.Count);

    /// <summary>
    /// สรุปของตาข่าย — <c>P22@200 · P12@150</c> (ด้านสั้นก่อน ด้านยาวทีหลัง)
    /// ถ้าสองด้านเหมือนกัน = แสดงครั้งเดียว
    /// </summary>
    public static string Chip(FrMesh mesh)
    {
        if (!mesh.On) return "ปิด";
        // The check compares formatted strings, so two layers that differ only in a value their
        // layout doesn't print collapse to one entry. Short and long "P12@150" give just
        // "P12@150".
        var s = Values(mesh.Short);
        return s switch
        {
            var v when v == Values(mesh.Long) => v,
            _ => s + " · " + Values(mesh.Long),
        };
    }

    /// <summary>สรุปของปลอก</summary>
    public static string Chip(FrTies ties) => ties.On ? Values(ties.Bar, ties.Layout, ties.Spacing, ties.Count) : "ปิด";

    /// <summary>
    /// สรุปเลือกหลายฐาน — <c>8 ฐาน · B20×5 · B12×3</c>
    /// เรียงตามชื่อ ให้ผลเสถียรใน test (พจนานุกรม .NET ไม่การันตีลำดับ)
    /// </summary>
    public static string Picked(IEnumerable<string> types)
    {
        // The list is materialized once because it is both counted and grouped.
        var list = types.ToList();
        if (list.Count == 0) return "ยังไม่ได้เลือกฐาน";
        // Grouping uses exact string equality, but ordering ignores case, so "b20" and "B20" stay
        // separate groups. ["B20","B12","B20"] gives "3 ฐาน · B12×1 · B20×2".
        var each = list.GroupBy(t => t)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Key}×{g.Count()}");
        return $"{list.Count} ฐาน · {string.Join(" · ", each)}";
    }

    /// <summary>เลือก/เอาออก</summary>
    public static IReadOnlyList<T> Toggle<T>(IReadOnlyList<T> picks, T id) =>
        picks.Contains(id) ? picks.Where(p => !EqualityComparer<T>.Default.Equals(p, id)).ToList() : [.. picks, id];

    /// <summary>
    /// ป้ายของที่<b>วางจริง</b> — ปลอกนับเป็นวง ส่วนเหล็กเส้นเอาจาก <see cref="FrPlan.Run"/>
    /// </summary>
    /// <returns>ไม่มีเส้น = ไม่มีป้าย</returns>
    public static string Real(FrPlan plan, FrSet set, FrDir? dir)
    {
        // The tie label comes from the plan's tie count, and dir is not used for it.
        if (set == FrSet.Tie)
        {
            int n = plan.Count(FrSet.Tie);
            return n <= 0 ? "" : $"{n} วง"; // ปลอกไม่มีทิศให้ส่ง
        }
        // A null run yields an empty label, so no label is shown.
        var run = plan.Run(set, dir);
        return run is null ? "" : $"{run.Count} เส้น @{run.Spacing:0} จริง";
    }
}
