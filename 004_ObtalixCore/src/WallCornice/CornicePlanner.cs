namespace Obtalix.Core.WallCornice;

/// <summary>Lays out trim pieces around wall openings. Each opening gets a head piece across the top. Unless only the top is wanted (<see cref="CorniceSides.TopOnly"/>), it also gets a jamb piece down each side. Every opening except a door also gets a sill piece along the bottom. A door's jambs run down to the opening's bottom.</summary>
public static class CornicePlanner
{
    /// <summary><paramref name="offsetMm"/> sets the band back from the opening's edges. With <paramref name="mitre"/>, the jambs run the full height and meet the head and sill in mitred corners. Without it, the jambs stop between them and are butt-joined.</summary>
    public static CornicePlan Plan(IEnumerable<CorniceOpening> openings, double bandMm, double offsetMm, CorniceSides sides, bool mitre = false)
    {
        var pieces = new List<CornicePiece>();
        var joins = new List<CorniceJoin>();
        var miters = new List<CorniceMiter>();
        var length = new Dictionary<string, double>(StringComparer.Ordinal);
        // Edges sit on the band's centreline, half the band plus the offset outside the opening.
        // With a 50 band and 10 offset, inset is 35.
        double half = bandMm / 2, inset = offsetMm + half;
        foreach (var o in openings)
        {
            double left = o.LeftMm - inset, right = o.RightMm + inset, bottom = o.BottomMm - inset, top = o.TopMm + inset;
            int headStart = pieces.Count;
            // The head overhangs each centreline corner by half a band, so it covers the jambs'
            // outer edges.
            pieces.Add(new CornicePiece(o.Id, left - half, top, right + half, top, false));
            if (sides == CorniceSides.TopOnly) { length[o.Id] = right - left + bandMm; continue; }

            bool door = o.Kind == CorniceOpeningKind.Door;
            // Mitred jambs run to the band's outer edges. Butt jambs stop at the inner edges of
            // head and sill. Door jambs always end at the opening's bottom.
            double cutTop = door ? o.BottomMm : mitre ? bottom - half : bottom + half;
            double cutBottom = mitre ? top + half : top - half;
            int jambL = pieces.Count; pieces.Add(new CornicePiece(o.Id, left, cutTop, left, cutBottom, true));
            int jambR = pieces.Count; pieces.Add(new CornicePiece(o.Id, right, cutTop, right, cutBottom, true));
            if (mitre)
            {
                miters.Add(new(headStart, false, jambL, true)); miters.Add(new(headStart, true, jambR, true));
            }
            else
            {
                joins.Add(new(headStart, jambL)); joins.Add(new(headStart, jambR));
            }
            // A door has no sill, so its length counts the head and both jambs down to the
            // opening's bottom.
            if (door) { length[o.Id] = right - left + 2 * (top - o.BottomMm); continue; }
            int sillStart = pieces.Count;
            pieces.Add(new CornicePiece(o.Id, left - half, bottom, right + half, bottom, false));
            if (mitre) { miters.Add(new(sillStart, false, jambL, false)); miters.Add(new(sillStart, true, jambR, false)); }
            else { joins.Add(new(sillStart, jambL)); joins.Add(new(sillStart, jambR)); }
            // Centreline perimeter. A 100 by 60 opening with inset 35 gives 2 × (170 + 130) = 600.
            length[o.Id] = 2 * ((right - left) + (top - bottom));
        }
        return new(pieces, joins, length) { Miters = miters };
    }
}
