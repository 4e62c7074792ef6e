namespace Obtalix.Core.Truss;

using Obtalix.Core.Rebar;

/// <summary>
/// Where each frame of a spec sits and which way it points, so the frames can
/// be seen as a three dimensional composite rather than as separate slices -
/// and, the same data, the solid built along them.
///
/// Placed for the slicer's bearing: the position is the bearing report and the
/// frames sit in it exactly, so each span is its own bearing's even with
/// overhang.
/// </summary>
public static class TrussLayout
{
    /// <summary> The default layout: end to end. With a slicer source the
    /// frames instead sit where its two points are - the bearings, which the
    /// report already puts the frames, overhang included. </summary>
    public static IReadOnlyList<TrussFrame> Frames(TrussSpec spec, TrussSource? source)
    {
        if (source == null)
            return new[]
            {
                new TrussFrame(new FrPt(-spec.Geometry.OverhangAMm, 0, 0), new FrPt(1, 0, 0),
                    new FrPt(0, 1, 0), spec.Geometry.SpanMm, spec.Geometry)
            };
        var (a, b) = (source.A, source.B);
        double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        // Two slicer points closer than 1e-9 give no direction, so the frame falls back to the
        // world X axis.
        var along = len < 1e-9 ? new FrPt(1, 0, 0) : new FrPt((b.X - a.X) / len, (b.Y - a.Y) / len, 0);
        // The in-plan normal is the direction rotated a quarter turn anticlockwise, which keeps
        // the frame's second axis level.
        var downAt = new FrPt(-along.Y, along.X, 0);
        // '0' starts where the chord meets what holds it - its bearing on the
        // support - with the bottom chord falling to a bearing of its own, so
        // the plans and the slicer's bearing cuts line up on the supports
        // exactly.
        var geom = Supported(spec.Geometry, len);
        var model = TrussTopology.Build(geom);
        double ov = 0;
        // The bearing drop is only read from a model built without issues; otherwise the frame
        // sits at the slicer point's own height.
        if (model.Issues.Count == 0)
            if (TrussBearing.At(model, spec, geom.OverhangAMm) is var bt && bt.HasValue)
                ov = bt.Value.Item2 - bt.Value.Item1;
        // The frame starts one overhang back from the first bearing point, so that point falls at
        // the end of overhang A and the frame is raised by the bearing's height difference.
        var start = new FrPt(a.X - along.X * geom.OverhangAMm, a.Y - along.Y * geom.OverhangAMm, a.Z + ov);
        return new[] { new TrussFrame(start, along, downAt, geom.SpanMm, geom) };
    }

    /// <summary> A span at its bearing. The overhangs are the truss's own, and
    /// it is the span between the walls that the chords have to come to: the
    /// chord length is the truss's own between its supports, plus the
    /// overhang. </summary>
    public static TrussGeometry Supported(TrussGeometry g, double betweenSupports) => Fit(g, betweenSupports + g.OverhangAMm + g.OverhangBMm);

    public static TrussGeometry Fit(TrussGeometry g, double span)
    {
        // A span within a millionth of the current one returns the geometry itself, so no copy is
        // made.
        if (Math.Abs(span - g.SpanMm) < 1e-6)
            return g;
        double traverse = g.SpanMm - g.OverhangAMm - g.OverhangBMm;
        // Only the length between the overhangs stretches; the overhangs keep their size. Example:
        // span 10000 with overhangs 500 and 500 refitted to 12000 gives k = 11000 / 9000, about
        // 1.222, so the flat grows by that factor. Max(1, …) keeps a traverse of zero or less from
        // dividing by zero.
        double k = (span - g.OverhangAMm - g.OverhangBMm) / Math.Max(1, traverse);
        return g with
        {
            SpanMm = span,
            SpacingsMm = g.SpacingsMm == null || g.SpacingsMm.Count == 0 ? g.SpacingsMm : g.SpacingsMm.Select(s => s * span / g.SpanMm).ToList(),
            FlatMm = g.FlatMm * k,
        };
    }

    public static IReadOnlyList<TrussModel> Models(TrussSpec spec, IReadOnlyList<TrussFrame> frames)
        => frames.Select(f => TrussTopology.Build(f.Geometry ?? Fit(spec.Geometry, f.SpanMm))).ToList();

