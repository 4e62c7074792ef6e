/*
 * Builds the reinforcement layout for a pile cap from its outline, covers, piles and a bar-type
 * description, and returns bar sets plus warnings. Plan stacks horizontal layers upward from the
 * higher of the bottom cover and the deepest pile embed: pile-head grids, then fan or pile-pair
 * bands, then the bottom X/Y meshes. It then stacks top meshes downward from the top cover, fits
 * mid-depth meshes and rings between the two, and adds verticals. Every horizontal run is a
 * straight line clipped by Clip against an Inset copy of the outline, shaped by Ends and hooked by
 * Hooked. WithHooks turns a stored bar and its hook data into a drawable polyline.
 */
namespace Obtalix.Core.Rebar;

/// <summary>ตาเหล็กเฉพาะฐานราก</summary>
public static class FootingRebarPlanner
{
  /// <summary>
  /// Builds the plan in one pass. z climbs as bottom layers are laid and yT falls as top layers are
  /// laid. The mid meshes, rings and warning all read the final yB and yT_, so the sections must
  /// keep this order.
  /// </summary>
  public static FoPlan Plan(FoCap cap, FoType t)
  {
    var bars = new List<FoSet>();
    var warnings = new List<string>();
    double zT = cap.CoverTop;
    double zB = cap.CoverBottom;
    double side = cap.CoverSide;
    // The ring diameter counts only when rings are on; it pushes every horizontal bar and vertical
    // inward by one ring bar.
    double dw = t.Ring.On ? t.Ring.Bar.D : 0;
    var tri = cap.Triangular;
    var v = t.Verticals;
    // Takes the largest enabled vertical diameter. A triangular cap uses only the short set, as
    // Verticals does, so a long set there does not widen the inset.
    double h = (tri ? new[] { v.Short } : new[] { v.Short, v.Long })
      .Where(s => s.On).Select(s => s.Bar.D).DefaultIfEmpty(0).Max();
    // Horizontal meshes sit inside both the ring and the verticals. For example, 75 cover + 12
    // ring + 16 vertical puts them 103 mm from each edge, before each mesh adds half its own bar.
    double inset = side + dw + h;
    // The first bottom layer starts at the higher of the bottom cover and the deepest pile embed;
    // with cover 75 and an embed of 100, bars start at 100.
    double zLo = Math.Max(zB, cap.Piles.Count == 0 ? 0 : cap.Piles.Max(p => p.Embed));
    double z = zLo;

    // ตะแกรงบนหัวเข็ม — ตะแกรงสี่เหลี่ยมเหนือเสาเข็มแต่ละต้น
    if (t.Head.On && (t.Head.ByCount ? t.Head.Count > 0 : t.Head.Spacing > 0) && cap.Piles.Count > 0)
    {
      var d = t.Head.Bar.D;
      int i = 0;
      foreach (var p in cap.Piles)
      {
        // Half-width of the square over each pile: the pile diameter (at least 100) times
        // Head.Size (at least 0.5), halved. A 400 pile with size 1.5 gives 300, which is a 600
        // box.
        double jacket = Math.Max(p.Diameter, 100) * Math.Max(t.Head.Size, 0.5) / 2;
        bars.AddRange(Square(cap, inset, t.Head.Bar, t.Head.Spacing,
          p.X - jacket, p.X + jacket, p.Y - jacket, p.Y + jacket,
          z + d / 2, $"head-x {i + 1}", $"head-y {i + 1}", d,
          t.Head.ByCount ? t.Head.Count : 0)
          .Select(s => Hooked(s, t.Head.HookStart, t.Head.HookEnd, true)));
        i++;
      }
      // Square places the Y bars one diameter above the X bars, so the head grid uses two
      // diameters of depth.
      z += d * 2;
    }

    // bH is the underside of the top cover, zTT the depth of the active top layers, and legTop the
    // height that ToFace legs of bottom bars rise to. For example, 800 thick, 75 cover and 16+16
    // top bars give bH 725 and legTop 693.
    double bH = cap.Thickness - zT, zTT = (Active(t.TopX)?.Bar.D ?? 0) + (Active(t.TopY)?.Bar.D ?? 0), legTop = bH - zTT;

    // เหล็กล่างแบบพัด — ฐานสามเหลี่ยม
    if (tri && t.Band.On && (t.Band.BySpacing ? t.Band.Spacing > 0 : t.Band.Count > 0)
      && t.Pattern == FoPattern.Fan)
    {
      double d = t.Band.Bar.D;
      // Bar count per fan: taken from the spacing over width w through BarSpec.Over, or the fixed
      // count.
      int widths(double w) => t.Band.BySpacing
        ? new BarSpec(true, t.Band.Bar, false, t.Band.Spacing, 0, 0, 0)
          .Over(w, 1) : t.Band.Count;
      // The width passed to widths is the longest outline edge times 0.84, the same fraction Fans
      // spreads its start points over (8% to 92% of a long edge).
      foreach (var (f, k) in Fans(cap,
        inset + d / 2, widths(Enumerable.Range(0, cap.Outline.Count)
          .Max(i => Math.Sqrt(Math.Pow(
            cap.Outline[(i + 1) % cap.Outline.Count].X - cap.Outline[i].X, 2) +
            Math.Pow(cap.Outline[(i + 1) % cap.Outline.Count].Y - cap.Outline[i].Y, 2)))
          * 0.84), d).Select((list, n) => (list, n)))
      {
        // Each fan line becomes one bar at the current z, with legs up to just under the top steel
        // when BottomEnd asks for them.
        var b = f.Select(p => Ends(p.Item1, p.Item2, z + d / 2, t.BottomEnd, legTop - d / 2, d, true)).ToList();
        if (b.Count > 0)
          bars.Add(Hooked(new FoSet($"fan {k + 1}", t.Band.Bar, b, false,
            default), t.Band.HookStart, t.Band.HookEnd, true));
        // z rises one diameter per fan group even when the group came out empty, so no two groups
        // share a level.
        z += d;
      }
    }
    // แถบเหล็กล่างระหว่างเข็ม — เข็ม 3 ต้นใช้คู่ 1–2 / 2–3 / 3–1 นอกนั้นใช้คู่ 1–2
    else if (tri && t.Band.On && (t.Band.BySpacing ? t.Band.Spacing > 0 : t.Band.Count > 0)
      && cap.Piles.Count >= 2)
    {
      double d = t.Band.Bar.D;
      // Three piles get a band along each side of the pile triangle; any other count of two or
      // more bands only piles 1 and 2.
      var pairs = cap.Piles.Count == 3
        ? new[] { (0, 1), (1, 2), (2, 0) }
        : new[] { (0, 1) };
      foreach (var (a, b) in pairs)
      {
        var p = cap.Piles[a];
        var q = cap.Piles[b];
        // The band is as wide as the narrower pile, and by-spacing counts are taken over that
        // width.
        double width = Math.Min(p.Diameter, q.Diameter);
        var b0 = Band(cap, inset + d / 2, p, q, width, t.Band.BySpacing
          ? new BarSpec(true, t.Band.Bar, false, t.Band.Spacing, 0, 0, 0).Over(width, 1)
          : t.Band.Count, z + d / 2, t.BottomEnd, legTop - d / 2, d, true);
        if (b0.Count > 0)
          bars.Add(Hooked(new FoSet($"band {a + 1}-{b + 1}", t.Band.Bar, b0, false,
            default), t.Band.HookStart, t.Band.HookEnd, true));
        // Each band sits one diameter above the previous one, so crossing bands stay at separate
        // levels.
        z += d;
      }
    }
    // เหล็กล่าง — ตารางตรง 2 ชั้น
    foreach (var (l, dir) in new[] { (Active(t.BottomX), 0), (Active(t.BottomY), 1) })
    {
      // Inactive layers are skipped without using up height.
      if (l is null) { continue; }
      double d = l.Bar.D;
      var s = Mesh(cap, inset, l.Bar, l.Spacing, dir, z + d / 2, t.BottomEnd, legTop - d / 2, true,
        dir == 0 ? "bottom-x" : "bottom-y", l.ByCount ? l.Count : 0);
      if (s is not null) { bars.Add(Hooked(s, l.HookStart, l.HookEnd, true)); }
      // The Y layer lands one diameter above the X layer.
      z += d;
    }
    // yB is the top of all bottom steel; top legs, mid layers and rings are measured from it.
    double yB = z;

    // เหล็กบน
    double yT = cap.Thickness - zT;
    // Top layers are laid from the top face down with Y first, so Y is outermost and X sits one
    // diameter under it. Their legs turn down toward yB.
    foreach (var (l, dir) in new[] { (Active(t.TopY), 1), (Active(t.TopX), 0) })
    {
      if (l is null) { continue; }
      double d = l.Bar.D;
      var s = Mesh(cap, inset, l.Bar, l.Spacing, dir, yT - d / 2, t.TopEnd, yB + d / 2, false,
        dir == 0 ? "top-x" : "top-y", l.ByCount ? l.Count : 0);
      if (s is not null) { bars.Add(Hooked(s, l.HookStart, l.HookEnd, false)); }
      yT -= d;
    }
    double yT_ = yT;
    // Warns when the clear gap between the lowest top layer and the highest bottom layer is under
    // 50 mm; the plan is still returned.
    if (yT_ - yB < 50)
    {
      warnings.Add($"ฐานบาง {cap.Thickness:0} มม. — เหล็กบนกับเหล็กล่างชิดกันเกินไป");
    }

    // เหล็กกลาง — เรียงเท่าระยะระหว่างเป็น n ชั้น + mid.On
    if (t.Mid.On && (t.Mid.ByCount ? t.Mid.Count > 0 : t.Mid.Spacing > 0) && t.Mid.Layers > 0)
    {
      double d = t.Mid.Bar.D;
      for (int li = 1; li <= t.Mid.Layers; li++)
      {
        // Mid layers split yB..yT_ into Layers+1 equal parts; the X bar sits at cz + d/2 and the Y
        // bar one diameter higher, so each pair straddles a division point. For example, yB 150,
        // yT_ 650, one layer and d 12 give a division at 400 and bars at 394 and 406.
        double cz = yB + (yT_ - yB) * li / (t.Mid.Layers + 1) - d;
        for (int dirI = 0; dirI < 2; dirI++)
        {
          // Mid bars are always straight, with no legs.
          var s = Mesh(cap, inset, t.Mid.Bar, t.Mid.Spacing, dirI, cz + d / 2 + dirI * d, FoEnd.Straight, 0, true,
            $"mid-{(dirI == 0 ? "x" : "y")} {li}", t.Mid.ByCount ? t.Mid.Count : 0);
          if (s is not null) { bars.Add(Hooked(s, t.Mid.HookStart, t.Mid.HookEnd, true)); }
        }
      }
    }

    // รัดรอบ
    if (t.Ring.On && (t.Ring.BySpacing ? t.Ring.Spacing > 0 : t.Ring.Count > 0))
    {
      // The ring centreline sits half a ring bar inside the side cover.
      var ring = Inset(cap.Outline, side + dw / 2);
      // Rings span from half a ring bar below yB up to half a ring bar below the top steel, or
      // below the top cover when no top layer is active. If that range is inverted, every ring
      // falls at the low end.
      double lip = yB - dw / 2, hi = (zTT > 0 ? yT_ : bH) - dw / 2, lo = lip;
      if (hi < lo) { hi = lip; }
      int n = t.Ring.BySpacing
        ? new BarSpec(true, t.Ring.Bar, false, t.Ring.Spacing, 0, 0, 0).Over(hi - lo, 1)
        : t.Ring.Count;
      // The n rings are spread evenly from lo to hi, and a single ring goes to the middle. For
      // example, lo 150, hi 650 and n 5 give step 125 and rings at 150, 275, 400, 525 and 650.
      double step = n == 1 ? 0 : (hi - lo) / (n - 1), first = n == 1 ? (lo + hi) / 2 : lo;
      // ขอ 135° เฉพาะวงสี่เหลี่ยม
      double nudge = ring.Count == 4 ? 135 : 0;
      // Every ring repeats the same inset outline at a new height, and the step vector records
      // that rise.
      bars.Add(new FoSet("ring", t.Ring.Bar, Enumerable.Range(0, n)
        .Select(k => (IReadOnlyList<FrPt>)ring.Select(p => new FrPt(p.X, p.Y, first + k * step)).ToList())
        .ToList(), true, n > 1 ? new FrPt(0, 0, step) : default)
      { HookStart = nudge, HookEnd = nudge });
    }

    // เหล็กยืน
    if (v.On)
    {
      // Verticals are centred at side cover plus ring bar plus half the largest vertical diameter,
      // just inside the ring.
      bars.AddRange(Verticals(cap, v, side + dw, h));
    }

    return new FoPlan(bars, warnings);
  }

