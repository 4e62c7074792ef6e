/*
 * Builds two 2D section drawings from a roof plan's members, each a list of polygons in (u, z)
 * coordinates, where u is distance along a chosen plan line. Half cuts along one rafter from its
 * low end to its high end and adds crossing purlins, ring beams with plates and column stubs, and
 * the ridge beam and king post at the top. Eave cuts along the longest ring-beam line and adds
 * plates, column stubs and the rafters that cross it. Both use Crossing to find where a member's
 * plan segment straddles the section line, and Box, Band or Tilted to turn positions into
 * polygons.
 */
namespace Obtalix.Core.RoofStructure;

/// <summary>
/// รูปตัดโครงหลังคา อ่านจากชิ้นในแผน: ครึ่งจั่วตามแนวจันทัน (ชายคา→สัน) และตามแนวอะเส
/// </summary>
public static class RsSectionView
{
    /// <summary>ความยาวเสาที่แสดงในรูปตัดครึ่งจั่ว (มม.)</summary>
    public const double ColumnShownMm = 600;

    /// <summary>
    ///   รูปตัดตามจันทันตัวกลางของด้านที่มีจันทันมากที่สุด — จากชายคาถึงสัน
    /// </summary>
    public static IReadOnlyList<RsShape> Half(RsPlan plan)
    {
        var shapes = new List<RsShape>();
        var rafters = plan.Members.Where(m => m.Role == RsRole.Rafter).ToList();
        if (rafters.Count == 0) return shapes;

        // Groups rafters by the second colon-separated field of Key and keeps the largest group;
        // on a tie the group met first wins, because OrderByDescending is a stable sort.
        var longest = rafters.GroupBy(r => r.Key.Split(':')[1]).OrderByDescending(g => g.Count()).First().ToList();
        // Takes the middle rafter: 5 rafters give index 2, and 4 rafters also give index 2, the
        // upper of the two middles.
        var r = longest[longest.Count / 2];
        // Swaps ends so A is the lower end, with the cuts swapped to match, so u runs from 0 at
        // the low end to len at the high end.
        if (r.A.Z > r.B.Z) r = r with { A = r.B, B = r.A, CutA = r.CutB, CutB = r.CutA };
        double ox = r.A.X, oy = r.A.Y, len = r.A.PlanDistance(r.B);
        double dx = (r.B.X - ox) / len, dy = (r.B.Y - oy) / len;
        // The slope angle comes from rise over plan run, so a rise of 1000 over a run of 1732
        // gives about 30°.
        double slope = Math.Atan2(r.B.Z - r.A.Z, len);
        double secCos = Math.Cos(slope);  // ตัดผ่านระนาบลาด — ความหนาที่เห็น = ลึก÷คอส
        double U(RsPt p) => (p.X - ox) * dx + (p.Y - oy) * dy;
        // U is a point's signed distance along the section line, and Perp is its unsigned sideways
        // offset from that line.
        double Perp(RsPt p) => Math.Abs((p.X - ox) * -dy + (p.Y - oy) * dx);

        // A vertical cut through a sloped rafter shows depth divided by the cosine, so a 150 deep
        // rafter at 30° is drawn about 173.2 tall.
        Band(shapes, RsRole.Rafter, (0, r.A.Z), (len, r.B.Z), r.Type.DepthMm / secCos, Label(r));
        string faceId = r.Key.Split(':')[1];
        foreach (var p in plan.Members.Where(m => m.Role == RsRole.Purlin && m.Key.Split(':')[1] == faceId))
        {
            var cut = Crossing(p, ox, oy, dx, dy); if (cut is null) continue;
            double u = U(cut.Value);
            // The 1 mm tolerance keeps members that meet the line right at its ends.
            if (u < -1 || u > len + 1) continue;
            shapes.Add(new RsShape(RsRole.Purlin, Tilted(u, cut.Value.Z, p.WidthMm, p.Type.DepthMm, slope), true, Label(p)));
        }
        foreach (var rb in plan.Members.Where(m => m.Role == RsRole.RingBeam && !m.Tie))
        {
            var cut = Crossing(rb, ox, oy, dx, dy); if (cut is null) continue;
            var u = U(cut.Value);
            if (u < -1 || u > len + 1) continue;
            double h = rb.Type.DepthMm;
            var rw = rb.WidthMm;
            shapes.Add(new RsShape(RsRole.RingBeam, Box(u, rb.A.Z - h, rw, h), true, Label(rb)));
            double bottom = rb.A.Z - h;
            // แผ่นรองที่ใกล้จุดตัดที่สุด ถ้าชนใต้คานพอดีจึงวาด แล้วเสาเริ่มใต้แผ่นรอง
            var magnet = plan.Members
                .Where(m => m.Role == RsRole.Plate)
                .OrderBy(m => Perp(m.A) + Math.Abs(U(m.A) - u)).FirstOrDefault();
            // The column width follows the chosen plate, or 200 when the plan has no plates.
            double cw = magnet?.WidthMm ?? 200;
            // The plate is drawn only when its top lies within 1 mm of the beam bottom; the column
            // then hangs from the plate instead of the beam.
            if (magnet is not null
                && Math.Abs((magnet.A.Z + magnet.Type.DepthMm) - bottom) < 1.0)
            {
                shapes.Add(new RsShape(RsRole.Plate, Box(u, magnet.A.Z, cw, magnet.Type.DepthMm), true, Label(magnet)));
                bottom = magnet.A.Z;
            }
            shapes.Add(new RsShape(null, Box(u, bottom - ColumnShownMm, cw, ColumnShownMm), true, "เสาเดิม", true));
        }

        var top = r.B;
        // Takes the first ridge beam whose plan segment passes within 100 of the rafter's top end.
        var ridge = plan.Members.FirstOrDefault(m => m.Role == RsRole.RidgeBeam && DistToLine(top, m) < 100);
        if (ridge is not null)
        {
            // This equals the mean of the two end heights, so ends at 3000 and 2800 give 3000 −
            // 100 = 2900.
            double load = Math.Max(ridge.A.Z, ridge.B.Z) - Math.Abs(ridge.A.Z - ridge.B.Z) / 2;
            shapes.Add(new RsShape(RsRole.RidgeBeam,
                Box(len, load - ridge.Type.DepthMm, ridge.WidthMm, ridge.Type.DepthMm),
                true, Label(ridge)));
            var post = plan.Members.Where(m => m.Role == RsRole.KingPost)
                .OrderBy(m => m.A.PlanDistance(top)).FirstOrDefault();
            if (post is not null)
                shapes.Add(new RsShape(RsRole.KingPost, Box(len, post.A.Z, post.WidthMm, post.B.Z - post.A.Z), true, Label(post)));
            // The open centreline runs at u = len from ColumnShownMm below the lower of the rafter
            // foot and the ridge load up to 400 above the load.
            shapes.Add(new RsShape(null,
                [(len, Math.Min(r.A.Z, load) - ColumnShownMm), (len, load + 400)],
                false, "CL สัน", true));
        }
        return shapes;
    }

