/*
 * Builds a bar bending schedule from model rebar. Rows drops repeated (SourceId, Position) pairs
 * and groups bars by GroupKey into one BomRow each. It sorts rows by descending diameter, then
 * type, grade, leg count, descending longest length and key, and only then numbers them 01, 02 and
 * so on, so codes shift whenever the set of rows changes. Shape turns corner points into
 * dimensions and hook angles for both GroupKey and Row, and KgPerM gives each row's weight per
 * metre. Total, BySize, ByLevel and ByCategory re-aggregate finished rows using each row's kg/m,
 * while Key digests the same deduplicated bar set.
 */
namespace Obtalix.Core.Rebar;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pt = BendingDraft.Pt;

/// <summary>
/// ตาราง BBS — หนึ่งแถวต่อชุดเหล็กที่เหมือนกัน (Grade, ชนิด, Ø, รูปดัด, มิติ, ขอ)
/// พร้อมความยาวรวม ไม่ใช่แถวต่อ host element
/// </summary>
public static class RebarBom
{
    /// <summary>
    /// ความต่างความยาว (มม.) ที่ถือว่าเท่ากัน
    /// </summary>
    public const double SameLength = 1;

    /// <summary>
    /// Key ชั้นของชิ้นที่ไม่ติด Level — เรียงไว้ท้ายสุด
    /// </summary>
    public const string NoLevel = "ไม่มีชั้น (Unassigned)";

    /// <summary>
    /// แหล่งความยาว: ตามแกนเหล็กในโมเดล รวมส่วนโค้งและขอ
    /// </summary>
    public const string Basis = "ความยาวตามแกนเหล็กในโมเดล (รวมส่วนโค้งและขอ)";

    /// <summary>
    /// จัดกลุ่มตาม GroupKey แล้วเรียงแถวและกำหนด Code ใหม่
    /// </summary>
    public static IReadOnlyList<BomRow> Rows(IEnumerable<BomBar> bars) =>
        bars
            .DistinctBy(b => (b.SourceId, b.Position))
            .GroupBy(GroupKey)
            .Select(g => Row(g.Key, [.. g]))
            .OrderByDescending(r => r.DiameterMm)
            .ThenBy(r => r.BarType, StringComparer.Ordinal)
            .ThenBy(r => r.Grade, StringComparer.Ordinal)
            .ThenBy(r => r.Legs.Count)
            .ThenByDescending(r => r.MaxMm)
            .ThenBy(r => r.Key, StringComparer.Ordinal)
            .Select((r, i) => r with { Code = (i + 1).ToString("00", CultureInfo.InvariantCulture) })
            .ToList();

