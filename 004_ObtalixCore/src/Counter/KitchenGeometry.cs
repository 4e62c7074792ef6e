namespace Obtalix.Core.Counter;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// Kitchen geometry from a spec: 3D part boxes, plan solids, outlines and dimension lines, shared
/// by the views and the printed drawings. Stateless.
public static class KitchenGeometry {
    private const double FrontThickness = 18;
    private const double PlinthSetBack = 50;
    private const double Reveal = 3;

    /// <summary>
    /// The run's frame as origin, u axis (along the run) and v axis (depth), all in kitchen plan
    /// coordinates. A: identity. B: u along +Y, v along +X from the origin. C and a flipped L's B:
    /// origin at (A, 0) with v along −X, so depth still points into the room.
    /// </summary>
    public static (double OriginX, double OriginY, double DxX, double DxY, double DyX, double DyY) Frame(KitchenSpec spec, string run)
        => run switch {
            "B" when spec.Shape == KitchenShape.L && spec.Flip => (spec.A, 0, 0, 1, -1, 0),
            "B" => (0, 0, 0, 1, 1, 0),
            "C" => (spec.A, 0, 0, 1, -1, 0),
            _ => (0, 0, 1, 0, 0, 1),
        };

    /// <summary>
    /// Maps a run-local box (u along, v deep, z up) into kitchen coordinates. For example, run C
    /// with A = 3000, u 0..600 and v 0..600 gives X 3000..2400 and Y 0..600. The X bounds come out
    /// reversed here.
    /// </summary>
    public static Box3 On(KitchenSpec spec, string run, double u0, double u1, double v0, double v1, double z0, double z1) {
        var (ox, oy, dxx, dxy, dyx, dyy) = Frame(spec, run);
        return Box3.Of(
            ox + dxx * u0 + dyx * v0, ox + dxx * u1 + dyx * v1,
            oy + dxy * u0 + dyy * v0, oy + dxy * u1 + dyy * v1,
            z0, z1);
    }

    /// One carcass box per cabinet of the layer; a wide base corner gets one box on each run it meets.
    public static List<KitchenPart> Footprints(KitchenSpec spec, CabinetLayer layer) {
        var (bottom, top) = layer == CabinetLayer.Wall
            ? (spec.WallBottom, spec.WallBottom + spec.WallHeight)
            : (0d, spec.Height - spec.TopThickness);
        var depth = spec.DepthOf(layer);
        var parts = new List<KitchenPart>();
        foreach (var c in spec.Cabinets.Where(c => c.Layer == layer && spec.Runs.Contains(c.Run))) {
            // The 1e-6 tolerance keeps a corner exactly as wide as the depth on the single-box
            // path. Only wider base corners are split into two boxes.
            if (c.Kind == CabinetKind.Corner && layer == CabinetLayer.Base && c.Width > depth + 1e-6) {
                var frame = CornerAt(spec, c);
                parts.Add(new(c.Id, c.Run, PartRole.Carcass, frame.Box(0, c.Width, 0, depth, bottom, top), c.Kind));
                // The leg box starts at t = depth, where the first box ends, so the two boxes
                // share a face without overlapping. For example, width 900 and depth 600 give
                // 0..900 × 0..600 plus 0..600 × 600..900.
                parts.Add(new(c.Id, frame.Other, PartRole.Carcass, frame.Box(0, depth, depth, c.Width, bottom, top), c.Kind));
            } else {
                parts.Add(new(c.Id, c.Run, PartRole.Carcass, On(spec, c.Run, c.Offset, c.Offset + c.Width, 0, depth, bottom, top), c.Kind));
            }
        }

        return parts;
    }

    private static CornerFrame CornerAt(KitchenSpec spec, Cabinet corner) =>
        new(spec, corner.Offset > 1e-6, Beside(spec, corner));

    /// <summary>
    /// Yields steps + 1 points, both ends included, so 16 steps give 17 points from `from` to `to`.
    /// </summary>
    private static IEnumerable<(double S, double T)> Arc(double cs, double ct, double r, double from = 0, double to = Math.PI / 2, int steps = 16) {
        for (var i = 0; i <= steps; i++) {
            var a = from + ((to - from) * i / steps);
            yield return (cs + r * Math.Cos(a), ct + r * Math.Sin(a));
        }
    }

