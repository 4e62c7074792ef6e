namespace Obtalix.Core.RoofStructure;

/// <summary>
/// The drawings a roof structure needs:
///
///   Eave    - a section cut along a rafter at the eave, through ring beam,
///             plate and column top;
///   Ridge   - a section cut along a rafter at the ridge beam;
///   Framing - the structural plan with its bill of materials.
///
/// Both sections are drawn in the cut's own axis: distance along the cut (u)
/// and height (z), measured from a datum the drawing sets.
/// </summary>
public static class RsDetails
{
    public const int DetailScale = 25;
    public const int PlanScale = 100;

    /// <summary>
    /// How far up the slope the eave section reaches past the ring beam.
    /// </summary>
    public const double ReachMm = 1_500;

    /// <summary>
    /// How much of the column below the plate the eave detail shows before
    /// the break line.
    /// </summary>
    public const double ColumnMm = 600;

    /// <summary>
    /// Ridge or Eave return null when there is nothing to cut, and such drawings are dropped.
    /// Framing is always present.
    /// </summary>
    public static IReadOnlyList<RsDrawing> All(RsPlan plan) =>
        new RsDrawing?[] { Eave(plan), Ridge(plan), Framing(plan) }.OfType<RsDrawing>().ToList();

    /// <summary>
    /// The eave DETAIL: a section cut along a rafter near the middle of the
    /// busiest roof face, showing the rafter, the purlins it carries, the
    /// rafter supports it crosses, the ring beam, the plate and the column top.
    /// </summary>
    public static RsDrawing? Eave(RsPlan plan)
    {
        var rafters = plan.Members.Where(m => m.Role == RsRole.Rafter).ToList();
        if (rafters.Count == 0) return null;

        // A section is cut ONCE, at the middle rafter of the face with the
        // most rafters.
        var face = rafters.GroupBy(r => r.Key.Split(':')[1])
                          .OrderByDescending(g => g.Count()).First().ToList();
        // Upward puts the lower end first, so the cut runs up the slope and u grows towards the
        // ridge.
        var r0 = Upward(face[face.Count / 2]);
        var cut = new Cut(r0.A, r0.B);

        // WHERE THE SECTION LIES: from below the ring beam, up the slope by
        // the fixed detail reach.
        var ring = plan.Members
            .Where(m => m.Role == RsRole.RingBeam && cut.Crosses(m) is { } e0
                        && cut.U(e0) > -ReachMm && cut.U(e0) < cut.Length)
            .OrderBy(m => cut.U(cut.Crosses(m)!.Value))
            .FirstOrDefault();
        // With no ring beam crossing the cut, u = 0 is the rafter's lower end, because r0 was
        // turned to run upward.
        double u0 = ring == null ? 0 : cut.U(cut.Crosses(ring)!.Value);
        const double foundation = 100;                                   // a little more below the plate
        // The window runs from 400 mm before the ring beam (or from u = 0, whichever is lower),
        // minus another 100 mm, up to 1500 mm past it, capped at the cut's length. For example,
        // with u0 = 300 the window is -200 to 1800.
        double uLo = Math.Min(0, u0 - 400) - foundation,                 // well past the plate
               uHi = Math.Min(cut.Length, Math.Max(0, u0) + ReachMm);    // and a fixed reach up

        // Datum at the ring beam (or the rafter's foot when there is none).
        double peak = ring?.A.Z ?? r0.A.Z;
        var d = new Draft(cut, peak, DetailScale);

        d.Rafter(r0, uLo, uHi, $"{Name(r0)} @ {Spacing(face, r0):0}");
        d.Seen(plan, cut, uLo, uHi);
        d.Purlins(plan, r0, uLo, uHi, true);

        if (ring != null)
        {
            var sat = cut.Crosses(ring)!.Value;
            d.Upright(ring, u0, ring.A.Z, Name(ring));

            // THE RING BEAM BEARS ON THE PLATE, and the plate on the column.
            double wallTop = ring.A.Z - ring.Type.DepthMm;
            var stem = plan.Members.Where(m => m.Role == RsRole.Plate)
                         .OrderBy(m => m.A.PlanDistance(sat)).FirstOrDefault();
            double sw = stem?.WidthMm ?? 200;
            // The plate is drawn only when its top meets the ring beam's underside within 1 mm.
            // The column top then drops to the plate's underside, so the column stands under the
            // plate and not under the ring beam.
            if (stem != null && Math.Abs(stem.A.Z + stem.Type.DepthMm - wallTop) < 1) { d.Fill(Box(u0, stem.A.Z, sw, stem.Type.DepthMm, d), Name(stem), -1); wallTop = stem.A.Z; }
            d.Column(u0, wallTop, sw);
            d.Dim(d.P(uLo + 100, wallTop - 360), d.P(u0 - ring.WidthMm / 2, wallTop - 360), 0);
            d.Level(u0 + sw / 2, wallTop, "หัวเสา");
        }

        d.Title("EAVE DETAIL · แบบขยายชายคา/อะเส", uLo, uHi);
        return d.Done("Roof Eave Detail(แบบขยายชายคา)");
    }