    public static IReadOnlyList<TrussWorldPiece> World(TrussSpec spec, IReadOnlyList<TrussFrame> frames)
    {
        var pieces = new List<TrussWorldPiece>();
        var models = Models(spec, frames);
        var cross = spec.Section3;
        var (flatTop, flatBottom) = cross.Lines();
        var faces = cross.Faces();
        bool web = cross.Shape == TrussShape.Simple;
        for (int t = 0; t < frames.Count; t++)
        {
            var f = frames[t]; var model = models[t];
            var topKeys = Keys(model, TrussRole.TopChord);
            var botKeys = Keys(model, TrussRole.BottomChord);
            foreach (var original in TrussTopology.Pieces(model))
            {
                var piece = original;
                var (lead, tail) = spec.Cuts(model, piece);
                if (cross.Shape == TrussShape.Triangle && piece.Role == TrussRole.TopChord
                    && (piece.Lead != null || piece.Tail != null))
                {
                    // Only vertical members are split out here, meaning those whose two nodes
                    // share an X within 1e-6.
                    var reached = piece.Members.Select(id => model.Members.First(m => m.Id == id)).Where(m => Math.Abs(model.Node(m.A).X - model.Node(m.B).X) < 1e-6).ToList();
                    foreach (var m in reached)
                    {
                        var p1 = model.Node(m.A); var p2 = model.Node(m.B);
                        var (low, high) = p1.Y <= p2.Y ? (p1, p2) : (p2, p1);
                        for (int fi = 0; fi < faces.Count; fi++)
                        {
                            var (topZ, botZ) = faces[fi];
                            var lowAt = f.At(low.X, low.Y, botZ);
                            var highAt = f.At(high.X, high.Y, topZ);
                            // The face's Z offsets set which side of the frame the face is turned
                            // to; when they sum to zero the sign is 0 and FaceOut keeps its first
                            // result.
                            var outN = FaceOut(f, lowAt, highAt, Math.Sign(topZ + botZ));
                            var alongC = Unit(lowAt, highAt).d;
                            pieces.Add(new TrussWorldPiece(t, new TrussPiece($"{m.Id}@{fi + 1}", TrussRole.Vertical, low.X, low.Y, high.X, high.Y, new[] { m.Id }, null, null, null, null), lowAt, highAt, lowAt, highAt, outN, Cross(alongC, outN), 0, 0));
                        }
                    }
                    var reachedIds = reached.Select(rm => rm.Id).ToHashSet();
                    // Removing the verticals and clearing Lead and Tail keeps them from being
                    // drawn a second time as part of the chord.
                    piece = piece with { Lead = null, Tail = null, Members = new List<string>(piece.Members.Where(id => !reachedIds.Contains(id))) };
                }
                if (piece.Role is TrussRole.TopChord or TrussRole.BottomChord)
                {
                    var off = piece.Role == TrussRole.TopChord ? flatTop : flatBottom;
                    for (int zi = 0; zi < off.Count; zi++)
                    {
                        double z = off[zi];
                        double len = Math.Max(piece.Length, 1e-9);
                        double ux = (piece.Bx - piece.Ax) / len, uy = (piece.By - piece.Ay) / len;
                        // This is not normalised on its own: it is the chord direction turned
                        // within the frame's vertical plane, using the frame's Along in plan and
                        // the chord's X for the vertical part.
                        var along = new FrPt(f.Along.X * -uy, f.Along.Y * -uy, +ux);
                        var faceOut = z < -1e-9 ? new FrPt(-f.Out.X, -f.Out.Y, -f.Out.Z) : f.Out;
                        FrPt? bendMid = piece.Arc ? f.At(piece.Mx!.Value, piece.My!.Value, z) : null;
                        List<(FrPt A, FrPt B)>? faceChord = !piece.Arc ? null : piece.Members.Select(id => model.Members.First(m => m.Id == id)).Select(m => (model.Node(m.A), model.Node(m.B))).Select(n => (f.At(n.Item1.X, n.Item1.Y, z), f.At(n.Item2.X, n.Item2.Y, z))).ToList();
                        // A chord with one line offset keeps its id; with several, each copy gets
                        // a suffix starting at 1 so the ids stay unique.
                        var pc = off.Count == 1 ? piece : piece with { Id = $"{piece.Id}~{zi + 1}" };
                        pieces.Add(new TrussWorldPiece(t, pc, f.At(piece.Ax, piece.Ay, z), f.At(piece.Bx, piece.By, z), f.At(piece.Ax + ux * lead, piece.Ay + uy * lead, z), f.At(piece.Bx - ux * tail, piece.By - uy * tail, z), faceOut, along, lead, tail, bendMid, faceChord));
                    }
                    continue;
                }
                // Each web end is pinned to the top face if it meets a top chord and to the bottom
                // face if it meets a bottom chord, so it meets the chord at the face that chord
                // sits on.
                bool sideA = Side(topKeys, botKeys, piece.Ax, piece.Ay, piece.Bx, piece.By);
                bool sideB = Side(topKeys, botKeys, piece.Bx, piece.By, piece.Ax, piece.Ay);
                for (int fi = 0; fi < faces.Count; fi++)
                {
                    var (topZ, botZ) = faces[fi];
                    var ra = f.At(piece.Ax, piece.Ay, sideA ? topZ : botZ);
                    var rb = f.At(piece.Bx, piece.By, sideB ? topZ : botZ);
                    // Simple sections always turn toward the frame's out, while other sections
                    // turn by the side the face's offsets sum to.
                    var faceOut = FaceOut(f, ra, rb, web ? 1 : Math.Sign(topZ + botZ));
                    var alongD = Unit(ra, rb).d;
                    var normal = Cross(alongD, faceOut);
                    var pc = faces.Count == 1 ? piece : piece with { Id = $"{piece.Id}@{fi + 1}" };
                    pieces.Add(new TrussWorldPiece(t, pc, ra, rb, Move(ra, alongD, lead), Move(rb, alongD, -tail), faceOut, normal, lead, tail));
                }
            }
            foreach (var part in cross.Flats())
            {
                var off = part == TrussRole.TopChord ? flatTop : flatBottom;
                // Lacing needs two lines to run between, so a part with fewer offsets gets no
                // rungs.
                if (off.Count < 2)
                    continue;
                var chain = Chain(model, part);
                int up = part == TrussRole.TopChord ? 1 : -1;
                var sec = spec.Part(part).Section;
                double half = sec.HMm / 2.0;
                string p = part == TrussRole.TopChord ? "LT" : "LB";
                // Only the first two offsets are laced; any further offsets get no rungs.
                double hi = off[0], lo = off[1];

                void Rung(string id, TrussRole role, TrussNode n1, double z1, TrussNode n2, double z2)
                {
                    var ra = f.At(n1.X, n1.Y, z1);
                    var rb = f.At(n2.X, n2.Y, z2);
                    var normal = Normal(f.Along, Unit(ra, rb).d, up);
                    var d = Unit(ra, rb).d;
                    // Each rung is cut back by half the chord section's height at both ends, so it
                    // stops at the chord faces rather than at their centre lines.
                    pieces.Add(new TrussWorldPiece(t, new TrussPiece(id, role, n1.X, n1.Y, n2.X, n2.Y, Array.Empty<string>(), null, null, null, null), ra, rb, Move(ra, d, half), Move(rb, d, -half), normal, Cross(d, normal), half, half));
                }

                // The chain runs end to end, so the last element closes the span the
                // same way the first opens it. Ladder and end frames add the same
                // member, however they are characterised, so one of the two flags
                // never doubles it.
                for (int k = 0; k < chain.Count; k++)
                {
                    bool end = k == 0 || k == chain.Count - 1;
                    if (cross.Lacing == TrussLacing.Ladder || (end && cross.EndFrames))
                        Rung($"{p}{k}R", TrussRole.Vertical, chain[k], hi, chain[k], lo);
                    // The last node has no next node, so only its end rung is made.
                    if (k == chain.Count - 1) break;
                    if (cross.Lacing == TrussLacing.Zigzag)
                    {
                        // Alternating from high to low and back makes each diagonal share a node
                        // with the one before it.
                        if (k % 2 == 0) Rung($"{p}{k}D", TrussRole.Diagonal, chain[k], hi, chain[k + 1], lo);
                        else Rung($"{p}{k}D", TrussRole.Diagonal, chain[k], lo, chain[k + 1], hi);
                    }
                    else if (cross.Lacing == TrussLacing.Cross)
                    {
                        Rung($"{p}{k}D", TrussRole.Diagonal, chain[k], hi, chain[k + 1], lo);
                        Rung($"{p}{k}E", TrussRole.Diagonal, chain[k], lo, chain[k + 1], hi);
                    }
                }
            }
        }
        return pieces;
    }