    /// Pieces of a base corner unit: boxes go to `parts`, plan polygons (Diagonal, Curved) to `solids`.
    private static void CornerPieces(KitchenSpec spec, Cabinet c, List<KitchenPart> parts, List<KitchenSolid> solids) {
        var frame = CornerAt(spec, c);
        void Piece(string run, PartRole role, double s0, double s1, double t0, double t1, double z0, double z1, CabinetKind? kind = CabinetKind.Corner) =>
            parts.Add(new(c.Id, run, role, frame.Box(s0, s1, t0, t1, z0, z1), kind));

        void Solid(PartRole role, IEnumerable<(double S, double T)> outline, double z0, double z1, CabinetKind? kind = CabinetKind.Corner) =>
            solids.Add(new(c.Id, c.Run, role, [.. outline.Select(q => frame.P(q.S, q.T))], z0, z1, kind));

        IEnumerable<(double S, double T)> Curve(double radius) => Arc(c.Width, c.Width, radius, 4.71238898038469, Math.PI);

        var depth = spec.Depth;
        var front = KitchenGeometry.FrontThickness;
        var setBack = KitchenGeometry.PlinthSetBack;
        var plinth = spec.Plinth;
        var top = spec.Height - spec.TopThickness;
        var len = c.Width;
        switch (spec.CornerBuilt) {
            // A corner no wider than the depth is a plain square box with a plinth set back on
            // both open faces.
            case CornerStyle.Closed when len <= depth + 1e-6:
                Piece(c.Run, PartRole.Plinth, 0, depth - setBack, 0, depth - setBack, 0, plinth);
                Piece(c.Run, PartRole.Carcass, 0, depth, 0, depth, plinth, top);
                break;
            case CornerStyle.Closed:
            case CornerStyle.LShape:
                PartRole face = spec.CornerBuilt == CornerStyle.Closed ? PartRole.Filler : PartRole.Front;
                CabinetKind faceKind = spec.CornerBuilt == CornerStyle.Closed ? CabinetKind.Filler : CabinetKind.Door;
                Piece(c.Run, PartRole.Plinth, 0, len, 0, depth - setBack, 0, plinth);
                Piece(frame.Other, PartRole.Plinth, 0, depth - setBack, depth - setBack, len, 0, plinth);
                // The carcass stops `front` short of the open faces, and lines 95–96 fill that
                // band with the face panels.
                Piece(c.Run, PartRole.Carcass, 0, len, 0, depth - front, plinth, top);
                Piece(frame.Other, PartRole.Carcass, 0, depth - front, depth - front, len, plinth, top);
                Piece(c.Run, face, depth - front, len, depth - front, depth, plinth, top, faceKind);
                Piece(frame.Other, face, depth - front, depth, depth, len, plinth, top, faceKind);
                break;
            case CornerStyle.Diagonal:
                Solid(PartRole.Plinth, [(0, 0), (len, 0), (len, depth - setBack), (depth - setBack, len), (0, len)], 0, plinth);
                Solid(PartRole.Carcass, [(0, 0), (len, 0), (len, depth - front), (depth - front, len), (0, len)], plinth, top);
                Solid(PartRole.Front, [(len, depth), (depth, len), (depth - front, len), (len, depth - front)], plinth, top, CabinetKind.Door);
                break;
            case CornerStyle.Curved:
                // The arcs are centred on (len, len). `inner` is the clear distance to the inside
                // corner, and each layer grows the radius by its set-back so the curve follows the
                // straight parts.
                var inner = len - depth;
                Solid(PartRole.Plinth, [(0, 0), (len, 0), .. Curve(inner + setBack), (0, len)], 0, plinth);
                Solid(PartRole.Carcass, [(0, 0), (len, 0), .. Curve(inner + front), (0, len)], plinth, top);
                // The outer arc followed by the reversed inner arc closes the front as one
                // ring-shaped polygon.
                Solid(PartRole.Front, [.. Curve(inner), .. Curve(inner + front).Reverse()], plinth, top, CabinetKind.Door);
                break;
        }
        return;
    }

    /// Plan polygons the parts list leaves out: shaped base corner pieces and, with such corners, the worktop.
    public static List<KitchenSolid> Solids(KitchenSpec spec) {
        var solids = new List<KitchenSolid>();
        if (!spec.BaseOn || spec.Shape == KitchenShape.Straight) {
            return solids;
        }

        foreach (var c in spec.Cabinets.Where(c => c.Layer == CabinetLayer.Base && c.Kind == CabinetKind.Corner && spec.Runs.Contains(c.Run))) {
            // A throwaway parts list is passed, so only the plan polygons are kept here. Parts
            // makes the mirror call and keeps only the boxes, so each piece is emitted once.
            CornerPieces(spec, c, [], solids);
        }

        if (spec.TopOn && Shaped(spec)) {
            solids.Add(new(
                "top-A",
                "A",
                PartRole.Top,
                Outline(spec, spec.Depth + spec.TopOverhang),
                spec.Height - spec.TopThickness,
                spec.Height));
        }

        return solids;
    }

