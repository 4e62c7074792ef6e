using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>The landmark catalogue — kind (the thing drawn), the symbol drawn there, and the colour the symbol is drawn in.</summary>
public static class Landmarks
{
    /// <summary>The landmark's symbol radius in millimetres on the page.</summary>
    public const double BadgeRadiusMm = 3.5;

    /// <summary>The landmark a map point ought to mark — a Temple caption promotes to the temple landmark; everything else is its own.</summary>
    public static Landmark Of(MapItem item) =>
        item.Kind == MapKind.Temple ? Landmark.Temple : item.Landmark ?? Landmark.Residence;

    /// <summary>The kind's printed display name (Thai — the printed map is Thai-language).</summary>
    public static string Name(Landmark landmark) => landmark switch
    {
        Landmark.Temple => "วัด",
        Landmark.Hospital => "โรงพยาบาล",
        Landmark.School => "โรงเรียน",
        Landmark.Government => "สถานที่ราชการ",
        Landmark.Fuel => "ปั๊มน้ำมัน",
        Landmark.Residence => "อาคารบ้านพัก",
        Landmark.Convenience => "ร้านสะดวกซื้อ",
        Landmark.Hotel => "โรงแรม",
        Landmark.Mall => "ห้างสรรพสินค้า",
        Landmark.Monument => "อนุสาวรีย์",
        Landmark.Police => "สถานีตำรวจ",
        _ => throw new ArgumentOutOfRangeException(nameof(landmark))
    };

    /// <summary>The per-kind image family the host names its loaded images by.</summary>
    public static string FamilyName(Landmark landmark) => "KH_Map_" + landmark;

    /// <summary>The symbol colour per kind.</summary>
    public static (byte R, byte G, byte B) Colour(Landmark landmark) => landmark switch
    {
        Landmark.Temple => (224, 131, 58),
        Landmark.Hospital => (217, 54, 54),
        Landmark.School => (47, 125, 211),
        Landmark.Government => (107, 79, 179),
        Landmark.Fuel => (46, 154, 107),
        Landmark.Residence => (138, 106, 74),
        Landmark.Convenience => (226, 106, 27),
        Landmark.Hotel => (31, 143, 168),
        Landmark.Mall => (192, 57, 122),
        Landmark.Monument => (111, 119, 130),
        Landmark.Police => (31, 59, 143),
        _ => throw new ArgumentOutOfRangeException(nameof(landmark))
    };

    // The glyph factory — one symbol per kind, pure geometry; identical inputs give identical geometry.

    private static Pt P(double x, double y) => new(x, y);
    /// <summary>
    /// Corners go counter-clockwise from the first corner: (x1,y1), (x2,y1), (x2,y2), (x1,y2), so a
    /// box from (-1,-1) to (1,1) runs through (1,-1) and then (1,1).
    /// </summary>
    private static Pt[] Box(double x1, double y1, double x2, double y2) => [P(x1, y1), P(x2, y1), P(x2, y2), P(x1, y2)];