    /// <summary>
    /// รูปตัดตามแนวอะเสที่ยาวรวมมากที่สุด — แผ่นรอง เสา และจันทันที่ตัดผ่าน
    /// </summary>
    public static IReadOnlyList<RsShape> Eave(RsPlan plan)
    {
        var shapes = new List<RsShape>();
        var rings = plan.Members.Where(m => m.Role == RsRole.RingBeam && !m.Tie).ToList();
        if (rings.Count == 0) return shapes;

        // เอาจาก "แนวเดียว" ที่ยาวรวมมากที่สุด
        var first = rings.GroupBy(LineKey).OrderByDescending(g => g.Sum(m => m.Length)).First().ToList();

        // The first member of the group sets the origin and direction, and every other piece is
        // projected onto it.
        double ox = first[0].A.X, oy = first[0].A.Y, len = first[0].A.PlanDistance(first[0].B);
        double dx = (first[0].B.X - ox) / len, dy = (first[0].B.Y - oy) / len;
        double U(RsPt p) => (p.X - ox) * dx + (p.Y - oy) * dy;
        double Perp(RsPt p) => Math.Abs((p.X - ox) * -dy + (p.Y - oy) * dx);

        var us = first.SelectMany(m => new[] { U(m.A), U(m.B) }).ToList();
        double inner = us.Min(), outer = us.Max();

        double cz = first[0].A.Z, depth = first[0].Type.DepthMm;
        shapes.Add(new RsShape(RsRole.RingBeam,
            [(inner, cz - depth), (outer, cz - depth), (outer, cz), (inner, cz)],
            true, Label(first[0])));
        // Keeps plates whose A point lies within half the beam width plus half the plate width of
        // the line.
        foreach (var p in plan.Members.Where(m => m.Role == RsRole.Plate && Perp(m.A) <= first[0].WidthMm / 2 + m.WidthMm / 2))
            shapes.Add(new RsShape(RsRole.Plate, Box(U(p.A), p.A.Z, p.WidthMm, p.Type.DepthMm), true));

        // The height of the first plate in the plan is used for every stub; with no plates, the
        // stubs hang from the beam bottom.
        double plateZ = plan.Members.Where(m => m.Role == RsRole.Plate).Select(m => (double?)m.A.Z).FirstOrDefault() ?? cz - depth;
        // Rounding to 0.1 mm merges endpoints that adjacent pieces share, so one 1200 tall, 200
        // wide stub stands at each distinct position.
        foreach (double u in us.Distinct().Select(u => Math.Round(u, 1)).Distinct())
            shapes.Add(new RsShape(null,
                Box(u, plateZ - 1200, 200, 1200), true, null, true));

        foreach (var r in plan.Members.Where(m => m.Role == RsRole.Rafter))
        {
            var cut = Crossing(r, ox, oy, dx, dy); if (cut is null) continue;
            double u = U(cut.Value);
            if (u < inner - 1 || u > outer + 1) continue;
            double h = r.Type.DepthMm;
            shapes.Add(new RsShape(RsRole.Rafter, Box(u, cut.Value.Z - h, r.WidthMm, h), true));
        }
        return shapes;
    }