  /// <summary>เหล็กยืน: ทุกมุม และเรียงตามแต่ละด้าน</summary>
  static IEnumerable<FoSet> Verticals(FoCap cap, FoVertical vert, double inset, double dv)
  {
    // A ring of four points is treated as rectangular; any other count uses the short set
    // everywhere.
    var ring = Inset(cap.Outline, inset + dv / 2);
    bool tri = ring.Count != 4;
    // corner bars — hook points along the bisector of the two edge normals
    var corner = tri ? vert.Short : vert.Short.On ? vert.Short : vert.Long;
    if (corner.On)
      for (int i = 0; i < ring.Count; i++)
      {
        double d = corner.Bar.D;
        var prev = EdgeNormal(ring[(i + ring.Count - 1) % ring.Count], ring[i]);
        var next = EdgeNormal(ring[i], ring[(i + 1) % ring.Count]);
        // The sum of the two adjacent left normals is the corner bisector pointing inward; where
        // the normals cancel, the next edge's normal is used.
        double ax = prev.X + next.X, ay = prev.Y + next.Y, n = Math.Sqrt(ax * ax + ay * ay);
        var way = n < 1e-9 ? next : new FrPt(ax / n, ay / n, 0);
        var p = ring[i];
        // Each corner gets one straight bar between the covers. Hooked finds no direction for a
        // bar whose ends share X and Y, so the bisector is set afterwards with `with`.
        yield return Hooked(new FoSet($"vert-c {i + 1}", corner.Bar,
          new[]
          {
            (IReadOnlyList<FrPt>)new[]
            {
              new FrPt(p.X, p.Y, cap.CoverBottom + d / 2), new FrPt(p.X, p.Y, cap.Thickness - cap.CoverTop - d / 2)
            }
          },
          false, default), corner.HookStart, corner.HookEnd, true)
          with
        { WayStart = way, WayEnd = way };
      }
    for (int i = 0; i < ring.Count; i++)
    {
      var a = ring[i];
      var b = ring[(i + 1) % ring.Count];
      // A triangular outline uses the short set on every edge; a rectangle uses short on edges 0
      // and 2 and long on edges 1 and 3.
      bool even = tri || i % 2 == 0;
      var s = even ? vert.Short : vert.Long;
      if (!s.On) { continue; }
      double d = s.Bar.D;
      double dx = b.X - a.X, dy = b.Y - a.Y, w = Math.Sqrt(dx * dx + dy * dy);
      // Edges shorter than 1 mm are skipped.
      if (w < 1) { continue; }
      double ux = dx / w, uy = dy / w;
      // n counts positions along the edge including both corners, spaced evenly by gap.
      int n = s.Over(w, 2);
      double gap = w / (n - 1);
      // Only interior positions get bars, because the corners come from the loop above; an edge
      // with fewer than three positions gets none.
      if (n - 2 < 1) { continue; }
      double z0 = cap.CoverBottom + d / 2, z1 = cap.Thickness - cap.CoverTop - d / 2;
      var barsI = Enumerable.Range(1, n - 2).Select(k => (IReadOnlyList<FrPt>)new[]
      {
        new FrPt(a.X + ux * gap * k, a.Y + uy * gap * k, z0),
        new FrPt(a.X + ux * gap * k, a.Y + uy * gap * k, z1)
      }).ToList();
      // Rectangular roles number by side pair: edges 0 and 2 become vert-s 1 and 2, and edges 1
      // and 3 become vert-l 1 and 2.
      var role = tri ? $"vert {i + 1}" : $"vert-{(even ? "s" : "l")} {i / 2 + 1}";
      // Hooks turn toward the edge's left normal.
      var way = new FrPt(-uy, ux, 0);
      // The step is the gap vector along the edge, set only when there are at least two bars.
      var zfs = new FoSet(role, s.Bar, barsI, false,
        barsI.Count > 1 ? new FrPt(ux * gap, uy * gap, 0) : default);
      zfs = Hooked(zfs, s.HookStart, s.HookEnd, true);
      yield return zfs with
      {
        WayStart = way, WayEnd = way
      };
    }
  }

