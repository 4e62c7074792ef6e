/*
 * Splits a slab outline into rectangular bays bounded by beams or open edges. Of builds grid axes
 * from the outline's bounding box and the centre lines of beams inside it. It keeps the grid cells
 * whose centres lie inside the outline, then merges neighbouring cells into rectangles that never
 * cross a beam line. The four edges of each rectangle are matched against the beams to build SbBay
 * records, and KindOf classifies a bay by how many of its edges are beams.
 */
namespace Obtalix.Core.Rebar;

/// <summary>
/// คาน: เส้นแกนคานจากจุด A ถึง B + ความกว้าง/ความลึก ของหน้าตัดคาน.
/// </summary>
public sealed record SbBeam(SbPt A, SbPt B, double Width, double Depth = 400)
{
    /// <summary>true = คานวางตามแนว X</summary>
    public bool AlongX { get { return System.Math.Abs(B.X - A.X) >= System.Math.Abs(B.Y - A.Y); } }
}

/// <summary>
/// ข้อมูลคานที่ขอบช่อง: ตำแหน่งศูนย์กลาง, กว้าง, ลึก.
/// </summary>
public sealed record SbSide(double Centre, double Width, double Depth);

/// <summary>
/// ช่อง (bay) ที่คาน/ขอบพื้นล้อมกรอบ = 1 แผงพื้น.
/// ขอบแต่ละด้านเป็นคาน (มีข้อมูลคานประกอบ) หรือขอบเปิด.
/// </summary>
public sealed record SbBay(int No,
                       double X0, double Y0, double X1, double Y1,
                       SbEdge Left, SbEdge Right, SbEdge Bottom, SbEdge Top,
                       SbSide LeftBeam = null, SbSide RightBeam = null,
                       SbSide BottomBeam = null, SbSide TopBeam = null)
{
    /// <summary>กว้าง (X)</summary>
    public double W { get { return X1 - X0; } }
    /// <summary>ยาว (Y)</summary>
    public double H { get { return Y1 - Y0; } }
    public double Short { get { return System.Math.Min(W, H); }}
    public double Long { get { return System.Math.Max(W, H); }}
    /// <summary>true = ด้านสั้นอยู่แนว X.</summary>
    public bool ShortAlongX { get { return W <= H; }}
    /// <summary>true = 2 ทิศ (ด้านยาว ≤ 2×ด้านสั้น).</summary>
    public bool TwoWay { get { return Long <= 2.0 * Short + 1e-6; }}

    public int BeamSides
    {
        get
        {
            // Counts the edges marked Beam, from 0 to 4.
            return (new SbEdge[] { Left, Right, Bottom, Top }).Count(e => e == SbEdge.Beam);
        }
    }

    /// <summary>ขนาดช่อง (เมตร) เช่น "3.00×4.50 ม."</summary> 
    public string Size { get { return ($"{W / 1000.0:0.00}×{H / 1000.0:0.00} ม."); }}
}

