/*
 * Checks a build against its QsPlan within a 2 mm tolerance. Missing members and wrong positions
 * or levels are errors. Analytical-line, beam-offset and node problems become deduplicated review
 * items. Node checks run only when a node list is passed; otherwise the checked-node count is
 * zero. Disturbed separately lists pre-existing elements that moved or disappeared.
 */
using System.Globalization;

namespace Obtalix.Core.QuickStructure;

/// <summary>ตรวจแบบความสัมพันธ์</summary>
public static class QsCheck
{
    public const double ToleranceMm = 2.0;

    public static QsCheckResult Run(QsPlan plan, IReadOnlyList<QsBuilt> built, IReadOnlyList<QsBuiltNode>? nodes)
    {
        var errors = new List<string>();
        var review = new List<string>();
        // Throws if two built entries share a key. A planned key missing here becomes an error and
        // skips that member's other checks.
        var byKey = built.ToDictionary(b => b.Key);
        var members = plan.ToMake.ToList();

        foreach (var m in members)
        {
            if (!byKey.TryGetValue(m.Key, out var b)) { errors.Add($"{m.Key}: ไม่พบในโมเดลหลังสร้าง"); continue; }

            // Position fails only when the ends differ and, for beams, the reversed ends also
            // differ, so a beam built end-to-start still passes.
            if ((Off(b.X1, m.X1) || Off(b.Y1, m.Y1) || Off(b.X2, m.X2) || Off(b.Y2, m.Y2))
                && !(m.Kind == QsKind.Beam && !Off(b.X1, m.X2) && !Off(b.Y1, m.Y2) && !Off(b.X2, m.X1) && !Off(b.Y2, m.Y1)))
                errors.Add($"{m.Key}: ตำแหน่งผิดจากแผน");

            if (Off(b.Z1, m.Z1) || Off(b.Z2, m.Z2))
                errors.Add(m.Kind switch
                {
                    QsKind.Footing => $"{m.Key}: ผิวบนฐานราก {Mm(b.Z1)} ไม่ใช่ {Mm(m.Z1)}",
                    QsKind.Column => $"{m.Key}: เสา {Mm(b.Z1)}→{Mm(b.Z2)} ไม่ใช่ {Mm(m.Z1)}→{Mm(m.Z2)}",
                    _ => $"{m.Key}: ผิวบนคาน {Mm(b.Z1)} ไม่ใช่ {Mm(m.Z1)}",
                });

            if (m.Kind == QsKind.Footing) continue;
            // Footings get no analytical checks, and a missing analytical line is a review item
            // rather than an error.
            if (b.Analytical is not { } a1) { review.Add($"{m.Key}: ไม่มีแนววิเคราะห์"); continue; }
            var a0 = m.Analytical;
            bool same = !Off(a1.sx, a0.sx) && !Off(a1.sy, a0.sy) && !Off(a1.sz, a0.sz)
                && !Off(a1.ex, a0.ex) && !Off(a1.ey, a0.ey) && !Off(a1.ez, a0.ez);
            bool swap = !Off(a1.sx, a0.ex) && !Off(a1.sy, a0.ey) && !Off(a1.sz, a0.ez)
                && !Off(a1.ex, a0.sx) && !Off(a1.ey, a0.sy) && !Off(a1.ez, a0.sz);
            if (!same && !swap) review.Add($"{m.Key}: แนววิเคราะห์ไม่ผ่าน Node ของแผน");
            if (m.Kind == QsKind.Beam)
            {
                // Offset implied by the build is the mean top level minus half the type height
                // minus the mean analytical height; e.g. tops 3000, height 500 and analytical 2750
                // give 0.
                double implied = (b.Z1 + b.Z2) / 2 - m.Type.HeightMm / 2 - (a1.sz + a1.ez) / 2;
                if (Off(implied, m.OffsetMm)) review.Add($"{m.Key}: ระยะเยื้องแกนคาน {Mm(implied)} ไม่ใช่ {Mm(m.OffsetMm)}");
            }
        }

        // Node หลัง = Node ก่อน + ทุกจุดปลายของชิ้นที่เราสร้าง
        if (nodes is null) return new QsCheckResult(errors, review.Distinct().ToList(), 0);
        // จุดปลายทั้งหมดที่ชิ้นของเราควรสร้าง (แยกตามชิ้น)
        var ends = members
            .Where(m => byKey.ContainsKey(m.Key))
            .SelectMany(m => new[] { (m, m.StartNode), (m, m.EndNode) })
            .ToList();
        int checkedNodes = 0;
        foreach (var n in plan.Nodes)
        {
            // Only plan nodes that are an end of at least one built member are checked and
            // counted.
            int expectedCount = ends.Count(e => e.Item2 == n.Key);
            if (expectedCount == 0) continue;
            checkedNodes++;
            var here = nodes.Where(p => !Off(p.X, n.X) && !Off(p.Y, n.Y) && !Off(p.Z, n.Z)).ToList();
            if (here.Count == 0) { review.Add($"Node {n.Key}: ไม่มี Node ในโมเดล"); continue; }
            if (here.Count > 1) { review.Add($"Node {n.Key}: Node ซ้อน {here.Count} จุด"); continue; }
            // A node shared by two or more planned ends must be marked connected, while a single
            // end may stand alone.
            if (expectedCount > 1 && !here[0].Connected)
                review.Add($"Node {n.Key}: ชิ้นส่วนไม่ได้เชื่อมกัน (ปลายลอย)");
        }

        // ทุกปลายแนววิเคราะห์ต้องมี Node
        foreach (var b in built.Where(b => b.Analytical is not null))
        {
            var a = b.Analytical!.Value;
            (double, double, double)[] tips = [(a.sx, a.sy, a.sz), (a.ex, a.ey, a.ez)];
            foreach (var (x, y, z) in tips)
            {
                // Every analytical end of any built item needs a model node within tolerance.
                bool hasNode = nodes.Any(n => !Off(n.X, x) && !Off(n.Y, y) && !Off(n.Z, z));
                if (!hasNode) review.Add($"{b.Key}: ปลายแนววิเคราะห์ไม่มี Node");
            }
        }

        return new QsCheckResult(errors, review.Distinct().ToList(), checkedNodes);
    }