  /// <summary>ชื่อตำแหน่ง-หน้าที่ของเหล็ก</summary>
  public static string RoleName(string role)
  {
    // Only the first space-separated word is looked up, so numbered roles such as "band 1-2" or
    // "mid-x 3" map by kind; unknown kinds come back unchanged.
    string kind = role.Split(' ')[0];
    return kind switch
    {
      "bottom-x" => "เหล็กล่าง ทางสั้น",
      "bottom-y" => "เหล็กล่าง ทางยาว",
      "band" => "แถบเหล็กล่างระหว่างเข็ม",
      "fan" => "เหล็กล่างแบบพัด",
      "top-x" => "เหล็กบน ทางสั้น",
      "top-y" => "เหล็กบน ทางยาว",
      "ring" => "เหล็กรัดรอบ",
      "mid-x" or "mid-y" => "ตะแกรงกลางความลึก",
      "head-x" or "head-y" => "ตะแกรงบนหัวเข็ม",
      "vert" or "vert-s" or "vert-l" or "vert-c" => "เหล็กยืน",
      _ => role,
    };
  }

  /// <summary>ตะแกรงเส้นขนาน: dir 0 = เส้นนอน (ตามแกน X) เรียงในแกน Y</summary>
  static FoSet Mesh(FoCap cap, double inset, FtBar bar, double spacing, int dir, double z, FoEnd end, double legTo, bool up, string role, int byCount = 0)
  {
    double d = bar.D;
    var dirVec = dir == 0 ? new FoXY(1, 0) : new FoXY(0, 1);
    // For dir 0 the normal is +Y. For dir 1 it is −X, so keys run over negated X, and origin =
    // normal·key turns them back into X coordinates.
    var normal = new FoXY(-dirVec.Y, dirVec.X);
    var ring = Inset(cap.Outline, inset + d / 2);
    // An inset too deep to leave a polygon gives no set.
    if (ring.Count < 3) { return null; }
    double n0 = ring.Min(p => p.X * normal.X + p.Y * normal.Y);
    double n1 = ring.Max(p => p.X * normal.X + p.Y * normal.Y);
    // Without a count, the bar count is span/spacing rounded up plus one, so spacing ends up at
    // most the asked value. The 1e-6 stops float noise from adding a bar: span 1000 at spacing 200
    // gives 6 bars.
    int count = byCount > 0 ? byCount : Math.Max(1, (int)Math.Ceiling((n1 - n0) / spacing - 1e-6) + 1);
    var bars = new List<IReadOnlyList<FrPt>>();
    for (int k = 0; k < count; k++)
    {
      // Bars are spread from one extreme of the inset outline to the other, and a single bar goes
      // to the middle.
      double key = count == 1 ? (n0 + n1) / 2 : n0 + (n1 - n0) * k / (count - 1);
      var origin = new FoXY(normal.X * key, normal.Y * key);
      var hit = Clip(ring, origin, dirVec);
      if (hit is null) { continue; }
      var start = new FoXY(origin.X + dirVec.X * hit.Value.min, origin.Y + dirVec.Y * hit.Value.min);
      var fin = new FoXY(origin.X + dirVec.X * hit.Value.max, origin.Y + dirVec.Y * hit.Value.max);
      // If every piece is dropped this way, the method returns null.
      if (hit.Value.max - hit.Value.min < 2 * d) { continue; } // แท่งสั้นกว่า 2 เท่าของเส้นผ่านศูนย์กลาง
      bars.Add(Ends(start, fin, z, end, legTo, d, up));
    }
    if (bars.Count == 0) { return null; }
    // The step is set only when all bars share one shape shifted evenly, which clipping against a
    // slanted edge prevents.
    return new FoSet(role, bar, bars, false, StepOf(bars));
  }