    /// <summary>
    /// The RIDGE DETAIL: a section cut along the rafter nearest the middle of
    /// the longest ridge beam, meeting the beam at a right angle. It shows the
    /// rafters lying in the cut, their purlins, the beam's end, the king post
    /// under it with the ring beams beside it, and the ridge centre line.
    /// </summary>
    public static RsDrawing? Ridge(RsPlan plan)
    {
        var beam = plan.Members.Where(m => m.Role == RsRole.RidgeBeam).OrderByDescending(m => m.Length).FirstOrDefault();
        if (beam == null) return null;

        // The rafter that reaches the beam nearest its middle.
        var mid = beam.A + (beam.B - beam.A) * 0.5;
        var rafterPts = plan.Members.Where(m => m.Role == RsRole.Rafter)
            .Select(m => (m, near: Math.Min(SegDist(beam, m.A), SegDist(beam, m.B))))
            .Where(x => x.near < 900)                  // the rafter actually reaches the beam
            .Select(x => x.m).ToList();
        var r0 = rafterPts
            .OrderBy(m => Math.Min(m.A.PlanDistance(mid), m.B.PlanDistance(mid))).FirstOrDefault();
        if (r0 == null) return null;
        r0 = Upward(r0);
        var rafterD = Unit(r0.B - r0.A);
        // Foot is not clamped to the beam's ends, unlike SegDist. The perpendicular lands on the
        // beam's line even past its end.
        var foot = Foot(beam, r0.B);                      // FOOT OF THE PERPENDICULAR: the rafter
        // The cut starts 1000 mm back down the rafter's plan direction and ends on the beam line.
        // This puts the beam at u = 1000, which the beam end, the centre line and the ridge level
        // below all use.
        var cut = new Cut(foot - new RsPt(rafterD.X, rafterD.Y, 0) * 1000, foot);  // meets the beam at a right angle

        double u0 = -500, u1 = 2500;
        var z0 = beam.A.Z;
        var d = new Draft(cut, z0, DetailScale);

        // EVERY rafter lying in this section; only the chosen one is labelled.
        foreach (var r in plan.Members.Where(m => m.Role == RsRole.Rafter && cut.Along(m)))
            d.Rafter(Upward(r), u0, u1, r == r0 || r.Key == r0.Key ? Name(r0) : null);

        d.Seen(plan, cut, u0, u1);

        // The purlins on each rafter in the cut; only the chosen rafter's are labelled.
        foreach (var m in plan.Members.Where(m => m.Role == RsRole.Rafter && cut.Along(m)).Select(Upward))
            d.Purlins(plan, m, u0, u1, m.Key == r0.Key);

        // The ridge beam's end.
        d.Upright(beam, 1000, beam.A.Z, Name(beam));

        // THE KING POST under the beam, with the ring beams beside it.
        var strut = plan.Members.Where(m => m.Role == RsRole.KingPost)
                       .OrderBy(m => SegDist(beam, m.A)).ThenBy(m => cut.Off(m.A)).FirstOrDefault();
        // A king post is shown only when it stands within 300 mm in plan of the ridge beam.
        if (strut != null && SegDist(beam, strut.A) < 300)
        {
            double pu = cut.U(strut.A);
            d.Post(strut, pu);
            // The post's height dimension stands two post-widths to the left of its right face.
            d.Dim(new(pu + strut.WidthMm / 2, strut.A.Z - z0), new(pu + strut.WidthMm / 2, strut.B.Z - z0), -strut.WidthMm * 2);
            // Ring beams are drawn only when they cross the cut within 300 mm of the post.
            foreach (var r in plan.Members.Where(m => m.Role == RsRole.RingBeam && cut.Crosses(m) is { } x && Math.Abs(cut.U(x) - pu) < 300))
                d.Upright(r, cut.U(cut.Crosses(r)!.Value), r.A.Z, Name(r));
            d.Level(pu + strut.WidthMm / 2, strut.A.Z, "ตีนดั้ง");
        }

        // THE RIDGE CL through the beam.
        double cx = 1000;
        d.Line(new[] { (cx, -600 - beam.Type.DepthMm), (cx, 400) }, RsInk.Centre);
        d.Label(null, (cx + 30, 420), "CL");
        d.Level(cx + beam.WidthMm / 2, beam.A.Z, "หลังอกไก่");               // the ridge top the rafters stop at

        d.Title("RIDGE DETAIL · แบบขยายสัน/อกไก่", u0, u1);
        return d.Done("Roof Ridge Detail(แบบขยายสัน)");
    }

    /// <summary>
    /// The order in which the bill lists the roles.
    /// </summary>
    private static readonly RsRole[] Order =
    {
        RsRole.Purlin, RsRole.Rafter, RsRole.ValleyGutter, RsRole.ValleyRafter,
        RsRole.HipRafter, RsRole.RidgeBeam, RsRole.RafterSupport, RsRole.KingPost, RsRole.RingBeam,
    };