/// <summary>
/// แบ่งพื้นเป็นแผงสี่เหลี่ยมจากเส้นเค้าร่าง + เส้นคาน:
/// 1) แกน : ขอบเค้าร่าง + แนวศูนย์คานที่อยู่ภายใน (รวมแกนที่ห่างกัน ≤30 มม.)
/// 2) ช่องย่อยที่อยู่ในเค้าร่าง รวมเป็นกลุ่มสี่เหลี่ยม โดยไม่ข้ามแนวคาน
/// 3) ขอบ : มีคานทับ ≥80% ของความยาวขอบ → คาน ; นอกนั้น → เปิด
/// </summary>
public static class SlabBays
{
    /// <summary>ช่องพื้น = แผงพื้นล้อมด้วยคาน/ขอบ</summary>
    public static IReadOnlyList<SbBay> Of(
        IReadOnlyList<SbPt> outline,          // เส้นเค้าร่าง
        IReadOnlyList<SbBeam> beams)          // คาน 2 ปลาย
    {
        // Fewer than three points cannot enclose an area, so there are no bays.
        if (outline.Count < 3) return [];
        double cx = outline.Min(p => p.X), cX = outline.Max(p => p.X);
        double cy = outline.Min(p => p.Y), cY = outline.Max(p => p.Y);

        // แกน = ขอบเค้าร่าง + แนวคาน
        var xs = new List<double> { cx, cX };
        var ys = new List<double> { cy, cY };
        foreach (var b in beams)
        {
            // A beam line must lie more than half its width plus 30 inside the bounding box, so
            // beams on the outline edge add no extra axis.
            double tol = b.Width / 2.0 + 30;
            if (b.AlongX)
            {
                double y = (b.A.Y + b.B.Y) / 2.0;
                if (y > cy + tol && y < cY - tol) ys.Add(y);
            }
            else
            {
                double x = (b.A.X + b.B.X) / 2.0;
                if (x > cx + tol && x < cX - tol) xs.Add(x);
            }
        }
        // For example, 0, 3000, 3020, 6000 becomes 0, 3000, 6000. A box with zero width or height
        // leaves no cells.
        xs = Distinct(xs, 30); ys = Distinct(ys, 30);
        int nx = xs.Count - 1, ny = ys.Count - 1;

        // Testing only the cell centre leaves cells in the notch of an L-shaped outline out.
        bool[,] inside = new bool[nx, ny];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                inside[i, j] = Inside(outline, new SbPt((xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2));

        // จัดกลุ่มช่องติดกัน: ขยายตามแถวก่อน แล้วขยายขึ้นทีละแถว
        var group = new int[nx, ny];
        // -1 marks a cell not yet taken by any group.
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) group[i, j] = -1;
        var groups = new List<(int x0, int y0, int x1, int y1)>();
        // Scans from the bottom row upward and left to right, so the first untaken inside cell
        // starts a new rectangle.
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                if (!inside[i, j] || group[i, j] >= 0) continue;
                int k = i;
                // Grows right while the next cell is inside and untaken, and no Y-direction beam
                // covers 80% of this row's height on the shared line.
                while (k + 1 < nx && inside[k + 1, j] && group[k + 1, j] < 0 && !HasBeamAtX(xs[k + 1], ys[j], ys[j + 1]))
                    k++;
                int l = j;
                // Adds the next row only if every cell across i..k is inside and untaken, no
                // X-direction beam runs along the line between the rows, and no Y-direction beam
                // splits the new row inside the span.
                while ( l + 1 < ny
                    && Enumerable.Range(i, k - i + 1).All(a => inside[a, l + 1] && group[a, l + 1] < 0 && !HasBeamAtY(ys[l + 1], xs[a], xs[a + 1]))
                    && Enumerable.Range(i + 1, k - i).All(a => !HasBeamAtX(xs[a], ys[l + 1], ys[l + 2])))
                    l++;
                for (int a = i; a <= k; a++) for (int b2 = j; b2 <= l; b2++) group[a, b2] = groups.Count;
                groups.Add((i, j, k, l));
            }

        var bays = new List<SbBay>();
        foreach (var (X0i, Y0i, X1i, Y1i) in groups)
        {
            // Axis k+1 is the right or top edge of cell k.
            double x0 = xs[X0i], x1 = xs[X1i + 1], y0 = ys[Y0i], y1 = ys[Y1i + 1];
            // An edge is a beam when a beam's line lies within half its width plus 30 of it and
            // covers at least 80% of its length, e.g. 3200 of 4000.
            SbSide left = SideAtX(BeamAtX(x0, y0, y1));
            SbSide right = SideAtX(BeamAtX(x1, y0, y1));
            SbSide bottom = SideAtY(BeamAtY(y0, x0, x1));
            SbSide top = SideAtY(BeamAtY(y1, x0, x1));
            bays.Add(new SbBay(bays.Count + 1, x0, y0, x1, y1,
                left is null ? SbEdge.Free : SbEdge.Beam, right is null ? SbEdge.Free : SbEdge.Beam,
                bottom is null ? SbEdge.Free : SbEdge.Beam, top is null ? SbEdge.Free : SbEdge.Beam,
                left, right, bottom, top));
        }
        // Renumbers the bays from the top row down and left to right, replacing the numbers given
        // while building. Tops that round to the same whole unit share a row.
        return bays.OrderByDescending(b => Math.Round(b.Y1)).ThenBy(b => b.X0).Select((b, k) => b with { No = k + 1 }).ToList();