    // กุญแจของแนวเส้น: ทิศ (กลับให้ชี้ทางเดียวกัน) + ระยะจากจุดกำเนิด ปัดละ 10 มม.
    private static string LineKey(RsMember m)
    {
        double len = m.A.PlanDistance(m.B);
        double nx = (m.B.X - m.A.X) / len, ny = (m.B.Y - m.A.Y) / len;
        if (nx < -1e-6 || (Math.Abs(nx) < 1e-6 && ny < 0)) { (nx, ny) = (-nx, -ny); }
        double c = m.A.X * -ny + m.A.Y * nx;  // ระยะตั้งฉากจากจุดกำเนิด
        // The direction is flipped so that nx > 0, or ny ≥ 0 when nx is near zero. c is rounded in
        // 10 mm steps, so a segment from (0,5000) to (4000,5000) gives direction (1,0) and c =
        // 5000, which rounds to 500.
        return $"{Math.Round(nx, 3)}|{Math.Round(ny, 3)}|{Math.Round(c / 10)}";
    }

    private static string Label(RsMember m) => RsPlanner.Name(m.Role) + " " + m.Type.Name + (m.Paired ? " คู่" : "");

    private static void Band(List<RsShape> shapes, RsRole role,
        (double u, double z) a, (double u, double z) b, double drop, string label)
        => shapes.Add(new RsShape(role, [a, b, (b.u, b.z - drop), (a.u, a.z - drop)], true, label));

    private static IReadOnlyList<(double u, double z)> Box(double cu, double bottom, double w, double h) =>
        [(cu - w / 2, bottom), (cu + w / 2, bottom), (cu + w / 2, bottom + h), (cu - w / 2, bottom + h)];

    /// <summary>
    ///   ชิ้นที่วางเอียงตามลาด — หมุนหน้าตัดด้วยมุมลาด โดยขอบบนอยู่ที่จุดตัด
    /// </summary>
    private static IReadOnlyList<(double, double)> Tilted(double u, double z, double w, double h, double slope)
    {
        double c = Math.Cos(slope), s = Math.Sin(slope);
        (double, double) P(double x, double y) => (u + x * c - y * s, z + x * s + y * c);
        return [P(-w / 2, -h), P(w / 2, -h), P(w / 2, 0), P(-w / 2, 0)];
    }

    // จุดที่ชิ้นตัดผ่านแนวรูปตัด — ปลายทั้งสองต้องอยู่คนละฝั่ง ไม่งั้นไม่มีจุดตัด
    private static RsPt? Crossing(RsMember m, double ox, double oy, double dx, double dy)
    {
        double nx = -dy, ny = dx;
        double a = (m.A.X - ox) * nx + (m.A.Y - oy) * ny, b = (m.B.X - ox) * nx + (m.B.Y - oy) * ny;
        // Endpoints with equal signed offsets (parallel) or offsets of the same sign give no
        // crossing; a zero offset makes the product 0, so an endpoint lying on the line still
        // counts.
        if (Math.Abs(a - b) < 1e-9 || a * b > 0) return null;
        // Linear interpolation by signed offset: offsets 30 and −10 give t = 0.75.
        double t = a / (a - b);
        return m.A + (m.B - m.A) * t;
    }

    // ระยะในแปลนจากจุดถึง "เส้น" ของชิ้น (ไม่ใช่ถึงปลาย)
    private static double DistToLine(RsPt p, RsMember m)
    {
        double vx = m.B.X - m.A.X, vy = m.B.Y - m.A.Y, l2 = vx * vx + vy * vy;
        // Clamping t to [0, 1] measures to the nearest point of the segment, and a zero-length
        // member measures to A.
        double t = l2 < 1e-9 ? 0 : Math.Clamp(((p.X - m.A.X) * vx + (p.Y - m.A.Y) * vy) / l2, 0, 1);
        return Math.Sqrt(Math.Pow(m.A.X + vx * t - p.X, 2) + Math.Pow(m.A.Y + vy * t - p.Y, 2));
    }
}