    /// <summary>
    /// THE STRUCTURAL PLAN: every member but the plates drawn as its outline
    /// and labelled with its code, the overall dimensions of the outline, and
    /// the BILL OF MATERIALS beside the plan, both from the same codes.
    /// </summary>
    public static RsDrawing Framing(RsPlan plan)
    {
        const double k = PlanScale;    // paper millimetres to model millimetres
        var lines = new List<RsDrawLine>();
        var labels = new List<RsDrawLabel>();
        var dims = new List<RsDrawDim>();

        var visible = plan.Members.Where(m => m.Role != RsRole.Plate).ToList();
        // The codes are assigned ONCE, by the same method the bill uses, so the
        // sheet's callouts and the bill's rows can never disagree.
        var marks = Marks(visible);

        // Outline edges (eaves, verges) are drawn thin and ridges, hips and valleys as centre lines.
        foreach (var e in plan.Edges)
            lines.Add(new(new[] { (e.A.X, e.A.Y), (e.B.X, e.B.Y) }, false,
                           e.Kind == RsEdgeKind.Eave || e.Kind == RsEdgeKind.Verge ? RsInk.Thin : RsInk.Centre));
        foreach (var m in visible)
        {
            if (m.Role == RsRole.KingPost)
                lines.Add(new(Square(m.A, m.WidthMm, m.Type.DepthMm), true, RsInk.Hidden));
            else
                lines.Add(new(Strip(m), true, m.Role == RsRole.Purlin ? RsInk.Thin : RsInk.Edge));
        }

        // ONE CALLOUT PER CODE (per face for supports and king posts), at the
        // middle member of the run.
        var secGroups = visible.GroupBy(m => (marks.Code(m),
                                              m.Role is RsRole.RafterSupport or RsRole.KingPost ? m.Key.Split(':').ElementAtOrDefault(1) ?? "" : ""));
        foreach (var g in secGroups)
        {
            // Ordering by X + Y before taking the middle member puts the label roughly mid-run for
            // both horizontal and vertical runs.
            var ms = g.OrderBy(m => m.A.X + m.A.Y).ToList();
            var centre = ms[ms.Count / 2];   // THE LABEL SITS MID-RUN
            var mid = centre.A + (centre.B - centre.A) * 0.5;
            // The label text sits 4 paper mm right of and above the member's midpoint.
            labels.Add(new(new(mid.X, mid.Y), (mid.X + 4 * k, mid.Y + 4 * k), g.Key.Item1, false));
        }

        // Bounds of everything drawn.
        var all = plan.Edges.SelectMany(e => new[] { e.A, e.B })
            .Concat(visible.SelectMany(m => new[] { m.A, m.B })).ToList();
        double x0 = all.Min(p => p.X), x1 = all.Max(p => p.X);
        double y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y);

        // Overall dimensions of the outline, below and left of the plan.
        if (plan.Edges.Count > 0)
        {
            var outline = plan.Edges.SelectMany(e => new[] { e.A, e.B }).ToList();
            double ex0 = outline.Min(p => p.X), ex1 = outline.Max(p => p.X);
            double ey0 = outline.Min(p => p.Y), ey1 = outline.Max(p => p.Y);
            // The dimension line is pushed 8 paper mm below the outline, plus any members reaching
            // past the outline, so it clears everything drawn.
            dims.Add(new((ex0, ey0), (ex1, ey0), -8 * k - (ey0 - y0)));
            dims.Add(new((ex0, ey1), (ex0, ey0), -8 * k - (ex0 - x0)));
        }

        // THE BILL OF MATERIALS, right of the plan.
        var rows = marks.Marks;
        double tx = x1 + 15 * k, ty = y1;
        double[] widths = { 14, 46, 50, 16, 22 };
        double rowH = 7 * k;
        string[] header = { "รหัส", "รายการ", "หน้าตัด", "จำนวน", "ยาว (ม.)" };
        // The column widths are in paper millimetres, 148 in total, so they are scaled by k into
        // model units.
        double tableW = widths.Sum() * k;
        // There are rows.Count + 2 rules. The top, the rule under the header and the bottom are
        // heavy.
        for (int i = 0; i <= rows.Count + 1; i++)
            lines.Add(new(new[] { (tx, ty - i * rowH), (tx + tableW, ty - i * rowH) }, false,
                          i <= 1 || i == rows.Count + 1 ? RsInk.Edge : RsInk.Thin));
        double cx = tx;
        for (int c = 0; c <= widths.Length; c++)
        {
            lines.Add(new(new[] { (cx, ty), (cx, ty - (rows.Count + 1) * rowH) }, false,
                          c == 0 || c == widths.Length ? RsInk.Edge : RsInk.Thin));
            if (c < widths.Length) cx += widths[c] * k;
        }

        void Row(int i, string[] cells)
        {
            double x = tx;
            for (int c = 0; c < cells.Length; c++)
            {
                // Text starts 1.5 paper mm inside the cell, at 70% of the row height down.
                labels.Add(new(null, (x + 1.5 * k, ty - i * rowH - rowH * 0.7), cells[c], false));
                x += widths[c] * k;
            }
        }

        Row(0, header);
        for (int i = 0; i < rows.Count; i++)
            Row(i + 1, new[] { rows[i].Code, RsPlanner.Name(rows[i].Role), rows[i].Section, $"{rows[i].Pieces}", $"{rows[i].LengthM:0.00}" });