    /// <summary>
    /// Nodes are matched by position rounded to three decimals, so endpoints that differ only by
    /// floating noise below 0.0005 land on the same key.
    /// </summary>
    private static string Key(double x, double y) => $"{Math.Round(x, 3)}|{Math.Round(y, 3)}";

    private static HashSet<string> Keys(TrussModel model, TrussRole role)
        => model.Members.Where(m => m.Role == role).SelectMany(m => new[] { model.Node(m.A), model.Node(m.B) })
            .Select(n => Key(n.X, n.Y)).ToHashSet();

    /// <summary>
    /// The end a plan endpoint sits against, shared with every other piece that
    /// meets it. Ambiguous only where a truss's two boundaries cross, which no
    /// model here has.
    /// </summary>
    private static bool Side(HashSet<string> top, HashSet<string> bottom, double x, double y, double ox, double oy)
    {
        bool aT = top.Contains(Key(x, y));
        bool aB = bottom.Contains(Key(x, y));
        if (aT != aB) return aT;
        bool bT = top.Contains(Key(ox, oy));
        bool bB = bottom.Contains(Key(ox, oy));
        // The endpoint is on both boundaries or on neither, so the other end decides: if the other
        // end is only on the top, this one is taken as the bottom, and in every other case as the
        // top.
        return bT && !bB ? false : true;
    }

