/*
 * Supplies catalogue data and geometry for framing sections. Standard pulls a shape's sections
 * from LorrivanSteelSections by the family string that Family returns, so those strings must equal
 * the catalogue's Family column exactly. Match snaps a designed section onto a catalogue entry.
 * Name, AreaMm2 and KgPerMetre prefer the section's catalogue type and properties and fall back to
 * its dimensions. Loops draws the cross-section about its centroid, and Solid sweeps those loops
 * between two points into triangles, using Ears for single-loop end faces.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Obtalix.Core.Families;
using Obtalix.Core.Rebar;

namespace Obtalix.Core.Framing;

/// <summary>The framing section catalogues and their geometry.</summary>
public static class FramingProfiles
{
    /// <summary>The steel family - the column that groups the standard catalogue.</summary>
    public static string Family(FramingSection s) => s.Shape switch
    {
        FramingShape.Box => Math.Abs(s.HMm - s.BMm) < 0.01
            ? "Square Tube(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e01\u0e25\u0e48\u0e2d\u0e07\u0e40\u0e2b\u0e25\u0e35\u0e48\u0e22\u0e21)"
            : "Rectangular Tube(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e01\u0e25\u0e48\u0e2d\u0e07\u0e41\u0e1a\u0e19)",
        FramingShape.Angle => "Angle(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e09\u0e32\u0e01)",
        FramingShape.LipChannel => "C Lip Channel(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e15\u0e31\u0e27\u0e0b\u0e35)",
        FramingShape.Channel => "Channel(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e23\u0e32\u0e07\u0e19\u0e49\u0e33)",
        FramingShape.Round => "Round Tube(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e17\u0e48\u0e2d\u0e01\u0e25\u0e21)",
        FramingShape.HBeam => "H Beam(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e40\u0e2d\u0e0a\u0e1a\u0e35\u0e21)",
        FramingShape.IBeam => "I Beam(\u0e40\u0e2b\u0e25\u0e47\u0e01\u0e44\u0e2d\u0e1a\u0e35\u0e21)",
        FramingShape.Custom => s.Type?.IndexOf(" : ", StringComparison.Ordinal) is > 0 and var i ? s.Type![..i] : "",
        _ => "Framing - Rectangular",
    };

    /// <summary>The shape's abbreviation.</summary>
    public static string Word(FramingShape shape) => shape switch
    {
        FramingShape.Box => "\u0e01\u0e25\u0e48\u0e2d\u0e07",
        FramingShape.Angle => "L",
        FramingShape.LipChannel => "C",
        FramingShape.Channel => "U",
        FramingShape.Round => "O",
        FramingShape.HBeam => "H",
        FramingShape.IBeam => "I",
        FramingShape.Custom => "Custom",
        _ => "\u0e15\u0e31\u0e19",
    };

    /// <summary>A family's standard sections, in the catalogue order.</summary>
    public static IReadOnlyList<FramingSection> Standard(FramingShape shape)
    {
        // Custom sections have no catalogue, so the list is empty.
        if (shape is FramingShape.Custom)
            return Array.Empty<FramingSection>();
        // Solid sizes come from this fixed list, in this order, rather than from the catalogue.
        if (shape is FramingShape.Solid)
            return new[] { new FramingSection(shape, 75, 50), new FramingSection(shape, 100, 50), new FramingSection(shape, 25, 50) };

        // For round tubes and beams, height and width come from the catalogue row, and thickness
        // comes from the matching Properties row with the same family and type.
        if (shape is FramingShape.Round or FramingShape.HBeam or FramingShape.IBeam)
        {
            // The sizes here only steer Family to the right string, since only the shape matters
            // for these families.
            var family = Family(new FramingSection(shape, 1, 1, 1));
            return LorrivanSteelSections.All
                .Where(s => s.Family == family)
                .Select(s => new FramingSection(shape, s.Height, s.Width,
                    LorrivanSteelSections.Properties.FirstOrDefault(p => p.Family == family && p.Type == s.Type).Thickness,
                    Type: s.Type))
                .OrderBy(s => s.HMm).ThenBy(s => s.BMm).ThenBy(s => s.TMm)
                .ToList();
        }

        // One family for everything, except the box tube, which has a square and a rectangular one.
        var families = shape is FramingShape.Box
            ? new[] { Family(new FramingSection(shape, 1, 1, 1)), Family(new FramingSection(shape, 2, 1, 1)) }
            : new[] { Family(new FramingSection(shape, 1, 1, 1)) };
        // For the remaining shapes, dimensions are read back out of the type text. Rows that Parse
        // cannot read come back null and are dropped by OfType, and the rest are sorted by H, then
        // B, then T.
        return LorrivanSteelSections.All
            .Where(s => families.Contains(s.Family))
            .Select(s => Parse(shape, s.Type))
            .OfType<FramingSection>()
            .OrderBy(s => s.HMm).ThenBy(s => s.BMm).ThenBy(s => s.TMm)
            .ToList();
    }

    /// <summary>Rebuild a section from "40x80x2.5mm.thk" shape by shape.</summary>
    public static FramingSection? Parse(FramingShape shape, string type)
    {
        // Collects every unsigned number in the text, in order, using the invariant culture. For
        // example, "FS R-60x120x3.0mm.thk" gives 60, 120, 3.0, and a lip channel "C-100x50x20x2.3"
        // gives H 100, B 50, lip 20, T 2.3.
        var v = Regex.Matches(type, @"\d+(\.\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
        return shape switch
        {
            FramingShape.LipChannel when v.Count >= 4 => new FramingSection(shape, v[0], v[1], v[3], v[2], type),
            FramingShape.Channel when v.Count >= 3 => new FramingSection(shape, v[0], v[1], v[2], 0, type),
            FramingShape.Angle when v.Count >= 3 => new FramingSection(shape, v[0], v[1], v[2], 0, type),
            FramingShape.Box when v.Count >= 3 => new FramingSection(shape, v[0], v[1], v[2], 0, type),
            _ => null,
        };
    }

    /// <summary>
    /// Give a designed section its own catalogue type when it IS one (60x120x3
    /// rectangular tube = FS R-60x120x3.0mm.thk) - the IFC names the standard then.
    /// </summary>
    public static FramingSection Match(FramingSection s)
    {
        // Custom sections are returned as they are, keeping their Type.
        if (s.Shape is not FramingShape.Custom)
        {
            // H, B and T must each lie within 0.05 mm, and the lip is compared only for lip
            // channels. The first hit in the sorted catalogue order wins.
            var table = Standard(s.Shape).FirstOrDefault(c =>
                Near(c.HMm, s.HMm) && Near(c.BMm, s.BMm) && Near(c.TMm, s.TMm)
                && (s.Shape is not FramingShape.LipChannel || Near(c.LipMm, s.LipMm)));
            // With no match, Type is cleared so that Name builds the name from the dimensions.
            if (table is null)
                return s with { Type = null };
            // The catalogue entry replaces the designed one, so its exact dimensions and Type are
            // used from here on.
            return table;
        }
        return s;
    }

    /// <summary>
    /// The 0.05 mm tolerance is shared by Match and by Name's square-or-rectangular choice.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 0.05;

    /// <summary>
    /// Prints at most two decimals and drops trailing zeros, so 3.0 becomes "3" and 2.5 stays
    /// "2.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The section's name - its type, else one built from its dimensions.</summary>
    public static string Name(FramingSection s) => s.Type ?? (s.Shape switch
    {
        FramingShape.Box => $"FS {(Near(s.HMm, s.BMm) ? "S" : "R")}-{F(s.HMm)}x{F(s.BMm)}x{F(s.TMm)}mm.thk",
        FramingShape.Angle => $"FS L-{F(s.HMm)}x{F(s.BMm)}x{F(s.TMm)}mm.thk",
        FramingShape.LipChannel => $"FS C-{F(s.HMm)}x{F(s.BMm)}x{F(s.LipMm)}x{F(s.TMm)}mm.thk",
        FramingShape.Channel => $"FS U-{F(s.HMm)}x{F(s.BMm)}x{F(s.TMm)}mm.thk",
        FramingShape.Round => $"FS O-{F(s.HMm)}x{F(s.TMm)}mm.thk",
        FramingShape.HBeam => $"FS H-{F(s.HMm)}x{F(s.BMm)}mm",
        FramingShape.IBeam => $"FS I-{F(s.HMm)}x{F(s.BMm)}mm",
        _ => F(s.BMm) + "x" + F(s.HMm) + "mm",
    });

    /// <summary>The cross-section area (mm²).</summary>
    public static double AreaMm2(FramingSection s)
    {
        // Catalogue area is used only when the section has a Type and a row with a positive Area
        // exists. Because that area is in cm², 10.5 cm² becomes 1050 mm².
        if (s.Type is { } t && LorrivanSteelSections.Properties.FirstOrDefault(p => p.Type == t && p.Family == Family(s)) is { Area: > 0 } p)
            return p.Area * 100; // the catalogue carries cm²
        // The outer loop minus the inner one (rectangles and rings both).
        return Loops(s).Select((l, i) => (i is 0 ? 1 : -1) * Math.Abs(Area(l))).Sum();
    }

    /// <summary>kg per metre - the catalogue's W, else the area × steel's 7850 kg/m³.</summary>
    public static double KgPerMetre(FramingSection s)
    {
        // Solid and Custom sections report no weight.
        if (s.Shape is FramingShape.Solid or FramingShape.Custom)
            return 0;
        // A catalogue weight is taken as kg per metre as it stands.
        if (s.Type is { } t && LorrivanSteelSections.Properties.FirstOrDefault(p => p.Type == t && p.Family == Family(s)) is { Weight: > 0 } p)
            return p.Weight;
        // Example: 1050 mm² × 1e-6 = 0.00105 m², and × 7850 gives 8.2425 kg/m.
        return AreaMm2(s) * 1e-6 * 7850; // the standard steel density
    }

    /// <summary>
    /// The profile's loops, in XY-plane millimetres about its centroid, the length
    /// running along Z - the outer loop first, the inner one after it.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<(double X, double Y)>> Loops(FramingSection s)
    {
        // Half sizes centre the profile on the origin, with H along Y and B along X.
        var h = s.HMm / 2;
        var b = s.BMm / 2;
        // Example: a 20×40 box with T 10 gets t = min(10, 20/2.5 = 8) = 8, which leaves an inner
        // width of 4.
        var t = Math.Min(s.TMm, Math.Min(s.HMm, s.BMm) / 2.5); // a wall can't eat the whole profile
        // For lip channels this is the lip length.
        var open = s.LipMm;

        // A plain rectangle is used for Solid, for Custom, or when the wall thickness is zero or
        // less.
        if (s.Shape is FramingShape.Solid or FramingShape.Custom || t <= 0)
            return new IReadOnlyList<(double X, double Y)>[]
            {
                new List<(double X, double Y)> { (-b, -h), (b, -h), (b, h), (-b, h) },
            };
        if (s.Shape is FramingShape.Round)
        {
            // Builds 24 points at 15° steps, counterclockwise, starting on +X.
            IReadOnlyList<(double X, double Y)> Disc(double r) =>
                Enumerable.Range(0, 24).Select(i => (r * Math.Cos(i * Math.PI / 12), r * Math.Sin(i * Math.PI / 12))).ToList();
            // The outer radius is HMm/2, and the inner radius is kept at least 0.1 so the ring
            // never collapses. Both loops have 24 points, which the ring stitching in Solid relies
            // on.
            return new[] { Disc(h), Disc(Math.Max(0.1, h - t)) };
        }
        if (s.Shape is FramingShape.HBeam or FramingShape.IBeam)
        {
            // The web's half-width is t/2, so the web is t thick.
            var web = t / 2;
            // Example: with H 200 and t 8, the flange is min(12, 100/3) = 12 mm.
            var flange = Math.Min(t * 1.5, h / 3); // the flange is thicker than the web
            // Beams are one counterclockwise 12-point outline with no inner loop.
            return new IReadOnlyList<(double X, double Y)>[]
            {
                new List<(double X, double Y)>
                {
                    (-b, -h), (b, -h), (b, -h + flange), (web, -h + flange), (web, h - flange),
                    (b, h - flange), (b, h), (-b, h), (-b, h - flange), (-web, h - flange),
                    (-web, -h + flange), (-b, -h + flange),
                },
            };
        }
        // The box's two rectangles have matching corner order. The channel's web sits at -X and it
        // opens to +X, the lip channel adds inward lips at least t long on that open side, and
        // every other shape falls through to an L with legs along the bottom and the left.
        return s.Shape switch
        {
            FramingShape.Box => new IReadOnlyList<(double X, double Y)>[]
            {
                new List<(double X, double Y)> { (-b, -h), (b, -h), (b, h), (-b, h) },
                new List<(double X, double Y)> { (-b + t, -h + t), (b - t, -h + t), (b - t, h - t), (-b + t, h - t) },
            },
            FramingShape.Channel => new IReadOnlyList<(double X, double Y)>[]
            {
                new List<(double X, double Y)>
                {
                    (-b, -h), (b, -h), (b, -h + t), (-b + t, -h + t), (-b + t, h - t), (b, h - t), (b, h), (-b, h),
                },
            },
            FramingShape.LipChannel => new IReadOnlyList<(double X, double Y)>[]
            {
                new List<(double X, double Y)>
                {
                    (-b, -h), (b, -h), (b, -h + Math.Max(open, t)), (b - t, -h + Math.Max(open, t)), (b - t, -h + t),
                    (-b + t, -h + t), (-b + t, h - t), (b - t, h - t), (b - t, h - Math.Max(open, t)), (b, h - Math.Max(open, t)), (b, h), (-b, h),
                },
            },
            _ => new IReadOnlyList<(double X, double Y)>[]
            {
                new List<(double X, double Y)> { (-b, -h), (b, -h), (b, -h + t), (-b + t, -h + t), (-b + t, h), (-b, h) },
            },
        };
    }

    /// <summary>
    /// The shoelace formula gives a positive result for counterclockwise loops.
    /// </summary>
    private static double Area(IReadOnlyList<(double X, double Y)> l) =>
        Enumerable.Range(0, l.Count).Sum(i => l[i].X * l[(i + 1) % l.Count].Y - l[(i + 1) % l.Count].X * l[i].Y) / 2;

    /// <summary>
    /// The solid swept from a to b - the side walls of every loop, and the two
    /// end faces.
    /// </summary>
    public static IReadOnlyList<(FrPt A, FrPt B, FrPt C)> Solid(FramingSection s, FrPt a, FrPt b, FrPt open, FrPt across)
    {
        // Places a profile point at an end, moving X along open and Y along across. Their lengths
        // are not normalised here, so they scale the profile.
        FrPt Off(FrPt end, (double X, double Y) p) => new(end.X + open.X * p.X + across.X * p.Y, end.Y + open.Y * p.X + across.Y * p.Y, end.Z + open.Z * p.X + across.Z * p.Y);
        // Loops is computed once here, and the same result is used for the walls and both end
        // faces.
        var loops = Loops(s);
        var tris = new List<(FrPt, FrPt, FrPt)>();
        // Every loop, inner ones included, gets its own side walls.
        foreach (var l in loops)
        {
            for (var i = 0; i < l.Count; i++)
            {
                var p = l[i];
                var q = l[(i + 1) % l.Count];
                // Each edge becomes a quad between a and b, split into two triangles.
                tris.Add((Off(a, p), Off(b, p), Off(b, q)));
                tris.Add((Off(a, p), Off(b, q), Off(a, q)));
            }
        }

        // Both end faces are built with the same point order.
        foreach (var end in new[] { a, b })
        {
            // A two-loop section is a ring. Its face is stitched vertex i to vertex i, which needs
            // both loops to have the same count and corresponding corners.
            if (loops.Count == 2)
            {
                for (var i = 0; i < loops[0].Count; i++)
                {
                    var o1 = loops[0][i];
                    var o2 = loops[0][(i + 1) % loops[0].Count];
                    var i1 = loops[1][i];
                    var i2 = loops[1][(i + 1) % loops[0].Count];
                    tris.Add((Off(end, o1), Off(end, o2), Off(end, i2)));
                    tris.Add((Off(end, o1), Off(end, i2), Off(end, i1)));
                }
            }
            else
            {
                // Single loops (channels, angles, beams, plain rectangles) may be concave, so they
                // are ear-clipped.
                foreach (var (p, q, r) in Ears(loops[0]))
                    tris.Add((Off(end, p), Off(end, q), Off(end, r)));
            }
        }
        return tris;
    }

    /// <summary>Ear clipping - an end face of a concave profile can't be fanned.</summary>
    private static IEnumerable<((double X, double Y) P, (double X, double Y) C, (double X, double Y) N)> Ears(IReadOnlyList<(double X, double Y)> polygon)
    {
        // Clipping works on a copy, so the caller's loop is left unchanged.
        var pts = polygon.ToList();
        // The loop's winding sets which sign of the cross product counts as a convex corner.
        bool ccw = Area(pts) > 0;
        // The guard caps the loop at 500 passes.
        var guard = 0;
        while (pts.Count > 3 && guard++ < 500)
        {
            var cut = false;
            for (var i = 0; i < pts.Count; i++)
            {
                var p = pts[(i + pts.Count - 1) % pts.Count];
                var c = pts[i];
                var n = pts[(i + 1) % pts.Count];
                var cross = (c.X - p.X) * (n.Y - p.Y) - (c.Y - p.Y) * (n.X - p.X);
                // Skips reflex corners, and corners that are collinear within 1e-9.
                if (ccw ? cross <= 1e-9 : cross >= -1e-9)
                    continue;
                // A corner is not an ear if any other vertex lies inside or on its triangle.
                if (pts.Any(o => o != p && o != c && o != n && InTriangle(o, p, c, n)))
                    continue;
                yield return (p, c, n);
                // The ear tip is removed, and the scan starts again from the first vertex.
                pts.RemoveAt(i);
                cut = true;
                break;
            }
            // If a full pass finds no ear, clipping stops, and what remains is emitted only if it
            // is already a triangle.
            if (!cut)
                break;
        }
        // The last three points make the final triangle.
        if (pts.Count == 3)
            yield return (pts[0], pts[1], pts[2]);
    }

    private static bool InTriangle((double X, double Y) o, (double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
    {
        // Signed cross product telling which side of the line q–r the point p lies on.
        double Side((double X, double Y) p, (double X, double Y) q, (double X, double Y) r) =>
            (p.X - r.X) * (q.Y - r.Y) - (q.X - r.X) * (p.Y - r.Y);
        var d1 = Side(o, a, b);
        var d2 = Side(o, b, c);
        var d3 = Side(o, c, a);
        // Zero counts as either sign, so points on an edge count as inside.
        return (d1 >= 0 && d2 >= 0 && d3 >= 0) || (d1 <= 0 && d2 <= 0 && d3 <= 0);
    }
}