    /// <summary>ของ "เดิม" ที่ขยับหรือหาย ระหว่างก่อน/หลังสร้าง — ต้อง 0 เสมอ</summary>
    public static IReadOnlyList<string> Disturbed(IReadOnlyList<QsExisting> before, IReadOnlyList<QsExisting> after)
    {
        // Throws on duplicate ids in after. An element is listed if its id is gone or any end
        // moved beyond tolerance, though the message shows only the level.
        var now = after.ToDictionary(e => e.Id);
        return before.Where(b => !now.TryGetValue(b.Id, out var a)
                || Off(a.X1, b.X1) || Off(a.Y1, b.Y1) || Off(a.Z1, b.Z1)
                || Off(a.X2, b.X2) || Off(a.Y2, b.Y2) || Off(a.Z2, b.Z2))
            .Select(b => now.TryGetValue(b.Id, out var a)
                ? $"{Kind(b.Kind)}เดิมที่ ({b.X1 + 0d:0}, {b.Y1 + 0d:0}) ขยับ — ระดับ {b.Z1:0}→{a.Z1:0}"
                : $"{Kind(b.Kind)}เดิมที่ ({b.X1 + 0d:0}, {b.Y1 + 0d:0}) หายไป")
            .ToList();
    }

    /// <summary>
    /// A difference of exactly 2 mm still matches: 1000 vs 1002 is not off, but 1000 vs 1002.5 is.
    /// </summary>
    internal static bool Off(double a, double b) => Math.Abs(a - b) > ToleranceMm;
    internal static string Mm(double v) => v.ToString("0", CultureInfo.InvariantCulture);
    internal static bool Off2(double a, double b) => Off(a, b);

    internal static string Kind(QsKind kind) => kind switch
    {
        QsKind.Footing => "ฐานราก",
        QsKind.Column => "เสา",
        _ => "คาน",
    };
}