  /// <summary>เหล็กพัด: จากขอบยาว 3 ขอบ กระจายเส้นไปยังขอบสั้นหรือมุมฝั่งตรงข้าม</summary>
  static IEnumerable<List<(FoXY, FoXY)>> Fans(FoCap cap, double inset, int count, double d)
  {
    var o = cap.Outline;
    var ins = Inset(o, inset);
    // When Inset drops vertices, the edges no longer line up with the outline, so no fans are
    // made.
    if (ins.Count != o.Count) { yield break; }
    if (count < 1) { yield break; }
    // The three longest outline edges each get a fan and the rest are short edges; a three-sided
    // outline has no short edges.
    var ranks = Enumerable.Range(0, o.Count).OrderByDescending(i =>
      Dist(o[i], o[(i + 1) % o.Count])).ToList();
    var longs = ranks.Take(3).OrderBy(i => i).ToList();
    var shorts = Enumerable.Range(0, o.Count).Except(longs).ToList();
    foreach (int l in longs)
    {
      var a0 = ins[l];
      var a1 = ins[(l + 1) % o.Count];
      var mid = new FoXY((a0.X + a1.X) / 2, (a0.Y + a1.Y) / 2);
      FoXY b0, b1;
      if (shorts.Count > 0) // มีขอบสั้น — ปลายอีกข้างอยู่บนขอบสั้นที่ไกลที่สุด
      {
        // The far end of the fan is the short edge whose midpoint lies farthest from the long
        // edge's midpoint.
        int s = shorts.OrderByDescending(i => Dist(
          new FoXY((ins[i].X + ins[(i + 1) % o.Count].X) / 2, (ins[i].Y + ins[(i + 1) % o.Count].Y) / 2), mid))
          .First();
        b0 = ins[s];
        b1 = ins[(s + 1) % o.Count];
        // A short edge running against the long edge has its ends swapped, so line k joins
        // matching fractions and the fan does not cross itself.
        if ((b1.X - b0.X) * (a1.X - a0.X) + (b1.Y - b0.Y) * (a1.Y - a0.Y) < 0) // สวนทางกัน — กลับให้ทิศเดียวกัน
          (b0, b1) = (b1, b0);
      }
      else // สามเหลี่ยม — ปลายอีกข้างรวมที่มุมไกลที่สุด
      {
        // With no short edge, all lines meet at the inset vertex farthest from the long edge's
        // midpoint.
        var q = ins.OrderByDescending(p => Dist(p, mid)).First();
        b0 = b1 = q;
      }
      var L = new List<(FoXY, FoXY)>();
      for (int k = 0; k < count; k++)
      {
        // Starts spread over 8%–92% of the long edge and ends over 10%–90% of the far edge; a
        // single bar joins the two midpoints.
        double t = count == 1 ? .5 : (double)k / (count - 1);
        var a = new FoXY(a0.X + (a1.X - a0.X) * (0.08 + 0.84 * t),
                         a0.Y + (a1.Y - a0.Y) * (0.08 + 0.84 * t));
        var q = new FoXY(b0.X + (b1.X - b0.X) * (.1 + .8 * t),
                         b0.Y + (b1.Y - b0.Y) * (.1 + .8 * t));
        // Lines no longer than two diameters are dropped, and the list is yielded even when empty,
        // so fan numbering stays one per long edge.
        if (Dist(a, q) > 2 * d) { L.Add((a, q)); }
      }
      yield return L;
    }
  }