        // คานแนว Y ที่ตำแหน่ง x ทับช่วง y0..y1 อย่างน้อย 80%
        SbBeam BeamAtX(double x, double y0, double y1)
            => beams.FirstOrDefault(b => !b.AlongX
                && Math.Abs((b.A.X + b.B.X) / 2.0 - x) <= b.Width / 2.0 + 30
                && Overlap(Math.Min(b.A.Y, b.B.Y), Math.Max(b.A.Y, b.B.Y), y0, y1) >= 0.8 * (y1 - y0));
        // คานแนว X ที่ตำแหน่ง y ทับช่วง x0..x1 อย่างน้อย 80%
        SbBeam BeamAtY(double y, double x0, double x1)
            => beams.FirstOrDefault(b => b.AlongX
                && Math.Abs((b.A.Y + b.B.Y) / 2.0 - y) <= b.Width / 2.0 + 30
                && Overlap(Math.Min(b.A.X, b.B.X), Math.Max(b.A.X, b.B.X), x0, x1) >= 0.8 * (x1 - x0));
        bool HasBeamAtX(double x, double y0, double y1) => BeamAtX(x, y0, y1) is not null;
        bool HasBeamAtY(double y, double x0, double x1) => BeamAtY(y, x0, x1) is not null;
        // A Y-direction beam's centre is its X midpoint, and SideAtY likewise takes the Y
        // midpoint.
        static SbSide SideAtX(SbBeam b) => b is null ? null : new SbSide((b.A.X + b.B.X) / 2, b.Width, b.Depth);
        static SbSide SideAtY(SbBeam b) => b is null ? null : new SbSide((b.A.Y + b.B.Y) / 2, b.Width, b.Depth);
    }

    /// <summary>ชนิดพื้น: มีคานรองรับ 1 ด้าน = ยื่น, นอกนั้น = วางบนคาน</summary>
    public static SbKind KindOf(SbBay bay)
    {
        // Zero, two, three or four beam edges all give OnBeams.
        return bay.BeamSides == 1 ? SbKind.Cantilever : SbKind.OnBeams; 
    }

    // ---------- ตัวช่วย ----------
    static List<double> Distinct(List<double> v, double tol)
    {
        var s = v.OrderBy(x => x).ToList();
        var r = new List<double>();
        // Comparing with the last kept value means 0, 25, 50 keeps 0 and 50.
        foreach (double x in s) if (r.Count == 0 || x - r[r.Count - 1] > tol) r.Add(x);
        return r;
    }
    static double Overlap(double a0, double a1, double b0, double b1)
        => Math.Max(0, Math.Min(a1, b1) - Math.Max(a0, b0));

    /// <summary>จุดอยู่ในรูปหลายเหลี่ยม? (ray casting)</summary>
    public static bool Inside(IReadOnlyList<SbPt> poly, SbPt p)
    {
        bool i = false; int n = poly.Count;
        // Each edge that straddles the point's Y and crosses to its right flips the result, so an
        // odd count means inside. The straddle test also keeps the divisor nonzero, and an empty
        // polygon gives false.
        for (int i0 = 0, j = n - 1; i0 < n; j = i0++)
            if (poly[i0].Y > p.Y != poly[j].Y > p.Y
                && p.X < (poly[j].X - poly[i0].X) * (p.Y - poly[i0].Y) / (poly[j].Y - poly[i0].Y) + poly[i0].X)
                i = !i;
        return i;
    }
}