        // TITLE + scale.
        labels.Add(new(null, (x0, y0 - 18 * k), $"ROOF FRAMING PLAN · ผังโครงหลังคา  มาตราส่วน 1:{PlanScale}", true));
        return new RsDrawing("Roof Framing Plan(ผังโครงหลังคา)", PlanScale, lines, Array.Empty<RsDrawFill>(), dims, labels, marks.Marks);
    }

    /// <summary>
    /// The member codes and the bill's rows: per role, one code per section
    /// (single or paired), the most frequent first. A paired member counts as
    /// two pieces.
    /// </summary>
    public static (Func<RsMember, string> Code, List<RsMark> Marks) Marks(IReadOnlyList<RsMember> members)
    {
        var marks = new List<RsMark>();
        var codes = new Dictionary<(RsRole, string, bool), string>();
        // The bill lists the roles in the order of Order. Each role's codes are numbered
        // independently.
        foreach (var role in Order)
        {
            var groups = members.Where(m => m.Role == role)
                           .GroupBy(m => (m.Type.Id, m.Type.Name, m.Paired))
                           .OrderByDescending(g => g.Count()).ToList();
            for (int i = 0; i < groups.Count; i++)
            {
                string code = $"{Prefix(role)}{i + 1}";
                var g = groups[i];
                // Codes count from 1 within each role, in order of group size. For example, the
                // most common rafter section is R1 and the next R2.
                codes[(role, g.Key.Id, g.Key.Paired)] = code;
                int n = g.Key.Paired ? 2 : 1;
                // A paired group doubles both count and length, and the length is converted to
                // metres. For example, 10 paired rafters of 4000 mm give 20 pieces and 80.00 m.
                marks.Add(new(code, role, (g.Key.Paired ? "2×" : "") + g.Key.Name, g.Count() * n, g.Sum(m => m.Length) * n / 1000));
            }
        }

        // Members whose role is not in Order, such as plates, get "?".
        return (m => codes.TryGetValue((m.Role, m.Type.Id, m.Paired), out var c) ? c : "?", marks);
    }

    /// <summary>
    /// One code PREFIX per role.
    /// </summary>
    public static string Prefix(RsRole role) => role switch
    {
        RsRole.Purlin          => "P",
        RsRole.Rafter          => "R",
        RsRole.ValleyGutter    => "G",
        RsRole.ValleyRafter    => "VR",
        RsRole.HipRafter       => "HR",
        RsRole.RidgeBeam       => "RG",
        RsRole.RafterSupport   => "RS",
        RsRole.KingPost        => "KP",
        RsRole.RingBeam        => "RB",
        _                      => "PL",
    };

    public static string Name(RsMember m) =>
        RsPlanner.Name(m.Role) + " " + (m.Paired ? "2×" : "") + m.Type.Name;

    // The member with its lower end first.
    static RsMember Upward(RsMember r) => r.A.Z <= r.B.Z ? r : r with { A = r.B, B = r.A, CutA = r.CutB, CutB = r.CutA };

    static double Spacing(IReadOnlyList<RsMember> face, RsMember r)
    {
        var len = r.A.PlanDistance(r.B);
        var nx = (r.A.Y - r.B.Y) / len;
        var ny = (r.B.X - r.A.X) / len;
        // This is the perpendicular plan distance from r's line to each other rafter's start on
        // the face. Distances of 1 mm or less are skipped as the same line, and the nearest
        // remaining one is the spacing. A rafter alone on its face gets 0. For example, neighbours
        // at 600 and 1200 give 600.
        return face.Where(o => o.Key != r.Key)
                   .Select(o => Math.Abs((o.A.X - r.A.X) * nx + (o.A.Y - r.A.Y) * ny))
                   .Where(s => s > 1).DefaultIfEmpty(0).Min();
    }

    // A rectangle standing on its bottom edge, centred on u.
    static IReadOnlyList<IReadOnlyList<(double, double)>> Box(double u, double bottom, double w, double h, Draft d) =>
        new[]
        {
            new List<(double, double)>
            {
                d.P(u - w / 2, bottom), d.P(u + w / 2, bottom),
                d.P(u + w / 2, bottom + h), d.P(u - w / 2, bottom + h),
            },
        };

    /// <summary>A member's outline in plan: a square for a king post, a strip otherwise.</summary>
    public static IReadOnlyList<(double, double)> PlanOutline(RsMember m) =>
        m.Role != RsRole.KingPost ? Strip(m) : Square(m.A, m.WidthMm, m.Type.DepthMm);

    static IReadOnlyList<(double, double)> Strip(RsMember m)
    {
        var len = m.A.PlanDistance(m.B);
        if (len < 1e-9) return Square(m.A, m.WidthMm, m.WidthMm);
        // The strip's half-width offset runs normal to the member in plan. A member with zero plan
        // length is drawn as a width × width square.
        double nx = (m.A.Y - m.B.Y) / len * m.WidthMm / 2;
        double ny = (m.B.X - m.A.X) / len * m.WidthMm / 2;
        return new[]
        {
            (m.A.X + nx, m.A.Y + ny), (m.B.X + nx, m.B.Y + ny),
            (m.B.X - nx, m.B.Y - ny), (m.A.X - nx, m.A.Y - ny),
        };
    }

    static IReadOnlyList<(double, double)> Square(RsPt c, double w, double h) =>
        new[]
        {
            (c.X - w / 2, c.Y - h / 2), (c.X + w / 2, c.Y - h / 2),
            (c.X + w / 2, c.Y + h / 2), (c.X - w / 2, c.Y + h / 2),
        };

    static RsPt Unit(RsPt v)
    {
        var len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        // A vertical or zero-length vector falls back to +X.
        return len < 1e-9 ? new RsPt(1, 0, 0) : new RsPt(v.X / len, v.Y / len, 0);
    }

    // The point on the member's line (in plan) nearest p, at the member's start height.
    static RsPt Foot(RsMember line, RsPt p)
    {
        double dx = line.B.X - line.A.X, dy = line.B.Y - line.A.Y;
        double l2 = dx * dx + dy * dy;
        double t = l2 < 1e-9 ? 0 : ((p.X - line.A.X) * dx + (p.Y - line.A.Y) * dy) / l2;
        return new RsPt(line.A.X + dx * t, line.A.Y + dy * t, line.A.Z);
    }

    // Plan distance from p to the member's segment.
    static double SegDist(RsMember line, RsPt p)
    {
        double dx = line.B.X - line.A.X, dy = line.B.Y - line.A.Y;
        double l2 = dx * dx + dy * dy;
        // Unlike Foot, t is clamped to [0, 1], so the distance is to the segment and not to its
        // infinite line.
        double t = l2 < 1e-9 ? 0 : Math.Clamp(((p.X - line.A.X) * dx + (p.Y - line.A.Y) * dy) / l2, 0, 1);
        return Math.Sqrt(Math.Pow(line.A.X + dx * t - p.X, 2) + Math.Pow(line.A.Y + dy * t - p.Y, 2));
    }

    /// <summary>
    /// THE DRAFT: one section drawing, in the section's own axis: distance
    /// along the cut (u) and height (z) above the datum the caller sets.
    /// Labels are collected as callouts and laid out at the sides when the
    /// drawing is done.
    /// </summary>
    private sealed class Draft
    {
        readonly Cut _cut; readonly double _z0; readonly int _scale;
        public readonly List<RsDrawLine> Lines; public readonly List<RsDrawFill> Fills;
        public readonly List<RsDrawDim> Dims; public readonly List<RsDrawLabel> Labels;
        readonly double _k;
        // callouts waiting to be laid out beside the drawing
        readonly List<((double, double) At, string Label, int Side)> _callouts = new();

        public Draft(Cut cut, double z0, int scale)
        {
            _cut = cut; _z0 = z0; _scale = scale;
            Lines = new(); Fills = new(); Dims = new(); Labels = new();
            _k = _scale;
        }

        // U is along the section, Z is height; the section's datum (z0) is the
        // drawing's own: the caller set it, each time.
        public (double X, double Y) P(double u, double z) => (u, z - _z0);

        public void Line(IReadOnlyList<(double, double)> pts, RsInk ink, bool closed = false)
            => Lines.Add(new(pts, closed, ink));

        public void Label((double, double)? at, (double, double) text, string label)
            => Labels.Add(new(at, text, label, false));

        public void Callout((double, double) at, string label, int side) => _callouts.Add((at, label, side));

        /// <summary>
        /// Puts the callouts in two columns left and right of the drawing,
        /// stacked from the top down so none overlaps the one above.
        /// </summary>
        void LayOut()
        {
            var drawn = Lines.SelectMany(l => l.Points)
                .Concat(Fills.SelectMany(f => f.Loops.SelectMany(l => l))).ToList();
            // With nothing drawn, the callouts are dropped and never placed.
            if (drawn.Count == 0) return;
            double x0 = drawn.Min(p => p.Item1), x1 = drawn.Max(p => p.Item1);
            var gap = 6 * _k;
            foreach (int side in new[] { -1, 1 })
            {
                // The two callout columns stand 15k outside the leftmost and rightmost drawn
                // points.
                double x = side < 0 ? x0 - 15 * _k : x1 + 15 * _k;
                double? below = null;
                foreach (var c in _callouts.Where(c => c.Side == side).OrderByDescending(c => c.At.Item2)) // stack down
                {
                    var at = c.At;
                    double y = at.Item2 + 8 * _k;
                    // The callouts are stacked top down. Each text sits 8k above its point but at
                    // least one gap (6k) below the previous one. For example, with k = 25, two
                    // points 50 mm apart in height push the lower text to 150 mm under the upper.
                    if (below is { } cap && y > cap - gap) y = cap - gap;
                    below = y;
                    Labels.Add(new(at, (x, y), c.Label, false));
                }
            }
        }

        public void Dim((double, double) a, (double, double) b, double offset) => Dims.Add(new(a, b, offset));

        public void Fill(IReadOnlyList<IReadOnlyList<(double, double)>> loops, string? label, int side = 1)
        {
            Fills.Add(new(loops));
            if (label != null) Callout(loops[0][0], label, side);
        }

        // A level mark: a short line and the height in metres.
        public void Level(double u, double z, string what)
        {
            var (x, y) = P(u, z);
            Line(new[] { (x, y), (x + 30 * _k, y) }, RsInk.Thin);
            // Heights are printed in metres to three decimals with an explicit '+'. For example,
            // 3250 mm reads "+3.250", and a negative height carries its own '-'.
            Labels.Add(new(null, (x + 31 * _k, y + 1.5 * _k), $"{(z >= 0 ? "+" : "")}{z / 1000:0.000} {what}", false));
        }

        public void Title(string title, double u0, double u1)
        {
            // Only each fill's first loop counts towards the lowest point. The title goes 12k
            // below it.
            double low = Lines.SelectMany(l => l.Points)
                .Concat(Fills.SelectMany(f => f.Loops[0]))
                .Select(p => p.Item2).DefaultIfEmpty(0).Min();
            Labels.Add(new(null, (u0, low - 12 * _k), $"{title}  มาตราส่วน 1:{_scale}", true));
        }

        // Lay out, get the finished sheet.
        public RsDrawing Done(string name) { LayOut(); return new(name, _scale, Lines, Fills, Dims, Labels, Array.Empty<RsMark>()); }

        /// <summary>
        /// A rafter lying in the cut, clipped to [u0, u1]: its top and bottom
        /// edges, the flange lines of a box section, a closed end where the
        /// rafter ends and a break line where the drawing clips it.
        /// </summary>
        public void Rafter(RsMember r, double u0, double u1, string? label)
        {
            double ua = _cut.U(r.A), ub = _cut.U(r.B);
            // Z is only called after the next line returns when ua and ub are within 1 mm, so its
            // division by (ub - ua) never sees a near-zero span.
            double Z(double u) => r.A.Z + (r.B.Z - r.A.Z) * (u - ua) / (ub - ua);
            if (Math.Abs(ub - ua) < 1) return;
            // This is the cosine of the rafter's pitch in the cut, so depth / cos is the rafter's
            // depth measured vertically. For example, a 150 mm deep rafter at 30° (cos 0.866)
            // spans about 173 mm of height in the section.
            double cos = Math.Cos(Math.Atan2(Math.Abs(r.B.Z - r.A.Z), Math.Abs(ub - ua)));
            double lo = Math.Min(ua, ub), hi = Math.Max(ua, ub);
            double a = Math.Max(u0, lo), b = Math.Min(u1, hi);
            if (b - a < 1) return;
            double depth = r.Type.DepthMm / cos;
            var sec = RsBoxes.Section(r.Type);
            // Item5 is taken as the flange thickness, tf, matching the order Profile unpacks. With
            // no known section the flange is 0 and only the two edges are drawn.
            double flange = (sec is { } s ? s.Item5 : 0) / cos;
            Line(new[] { P(a, Z(a)), P(b, Z(b)) }, RsInk.Edge);
            Line(new[] { P(a, Z(a) - depth), P(b, Z(b) - depth) }, RsInk.Edge);
            if (flange > 0)
            {
                Line(new[] { P(a, Z(a) - flange), P(b, Z(b) - flange) }, RsInk.Thin);
                Line(new[] { P(a, Z(a) - depth + flange), P(b, Z(b) - depth + flange) }, RsInk.Thin);
            }
            // An end of the clipped span within 1 mm of the rafter's real end is closed square. An
            // end cut off by the window gets a break line that overshoots the edges by 20 mm.
            foreach (var (u, end) in new[] { (a, a <= lo + 1), (b, b >= hi - 1) })
            {
                if (end) Line(new[] { P(u, Z(u)), P(u, Z(u) - depth) }, RsInk.Edge);
                else Break(P(u, Z(u) + 20), P(u, Z(u) - depth - 20));
            }
            if (label != null) Callout(P((a + b) / 2, Z((a + b) / 2) - depth / 2), label, 1);
        }

        /// <summary>
        /// The purlins of the rafter's face that this cut crosses over the
        /// rafter, drawn in section, the roof sheet line on top of them and,
        /// when labelled, their name, spacing and the sheet's note.
        /// </summary>
        public void Purlins(RsPlan plan, RsMember r, double u0, double u1, bool labelled)
        {
            var face = r.Key.Split(':').ElementAtOrDefault(1);
            double ua = _cut.U(r.A), ub = _cut.U(r.B);
            if (Math.Abs(ub - ua) < 1) return;
            // The slope's sign follows the cut's direction, so the profiles tilt the same way as
            // the rafter in the drawing.
            double slope = Math.Atan((r.B.Z - r.A.Z) / (ub - ua));
            double lo = Math.Min(ua, ub), hi = Math.Max(ua, ub);
            var cutHere = new List<(double U, double Z, RsMember P)>();
            foreach (var p in plan.Members.Where(m => m.Role == RsRole.Purlin && m.Key.Split(':').ElementAtOrDefault(1) == face))
            {
                if (_cut.Crosses(p) is not { } x) continue;
                double u = _cut.U(x);
                // A purlin is kept only if it crosses inside the drawing window and within 1 mm of
                // the rafter's own span.
                if (u < u0 || u > u1 || u < lo - 1 || u > hi + 1) continue;
                cutHere.Add((u, x.Z, p));
            }

            // The top of the purlins along the rafter.
            double Top(double u) => r.A.Z + (r.B.Z - r.A.Z) * (u - ua) / (ub - ua) + cutHere[0].P.Type.DepthMm / Math.Cos(slope);

            cutHere = cutHere
                .OrderBy(c => c.U)
                .ToList();
            foreach (var (pu, pz, piece) in cutHere)
                Fills.Add(new(Profile(piece, pu, pz, slope, OpenTowards(piece))));
            // The profiles are added before this return, so Top, which reads cutHere[0], only runs
            // when at least one purlin was found.
            if (cutHere.Count == 0) return;

            double s = Math.Max(u0, lo), t = Math.Min(u1, hi);
            Line(new[] { P(s, Top(s)), P(t, Top(t)) }, RsInk.Thin);
            if (!labelled) return;
            var mid = cutHere[cutHere.Count / 2];
            // The purlin spacing is the horizontal gap between the first two purlins taken along
            // the slope. For example, 1000 mm in u at 30° gives 1155.
            double pitch = cutHere.Count > 1 ? Math.Abs(cutHere[1].U - cutHere[0].U) / Math.Cos(slope) : 0;
            Callout(P(mid.U, mid.Z), RsDetails.Name(mid.P) + (pitch > 0 ? $" @ {pitch:0}" : ""), -1);
            Callout(P((s + t) / 2, Top((s + t) / 2)), "แผ่นหลังคา (ตามแบบสถาปัตย์)", -1);
            if (cutHere.Count > 1)
                Dim(P(cutHere[0].U, cutHere[0].Z), P(cutHere[1].U, cutHere[1].Z), 12 * _k);
        }

        /// <summary>A member cut square across, drawn upright at (u, z).</summary>
        public void Upright(RsMember m, double u, double z, string label) =>
            Fill(Profile(m, u, z, 0, 0), label, 1);

        /// <summary>A post seen in elevation: its outline from foot to head.</summary>
        public void Post(RsMember post, double u)
        {
            double w = post.WidthMm;
            Line(new[] { P(u - w / 2, post.A.Z), P(u - w / 2, post.B.Z) }, RsInk.Edge);
            Line(new[] { P(u + w / 2, post.A.Z), P(u + w / 2, post.B.Z) }, RsInk.Edge);
            Line(new[] { P(u - w / 2, post.B.Z), P(u + w / 2, post.B.Z) }, RsInk.Edge);
            Line(new[] { P(u - w / 2, post.A.Z), P(u + w / 2, post.A.Z) }, RsInk.Edge);
            Callout(P(u + w / 2, (post.A.Z + post.B.Z) / 2), RsDetails.Name(post), 1);
        }

        /// <summary>The column top under the plate, broken off below.</summary>
        public void Column(double u, double top, double w)
        {
            Line(new[] { P(u - w / 2, top - ColumnMm), P(u - w / 2, top), P(u + w / 2, top), P(u + w / 2, top - ColumnMm) }, RsInk.Edge);
            Break(P(u - w / 2 - 30, top - ColumnMm), P(u + w / 2 + 30, top - ColumnMm));
            Callout(P(u - w / 2, top - 300), "เสา (ตามแบบโครงสร้าง)", -1);
        }

        /// <summary>Every rafter support the cut crosses within [u0, u1], in section.</summary>
        public void Seen(RsPlan plan, Cut c, double u0, double u1)
        {
            foreach (var r in plan.Members.Where(m => m.Role == RsRole.RafterSupport))
            {
                if (c.Crosses(r) is { } hv && c.U(hv) > u0 && c.U(hv) < u1)
                    Fill(Profile(r, c.U(hv), hv.Z, 0, 0), RsDetails.Name(r), 1);
            }
        }

        // A break line from a to b with a zig-zag in the middle.
        void Break((double, double) a, (double, double) b)
        {
            double dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return;
            double ux = dx / len, uy = dy / len;
            double nx = -uy, ny = ux;
            double s = 3 * _k;
            var (mx, my) = (a.Item1 + dx / 2, a.Item2 + dy / 2);
            Line(new[]
            {
                a,
                (mx - ux * s, my - uy * s),
                (mx - ux * s / 2 + nx * s, my - uy * s / 2 + ny * s),
                (mx + ux * s / 2 - nx * s, my + uy * s / 2 - ny * s),
                (mx + ux * s, my + uy * s),
                b,
            }, RsInk.Thin);
        }

        // Which way along the cut a channel's open side faces.
        int OpenTowards(RsMember p)
        {
            if (p.Facing is not { } f) return 1;
            // This is the sign of the member's Facing projected onto the cut direction. A missing
            // Facing, or one square to the cut, opens along +u.
            int s = Math.Sign(f.X * _cut.Dx + f.Y * _cut.Dy);
            return s == 0 ? 1 : s;
        }

        /// <summary>
        /// A member's cross-section at (u, z), tilted by the slope: a plain
        /// rectangle without a known section, a hollow box for a 'T' section,
        /// and a (lipped) channel otherwise, two back to back when paired.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<(double, double)>> Profile(RsMember m, double u, double z, double slope, int open)
        {
            var sec = RsBoxes.Section(m.Type);
            double c = Math.Cos(slope), sn = Math.Sin(slope);

            (double, double) At(double x, double y) => P(u + x * c - y * sn, z + x * sn + y * c);
            List<(double, double)> Map(params (double, double)[] q) => q.Select(p => At(p.Item1, p.Item2)).ToList();

            if (sec is not { } s)
            {
                double w = m.WidthMm, h = m.Type.DepthMm;
                // With no known section, the member is drawn as a plain width × depth rectangle
                // hanging below z.
                return new[] { Map((-w / 2, -h), (w / 2, -h), (w / 2, 0), (-w / 2, 0)) };
            }

            var (kind, H, B, tw, tf, lip) = s;

            IReadOnlyList<(double, double)> Channel(double x0, int dir)
            {
                var pts = new List<(double, double)> { (x0, 0), (x0 + dir * B, 0) };
                if (lip > 0) pts.AddRange(new[] { (x0 + dir * B, -lip), (x0 + dir * (B - tf), -lip), (x0 + dir * (B - tf), -tf) });
                else pts.Add((x0 + dir * B, -tf));
                pts.Add((x0 + dir * tw, -tf));
                pts.Add((x0 + dir * tw, -H + tf));
                if (lip > 0) pts.AddRange(new[] { (x0 + dir * (B - tf), -H + tf), (x0 + dir * (B - tf), -H + lip), (x0 + dir * B, -H + lip) });
                else pts.Add((x0 + dir * B, -H + tf));
                pts.AddRange(new[] { (x0 + dir * B, -H), (x0, -H) });
                return Map(pts.ToArray());
            }

            if (kind == 'T')
                return new[]
                {
                    Map((-B / 2, -H), (B / 2, -H), (B / 2, 0), (-B / 2, 0)),
                    Map((-B / 2 + tw, -H + tw), (B / 2 - tw, -H + tw), (B / 2 - tw, -tw), (-B / 2 + tw, -tw)),
                };

            if (m.Paired)
            {
                double gap = m.PairGapMm / 2;
                // Each channel's web lies on the outer face, and the open sides face each other
                // across PairGapMm.
                return new[] { Channel(-B - gap, 1), Channel(B + gap, -1) };
            }

            // A single channel opens along +u unless it is told otherwise.
            int d = open == 0 ? 1 : open;
            return new[] { Channel(-d * B / 2, d) };
        }
    }

    /// <summary>Along the section: U is where a point lies along the cut,
    /// Off how far across it lies, Dx/Dy the cut's direction in plan.</summary>
    private sealed class Cut
    {
        public readonly RsPt O; public readonly double Dx, Dy, Length;
        public Cut(RsPt a, RsPt b)
        {
            O = a; Length = a.PlanDistance(b);
            // A zero-length cut takes +X as its direction, so U and Off stay defined.
            Dx = Length < 1e-9 ? 1 : (b.X - a.X) / Length;
            Dy = Length < 1e-9 ? 0 : (b.Y - a.Y) / Length;
        }
        /// <summary>
        /// U is the signed plan distance along the cut from its start, so points before the start
        /// are negative. Height is ignored.
        /// </summary>
        public double U(RsPt p) => (p.X - O.X) * Dx + (p.Y - O.Y) * Dy;
        public double Off(RsPt p) => Math.Abs((p.X - O.X) * -Dy + (p.Y - O.Y) * Dx);

        /// <summary>Whether the member lies in the cut: parallel to it and on its line.</summary>
        public bool Along(RsMember m)
        {
            var len = m.A.PlanDistance(m.B);
            if (len < 1e-9) return false;
            var x = (m.B.X - m.A.X) / len;
            var y = (m.B.Y - m.A.Y) / len;
            // The member counts as lying in the cut when its plan direction is parallel within
            // 0.001 and its start lies within 1 mm of the cut's line.
            return Math.Abs(x * -Dy + y * Dx) < 0.001 && Off(m.A) < 1.0;
        }

        /// <summary>Where the member crosses the cut's line, if it does.</summary>
        public RsPt? Crosses(RsMember m)
        {
            var da = (m.A.X - O.X) * -Dy + (m.A.Y - O.Y) * Dx;
            var db = (m.B.X - O.X) * -Dy + (m.B.Y - O.Y) * Dx;
            // Both ends on the same side means no crossing, and a member parallel to the cut never
            // crosses. An end exactly on the line (da or db = 0) does count.
            if (Math.Abs(da - db) < 1e-9 || da * db > 0) return null;
            var t = da / (da - db);
            // The crossing point is interpolated along the member in 3D, so it carries the
            // member's height at that point.
            return m.A + (m.B - m.A) * t;
        }
    }
}