  /// <summary>Sets the hooks of an open set: each hooked end is pushed out by
  /// half a bar diameter, and the direction its hook leaves in is recorded.</summary>
  static FoSet Hooked(FoSet s, double start, double end, bool up)
  {
    // Closed sets and sets with no hook come back as they are. Otherwise s.Bars needs a first bar
    // of at least two points.
    if ((start <= 0 && end <= 0) || s.Closed) { return s; }
    double d = s.Bar.D;
    return s with
    {
      Bars = s.Bars.Select(b =>
      {
        var pts = new List<FrPt>(b);
        // A negative distance makes Back move the end away from its neighbour, lengthening the bar
        // by half a diameter at each hooked end.
        if (start > 0) { pts[0] = Back(pts[0], pts[1], -d / 2); }
        if (end > 0) { pts[^1] = Back(pts[^1], pts[^2], -d / 2); }
        return (IReadOnlyList<FrPt>)pts;
      }).ToList(),
      HookStart = start,
      HookEnd = end,
      WayStart = Way(s.Bars[0], true),
      WayEnd = Way(s.Bars[0], false)
    };

    // Up or down off a flat run; toward the other end off a leg.
    FrPt Way(IReadOnlyList<FrPt> b, bool first)
    {
      // Hook directions come from the first bar alone and apply to the whole set.
      var (p, q) = first ? (b[0], b[1]) : (b[^1], b[^2]);
      // A segment counts as a leg when it rises more than it runs. A flat end hooks up or down by
      // `up`, and the negated test also treats NaN as flat.
      if (!(Math.Abs(p.Z - q.Z) > Math.Max(Math.Abs(p.X - q.X), Math.Abs(p.Y - q.Y))))
      {
        return new FrPt(0, 0, up ? 1 : -1);
      }
      // Off a leg, the hook points horizontally toward the bar's other end; a bar whose ends share
      // X and Y gets the zero vector.
      var other = first ? b[^1] : b[0];
      double dx = other.X - p.X, dy = other.Y - p.Y, n = Math.Sqrt(dx * dx + dy * dy);
      return n < 1e-9 ? default : new FrPt(dx / n, dy / n, 0);
    }
  }