    /// <summary>The kind's glyph — stroke / fill / disc / polygon / arc parts, pure geometry over the body.</summary>
    public static IReadOnlyList<GlyphPart> Glyph(Landmark landmark) => landmark switch
    {
        // A tiered crown: the spire, then a course band, then the body.
        Landmark.Temple => [
            new GlyphPolygon(P(-1.1, 0.9), P(1.1, 0.9), P(0.0, 2.4)),
            new GlyphPolygon(P(-2.4, -0.4), P(2.4, -0.4), P(1.4, 0.9), P(-1.4, 0.9)),
            new GlyphPolygon(Box(-1.6, -2.2, 1.6, -0.4))],
        Landmark.Hospital => [
            new GlyphPolygon(P(-0.6, -2.1), P(0.6, -2.1), P(0.6, -0.6), P(2.1, -0.6), P(2.1, 0.6),
                P(0.6, 0.6), P(0.6, 2.1), P(-0.6, 2.1), P(-0.6, 0.6), P(-2.1, 0.6), P(-2.1, -0.6), P(-0.6, -0.6))],
        Landmark.School => [
            // A mortarboard top over the cap body.
            new GlyphPolygon(P(-2.5, 0.9), P(0.0, 2.2), P(2.5, 0.9), P(0.0, -0.4)),
            new GlyphPolygon(P(-1.5, 0.2), P(0.0, -0.6), P(1.5, 0.2), P(1.5, -1.6), P(-1.5, -1.6))],
        Landmark.Government => [
            new GlyphPolygon(P(-2.4, 1.0), P(2.4, 1.0), P(0.0, 2.4)),
            new GlyphPolygon(Box(-2.0, -1.3, -1.1, 1.0)),
            new GlyphPolygon(Box(-0.45, -1.3, 0.45, 1.0)),
            new GlyphPolygon(Box(1.1, -1.3, 2.0, 1.0)),
            new GlyphPolygon(Box(-2.1, -2.2, 2.1, -1.3))],
        Landmark.Fuel => [
            new GlyphPolygon(Box(-2.0, -2.2, 0.6, 2.0), [Box(-1.4, 0.2, 0.0, 1.3)]),
            new GlyphStroke(new[] { P(0.6, 0.9), P(1.8, 0.9), P(1.8, -1.2) })],
        Landmark.Residence => [
            // A house outline with the apex on top and a door notch above the ground edge.
            new GlyphPolygon(new[] { P(-2.1, -2.1), P(2.1, -2.1), P(2.1, 0.4), P(0.0, 2.3), P(-2.1, 0.4) }, [Box(-0.5, -1.7, 0.5, -0.3)])],
        Landmark.Convenience => [
            new GlyphPolygon(P(-2.4, 0.2), P(2.4, 0.2), P(1.6, -2.1), P(-1.6, -2.1)),
            new GlyphArc(P(-1.4, 0.2), P(0.0, 2.0), P(1.4, 0.2))],
        Landmark.Hotel => [
            new GlyphPolygon(Box(-2.4, -1.4, -1.4, 1.6)),
            new GlyphPolygon(Box(-1.4, -1.4, 2.4, -0.2)),
            new GlyphDisc(P(-0.5, 0.6), 0.55)],
        Landmark.Mall => [
            new GlyphPolygon(Box(-1.9, -2.2, 1.9, 0.7)),
            // One arc over the top of the body.
            new GlyphArc(P(-1.0, 0.7), P(0.0, 2.2), P(1.0, 0.7))],
        Landmark.Monument => [
            new GlyphPolygon(P(-0.8, -1.5), P(0.8, -1.5), P(0.45, 1.5), P(0.0, 2.4), P(-0.45, 1.5)),
            new GlyphPolygon(Box(-1.8, -2.4, 1.8, -1.5))],
        Landmark.Police => [
            new GlyphPolygon([P(0.0, 2.4), P(2.1, 1.5), P(2.1, -0.2), P(0.0, -2.4), P(-2.1, -0.2), P(-2.1, 1.5)], [Circle(P(0.0, 0.3), 0.7)])],
        _ => throw new ArgumentOutOfRangeException(nameof(landmark))
    };