    private static List<TrussNode> Chain(TrussModel model, TrussRole role)
    {
        var members = model.Members.Where(m => m.Role == role).ToList();
        var adj = new Dictionary<string, List<string>>();
        foreach (var m in members)
        {
            if (!adj.TryGetValue(m.A, out var a)) adj[m.A] = a = new List<string>();
            if (!adj.TryGetValue(m.B, out var b)) adj[m.B] = b = new List<string>();
            a.Add(m.B);
            b.Add(m.A);
        }
        if (adj.Count == 0) return new List<TrussNode>();
        // The end with only one neighbour, where the chord stops.
        var start = adj.Where(kv => kv.Value.Count == 1).Select(kv => model.Node(kv.Key))
            .OrderBy(n => n.X).ThenBy(n => n.Y).FirstOrDefault()
            ?? adj.Keys.Select(model.Node).OrderBy(n => n.X).First();
        var chain = new List<TrussNode> { start };
        var seen = new HashSet<string> { start.Id };
        while (true)
        {
            var last = chain[^1];
            // The walk follows the first neighbour not yet seen, so a branching chord gives only
            // one path and a cycle stops when it closes.
            var next = adj[last.Id].FirstOrDefault(id => !seen.Contains(id));
            if (next == null) break;
            seen.Add(next);
            chain.Add(model.Node(next));
        }
        return chain;
    }

    private static (FrPt d, double len) Unit(FrPt a, FrPt b)
    {
        double x = b.X - a.X, y = b.Y - a.Y, z = b.Z - a.Z;
        double l = Math.Sqrt(x * x + y * y + z * z);
        // Points closer than 1e-9 give a zero length and a vertical unit direction rather than
        // dividing by zero.
        return l < 1e-9 ? (new FrPt(0, 0, 1), 0) : (new FrPt(x / l, y / l, z / l), l);
    }

    private static FrPt Move(FrPt p, FrPt d, double by) => new(p.X + d.X * by, p.Y + d.Y * by, p.Z + d.Z * by);

    /// <summary>
    /// The way a piece's face points: outward within the face the piece lies
    /// in, turned to the frame's own out on the given <paramref name="side"/>.
    /// </summary>
    private static FrPt FaceOut(TrussFrame f, FrPt a, FrPt b, int side)
    {
        var d = Unit(a, b).d;
        var trace = f.Along;
        var outward = Cross(trace, d);
        double l = Math.Sqrt(outward.X * outward.X + outward.Y * outward.Y + outward.Z * outward.Z);
        // When the piece runs along the frame's Along, the cross product vanishes, so the frame's
        // own out is used.
        if (l < 1e-9)
            return f.Out;
        outward = new FrPt(outward.X / l, outward.Y / l, outward.Z / l);
        double d0 = outward.X * f.Out.X + outward.Y * f.Out.Y + outward.Z * f.Out.Z;
        return d0 * (side == 0 ? 1 : side) < 0 ? new FrPt(-outward.X, -outward.Y, -outward.Z) : outward;
    }

    /// <summary>
    /// The up-facing direction of a shape as set in the world, normal to the
    /// run it lies along and turned to face up.
    /// </summary>
    private static FrPt Normal(FrPt along, FrPt d, int up)
    {
        var m = Cross(along, d);
        double l = Math.Sqrt(m.X * m.X + m.Y * m.Y + m.Z * m.Z);
        // A run parallel to Along has no normal of its own, so straight up or down, set by up,
        // stands in for it.
        if (l < 1e-9)
            return new FrPt(0, 0, up);
        m = new FrPt(m.X / l, m.Y / l, m.Z / l);
        return m.Z * up < 0 ? new FrPt(-m.X, -m.Y, -m.Z) : m;
    }

    private static FrPt Cross(FrPt a, FrPt b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