    /// <summary>
    /// Key กลุ่ม: ชนิด + มิติปัดเป็นมม. + ขอ — เหล็กแปรผันแยกตามต้นทาง,
    /// เหล็กไม่มีรูปดัดแยกตามความยาว
    /// </summary>
    static string GroupKey(BomBar b)
    {
        // Hook legs are already stripped by Shape, so differing hook lengths do not split a group;
        // leg lengths are rounded to whole units, so legs differing by under half a unit share a
        // row.
        var (legs, hs, he) = Shape(b.Legs);
        var head = $"{b.Grade}|{b.BarType}|{b.DiameterMm.ToString("0.##", CultureInfo.InvariantCulture)}|{b.ShapeName}";
        var rest = $"{head}|{string.Join(",", legs.Select(d => Math.Round(d).ToString(CultureInfo.InvariantCulture)))}|{hs}|{he}";
        // Variable bars leave out leg lengths and carry their SourceId instead, so every variable
        // source forms its own row whatever its bars measure.
        if (b.Variable) return $"{b.Grade}|{b.BarType}|{b.DiameterMm.ToString("0.##", CultureInfo.InvariantCulture)}|{b.ShapeName}|{hs}|{he}|var:{b.SourceId}";
        // Fewer than two corner points gives no shape to compare, so the rounded overall length
        // joins the key; a missing length becomes -1, which puts all unmeasured shapeless bars of
        // one kind together.
        return b.Legs.Count >= 2 ? rest : $"{rest}|{Math.Round(b.LengthMm ?? -1).ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// แถวหนึ่งแถวจากกลุ่มของ GroupKey
    /// </summary>
    static BomRow Row(string key, List<BomBar> bars)
    {
        // Type, grade, diameter and shape name agree across the group through GroupKey, but
        // corners, dims and normal come from this first bar only.
        var h = bars[0];
        var (legs, hs, he) = Shape(h.Legs);
        var lengths = bars.Where(b => b.LengthMm is { } v)
            .Select(b => b.LengthMm!.Value).ToList();
        // With no measured bar, min and max stay 0, so the spread check cannot raise the
        // unequal-length warning.
        double min = 0, max = 0;
        if (lengths.Count > 0) { (min, max) = (lengths.Min(), lengths.Max()); }
        // A single length exists only when every bar is measured and the spread is at most
        // SameLength; e.g. 2999.6, 3000 and 3000.4 give 3000, while one missing length makes it
        // null.
        double? uniform = lengths.Count == bars.Count && lengths.Count > 0 && max - min <= SameLength
            ? lengths.Average() : null;
        var (kg, note) = KgPerM(h.BarType, h.DiameterMm);
        var warn = new List<string>();
        // Warnings accumulate, so one row can be shapeless, partly unmeasured and unequal at once.
        if (h.Legs.Count < 2) warn.Add("ไม่มีรูปดัด");
        if (lengths.Count < bars.Count) warn.Add($"ไม่มีความยาว {bars.Count - lengths.Count} เส้น");
        if (max - min > SameLength) warn.Add("ความยาวไม่เท่ากัน");
        // Code stays empty until Rows numbers the sorted list; metres cover measured bars only,
        // with the unmeasured count beside them, and element ids are sorted while levels and
        // categories keep first-seen order.
        return new BomRow(
            key, "", Labels(bars.Select(b => b.Mark)),
            h.BarType, h.Grade, h.DiameterMm, h.ShapeName,
            legs, hs, he, h.Legs, h.Normal,
            bars.Count, uniform, min, max,
            lengths.Sum() / 1000.0, bars.Count - lengths.Count,
            kg, note,
            [.. bars.Select(b => b.ElementId).Distinct().Order()],
            Labels(bars.Select(b => b.Host)),
            [.. bars.Select(b => b.Level.Length == 0 ? NoLevel : b.Level).Distinct()],
            [.. bars.Select(b => b.HostCategory).Distinct()],
            warn, bars);
    }

    /// <summary>
    /// แยกขาจากมุมของแกนเหล็ก — ขาแรก/สุดท้ายที่เลี้ยว ≥ 120° ถือเป็นขอ
    /// (มุมปัดทีละ 45°) และไม่นับเป็นมิติ
    /// </summary>
    public static (IReadOnlyList<double> Legs, int Hs, int He) Shape(IReadOnlyList<Pt> corners)
    {
        // Each leg is stored as a unit direction plus length; segments of 0.5 or shorter are
        // dropped, which also skips repeated points.
        var legs = new List<(Pt Dir, double Len)>();
        for (var i = 1; i < corners.Count; i++)
        {
            var d = new Pt(corners[i].X - corners[i - 1].X,
                           corners[i].Y - corners[i - 1].Y, corners[i].Z - corners[i - 1].Z);
            var len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            if (len > 0.5) legs.Add((new Pt(d.X / len, d.Y / len, d.Z / len), len));
        }
        // With fewer than two legs there is no angle to measure, so lengths return as they are
        // with no hooks.
        if (legs.Count < 2) return ([.. legs.Select(l => l.Len)], 0, 0);
        int Turn(int a, int h)
        {
            // The angle is the arccos of the dot product of two unit directions, clamped to [-1,
            // 1] so rounding cannot leave the arccos domain.
            var mm = Math.Acos(Math.Clamp(legs[a].Dir.X * legs[h].Dir.X + legs[a].Dir.Y * legs[h].Dir.Y
                + legs[a].Dir.Z * legs[h].Dir.Z, -1, 1)) * 180.0 / Math.PI;
            // Turns under 120 degrees are ordinary bends; larger ones snap to the nearest 45, e.g.
            // 120 becomes 135 and 170 becomes 180.
            return mm >= 120 ? (int)(Math.Round(mm / 45) * 45) : 0;
        }
        var hs = Turn(0, 1);
        // With exactly two legs and a start hook, the end check would measure the same corner
        // again, so the end hook is then 0.
        var he = legs.Count > 2 || hs == 0 ? Turn(legs.Count - 1, legs.Count - 2) : 0;
        var dims = legs.Select(l => l.Len).ToList();
        // Example: legs 100, 500, 100 with a 180-degree turn at each end yield dims [500] with
        // hooks 180 and 180.
        if (he > 0) dims.RemoveAt(dims.Count - 1);
        if (hs > 0) dims.RemoveAt(0);
        return (dims, hs, he);
    }

    /// <summary>
    /// kg/m จาก catalog ตามชื่อชนิดหรือ Ø — ไม่ตรง → คำนวณจาก ρ 7,850 กก./ลบ.ม.
    /// </summary>
    public static (double KgPerM, string Note) KgPerM(string barType, double diameter)
    {
        // Stripping non-alphanumerics lets separators in the type name still match a catalog name
        // at its start or end.
        var bare = new string([.. barType.Where(char.IsLetterOrDigit)]);
        var lorrivan = FrBars.Catalog.FirstOrDefault(k =>
            bare.EndsWith(k.Name, StringComparison.OrdinalIgnoreCase)
            || bare.StartsWith(k.Name, StringComparison.OrdinalIgnoreCase));
        // A name match counts only within 0.6 of the given diameter; otherwise the diameter alone
        // is looked up within 0.01.
        if (lorrivan is not null && Math.Abs(lorrivan.DiameterMm - diameter) < 0.6)
            return (lorrivan.KgPerM, "มอก. 20 / 24");
        var any = FrBars.Catalog.FirstOrDefault(k => Math.Abs(k.DiameterMm - diameter) < 0.01);
        if (any is not null) return (any.KgPerM, "มอก. 20 / 24 (ตาม Ø)");
        // Fallback is density times circular area with Ø in mm: for 12, 7850 × π × 144 / 4 / 1e6 ≈
        // 0.888 kg/m.
        return (7850.0 * Math.PI / 1e6 * diameter * diameter / 4.0, "คำนวณ ρ 7,850 กก./ลบ.ม.");
    }

    /// <summary>
    /// Adds up row count, bar count, measured metres, measured kilograms and bars without a length.
    /// </summary>
    public static BomTotal Total(IReadOnlyList<BomRow> rows) => new(
        rows.Count, rows.Sum(r => r.Quantity),
        rows.Sum(r => r.MeasuredM), rows.Sum(r => r.MeasuredKg),
        rows.Sum(r => r.Unmeasured));

    /// <summary>
    /// รวมรายชนิดเหล็ก เรียงตาม Ø จากใหญ่ไปเล็ก
    /// </summary>
    public static IReadOnlyList<BomSum> BySize(IReadOnlyList<BomRow> rows) =>
        [.. rows.GroupBy(r => r.BarType).Select(g => Sum(g.Key,
            g.SelectMany(r => r.Bars.Select(b => (Bar: b, r.KgPerM)))))
            .OrderByDescending(s => rows.First(r => r.BarType == s.Name).DiameterMm)
            .ThenBy(s => s.Name, StringComparer.Ordinal)];

    /// <summary>
    /// รวมรายชั้น — ชิ้นที่ไม่มีชั้นอยู่ท้ายสุด
    /// </summary>
    public static IReadOnlyList<BomSum> ByLevel(IReadOnlyList<BomRow> rows) =>
        [.. By(rows, b => b.Level.Length == 0 ? NoLevel : b.Level)
            .OrderBy(s => s.Name == NoLevel).ThenBy(s => s.Name, StringComparer.Ordinal)];

    /// <summary>
    /// รวมตามหมวดของ host
    /// </summary>
    public static IReadOnlyList<BomSum> ByCategory(IReadOnlyList<BomRow> rows) =>
        [.. By(rows, b => b.HostCategory.Length == 0 ? "ไม่มี Host" : b.HostCategory)];

    /// <summary>
    /// Flattens rows back into bars, each paired with its row's kg/m, and groups by the chosen
    /// name; group order is first appearance, which ByCategory leaves unsorted.
    /// </summary>
    static IEnumerable<BomSum> By(IReadOnlyList<BomRow> rows, Func<BomBar, string> name) =>
        rows.SelectMany(r => r.Bars.Select(b => (Bar: b, r.KgPerM)))
            .GroupBy(x => name(x.Bar))
            .Select(g => Sum(g.Key, g));

    /// <summary>
    /// Bars without a length still count toward the quantity but add nothing to metres or
    /// kilograms.
    /// </summary>
    static BomSum Sum(string name, IEnumerable<(BomBar Bar, double KgPerM)> bars)
    {
        var all = bars.ToList();
        var m = all.Sum(x => (x.Bar.LengthMm ?? 0) / 1000.0);
        return new BomSum(name, all.Count, m, all.Sum(x => (x.Bar.LengthMm ?? 0) / 1000.0 * x.KgPerM));
    }

    /// <summary>
    /// Digest ของชุดเหล็ก (SHA-256, 6 ไบต์แรกเป็น hex)
    /// </summary>
    public static string Key(IEnumerable<BomBar> bars)
    {
        // Bars are deduplicated as in Rows and lines are sorted ordinally, so input order does not
        // change the digest; rounding corners and length means sub-unit movement leaves it
        // unchanged.
        var payload = string.Join("\n", bars.DistinctBy(b => (b.SourceId, b.Position)).Select(b =>
            $"{b.SourceId}#{b.Position}|{b.BarType}|{b.Grade}|{b.ShapeName}|{Math.Round(b.LengthMm ?? -1)}|"
            + string.Join(",", b.Legs.Select(p => $"{Math.Round(p.X)},{Math.Round(p.Y)},{Math.Round(p.Z)}")))
            .Order(StringComparer.Ordinal));
        // Keeping the first 6 bytes of the SHA-256 hash gives 12 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)), 0, 6);
    }

    /// <summary>
    /// มิติลำดับที่ i ปัดเป็นมม. — "~" นำหน้าเมื่อแถวแปรผัน
    /// </summary>
    public static string Dim(BomRow row, int i)
    {
        // Columns beyond the row's dimension count show a dash.
        if (i >= row.Dims.Count) return "–";
        return (row.IsVariable ? "~" : "") + Math.Round(row.Dims[i]).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// มุมขอต้น / ปลาย
    /// </summary>
    public static string Hooks(BomRow row) => row.HookStart == 0 && row.HookEnd == 0 ? "–"
        : (row.HookStart == 0 ? "–" : row.HookStart + "°") + " / " + (row.HookEnd == 0 ? "–" : row.HookEnd + "°");

    /// <summary>
    /// Delegates to BendingDraft.Mark.
    /// </summary>
    public static string Letter(int i) => BendingDraft.Mark(i);

    /// <summary>
    /// Drops empty strings, removes duplicates and sorts ordinally; Row uses it for marks and
    /// hosts.
    /// </summary>
    internal static List<string> Labels(IEnumerable<string> items) =>
        [.. items.Where(s => s.Length > 0).Distinct().OrderBy(s => s, StringComparer.Ordinal)];
}