    /// True when the corners are polygons (Diagonal or Curved), so the worktop becomes one plan solid.
    private static bool Shaped(KitchenSpec spec) =>
        spec.Shape != KitchenShape.Straight && spec.CornerBuilt is CornerStyle.Diagonal or CornerStyle.Curved;

    /// The run that meets a corner on run A: B at its start, C at the far end of a U.
    private static string Beside(KitchenSpec spec, Cabinet corner) =>
        spec.Shape == KitchenShape.U && corner.Offset > 0 ? "C" : "B";

    /// The stretch along a run that its slab or worktop covers: A its full width, a leg from A's depth on.
    private static (double U0, double U1) Cover(KitchenSpec spec, string run, double depth) =>
        run == "A" ? (0, spec.A) : (depth, spec.Length(run));

    public static List<KitchenPart> Parts(KitchenSpec spec) {
        var parts = new List<KitchenPart>();
        var depth = spec.Depth;
        var top = spec.Height;
        var shelf = spec.Height - spec.TopThickness;
        var masonry = spec.Build == CounterBuild.Masonry;

        if (spec.BaseOn) {
            foreach (var c in spec.Cabinets.Where(c => c.Layer == CabinetLayer.Base && spec.Runs.Contains(c.Run))) {
                void Add(PartRole role, double a, double b, double v0, double v1, double z0, double z1) =>
                    parts.Add(new(c.Id, c.Run, role, KitchenGeometry.On(spec, c.Run, a, b, v0, v1, z0, z1), c.Kind));

                var from = c.Offset;
                var to = c.Offset + c.Width;
                if (c.Kind == CabinetKind.Sink && spec.TopOn) {
                    // The cut is inset 50 at each side, 70 from the back and 80 from the front. It
                    // is added before the masonry check, so masonry counters get it too.
                    Add(PartRole.SinkCut, from + KitchenGeometry.PlinthSetBack, to - KitchenGeometry.PlinthSetBack, 70, depth - 80, shelf, top);
                    var center = (from + to) / 2;
                    // The tap at the cut centre: a pillar at the back and a neck reaching over the bowl.
                    Add(PartRole.Handle, center - 15, center + 15, 30, 60, top, top + 300);
                    Add(PartRole.Handle, center - 12, center + 12, 30, 260, top + 278, top + 300);
                }
                // Masonry counters get no per-cabinet boxes; their slab, partitions and fronts
                // come from line 199.
                if (masonry) {
                    continue;
                }

                switch (c.Kind) {
                    case CabinetKind.Filler:
                        Add(PartRole.Plinth, from, to, 0, depth - KitchenGeometry.PlinthSetBack, 0, spec.Plinth);
                        Add(PartRole.Filler, from, to, depth - KitchenGeometry.FrontThickness, depth, spec.Plinth, shelf);
                        break;
                    case CabinetKind.Corner:
                        // A throwaway solids list is passed. Diagonal and Curved corners come out
                        // of Solids instead, so they add nothing here.
                        CornerPieces(spec, c, parts, []);
                        break;
                    case CabinetKind.Open:
                        Add(PartRole.Plinth, from, to, 0, depth - KitchenGeometry.PlinthSetBack, 0, spec.Plinth);
                        Open(spec, c, c.Run, from, to, depth, spec.Plinth, shelf, PartRole.Carcass, parts);
                        break;
                    default:
                        Add(PartRole.Plinth, from, to, 0, depth - KitchenGeometry.PlinthSetBack, 0, spec.Plinth);
                        Add(PartRole.Carcass, from, to, 0, depth - KitchenGeometry.FrontThickness, spec.Plinth, shelf);
                        Fronts(spec, c, c.Run, from, to, depth, spec.Plinth, shelf, false, true, parts);
                        break;
                }
            }

            // Masonry counter: a floor slab per run, partitions between the bays.
            if (masonry) {
                foreach (var run in spec.Runs) {
                    var (u0, u1) = Cover(spec, run, depth);
                    parts.Add(new($"slab-{run}", run, PartRole.Slab, On(spec, run, u0, u1, 0, depth, 0, spec.SlabThickness)));
                    Bays(spec, run, parts);
                }
            }
        }

        // Straight or square-cornered kitchens: one worktop box per run.
        if (spec.BaseOn && spec.TopOn && !Shaped(spec)) {
            // Worktops reach the overhang depth, and Cover uses the same depth so leg tops start
            // where A's top ends.
            var back = depth + spec.TopOverhang;
            foreach (var run in spec.Runs) {
                var (u0, u1) = Cover(spec, run, back);
                parts.Add(new("top-" + run, run, PartRole.Top, On(spec, run, u0, u1, 0, back, shelf, top)));
            }
        }

        if (spec.WallOn) {
            var wallDepth = spec.WallDepth;
            var (z0, z1) = (spec.WallBottom, spec.WallBottom + spec.WallHeight);
            foreach (var c in spec.Cabinets.Where(c => c.Layer == CabinetLayer.Wall && spec.Runs.Contains(c.Run))) {
                void AddWall(string run, PartRole role, double a, double b, double v0, double v1) =>
                    parts.Add(new(c.Id, run, role, KitchenGeometry.On(spec, run, a, b, v0, v1, z0, z1), c.Kind));

                var from = c.Offset;
                var to = c.Offset + c.Width;
                switch (c.Kind) {
                    case CabinetKind.Filler:
                        AddWall(c.Run, PartRole.Filler, from, to, wallDepth - KitchenGeometry.FrontThickness, wallDepth);
                        break;
                    case CabinetKind.Corner:
                        AddWall(c.Run, PartRole.WallCarcass, from, to, 0, wallDepth);
                        // A wall corner adds a second carcass on the adjoining run, starting after
                        // the wall depth that run A's carcass already fills.
                        AddWall(Beside(spec, c), PartRole.WallCarcass, wallDepth, c.Width, 0, wallDepth);
                        break;
                    case CabinetKind.Open:
                        Open(spec, c, c.Run, from, to, wallDepth, z0, z1, PartRole.WallCarcass, parts);
                        break;
                    default:
                        AddWall(c.Run, PartRole.WallCarcass, from, to, 0, wallDepth - KitchenGeometry.FrontThickness);
                        Fronts(spec, c, c.Run, from, to, wallDepth, z0, z1, true, true, parts);
                        break;
                }
            }
        }

        return parts;
    }

