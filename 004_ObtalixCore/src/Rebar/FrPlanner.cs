namespace Obtalix.Core.Rebar
{
    using System.Globalization;
    using System.Text;

    /// <summary>Merged layers and the checked plan.</summary>
    public static class FrPlanner
    {
        private const double EPSILON = 1e-6;

        /// <summary>
        /// Solve the three-number rule from two knowns: the usable span, the centre-to-centre
        /// spacing and a count.
        /// </summary>
        public static (int Count, double Spacing, double First) Spread(double span, FrLayout layout, double spacing, int count, double d)
        {
            switch (layout)
            {
                case FrLayout.Single:
                    return SingleCount(span);
                case FrLayout.FixedNumber:
                    // A count below 1 is treated as one bar rather than failing.
                    var fixedNumber = Math.Max(1, count);
                    if (fixedNumber == 1 || span <= 0)
                    {
                        return SingleCount(span);
                    }

                    // First is 0, so the bars land on both ends of the span and share it evenly,
                    // for example 5 bars over 1000 sit at 250.
                    return (fixedNumber, span / (fixedNumber - 1), 0);
                case FrLayout.NumberWithSpacing:
                    var kept = Math.Max(1, count);
                    if (kept == 1)
                    {
                        return SingleCount(span);
                    }

                    // First is the offset that centres the group in the span. It goes negative
                    // when the bars are longer than the span, for example 5 @300 = 1200 over 1000
                    // gives -100. Check reports that case and does not clamp it.
                    return (kept, spacing, (span - ((kept - 1) * spacing)) / 2);
                case FrLayout.MinimumClearSpacing:
                    // Closest packing for the clear spacing, then spread out evenly over the span.
                    var step = spacing + d;
                    if (step <= 0 || span <= EPSILON)
                    {
                        return SingleCount(span);
                    }

                    // Closest packing for the clear spacing: the step is the clear gap plus one
                    // bar, and the count is floor(span / step) + 1. For example, span 1000, clear
                    // 150 and d 16 give a step of 166 and 1000 / 166 = 6.02, so 7 bars. They are
                    // then spread at 1000 / 6 = 166.7, which never closes the clear gap below the
                    // asked value. EPSILON lets an exact fit count its last bar despite rounding
                    // noise.
                    var tight = (int)Math.Floor((span / step) + EPSILON) + 1;
                    return tight >= 2 ? (tight, span / (tight - 1), 0) : SingleCount(span);
                default:
                    if (spacing <= 0 || span <= EPSILON)
                    {
                        return SingleCount(span);
                    }

                    // Fewest bars that keep every gap at or under the maximum: ceil(span /
                    // spacing) + 1. A span of 1000 @150 gives 6.67, rounded up to 7, so 8 bars at
                    // 142.9. A span of 1000 @200 gives exactly 5, so 6 bars at 200. EPSILON stops
                    // float noise on an exact fit from adding a seventh bar.
                    var packed = (int)Math.Ceiling((span / spacing) - EPSILON) + 1;
                    return (packed, span / (packed - 1), 0);
            }
        }

        // One bar in the middle of the span.
        private static (int Count, double Spacing, double First) SingleCount(double span)
        {
            return (1, 0, span / 2);
        }

        // Checks only the inputs the chosen layout needs, then whether the bars fit the span.
        private static string Check(FrLayout layout, double spacing, int count, double span, double first, string unit)
        {
            var needsSpacing = layout is FrLayout.MaximumSpacing or FrLayout.NumberWithSpacing or FrLayout.MinimumClearSpacing;
            var needsCount = layout is FrLayout.FixedNumber or FrLayout.NumberWithSpacing;
            return needsSpacing && spacing <= 0
                ? "ระยะห่างต้องมากกว่า 0"
                : needsCount && count < 1
                    ? "จำนวนอย่างน้อย 1 " + unit
                    : first < -EPSILON
                        ? $"{count} {unit} @{spacing:0} ยาว {(count - 1) * spacing:0} มม. เกินช่วงที่วางได้ {span:0} มม."
                        : null;
        }

        /// <summary>Display name of a three-number layout rule.</summary>
        public static string LayoutName(FrLayout layout)
        {
            return layout switch
            {
                FrLayout.Single => "Single",
                FrLayout.FixedNumber => "Fixed Number",
                FrLayout.NumberWithSpacing => "Number with Spacing",
                FrLayout.MinimumClearSpacing => "Minimum Clear Spacing",
                _ => "Maximum Spacing",
            };
        }

        /// <summary>
        /// The points a hook adds past the bar end <paramref name="e"/>, where the bar travels
        /// along <paramref name="u"/> and the hook turns towards <paramref name="n"/> with bend radius
        /// <paramref name="r"/>.
        /// </summary>
        private static IEnumerable<(double A, double V)> HookAt(
            FrHook h, double r, (double X, double Y) e, (double X, double Y) u, (double X, double Y) n)
        {
            static double Tan50(double radians) => Math.Tan(radians);
            const double SQRT_HALF = 0.7071067811865476;
            // An angle of 0 adds no points, so the bar ends at its body.
            switch (h.Angle)
            {
                case 45:
                {
                    // The tail starts where the bend leaves the bar, r * tan(22.5°) along the
                    // diagonal, and runs on by the hook length. The diagonal (u + n) / √2 is 45°
                    // between straight on and the turn.
                    var t = (r * Tan50(Math.PI / 8)) + h.LengthMm;
                    yield return (
                        e.X + ((u.X + n.X) * SQRT_HALF * t),
                        e.Y + ((u.Y + n.Y) * SQRT_HALF * t));
                    break;
                }

                case 90:
                    yield return (e.X + (n.X * (r + h.LengthMm)), e.Y + (n.Y * (r + h.LengthMm)));
                    break;

                case 135:
                {
                    // For 135° the bend takes r / tan(22.5°) before the tail, and the tail heads
                    // back at (n - u) / √2.
                    var t = (r / Tan50(Math.PI / 8)) + h.LengthMm;
                    yield return (
                        e.X + ((n.X - u.X) * SQRT_HALF * t),
                        e.Y + ((n.Y - u.Y) * SQRT_HALF * t));
                    break;
                }

                // A U hook gives two points: across by the bend diameter 2r, then back along the
                // bar by r plus the tail.
                case 180:
                    yield return (
                        e.X + (n.X * 2 * r),
                        e.Y + (n.Y * 2 * r));
                    yield return (
                        e.X + (n.X * 2 * r) - (u.X * (r + h.LengthMm)),
                        e.Y + (n.Y * 2 * r) - (u.Y * (r + h.LengthMm)));
                    break;
            }
        }

        /// <summary>How many points an end hook contributes: 0 for none, 2 for a U.</summary>
        public static int HookPoints(FrHook h)
        {
            return h.Angle switch
            {
                0 => 0,
                180 => 2,
                _ => 1,
            };
        }

        private static (double X, double Y) Unit((double X, double Y) p, (double X, double Y) q)
        {
            var dx = p.X - q.X;
            var dy = p.Y - q.Y;
            var len = Math.Sqrt((dx * dx) + (dy * dy));
            // Coinciding points fall back to +X instead of dividing by zero.
            return len < 1e-9 ? (1, 0) : (dx / len, dy / len);
        }

        /// <summary>
        /// The bar body with a hook at each end. Each hook starts at its end point and runs
        /// on along that end's direction.
        /// </summary>
        private static List<(double X, double Y)> WithHooks(
            IReadOnlyList<(double X, double Y)> body, FrHook hs, FrHook he, double r, double mid)
        {
            // Unit(p, q) points from q to p, so these are the outward directions past each end of
            // the body. The body needs at least two points, and every shape built in Plan has
            // that.
            var start = Unit(body[0], body[1]);
            var end = Unit(body[^1], body[^2]);
            var pts = new List<(double X, double Y)>();

            // Reversed so the points run from the hook tip into the body.
            pts.AddRange(HookAt(hs, r, body[0], start, DirTowards(body[0], start, mid)).Reverse());
            pts.AddRange(body);
            pts.AddRange(HookAt(he, r, body[^1], end, DirTowards(body[^1], end, mid)));
            return pts;
        }

        /// <summary>
        /// A tie outline in plan with the same hook at both ends, each turning sideways
        /// towards the middle of the plan.
        /// </summary>
        private static List<(double X, double Y)> WithPlanHooks(
            IReadOnlyList<(double X, double Y)> body, FrHook h, double r, double midX)
        {
            var start = Unit(body[0], body[1]);
            var end = Unit(body[^1], body[^2]);
            var pts = new List<(double X, double Y)>();

            pts.AddRange(HookAt(h, r, body[0], start, PlanDirTowards(body[0], midX)).Reverse());
            pts.AddRange(body);
            pts.AddRange(HookAt(h, r, body[^1], end, PlanDirTowards(body[^1], midX)));
            return pts;
        }

        // Which way a hook turns: an end on a vertical leg turns across towards the middle of the
        // bar, an end on the flat body turns up when it lies at the bottom, otherwise down.
        private static (double X, double Y) DirTowards(
            (double X, double Y) e, (double X, double Y) u, double mid)
        {
            // An end counts as on a vertical leg once its direction is more than half vertical. A
            // bar end exactly at mid would give sign 0, so it is sent towards +X.
            return Math.Abs(u.Y) > 0.5
                ? (Math.Sign(mid - e.X) is 0 ? 1 : Math.Sign(mid - e.X), 0)
                : (0, e.Y > EPSILON ? -1 : 1);
        }

        // A plan hook turns sideways towards the middle of the plan.
        private static (double X, double Y) PlanDirTowards((double X, double Y) e, double midX)
        {
            return (Math.Sign(midX - e.X), 0);
        }

        // Tie names: the shape, then the hook.
        public static string TieName(FrRun run)
        {
            var code = FrShapes.Of(run.Shape).Code;
            return code switch
            {
                "LORRIVAN_FT2" => "ปลอกต่อทาบ",
                "LORRIVAN_FT3" => "ปลอก U" + (run.HookStart.Angle > 0 ? $" ตะขอ {run.HookStart.Angle}°" : ""),
                _ => "ปลอกปิด" + (run.HookStart.Angle > 0 ? $" ตะขอ {run.HookStart.Angle}°" : ""),
            };
        }

        /// <summary>Mesh set names.</summary>
        public static string SetName(FrSet set)
        {
            return set switch
            {
                FrSet.Bottom => "ตะแกรงล่าง",
                FrSet.Top => "ตะแกรงบน",
                _ => "เหล็กรัดรอบ",
            };
        }

        /// <summary>What to say about a direction. A square plate's two directions are not short/long.</summary>
        public static string DirName(FrDir dir, bool square)
        {
            return square
                ? dir == FrDir.Short ? "แนวหนึ่ง" : "แนวสอง"
                : dir == FrDir.Short ? "ด้านสั้น" : "ด้านยาว";
        }

        /// <summary>
        /// Lay the meshes and ties out on the footing and check them against its cover and
        /// thickness. Pure arithmetic on numbers the model already holds.
        /// </summary>
        /// <param name="f">The footing as the file declares it.</param>
        /// <param name="s">Bar, end shape, range and count per layer, and the tie.</param>
        /// <param name="bars">The file's bar types; names missing from it are reported.</param>
        public static FrPlan Plan(FrFooting f, FrSettings s, IReadOnlyList<FrBar> bars)
        {
            var cover = s.CoverFromHost ? f.HostCover : s.Cover;
            var W = f.WidthMm;
            var L = f.LengthMm;
            var T = f.ThicknessMm;
            // Width and length within half a millimetre count as square, and the directions are
            // then named one and two.
            var square = Math.Abs(W - L) < .5;
            var notes = new List<FrNote>();
            var runs = new List<FrRun>();

            // A bar name the settings use but the file does not hold is reported by name.
            var missing = FrBars.Used(s).Distinct().Where(n => FrBars.Find(n, bars) is null).ToList();
            foreach (var name in missing)
            {
                notes.Add(new FrNote(true,
                    $"ไม่มีชนิดเหล็ก {name} ในไฟล์ — กด \"+ เพิ่มชุดเหล็ก มอก.\" หรือเลือกชนิดอื่น", null));
            }

            if (W <= 0 || L <= 0 || T <= 0)
            {
                notes.Add(new FrNote(true, "อ่านขนาดฐานรากไม่ได้", null));
                // The fingerprint is empty when no plan could be laid out.
                return new FrPlan(f, cover, runs, notes, missing, string.Empty);
            }

            // Two lists on purpose: `missing` is checked against the file's own bars, while `drawn`
            // also takes the standard sizes the file lacks, so a missing bar is still drawn at its
            // real diameter.
            var drawn = bars.Concat(FrBars.Catalog
                .Where(k => FrBars.Find(k.Name, bars) is null)
                .Select(k => new FrBar(k.Name, k.DiameterMm))).ToList();
            // The tie is looked up in the drawn list, so a tie bar the file lacks still gets its
            // standard diameter.
            var tie = s.Ties.On ? FrBars.Find(s.Ties.Bar, drawn) : null;
            var tieDiameter = tie?.DiameterMm ?? 0.0;

            // Total bar depth of a mesh: one bar of each direction.
            double Depth(FrMesh m) => new[] { m.Short, m.Long }.Sum(l => FrBars.Find(l.Bar, drawn)?.DiameterMm ?? 0.0);

            foreach (var set in new[] { FrSet.Bottom, FrSet.Top })
            {
                var mesh = s.Mesh(set);
                if (!mesh.On)
                {
                    continue;
                }

                var outer = mesh.Outer;
                var inner = outer == FrDir.Short ? FrDir.Long : FrDir.Short;
                var outerDiameter = FrBars.Find(mesh.Of(outer).Bar, drawn)?.DiameterMm ?? 0.0;

                foreach (var (dir, layer) in new[] { (Dir: outer, Layer: 1), (Dir: inner, Layer: 2) })
                {
                    var layer_ = mesh.Of(dir);
                    var name = $"{SetName(set)} {DirName(dir, square)}";
                    var bar = FrBars.Find(layer_.Bar, drawn);
                    if (bar is null)
                    {
                        continue;
                    }

                    var d = bar.DiameterMm;
                    // The outer layer sits on the cover. The inner layer sits on top of the outer
                    // bar. With cover 75, an outer bar of 16 and an inner bar of 12, z is 83 and
                    // 75 + 16 + 6 = 97. Top meshes mirror this down from T.
                    var z = set == FrSet.Bottom
                        ? cover.Bottom + (layer == 1 ? d / 2 : outerDiameter + (d / 2))
                        : T - cover.Top - (layer == 1 ? d / 2 : outerDiameter + (d / 2));

                    // Short-direction bars run along the plan's shorter side.
                    var alongX = (dir == FrDir.Short) == (W <= L);
                    var barLength = alongX ? W : L;
                    var spreadWidth = alongX ? L : W;

                    // Bars sit inside the ties, so the tie's diameter comes off each end as well.
                    var edge = cover.Side + tieDiameter + (d / 2);
                    var startX = edge;
                    var endX = barLength - edge;
                    // The body must be at least one bar diameter long, and the spread width must
                    // not go negative.
                    if (endX - startX < d || spreadWidth - (2 * edge) < 0)
                    {
                        notes.Add(new FrNote(true, $"{name}: ฐานเล็กเกินระยะหุ้ม", set));
                        continue;
                    }

                    var (count, spacing, first) = Spread(spreadWidth - (2 * edge), layer_.Layout, layer_.Spacing, layer_.Count, d);
                    var vary = Check(layer_.Layout, layer_.Spacing, layer_.Count, spreadWidth - (2 * edge), first, "เส้น");
                    if (vary is not null)
                    {
                        notes.Add(new FrNote(true, $"{name}: {vary}", set));
                        continue;
                    }

                    var shape = FrShapes.Of(layer_.Shape);
                    // Centre-line bend radius is half the bend diameter plus half the bar.
                    var r = (FrBars.BendDiameter(d) / 2) + (d / 2);

                    // Bottom bars rise into the footing, top bars hang down from it.
                    var w = set == FrSet.Bottom ? 1.0 : -1.0;
                    // Room is the height from this bar's centre to the far face's cover, measured
                    // in the direction w.
                    var room = set == FrSet.Bottom
                        ? T - cover.Top - (d / 2) - z
                        : z - (cover.Bottom + (d / 2));

                    // A leg left at 0 reaches the far face, less the other mesh's bars.
                    var other = s.Mesh(set == FrSet.Bottom ? FrSet.Top : FrSet.Bottom);
                    // The default leg stops short of the far face by the depth of the other mesh,
                    // if that mesh is on, so the two meshes do not clash.
                    var leg = layer_.LegMm > 0 ? layer_.LegMm : room - (other.On ? Depth(other) : 0);
                    var fold = layer_.FoldMm > 0 ? layer_.FoldMm : 12 * d;

                    if (shape.Legs > 0 && leg > room + EPSILON)
                    {
                        notes.Add(new FrNote(true,
                            $"{name}: ขา {leg:0} มม. สูงเกินความหนาฐาน — ได้ไม่เกิน {Math.Floor(room):0} มม.", set));
                        continue;
                    }

                    // Both folds plus a bend radius at each end must fit inside the body length.
                    if (shape.Fold && (2 * fold) > endX - startX - (2 * r))
                    {
                        notes.Add(new FrNote(true, $"{name}: พับ {fold:0} มม. ยาวเกินครึ่งฐาน", set));
                        continue;
                    }

                    // Body in the bar's own plane: x along the bar, y up from the mesh.
                    List<(double X, double Y)> body = shape switch
                    {
                        { Fold: true } => [(startX + fold, leg), (startX, leg), (startX, 0), (endX, 0), (endX, leg), (endX - fold, leg)],
                        { Legs: 2 } => [(startX, leg), (startX, 0), (endX, 0), (endX, leg)],
                        { Legs: 1 } => [(startX, 0), (endX, 0), (endX, leg)],
                        _ => [(startX, 0), (endX, 0)],
                    };

                    // A shape's own hooks win over the layer's; a hook left unsized gets the standard tail.
                    FrHook Keep(FrHook h) => shape.Hooks > 0 ? new FrHook(shape.Hooks, h.LengthMm) : h;
                    // The last HookTail argument is false for mesh bars and true for ties.
                    FrHook HLen(FrHook h) => h.Angle == 0
                        ? FrHook.None
                        : h with { LengthMm = h.LengthMm > 0 ? h.LengthMm : FrBars.HookTail(d, h.Angle, false) };
                    var hs = HLen(Keep(layer_.Start));
                    var he = HLen(Keep(layer_.End));

                    var pts = WithHooks(body, hs, he, r, (startX + endX) / 2);
                    // Dir0 and dir1 count the hook points at the head and the tail of pts,
                    // matching the order built in WithHooks.
                    var (dir0, dir1) = (HookPoints(hs), HookPoints(he));

                    // Each hook must stay inside the footing, both in height and past the side faces.
                    foreach (var (hook, at, points) in new[]
                    {
                        (hs, "At Start", pts.Take(dir0 + 1)),
                        (he, "At End", pts.Skip(pts.Count - dir1 - 1)),
                    })
                    {
                        if (hook.Angle == 0)
                        {
                            continue;
                        }

                        var top = points.Max(q => q.Y);
                        if (top > room + EPSILON)
                        {
                            notes.Add(new FrNote(true,
                                $"{name}: Hook {at} {hook.Angle}° ยาว {hook.LengthMm:0} มม. สูง {top:0} มม. เกินความหนาฐาน — ได้ไม่เกิน {Math.Floor(room):0} มม.", set));
                        }

                        // Limits for the bar centre at the side cover. Unlike edge, these ignore
                        // the tie, so a hook may reach past the tie but not past the cover.
                        var (farL, farT) = (cover.Side + (d / 2), barLength - cover.Side - (d / 2));
                        var reach = points.Max(q => Math.Max(farL - q.X, q.X - farT));
                        if (reach > EPSILON)
                        {
                            notes.Add(new FrNote(true,
                                $"{name}: Hook {at} {hook.Angle}° ยื่นออกนอกคอนกรีต {Math.Ceiling(reach):0} มม. — สั้นลง หรือเลือกมุมอื่น", set));
                        }
                    }

                    var columns = new List<IReadOnlyList<FrPt>>();
                    for (var i = 0; i < count; i++)
                    {
                        // Bars step across from edge + first. The count from Spread is at least 1,
                        // so the first bar used by Fingerprint always exists.
                        var across = edge + first + (i * spacing);
                        columns.Add(pts.Select(q => alongX
                            ? new FrPt(q.X, across, z + (w * q.Y))
                            : new FrPt(across, q.X, z + (w * q.Y))).ToList());
                    }

                    runs.Add(new FrRun(
                        set,
                        dir,
                        bar.Name,
                        d,
                        columns,
                        count,
                        spacing,
                        false,
                        alongX ? new FrPt(0, 1, 0) : new FrPt(1, 0, 0),
                        layer,
                        Array.Empty<int>())
                    {
                        Shape = shape.Code,
                        HookStart = hs,
                        HookEnd = he,
                        Radius = r,
                        Hooked = (dir0, dir1),
                        Rule = layer_.Layout,
                        RuleSpacing = layer_.Spacing,
                        Span = spreadWidth - (2 * edge),
                    });
                }
            }

            // Ties wrap the whole block between the top mesh and the bottom mesh. A mesh that is
            // off leaves its room to the ties.
            if (s.Ties.On && tie is not null)
            {
                var t = s.Ties;
                var shape = FrShapes.Of(t.Shape);
                var square_ = shape.Code == "LORRIVAN_FT3";
                var k = tieDiameter;
                var ou = cover.Side + (k / 2);
                // Ties fill the height between the meshes. For a U pair, the top is lowered by one
                // tie diameter because the second U sits k higher.
                var zMin = cover.Bottom + (k / 2) + (s.Bottom.On ? Depth(s.Bottom) : 0);
                var zMax = T - cover.Top - (k / 2) - (s.Top.On ? Depth(s.Top) : 0) - (square_ ? k : 0);
                var (ties, spacing, first) = Spread(zMax - zMin, t.Layout, t.Spacing, t.Count, k);
                // Check runs only when the span is not negative. A negative span falls through to
                // the no-room note instead, and whatever Spread returned for it is not used.
                if (zMax >= zMin && Check(t.Layout, t.Spacing, t.Count, zMax - zMin, first, "วง") is { } err)
                {
                    notes.Add(new FrNote(true, "เหล็กรัดรอบ: " + err, FrSet.Tie));
                }
                else if (zMax < zMin || W - (2 * ou) <= k || L - (2 * ou) <= k)
                {
                    notes.Add(new FrNote(true, "เหล็กรัดรอบ: ไม่มีที่ว่างระหว่างตะแกรงบนและล่าง", FrSet.Tie));
                }
                else
                {
                    var corners = new[]
                    {
                        new FrPt(ou, ou, 0), new FrPt(W - ou, ou, 0),
                        new FrPt(W - ou, L - ou, 0), new FrPt(ou, L - ou, 0),
                    };

                    var v = (FrBars.TieBendDiameter(k) / 2) + (k / 2);
                    // The start corner wraps into 0..3 even when negative, for example -1 becomes
                    // 3 and 5 becomes 1.
                    var start = (t.StartCorner % 4 + 4) % 4;
                    var anEnd = t.Hook.Angle == 0
                        ? FrHook.None
                        : t.Hook with { LengthMm = t.Hook.LengthMm > 0 ? t.Hook.LengthMm : FrBars.HookTail(k, t.Hook.Angle, true) };
                    var runZ = Enumerable.Range(0, ties).Select(i => zMin + first + (i * spacing)).ToList();

                    switch (shape.Code)
                    {
                        // Lap ties go once round and run on past the first corner by the lap length.
                        case "LORRIVAN_FT2":
                        {
                            // The default lap is 40 tie diameters, so a 12 tie laps 480.
                            var lap = t.LapMm > 0 ? t.LapMm : 40 * k;
                            var a = corners[start];
                            var b = corners[(start + 1) % 4];
                            var len = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
                            var past = new FrPt(a.X + ((b.X - a.X) / len * lap), a.Y + ((b.Y - a.Y) / len * lap), 0);

                            var cols = runZ.Select(z =>
                            {
                                // Five corners close the loop back to the start corner. The lap
                                // point then runs on along the first side.
                                IEnumerable<FrPt> full = Enumerable.Range(0, 5).Select(j => { var p = corners[(start + j) % 4]; return p with { Z = z }; });
                                return full.Append(past with { Z = z }).ToList();
                            }).ToList();

                            runs.Add(new FrRun(FrSet.Tie, null, tie.Name, k, cols, ties, spacing, false, new FrPt(0, 0, 1), 1, runZ.Select(_ => start).ToList())
                            {
                                Shape = shape.Code,
                                Radius = v,
                                Rule = t.Layout,
                                RuleSpacing = t.Spacing,
                                Span = zMax - zMin,
                            });
                            break;
                        }

                        // Two U bars, each closing the other's open side; the second sits one tie
                        // diameter higher.
                        case "LORRIVAN_FT3":
                        {
                            // Plan hooks turn along X towards the middle of the width.
                            var mid = W / 2;
                            var shells = new[]
                            {
                                (Layer: 1, Corners: new[] { corners[3], corners[0], corners[1], corners[2] }, Along: 0.0),
                                (Layer: 2, Corners: new[] { corners[1], corners[2], corners[3], corners[0] }, Along: k),
                            };

                            for (var i = 0; i < shells.Length; i++)
                            {
                                var (shellLayer, hook, along) = shells[i];
                                var o = hook.Select(xx => (xx.X, xx.Y)).ToList();
                                var outline = WithPlanHooks(o, anEnd, v, mid);
                                var cols = runZ.Select(z => outline.Select(pp => new FrPt(pp.X, pp.Y, z + along)).ToList()).ToList();

                                runs.Add(new FrRun(FrSet.Tie, null, tie.Name, k, cols, ties, spacing, false, new FrPt(0, 0, 1), shellLayer, Array.Empty<int>())
                                {
                                    Shape = shape.Code,
                                    HookStart = anEnd,
                                    HookEnd = anEnd,
                                    Radius = v,
                                    Hooked = (HookPoints(anEnd), HookPoints(anEnd)),
                                    Rule = t.Layout,
                                    RuleSpacing = t.Spacing,
                                    Span = zMax - zMin,
                                });
                            }

                            break;
                        }

                        default:
                        {
                            // Corners are rotated so that each closed tie starts at the chosen
                            // corner. The true flag passed below marks the run as closed.
                            var sectors = runZ.Select(z => corners.Skip(start).Concat(corners.Take(start)).Select(c => c with { Z = z }).ToList()).ToList();

                            runs.Add(new FrRun(
                                FrSet.Tie,
                                null,
                                tie.Name,
                                k,
                                sectors,
                                ties,
                                spacing,
                                true,
                                new FrPt(0, 0, 1),
                                1,
                                runZ.Select(_ => start).ToList())
                            {
                                Shape = shape.Code,
                                HookStart = anEnd,
                                HookEnd = anEnd,
                                Radius = v,
                                Rule = t.Layout,
                                RuleSpacing = t.Spacing,
                                Span = zMax - zMin,
                            });
                            break;
                        }
                    }
                }
            }

            // This is added only when nothing else has already blocked, so it does not hide the
            // real reason.
            if (runs.Count == 0 && !notes.Any(n => n.Blocking))
            {
                notes.Add(new FrNote(true, "ไม่ได้เปิดชุดเหล็กใดเลย — ติ๊กอย่างน้อยหนึ่งชุด", null));
            }

            return new FrPlan(f, cover, runs, notes, missing, Fingerprint(f, cover, runs));
        }

        /// <summary>
        /// Every value the drawn bars depend on, joined into one string: the footing, its cover,
        /// and each run with the points of its first bar.
        /// </summary>
        private static string Fingerprint(FrFooting f, FrCover c, IEnumerable<FrRun> runs)
        {
            // Invariant culture with one decimal keeps the fingerprint the same across locales and
            // free of float noise.
            static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append($"{f.Id}|{N(f.WidthMm)}x{N(f.LengthMm)}x{N(f.ThicknessMm)}|{N(c.Top)},{N(c.Bottom)},{N(c.Side)}");
            foreach (var r in runs)
            {
                sb.Append($"|{r.Set}{r.Dir}{r.Layer}:{r.Bar}:{r.Shape}:{r.HookStart.Angle}/{N(r.HookStart.LengthMm)}:{r.HookEnd.Angle}/{N(r.HookEnd.LengthMm)}:{r.Count}@{N(r.Spacing)}:");
                // Only the first bar's points are taken. The other bars in a run follow from its
                // count and spacing, which are already in the string.
                foreach (var p in r.Bars.First())
                {
                    sb.Append($"{N(p.X)},{N(p.Y)},{N(p.Z)};");
                }

                sb.Append(string.Join(",", r.Corners));
            }

            return sb.ToString();
        }
    }
}