  /// <summary>Polyline of one bar with its hooks drawn in.</summary>
  public static IReadOnlyList<FrPt> WithHooks(FoSet s, IReadOnlyList<FrPt> bar)
  {
    static FrPt Unit(double x, double y, double z)
    {
      double n = Math.Sqrt(x * x + y * y + z * z);
      return n < 1e-9 ? default : new FrPt(x / n, y / n, z / n);
    }

    // Bars with fewer than two points, or with no hook angle, come back unchanged.
    if (bar.Count < 2 || (s.HookStart <= 0 && s.HookEnd <= 0)) { return bar; }
    if (s.Closed)
    {
      if (bar.Count < 3) { return bar; }
      // A ring's tails both sit at its first point. diag bisects the two edges meeting there, each
      // tail starts 1.5·d along one edge and reaches max(6·d, 75) along diag: for d 12 that is 18
      // along and 75 out.
      var c = bar[0];
      var toNext = Unit(bar[1].X - c.X, bar[1].Y - c.Y, bar[1].Z - c.Z);
      var toPrev = Unit(bar[^1].X - c.X, bar[^1].Y - c.Y, bar[^1].Z - c.Z);
      var diag = Unit(toNext.X + toPrev.X, toNext.Y + toPrev.Y, toNext.Z + toPrev.Z);
      double reach = Math.Max(6 * s.Bar.D, 75);
      double off = 1.5 * s.Bar.D;
      FrPt Tail(FrPt dir) => new FrPt(c.X + dir.X * off + diag.X * reach,
                                      c.Y + dir.Y * off + diag.Y * reach,
                                      c.Z + dir.Z * off + diag.Z * reach);
      // The loop is closed by repeating its first point, with one tail before and one after; the
      // hook angle itself does not shape these tails.
      return [Tail(toPrev), .. bar, c, Tail(toNext)];
    }
    var pts = bar.ToList();
    // Both ends are pulled back along the bar by the reach StairRebarPlanner.HookReach gives for
    // that angle and diameter, before the hooks are attached.
    pts[0] = Back(pts[0], pts[1], StairRebarPlanner.HookReach(s.HookStart, s.Bar.D));
    pts[^1] = Back(pts[^1], pts[^2], StairRebarPlanner.HookReach(s.HookEnd, s.Bar.D));
    bar = pts;
    var startHook = Hook(s.HookStart, bar[0], bar[1], s.WayStart, s.Bar.D);
    var endHook = Hook(s.HookEnd, bar[^1], bar[^2], s.WayEnd, s.Bar.D);
    // The start hook is reversed to run from its tail into the bar; its last point and the end
    // hook's first point repeat the bar ends, so both are left out.
    startHook.Reverse();
    var res = new List<FrPt>();
    res.AddRange(startHook.Take(Math.Max(0, startHook.Count - 1)));
    res.AddRange(bar);
    res.AddRange(endHook.Skip(1));
    return res;
  }