    /// Masonry bays on one run: a partition at every cabinet edge from the slab up to the worktop,
    /// flush at the run ends and centred on inner edges, with the fronts fitted between them.
    private static void Bays(KitchenSpec spec, string run, List<KitchenPart> parts) {
        var depth = spec.Depth;
        var thickness = spec.PartitionThickness;
        var bottom = spec.SlabThickness;
        var top = spec.Height - spec.TopThickness;
        var cabinets = spec.Cabinets.Where(c => c.Layer == CabinetLayer.Base && c.Run == run).OrderBy(c => c.Offset).ToList();
        if (cabinets.Count == 0) {
            return;
        }

        // Edges are rounded to 3 decimals before Distinct, so one cabinet's end and the next one's
        // start merge into a single partition despite float noise. Lines 267–268 round the same
        // way so that the `edge == first` / `edge == last` tests in `panel` still match.
        var edges = cabinets.SelectMany(c => new[] { c.Offset, c.Offset + c.Width }).Select(e => Math.Round(e, 3)).Distinct().OrderBy(e => e).ToList();
        var first = edges[0];
        var last = edges[^1];
        (double A, double B) panel(double edge) => edge == first ? (edge, edge + thickness) : edge == last ? (edge - thickness, edge) : (edge - thickness / 2, edge + thickness / 2);
        var i = 1;
        foreach (var edge in edges) {
            var (a, b) = panel(edge);
            parts.Add(new($"part-{run}{i++}", run, PartRole.Partition, On(spec, run, a, b, 0, depth, bottom, top)));
        }

        // Corner, filler and open bays get partitions but no fronts.
        foreach (var c in cabinets.Where(c => c.Kind is not (CabinetKind.Corner or CabinetKind.Filler or CabinetKind.Open))) {
            var x0 = panel(Math.Round(c.Offset, 3)).B;
            var x1 = panel(Math.Round(c.Offset + c.Width, 3)).A;
            Fronts(spec, c, run, x0, x1, depth, bottom, top, false, false, parts);
        }
    }