    /// <summary>An arc path as pieces + 1 sample points (circumcircle parametrisation, in the direction through the middle point).
    /// Degenerate arcs give the two end points.</summary>
    public static IReadOnlyList<Pt> ArcPoints(GlyphArc arc, int pieces = 16)
    {
        // Folds any angle into [0, 2π); the added 2π handles the negative remainder that C# %
        // keeps, so -π/2 becomes 3π/2.
        double Norm(double x) => (x % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        var (a, m, b) = (arc.Start, arc.Mid, arc.End);
        // This is twice the signed area of triangle a-m-b. Near zero means the points are
        // collinear or coincide and have no circumcircle.
        var d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
        // Degenerate case: returns just the straight chord, whatever the value of pieces.
        if (Math.Abs(d) < 1e-12) return [a, b];
        // Circumcentre from the standard determinant formula, sharing the same denominator d.
        var cx = ((a.X * a.X + a.Y * a.Y) * (m.Y - b.Y) + (m.X * m.X + m.Y * m.Y) * (b.Y - a.Y) + (b.X * b.X + b.Y * b.Y) * (a.Y - m.Y)) / d;
        var cy = ((a.X * a.X + a.Y * a.Y) * (b.X - m.X) + (m.X * m.X + m.Y * m.Y) * (a.X - b.X) + (b.X * b.X + b.Y * b.Y) * (m.X - a.X)) / d;
        var r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
        double Angle(Pt p) => Math.Atan2(p.Y - cy, p.X - cx);
        var start = Angle(a); var mid = Angle(m); var end = Angle(b);
        // This is the counter-clockwise sweep from start to end, in [0, 2π).
        var sweep = Norm(end - start);
        // For example, with start 0, end π/2 and mid at π, the counter-clockwise sweep misses mid,
        // so the sweep becomes π/2 - 2π = -3π/2 and the arc runs clockwise.
        if (Norm(mid - start) > sweep) sweep -= 2 * Math.PI;   // middle point not on the way round — the other direction
        // Both end points are included, because i = 0 gives a and i = pieces gives b (up to
        // rounding). The default of 16 pieces yields 17 points.
        return [.. Enumerable.Range(0, pieces + 1)
            .Select(i => P(cx + r * Math.Cos(start + sweep * i / pieces), cy + r * Math.Sin(start + sweep * i / pieces)))];
    }

    /// <summary>A disc as a closed ring of ~0.9 mm chords.</summary>
    private static Pt[] Circle(Pt centre, double radius)
    {
        // There is one vertex per ~0.9 mm of circumference, with a floor of 4. The Police hole of
        // radius 0.7 gives floor(4.398 / 0.9) = 4 vertices. The ring is not closed by repeating
        // its first point.
        var n = Math.Max(4, (int)Math.Floor(2 * Math.PI * radius / 0.9));
        return Enumerable.Range(0, n).Select(i => P(centre.X + radius * Math.Cos(2 * Math.PI * i / n),
            centre.Y + radius * Math.Sin(2 * Math.PI * i / n))).ToArray();
    }

    /// <summary>The landmark an OSM place's tags suggest, or null.</summary>
    public static Landmark? FromOsm(Func<string, string?> tag)
    {
        // Each tag is read once up front, and a null result (tag absent) matches none of the
        // patterns below.
        var amenity = tag("amenity"); var shop = tag("shop"); var tourism = tag("tourism"); var historic = tag("historic");
        // Checks run in order and the first match wins. Any non-Buddhist place of worship is
        // mapped to Monument.
        if (amenity == "place_of_worship") return tag("religion") == "buddhist" ? Landmark.Temple : Landmark.Monument;
        if (amenity is "hospital" or "clinic" or "doctors") return Landmark.Hospital;
        if (amenity is "school" or "college" or "university" or "kindergarten") return Landmark.School;
        // A place tagged office=government counts as Government even when its amenity tag is
        // absent.
        if (amenity is "townhall" or "courthouse" or "post_office" or "fire_station" or "library" || tag("office") == "government") return Landmark.Government;
        if (amenity == "fuel") return Landmark.Fuel;
        if (amenity == "police") return Landmark.Police;
        // Mall is checked before Convenience, so a place tagged both amenity=marketplace and
        // shop=convenience becomes Mall.
        if (amenity == "marketplace" || shop is "mall" or "department_store" or "supermarket") return Landmark.Mall;
        if (shop == "convenience") return Landmark.Convenience;
        if (tourism is "hotel" or "guest_house" or "hostel" or "motel") return Landmark.Hotel;
        if (historic is "monument" or "memorial") return Landmark.Monument;
        // No recognised tag returns null. Landmarks.Of turns a missing landmark into Residence.
        return null;
    }

    /// <summary>The catalogue — all landmarks, in display order.</summary>
    public static IReadOnlyList<Landmark> All { get; } = Enum.GetValues<Landmark>();
}