  /// <summary>Moves <paramref name="p"/> toward <paramref name="q"/> by <paramref name="by"/>,
  /// unless the segment is too short.</summary>
  static FrPt Back(FrPt p, FrPt q, double by)
  {
    double n = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y) + (q.Z - p.Z) * (q.Z - p.Z));
    // A zero distance, or a segment not at least 1 longer than the distance, leaves p unchanged; a
    // negative distance moves p away from q.
    if (by == 0 || n < by + 1) { return p; }
    return new FrPt(p.X + (q.X - p.X) * by / n, p.Y + (q.Y - p.Y) * by / n, p.Z + (q.Z - p.Z) * by / n);
  }

  /// <summary>Hook at one end: an arc of radius 2.5·d bending from the bar's
  /// direction toward <paramref name="way"/> in 15° steps up to
  /// <paramref name="angle"/>, then a straight tail.</summary>
  static List<FrPt> Hook(double angle, FrPt end, FrPt before, FrPt way, double d)
  {
    var pts = new List<FrPt> { end };
    // A zero angle or a zero direction gives just the end point, so no hook is drawn.
    if (angle <= 0 || way == default) { return pts; }
    double dx = end.X - before.X, dy = end.Y - before.Y, dz = end.Z - before.Z;
    double n = Math.Sqrt(dx * dx + dy * dy + dz * dz);
    if (n < 1e-6) { return pts; }
    double ux = dx / n, uy = dy / n, uz = dz / n;
    double r = 2.5 * d;        // arc radius
    // The tail is max(8·d, 60) long, so d 12 gives radius 30 and a tail of 96.
    double step = Math.Max(8 * d, 60);
    // Arc points come every 15°. An angle that is not a multiple of 15 stops the arc at the last
    // multiple below it: 135 gives nine points, and 100 stops at 90.
    for (double deg = 15; deg <= angle + 1e-6; deg += 15)
    {
      double t = deg * Math.PI / 180;
      double s = Math.Sin(t);
      double p = 1 - Math.Cos(t);
      // end + r·(sin t·u + (1−cos t)·way) traces a circle of radius r centred r along way, tangent
      // to the bar, when way is perpendicular to u.
      pts.Add(new FrPt(end.X + r * (s * ux + p * way.X),
                       end.Y + r * (s * uy + p * way.Y),
                       end.Z + r * (s * uz + p * way.Z)));
    }
    double a0 = angle * Math.PI / 180;
    double ca = Math.Cos(a0), sa = Math.Sin(a0);
    var q = pts[^1];
    // The tail leaves the last arc point along cos·u + sin·way at the full angle.
    pts.Add(new FrPt(q.X + step * (ca * ux + sa * way.X),
                     q.Y + step * (ca * uy + sa * way.Y),
                     q.Z + step * (ca * uz + sa * way.Z)));
    return pts;
  }

  /// <summary>ตะแกรงสองทิศในกรอบ x0–x1, y0–y1 ตัดให้อยู่ในฐาน</summary>
  static IEnumerable<FoSet> Square(FoCap cap, double inset, FtBar bar, double spacing, double x0, double x1, double y0, double y1, double z, string roleX, string roleY, double d, int byCount = 0)
  {
    var ins = Inset(cap.Outline, inset + d / 2);
    // dir = 0: bars along X (Y fixed), else along Y
    foreach (var dir in new[] { 0, 1 })
    {
      (double n0, double n1, double h0, double h1) = dir == 0
        ? (y0, y1, x0, x1)
        : (x0, x1, y0, y1);
      // Each direction gets at least two bars, spread across the box from side to side.
      int count = byCount > 0 ? Math.Max(2, byCount) : Math.Max(2, (int)Math.Ceiling((n1 - n0) / spacing - 1e-6) + 1);
      var bars = new List<IReadOnlyList<FrPt>>();
      for (int k = 0; k < count; k++)
      {
        double key = n0 + (n1 - n0) * k / (count - 1);
        var origin = dir == 0 ? new FoXY(h0, key) : new FoXY(key, h0);
        var dirVec = dir == 0 ? new FoXY(1, 0) : new FoXY(0, 1);
        if (Clip(ins, origin, dirVec) is not { } hit) { continue; }
        // The clipped run is trimmed to the box, 0 to h1−h0 from its side, so bars stay within
        // both the pile square and the cap.
        var (a, e) = (Math.Max(0, hit.min), Math.Min(h1 - h0, hit.max));
        if (e - a < 2 * d) { continue; }
        // Y bars sit one diameter above X bars.
        double height = z + dir * d;
        bars.Add(new[] { new FrPt(origin.X + dirVec.X * a, origin.Y + dirVec.Y * a, height),
          new FrPt(origin.X + dirVec.X * e, origin.Y + dirVec.Y * e, height) });
      }
      if (bars.Count > 0)
      {
        yield return new FoSet(dir == 0 ? roleX : roleY, bar, bars, false, StepOf(bars));
      }
    }
  }

  /// <summary>One band between a pair of piles: bars along the line between
  /// them, spread across <paramref name="width"/>, each clipped to the cap.</summary>
  static List<IReadOnlyList<FrPt>> Band(FoCap cap, double inset, FoPile p, FoPile q, double width, int count, double z, FoEnd end, double legTo, double d, bool up)
  {
    double len = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
    var bars = new List<IReadOnlyList<FrPt>>();
    // Piles less than 1 mm apart give no bars.
    if (len < 1) { return bars; }
    var along = new FoXY((q.X - p.X) / len, (q.Y - p.Y) / len);
    var across = new FoXY(-along.Y, along.X);
    var ring = Inset(cap.Outline, inset);
    for (int k = 0; k < count; k++)
    {
      // Offsets run from −width/2 to +width/2 across the pile line, and a single bar goes on the
      // line itself.
      double t = count == 1 ? 0 : -width / 2 + width * k / (count - 1);
      var origin = new FoXY((p.X + q.X) / 2 + across.X * t, (p.Y + q.Y) / 2 + across.Y * t);
      // Each bar runs the full length of the inset outline along the pile line, not just between
      // the two piles.
      if (Clip(ring, origin, along) is not { } hit || hit.max - hit.min < 2 * d) { continue; }
      bars.Add(Ends(new FoXY(origin.X + along.X * hit.min, origin.Y + along.Y * hit.min),
        new FoXY(origin.X + along.X * hit.max, origin.Y + along.Y * hit.max), z, end, legTo, d, up));
    }
    return bars;
  }

  /// <summary>A straight run from a to b at height z; <c>end</c> says whether and where its ends turn.</summary>
  static IReadOnlyList<FrPt> Ends(FoXY a, FoXY b, double z, FoEnd end, double legTo, double d, bool up)
  {
    // ToFace legs go to legTo, Leg legs run 12·d up or down, and other ends stay flat. For
    // example, z 100, d 16 and Leg up give legs ending at 292.
    double to = end switch { FoEnd.ToFace => legTo, FoEnd.Leg => z + (up ? 1 : -1) * 12 * d, _ => z };
    // A ToFace target that is not at least one diameter beyond z in the leg direction gives a flat
    // bar.
    if (end == FoEnd.ToFace && (up ? to <= z + d : to >= z - d)) { to = z; }
    // Under 1 mm of rise gives a two-point bar; otherwise the bar is a four-point U with a leg at
    // each end.
    return Math.Abs(to - z) < 1
      ? new[] { new FrPt(a.X, a.Y, z), new FrPt(b.X, b.Y, z) }
      : new[] { new FrPt(a.X, a.Y, to), new FrPt(a.X, a.Y, z), new FrPt(b.X, b.Y, z), new FrPt(b.X, b.Y, to) };
  }

  static FrPt StepOf(IReadOnlyList<IReadOnlyList<FrPt>> bars)
  {
    if (bars.Count < 2) { return default; } // need two lines for a step
    // step is the move from bar 0's first point to bar 1's first point.
    var step = new FrPt(bars[1][0].X - bars[0][0].X, bars[1][0].Y - bars[0][0].Y, bars[1][0].Z - bars[0][0].Z);
    for (int l = 1; l < bars.Count; l++) // every line must be the same shape, shifted by `step`
    {
      var (a, b) = (bars[0], bars[l]);
      if (a.Count != b.Count) { return default; }
      for (int k = 0; k < a.Count; k++)
      {
        var (p, q) = (a[k], b[k]);
        // Bar l must equal bar 0 moved by l·step, within 0.5 on each axis, or no step is reported.
        if (Math.Abs(q.X - p.X - step.X * l) > 0.5 || Math.Abs(q.Y - p.Y - step.Y * l) > 0.5 || Math.Abs(q.Z - p.Z - step.Z * l) > 0.5)
        {
          return default;
        }
      }
    }
    return step;
  }

  /// <summary>Offsets each edge by <paramref name="c"/> to its left (inward for a
  /// counter-clockwise outline) and joins neighbouring edges where they meet.</summary>
  public static List<FoXY> Inset(IReadOnlyList<FoXY> o, double c)
  {
    var offs = new List<(FoXY P, FoXY U)>();
    for (int i = 0; i < o.Count; i++)
    {
      var p = o[i];
      var q = o[(i + 1) % o.Count];
      double dx = q.X - p.X, dy = q.Y - p.Y, n = Math.Sqrt(dx * dx + dy * dy);
      // Zero-length edges are dropped, so the result can have fewer vertices than o.
      if (n < 1e-6) { continue; }
      var u = new FoXY(dx / n, dy / n);
      // The left normal of u is (−u.Y, u.X); the offset line keeps direction u.
      offs.Add((new FoXY(p.X - u.Y * c, p.Y + u.X * c), u));
    }
    var res = new List<FoXY>();
    for (int i = 0; i < offs.Count; i++)
    {
      // Vertex i is where the offset of the previous edge meets the offset of edge i; parallel
      // neighbours just use edge i's offset start.
      var (p, u) = offs[(i + offs.Count - 1) % offs.Count];
      var (q, v) = offs[i];
      double cross = u.X * v.Y - u.Y * v.X;
      double rx = q.X - p.X, ry = q.Y - p.Y;
      if (Math.Abs(cross) < 1e-9) { res.Add(q); continue; }
      // s solves p + u·s = q + v·r by taking the cross product of both sides with v.
      double s = (rx * v.Y - ry * v.X) / cross;
      res.Add(new FoXY(p.X + u.X * s, p.Y + u.Y * s));
    }
    return res;
  }

  /// <summary>Interval of parameter along (origin + u*t) that stays inside the polygon.</summary>
  static (double min, double max)? Clip(IReadOnlyList<FoXY> o, FoXY p, FoXY u)
  {
    // Starts from an almost unbounded interval and narrows it edge by edge, giving the
    // intersection of all the edges' inner half-planes.
    double lo = -1e9, hi = 1e9;
    for (int i = 0; i < o.Count; i++)
    {
      var (e, e1) = (o[i], o[(i + 1) % o.Count]);
      double dx = e1.X - e.X, dy = e1.Y - e.Y, n = Math.Sqrt(dx * dx + dy * dy);
      if (n < 1e-9) { continue; }
      var inward = new FoXY(-dy / n, dx / n);
      // d0 is the origin's signed inward distance from the edge, and d1 is how fast that distance
      // changes per unit of t.
      double d0 = (p.X - e.X) * inward.X + (p.Y - e.Y) * inward.Y;
      double d1 = u.X * inward.X + u.Y * inward.Y;
      if (Math.Abs(d1) < 1e-9)
      {
        // A line parallel to an edge and outside it never enters the polygon.
        if (d0 < -1e-6) { return null; }
      }
      else
      {
        // t is where the line crosses the edge: entering crossings raise the lower bound and
        // leaving crossings lower the upper bound.
        double t = -d0 / d1;
        if (d1 > 0) { lo = Math.Max(lo, t); }
        else { hi = Math.Min(hi, t); }
      }
    }
    // An empty or single-point interval gives null.
    return hi > lo ? (lo, hi) : null;
  }

  internal static SbLayer Active(SbLayer l)
  {
    // A layer is active when it is on and its count or spacing, whichever ByCount selects, is
    // positive.
    return !l.On || !(l.ByCount ? l.Count > 0 : l.Spacing > 0) ? null : l;
  }

  internal static FrPt EdgeNormal(FoXY a, FoXY b)
  {
    double dx = b.X - a.X, dy = b.Y - a.Y, n = Math.Sqrt(dx * dx + dy * dy);

    // Returns the left unit normal, or the zero vector for an edge under 1e-9 long.
    return n < 1e-9 ? default : new FrPt(-dy / n, dx / n, 0);
  }

  internal static double Dist(FoXY a, FoXY b)
  {
    return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
  }
}