    /// Plan outline of the whole counter at the given depth (mm, kitchen frame): A along X, the B/C
    /// legs along +Y from A's ends. The Straight figure is a plain rectangle.
    public static List<(double X, double Y)> Outline(KitchenSpec spec, double depth) {
        var a = spec.A;
        var b = spec.B;
        var c = spec.C;
        var t = depth;
        return spec.Shape switch {
            KitchenShape.Straight => [(0, 0), (a, 0), (a, t), (0, t)],
            // Flipped L: the B leg at A's far end.
            KitchenShape.L when spec.Flip => [(0, 0), (a, 0), (a, b), (a - t, b), .. Chamfer(true), (0, t)],
            KitchenShape.L => [(0, 0), (a, 0), (a, t), .. Chamfer(false), (t, b), (0, b)],
            // U: C at A's far end, B at its start.
            _ => [(0, 0), (a, 0), (a, c), (a - t, c), .. Chamfer(true), .. Chamfer(false), (t, b), (0, b)],
        };

        // The inner corner where a leg meets run A, as plan points: square, chamfered (Diagonal) or rounded (Curved).
        IEnumerable<(double X, double Y)> Chamfer(bool atEnd) {
            var frame = new CornerFrame(spec, atEnd, "");
            var outer = spec.Depth;
            // `run` is how far the given depth exceeds the base depth, such as the worktop
            // overhang. It is never negative.
            var run = Math.Max(0, t - outer);
            var inner = KitchenLayout.Corner(spec, CabinetLayer.Base);
            IEnumerable<(double S, double T)> points = spec.CornerBuilt switch {
                CornerStyle.Diagonal when t > 0 => [(inner + outer + (run * Math.Sqrt(2)) - t, t), (t, inner + outer + (run * Math.Sqrt(2)) - t)],
                CornerStyle.Curved => Arc(inner, inner, Math.Max(1, inner - outer - run), 4.71238898038469, Math.PI),
                _ => [(t, t)],
            };

            List<(double X, double Y)> pts = [.. points.Select(q => frame.P(q.S, q.T))];
            // At A's far end the frame is mirrored, so the points are reversed to keep to the
            // outline's walking order.
            if (atEnd) {
                pts.Reverse();
            }
            return pts;
        }
    }

