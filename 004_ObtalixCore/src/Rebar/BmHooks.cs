namespace Obtalix.Core.Rebar;

/// <summary>Bar Mark 的彎鈎工具。</summary>
public static class BmHooks
{
    /// <summary>彎鈎角度（度）：0°、45°、90°、135°、180°。</summary>
    public static readonly double[] Angles = { 0, 45, 90, 135, 180 };

    /// <summary>依彎鈎角度取對側長度倍數。
    /// 180° 為 4；0°、45°、135° 為 6；90° 為 12。</summary>
    public static double ExtensionD(double angle)
    {
        // Thresholds take near values: 179 and up gives 4; 134 to 179, or under 60, gives 6; 60 to
        // 134 gives 12 (e.g. 100° gives 12).
        if (angle >= 179.0) return 4.0;                    // 180°
        if (angle >= 134.0 || angle < 60.0) return 6.0;    // 45、135、0°
        return 6.0 * 2.0;                                 // 90°
    }

    /// <summary>依角度與直徑 d 取端部直線段長度（由 RebarBendTable.RuleTail 算出）。</summary>
    public static double Extension(double angle, double d) =>
        RebarBendTable.RuleTail(d, angle, false, false);

    /// <summary>組出一支 bar（中心線端點）的 3D 折點鏈，含兩端彎鈎。
    /// inside = 骨架側的一個點，用來決定彎鈎朝哪一側。
    /// bends 給彎鈎規則（見 BmBends）；null 用內建預設。</summary>
    public static IReadOnlyList<BmPt> Shape(BmBar bar, BmPt inside, BmBends? bends = null)
    {
        var p = bar.Points.ToList();
        // Returns a new list either way, so adding hooks never changes bar.Points.
        if (p.Count < 2) return p;                          // 單一端點沒有方向可言，保留原樣
        // This inner diameter goes to Hook as bendInside, so the bend radius there is ri/2 + d/2.
        double ri = (bends ?? BmBends.Default).HookOf(bar.D); // 彎鈎內徑

        if (bar.EndHook is double et)                       // 尾端
            p.AddRange(Hook(p[^2], p[^1], et, bar.D, inside, ri, (bends ?? BmBends.Default).TailOf(bar.D, et)));
        if (bar.StartHook is double es)                     // 首端（算好後反向串回）
        {
            // Runs from p[1] to p[0] so the hook bends outward from the start. It is then reversed
            // so the chain runs from the hook tip into the bar.
            var h = Hook(p[1], p[0], es, bar.D, inside, ri, (bends ?? BmBends.Default).TailOf(bar.D, es)).ToList();
            h.Reverse();
            p.InsertRange(0, h);
        }
        return p;
    }

    /// <summary>端部彎鈎座標。
    /// 在 XZ 平面上以半徑 R = R_in/2 + d/2（R_in 未給時為 6d）繞彎 angle 度，分 8 段輸出，
    /// 再沿出端方向延伸 tail（未給時用 Extension）。彎鈎朝 inside 一側，Y 維持端點高度。</summary>
    public static IEnumerable<BmPt> Hook(BmPt from, BmPt end, double angle, double d, BmPt inside,
        double? bendInside = null, double? tail = null)
    {
        // 骨架末段方向：取 XZ 平面投影。
        double tx = end.X - from.X, tz = end.Z - from.Z;
        double tLen = Math.Sqrt(tx * tx + tz * tz);
        // A segment that only moves in Y yields no hook points, and the bar is left unchanged.
        if (tLen < 1e-9) yield break;                       // 末段在 XZ 平面為零長度，沒有方向
        tx /= tLen; tz /= tLen;
        // 法線 n⊥t（XZ 平面 90° 旋轉）；令 (inside − end)·n ≥ 0，使 n 指向 inside 側。
        double nx = -tz, nz = tx;
        // If inside lies exactly on the segment line, the dot product is 0 and the normal keeps
        // its default side.
        if (nx * (inside.X - end.X) + nz * (inside.Z - end.Z) < 0) { nx = -nx; nz = -nz; }
        // With d = 10 and no bendInside: rIn = 60, rc = 35.
        double rIn = bendInside ?? 6 * d, rc = rIn / 2 + d / 2;
        BmPt center = new(end.X + nx * rc, end.Y, end.Z + nz * rc);
        double th = angle * Math.PI / 180, n = 8;
        // 弧上的點，自端點起繞圓心轉到 angle。
        for (int i = 1; i <= n; i++)
        {
            // Starts at i = 1 so the end point is not emitted twice. The eighth point is the arc
            // end, and the tail starts from it.
            double a = th * i / n;
            yield return new(center.X - nx * rc * Math.Cos(a) + tx * rc * Math.Sin(a),
                             end.Y,
                             center.Z - nz * rc * Math.Cos(a) + tz * rc * Math.Sin(a));
        }
        // 出端方向 = cos(α) t + sin(α) n。
        double cos = Math.Cos(th), sin = Math.Sin(th);
        // At angle 0 the exit direction equals t, so the hook is a straight extension.
        double dirX = tx * cos + nx * sin, dirZ = tz * cos + nz * sin;
        // 弧的終點。
        double rOut = rIn / 2 + d / 2;
        // rOut equals rc, so sx, sz is the same point as the last arc point.
        double sx = center.X - nx * rOut * cos + tx * rOut * sin;
        double sz = center.Z - nz * rOut * cos + tz * rOut * sin;
        double e = tail ?? Extension(angle, d);             // 端部直線段長度
        // Every hook point keeps end.Y, so the hook lies flat in the XZ plane.
        yield return new(sx + dirX * e, end.Y, sz + dirZ * e);
    }

    /// <summary>箍筋末端的兩支彎鈎。
    /// loop = 箍筋中心線點列，兩支彎鈎都由末點出發：
    /// <list type="bullet">
    /// <item>第一支先沿 +Y 伸出 d，再向 +Y、−Z 各斜出 TieTailOf(d)/√2。</item>
    /// <item>第二支先沿 −Z 伸出 d，再向 +Y、−Z 各斜出 TieTailOf(d)/√2。</item>
    /// </list>
    /// 點數少於 4 時不產生彎鈎。</summary>
    public static IReadOnlyList<IReadOnlyList<BmPt>> TieHooks(IReadOnlyList<BmPt> loop, double d, BmBends? bends = null)
    {
        if (loop.Count < 4) return Array.Empty<IReadOnlyList<BmPt>>();   // 點數不足，不產生彎鈎
        BmPt p4 = loop[^1];                                  // 中心線終點
        // A tie tail of 100 gives about 70.7 along each axis.
        double tail = (bends ?? BmBends.Default).TieTailOf(d) / Math.Sqrt(2);   // 45° 斜出的尾長分量
        return [
            [p4, new BmPt(p4.X, p4.Y + d, p4.Z),                 // 沿 Y 伸出
                 new BmPt(p4.X, p4.Y + d + tail, p4.Z - tail)],
            [p4, new BmPt(p4.X, p4.Y, p4.Z - d),                 // 沿 −Z 伸出
                 new BmPt(p4.X, p4.Y + tail, p4.Z - d - tail)]
        ];
    }
}