    /// Dimension lines for the plan and 3D views: run lengths on the base and wall layers and, at
    /// the run's end, the heights, gap and depths, offset 200 mm outside the drawn figure.
    public static List<KitchenDimension> Dimensions(KitchenSpec spec) {
        string Num(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        var top = spec.Depth + spec.TopOverhang;
        var wall = spec.WallBottom + spec.WallHeight;
        const double off = 200;
        // The v position of a run's length line, set 200 outside the figure. On A it goes past the
        // longest leg. On a U's B and C legs it comes out at −200, behind the wall side. On an L's
        // leg it goes past run A's length.
        double along(string run) => spec.Shape switch {
            KitchenShape.Straight => top,
            _ when run == "A" => Math.Max(spec.B, spec.Shape == KitchenShape.U ? spec.C : 0),
            KitchenShape.U => -2 * off,
            _ => spec.A,
        };

        (double X, double Y, double Z) At(string run, double u, double v, double z) {
            var (ox, oy, dxx, dxy, dyx, dyy) = Frame(spec, run);
            return (ox + dxx * u + dyx * v, oy + dxy * u + dyy * v, z);
        }

        List<KitchenDimension> dims = [];
        foreach (var run in spec.Runs) {
            var length = spec.Length(run);
            // Points are given in the run's own frame.
            if (spec.BaseOn) {
                dims.Add(new(DimensionKind.Run, At(run, 0, along(run) + off, 0), At(run, length, along(run) + off, 0), run + " " + Num(length)));
            }
            if (spec.WallOn) {
                dims.Add(new(DimensionKind.WallRun, At(run, 0, spec.WallDepth / 2, wall + off), At(run, length, spec.WallDepth / 2, wall + off), run + " " + Num(length)));
            }
            // A U's run A gets no height or depth chain, since its legs carry them. A flipped L
            // puts the chain at A's start (outside = −200) because its leg occupies the far end.
            double? end = spec.Shape switch {
                KitchenShape.U when run == "A" => null,
                KitchenShape.L when run == "A" && spec.Flip => 0,
                _ => length,
            };
            if (end is { } x) {
                var outside = x + (x > 0 ? off : -off);
                // Straight: heights left of the run, depths past its end; otherwise both beyond the run's end.
                var ix = spec.Shape == KitchenShape.Straight ? -off : outside;
                // Straight: the depth lines sit 60 past the run's end, while the heights stand at
                // −200.
                var gap = spec.Shape == KitchenShape.Straight ? length + 60 : outside;
                var (wallV, topV) = spec.Shape == KitchenShape.Straight ? (top, top) : (spec.WallDepth, 0d);
                if (spec.BaseOn) {
                    dims.Add(new(DimensionKind.Height, At(run, ix, top, 0), At(run, ix, top, spec.Height), Num(spec.Height)));
                    if (spec.TopOn) {
                        dims.Add(new(DimensionKind.TopDepth, At(run, gap, 0, spec.Height), At(run, gap, top, spec.Height), Num(top)));
                    }
                }
                if (spec.WallOn) {
                    if (spec.BaseOn) {
                        dims.Add(new(DimensionKind.Gap, At(run, ix, wallV, spec.Height), At(run, ix, wallV, spec.WallBottom), Num(spec.WallBottom - spec.Height)));
                    }
                    dims.Add(new(DimensionKind.WallHeight, At(run, ix, topV, spec.WallBottom), At(run, ix, topV, wall), Num(spec.WallHeight)));
                    dims.Add(new(DimensionKind.WallDepth, At(run, gap, 0, wall), At(run, gap, spec.WallDepth, wall), Num(spec.WallDepth)));
                }
            }
        }
        return dims;
    }

    /// Fronts of one unit between u0 and u1 with their face at `front`: doors or drawer faces with a
    /// 1.5 mm gap all round, handles by style, and a grip groove on Gola base units.
    private static void Fronts(
        KitchenSpec spec, Cabinet c, string run, double u0, double u1, double front,
        double z0, double z1, bool wall, bool groove, List<KitchenPart> parts) {
        var v0 = front - KitchenGeometry.FrontThickness;
        // The gap comes off every side of each door, so adjacent doors show 3 between them.
        var gap = 1.5;
        var mid = (u0 + u1) / 2;
        var span = u1 - u0;
        var grooved = spec.Handle == HandleStyle.Gola;
        // Gola handles: the fronts stop 40 mm below the top, leaving a recessed grip channel.
        var open = z1;
        if (grooved && !wall) {
            open -= 40;
            if (groove) {
                Slot(PartRole.Recess, u0, u1, v0 - 2, v0 + 1, open, z1);
            }
        }
        // This is the pull's lower end, not a plinth height: 50 above the bottom of a wall unit,
        // 220 below the fronts' top on a base unit.
        var plinth = wall ? z0 + KitchenGeometry.PlinthSetBack : open - 220;

        switch (c.Kind) {
            case CabinetKind.Door:
                Door(u0, u1, z0, open);
                Pull(u1 - 44, plinth);
                break;
            case CabinetKind.DoubleDoor or CabinetKind.Sink:
                Door(u0, mid, z0, open);
                Door(mid, u1, z0, open);
                Pull(mid - 32, plinth);
                Pull(mid + 32, plinth);
                break;
            case CabinetKind.Drawer:
                // Three faces stacked down from the top; a handle near each face's top edge.
                var hi = open;
                // The shares sum to 1, so the last face ends at z0. For example, 600 of usable
                // height gives faces of 150, 210 and 240.
                foreach (var f in new[] { 0.25, 0.35, 0.4 }) { // shares of usable height
                    var lo = hi - ((open - z0) * f);
                    Door(u0, u1, lo, hi);
                    // Handles sit at most 55 below a face's top edge, or at mid-face on short
                    // faces. Bars are capped at 220, or at the span less 80 on narrow units.
                    Knob(hi - System.Math.Min(55, (hi - lo) / 2), System.Math.Min(220, span - 80));
                    hi = lo;
                }
                break;
            case CabinetKind.Appliance:
                // Full-height face with a recessed panel, a control strip and a bar handle near the top.
                Door(u0, u1, z0, open);
                Slot(PartRole.Recess, u0 + 60, u1 - 60, front, front + 1, z0 + 120, open - 200);
                Slot(PartRole.Handle, u0 + 30, u1 - 30, front, front + 1, open - 150, open - 40);
                Slot(PartRole.Handle, u0 + 70, u1 - 70, front, front + 24, open - 186, open - 172);
                break;
            default:
                Door(u0, u1, z0, open);
                break;
        }

        void Slot(PartRole role, double a, double b, double va, double vb, double za, double zb) =>
            parts.Add(new(c.Id, run, role, KitchenGeometry.On(spec, run, a, b, va, vb, za, zb), c.Kind));

        void Door(double a, double b, double za, double zb) =>
            Slot(wall ? PartRole.WallFront : PartRole.Front, a + gap, b - gap, v0, front, za + gap, zb - gap);

        void Pull(double u, double za) {
            if (spec.Handle == HandleStyle.Bar) {
                Slot(PartRole.Handle, u - 6, u + 6, front, front + 22, za, za + 160);
            } else if (spec.Handle == HandleStyle.Knob) {
                Slot(PartRole.Handle, u - 10, u + 10, front, front + 22, za + 70, za + 90);
            }
        }

        void Knob(double zc, double length) {
            if (spec.Handle == HandleStyle.Bar) {
                Slot(PartRole.Handle, mid - length / 2, mid + length / 2, front, front + 22, zc - 6, zc + 6);
            } else if (spec.Handle == HandleStyle.Knob) {
                Slot(PartRole.Handle, mid - 10, mid + 10, front, front + 22, zc - 10, zc + 10);
            }
        }
    }

    /// Open unit: sides, back, bottom and top panels and two shelves, no fronts.
    private static void Open(
        KitchenSpec spec, Cabinet c, string run, double u0, double u1, double depth,
        double z0, double z1, PartRole body, List<KitchenPart> parts) {
        void Add(PartRole role, double a, double b, double va, double vb, double za, double zb) =>
            parts.Add(new(c.Id, run, role, KitchenGeometry.On(spec, run, a, b, va, vb, za, zb), c.Kind));

        // Sides, back, bottom and top are all FrontThickness thick, and the inner panels fit
        // between the two sides.
        Add(body, u0, u0 + KitchenGeometry.FrontThickness, 0, depth, z0, z1);
        Add(body, u1 - KitchenGeometry.FrontThickness, u1, 0, depth, z0, z1);
        Add(body, u0 + KitchenGeometry.FrontThickness, u1 - KitchenGeometry.FrontThickness, 0, KitchenGeometry.FrontThickness, z0, z1);
        Add(body, u0 + KitchenGeometry.FrontThickness, u1 - KitchenGeometry.FrontThickness, 0, depth, z0, z0 + KitchenGeometry.FrontThickness);
        Add(body, u0 + KitchenGeometry.FrontThickness, u1 - KitchenGeometry.FrontThickness, 0, depth, z1 - KitchenGeometry.FrontThickness, z1);
        for (var s = 1; s <= 2; s++) { // intermediate shelves, so an empty open unit reads as storage
            // Shelves are 18 thick, centred at one and two thirds of the height, and stop 20 short
            // of the front.
            var z = z0 + ((z1 - z0) * s / 3);
            Add(PartRole.Shelf, u0 + KitchenGeometry.FrontThickness, u1 - KitchenGeometry.FrontThickness, KitchenGeometry.FrontThickness, depth - 20, z - 9, z + 9);
        }
    }

    /// Owner of the part a ray from `from` (kitchen mm, toward `way`) hits first — sink cut-outs
    /// excluded.
    public static string? Pick(IEnumerable<KitchenPart> parts, (double X, double Y, double Z) from, (double X, double Y, double Z) way) {
        var best = (string?)null;
        var bestT = double.MaxValue;
        foreach (var part in parts) {
            if (part.Role == PartRole.SinkCut) {
                continue;
            }

            var b = part.Box;
            var near = double.NegativeInfinity;
            var far = double.PositiveInfinity;
            var hit = true;
            foreach (var (o, d, lo, hi) in new[] { (from.X, way.X, b.X0, b.X1), (from.Y, way.Y, b.Y0, b.Y1), (from.Z, way.Z, b.Z0, b.Z1) }) {
                // A ray parallel to this axis misses unless its origin already lies within the
                // slab.
                if (Math.Abs(d) < 1e-12) {
                    if (o < lo || o > hi) {
                        hit = false;
                        break;
                    }
                    continue;
                }
                var (t0, t1) = ((lo - o) / d, (hi - o) / d);
                near = Math.Max(near, Math.Min(t0, t1));
                far = Math.Min(far, Math.Max(t0, t1));
            }
            // This rejects slab intervals that are empty or lie wholly behind the origin.
            if (!hit || far < Math.Max(near, 0)) {
                continue;
            }

            // An origin inside a box hits it at t = 0. On equal distances the first part in the
            // list wins, since the test is strictly `<`.
            var t = Math.Max(near, 0);
            if (t < bestT) {
                (bestT, best) = (t, part.Owner);
            }
        }

        return best;
    }

    /// Dimension lines for one run's elevation: the run length above everything, each unit's width,
    /// and a height chain (plinth, carcass, worktop, gap, wall units) with the total.
    public static List<ElevationDimension> ElevationDimensions(KitchenSpec spec, string run) {
        string Num(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        List<ElevationDimension> dims = [];
        var length = spec.Length(run);
        var wallTop = spec.WallBottom + spec.WallHeight;
        // With wall units on, the run line sits above them, even when they are higher than the
        // base.
        var baseTop = spec.WallOn ? wallTop : spec.Height; // the run line sits above the highest layer
        dims.Add(new(ElevationDimensionKind.Run, 0, length, baseTop + 250, baseTop + 250, Num(length)));

        foreach (var c in spec.Cabinets.Where(c => c.Run == run).OrderBy(c => c.Offset)) {
            if (c.Layer == CabinetLayer.Base && spec.BaseOn) {
                // Unit widths are drawn at 30% of the carcass height, clear of the fronts' top
                // edge.
                var z = spec.Plinth + ((spec.Height - spec.TopThickness - spec.Plinth) * 0.3);
                dims.Add(new(ElevationDimensionKind.Base, c.Offset, c.Offset + c.Width, z, z, Num(c.Width)));
            } else if (c.Layer == CabinetLayer.Wall && spec.WallOn) {
                var z = spec.WallBottom + (spec.WallHeight * 0.3);
                dims.Add(new(ElevationDimensionKind.Wall, c.Offset, c.Offset + c.Width, z, z, Num(c.Width)));
            }
        }

        // The chain starts at the floor. With both layers off it holds only 0, and the total line
        // then reads 0.
        List<double> chain = [0];
        if (spec.BaseOn) {
            chain.AddRange([spec.Plinth, spec.Height - spec.TopThickness, spec.Height]);
        }
        if (spec.WallOn) {
            chain.AddRange([spec.WallBottom, wallTop]);
        }
        for (var i = 1; i < chain.Count; i++) {
            dims.Add(new(ElevationDimensionKind.Chain, -200, -200, chain[i - 1], chain[i], Num(chain[i] - chain[i - 1])));
        }
        dims.Add(new(ElevationDimensionKind.Total, -450, -450, 0, chain[^1], Num(chain[^1])));
        return dims;
    }

    /// The run's front view: its parts and solids (sink cut-outs left out) flattened onto the run
    /// axis, in source order so later parts draw over earlier ones.
    public static List<ElevationRect> Elevation(KitchenSpec spec, string run) {
        var (ox, oy, dx, dy, _, _) = Frame(spec, run);
        return [.. Parts(spec).Where(p => p.Run == run && p.Role != PartRole.SinkCut)
            .Concat(Solids(spec).Where(s => s.Run == run).Select(s => new KitchenPart(s.Owner, s.Run, s.Role, s.Bounds, s.Kind)))
            .Select(p => {
                // Projects both box corners onto the run axis as u = (point - origin) · axis. Min
                // and max are taken because on runs whose axis runs backwards (C, flipped B) X0
                // maps to the larger u. For example, run C with A = 3000 maps X 2400..3000 to u
                // 600..0.
                var (a, b) = ((p.Box.X0 - ox) * dx + ((p.Box.Y0 - oy) * dy), (p.Box.X1 - ox) * dx + ((p.Box.Y1 - oy) * dy));
                return new ElevationRect(p.Owner, p.Role, Math.Min(a, b), Math.Max(a, b), p.Box.Z0, p.Box.Z1, p.Kind);
            })];
    }

    /// Plan frame of a corner unit: mirrored along X when the corner sits at the far end of run A.
    private sealed record CornerFrame(KitchenSpec Spec, bool AtEnd, string Other) {
        /// <summary>
        /// At the far end s is measured back from X = A, mirroring the piece onto run A's far
        /// corner.
        /// </summary>
        public (double X, double Y) P(double s, double t) => (AtEnd ? Spec.A - s : s, t);

        public Box3 Box(double s0, double s1, double t0, double t1, double z0, double z1) {
            var (x0, y0) = P(s0, t0);
            var (x1, y1) = P(s1, t1);
            return Box3.Of(x0, x1, y0, y1, z0, z1);
        }
    }
}
